using UnityEngine;

/// <summary>
/// A medic's kit: after the weapon's preparation time next to a suffering soldier, it ends his
/// suffering and brings his hp back to the suffer limit plus the medkit skill's extra, as a
/// soldier's own medkit does.
/// </summary>
public class ServerMedkit : ServerWeapon
{
	internal override void ServerUpdate()
	{
		ServerPreUpdate();
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			gunner.state.actionCounter = 0;
			return;
		}
		ServerUnit target = gunner.CurrentCommand.TargetUnit;
		if (target == null || target.isDead || !target.state.isSuffering)
		{
			gunner.state.actionCounter = 0;
			gunner.CompleteCommand();
			return;
		}
		if (gunner.state.nextShotTime != 0 || (!IsReadyToShoot() && gunner.state.actionCounter == 0))
		{
			return;
		}
		if (gunner.state.actionCounter == 0)
		{
			gunner.state.actionCounter = Mathf.Max(gunner.weaponInfo.preShotTime, 0.05f);
			return;
		}
		gunner.state.actionCounter -= GameLogic.serverFrameTime;
		if (gunner.state.actionCounter > 0)
		{
			return;
		}
		target.damageSystem.SetSuffering(false);
		target.state.hp = Mathf.Min(DamageSystemPrototype.instance.sufferLimit * 0.01f + SkillSystemPrototype.instance.skillParams.medkitExtraHP * 0.01f, 1f);
		ShootTime();
		gunner.state.actionCounter = 0;
		gunner.CompleteCommand();
	}
}
