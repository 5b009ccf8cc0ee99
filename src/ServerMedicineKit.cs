/*
 * Each update checks the unit and its target, then uses gunner.state.actionCounter as a countdown.
 * At zero it is set to the repair time, each frame takes off the frame time, and once it goes
 * negative one treatment is applied and the counter is cleared. requiresAdditionalAction stays set
 * while the target is still injured.
 */
using UnityEngine;

/// <summary>
/// A nurse's kit: at a wounded soldier it ends his suffering or, each repair interval, heals
/// repairAmount hp, with medicine from the nurse's medical truck.
/// </summary>
public class ServerMedicineKit : ServerWeapon
{
	private void Stop()
	{
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = false;
	}

	internal override void ServerUpdate()
	{
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			Stop();
			return;
		}
		ServerUnit target = gunner.CurrentCommand.TargetUnit;
		// A missing target counts as Dead, so the check below ends the order.
		HealthStatus health = target == null ? HealthStatus.Dead : target.GetHealthStatus();
		if (health != HealthStatus.Injured && health != HealthStatus.Suffering)
		{
			Stop();
			gunner.CompleteCommand();
			return;
		}
		if (!IsReadyToShoot() && gunner.state.actionCounter == 0)
		{
			return;
		}
		SkillSystemPrototype.Repair care = SkillSystemPrototype.instance.repairSkill;
		if (gunner.state.actionCounter == 0)
		{
			gunner.state.actionCounter = care.repairTime;
			return;
		}
		gunner.state.actionCounter -= GameLogic.serverFrameTime;
		if (gunner.state.actionCounter >= 0)
		{
			return;
		}
		if (health == HealthStatus.Suffering)
		{
			target.damageSystem.SetSuffering(false);
		}
		else
		{
			// hp is a fraction of full: repairAmount 50 on a 500 hp prototype adds 0.1, capped at
			// 1.
			target.state.hp = Mathf.Min(1f, target.state.hp + care.repairAmount / target.prototype.hp);
		}
		if (unit.parentSupplyUnit != null)
		{
			unit.parentSupplyUnit.state.resources.Shoot(AmmoType.Medicine, 1f);
		}
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = target.GetHealthStatus() == HealthStatus.Injured;
	}
}
