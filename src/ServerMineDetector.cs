using UnityEngine;

/// <summary>
/// A rifleman's mine detector. Only it may take enemy mines as targets (Gunner.CanAffectTarget),
/// so it finds the mines that its unit has sensed in range, by its own targeting or on a
/// DisarmMine order. Standing at the mine for the weapon's preparation time, it lifts the mine:
/// the mine is removed without going off.
/// </summary>
public class ServerMineDetector : ServerWeapon
{
	internal override void ServerUpdate()
	{
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			gunner.state.actionCounter = 0;
			return;
		}
		ServerUnit mine = gunner.CurrentCommand.TargetUnit;
		if (mine == null || mine.IsDeadOrDestroyed || mine.prototype.type != UnitType.Mine)
		{
			gunner.state.actionCounter = 0;
			gunner.CompleteCommand();
			return;
		}
		// The work starts only in place; a started countdown goes on.
		if (gunner.state.nextShotTime != 0 || (!IsReadyToShoot() && gunner.state.actionCounter == 0))
		{
			return;
		}
		if (gunner.state.actionCounter == 0)
		{
			gunner.state.actionCounter = Mathf.Max(weaponInfo.preShotTime, 0.05f);
			return;
		}
		gunner.state.actionCounter -= GameLogic.serverFrameTime;
		if (gunner.state.actionCounter > 0)
		{
			return;
		}
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, false, false, GetSoundMode(), DamageSystem.DamageType.Hit, mine.ServerPosition, null));
		// Destroyed rather than killed, so the mine's death blast does not go off.
		mine.DestroyUnit(false);
		ShootTime();
		gunner.state.actionCounter = 0;
		gunner.CompleteCommand();
	}
}
