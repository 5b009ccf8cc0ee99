using UnityEngine;

/// <summary>
/// An engineer's tools: at a standing target it mends, each repair interval, one broken part
/// (tracks, engine, gun) or else repairAmount hp, and the parts come from the engineer's supply
/// vehicle. With the Reinforce flag it raises the hp above full instead, as far as the reinforce
/// skill allows.
/// </summary>
public class ServerRepairkit : ServerWeapon
{
	private bool IsReinforcing
	{
		get { return Utils.HasFlag(gunner.CurrentCommand.Command.flags, CommandFlags.Reinforce); }
	}

	private void Stop()
	{
		ServerUnit target = gunner.CurrentCommand.TargetUnit;
		if (target != null)
		{
			if (target.repairerUnit == unit)
			{
				target.repairerUnit = null;
			}
			if (target.reinforcerUnit == unit)
			{
				target.reinforcerUnit = null;
			}
		}
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = false;
	}

	private bool NeedsWork(ServerUnit target)
	{
		if (IsReinforcing)
		{
			return target.CanBeReinforced() && target.state.hp < 1f + 0.01f * SkillSystemPrototype.instance.addon4SkillParams.reinforceHP;
		}
		return target.NeedRepair(unit.state.player) || target.NeedCriticalRepair() || target.state.hp < 1f;
	}

	internal override void ServerUpdate()
	{
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			Stop();
			return;
		}
		ServerUnit target = gunner.CurrentCommand.TargetUnit;
		if (target == null || target.IsDeadOrDestroyed || !NeedsWork(target))
		{
			Stop();
			gunner.CompleteCommand();
			return;
		}
		// The engineer works only in place, unless a step has already begun.
		if (!IsReadyToShoot() && gunner.state.actionCounter == 0)
		{
			return;
		}
		if (IsReinforcing)
		{
			target.reinforcerUnit = unit;
		}
		else
		{
			target.repairerUnit = unit;
		}
		SkillSystemPrototype.Repair repair = SkillSystemPrototype.instance.repairSkill;
		if (gunner.state.actionCounter == 0)
		{
			gunner.state.actionCounter = repair.repairTime;
			return;
		}
		gunner.state.actionCounter -= GameLogic.serverFrameTime;
		if (gunner.state.actionCounter >= 0)
		{
			return;
		}
		if (!IsReinforcing && target.NeedCriticalRepair())
		{
			if (target.state.trackDamaged)
				target.state.trackDamaged = false;
			else if (target.state.engineDamaged)
				target.state.engineDamaged = false;
			else
				target.state.gunDamaged = false;
			target.state.isCriticalDamaged = target.NeedCriticalRepair();
		}
		else
		{
			float limit = IsReinforcing ? 1f + 0.01f * SkillSystemPrototype.instance.addon4SkillParams.reinforceHP : 1f;
			target.state.hp = Mathf.Min(limit, target.state.hp + repair.repairAmount / target.prototype.hp);
			if (target.IsBridge() && target.state.hp >= 1f)
			{
				target.serverModel.OnRepair();
			}
		}
		if (unit.parentSupplyUnit != null)
		{
			unit.parentSupplyUnit.state.resources.Shoot(AmmoType.SupplyParts, repair.repairCost * target.prototype.repairCostFactor);
		}
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = NeedsWork(target);
	}
}
