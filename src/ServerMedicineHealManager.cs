using System.Collections.Generic;

/// <summary>
/// Medical truck weapon: each such gunner has one nurse, whom it sends from the standing truck
/// to a wounded or suffering soldier to heal him.
/// </summary>
public class ServerMedicineHealManager : ServerWeapon
{
	/// <summary>
	/// Calls the nurse back and clears the processed mark, so the next ready tick sends her again.
	/// </summary>
	internal override void Reset()
	{
		ServerSupplyManager.ResetEngineer(unit, gunner.ownedNurseUnit);
		gunner.CurrentCommand.supplyProcessed = false;
	}

	private void Stop()
	{
		Reset();
		gunner.CompleteCommand();
	}

	internal override void ServerUpdate()
	{
		if (gunner.ownedNurseUnit != null && gunner.ownedNurseUnit.IsDeadOrDestroyed)
		{
			gunner.ownedNurseUnit = null;
		}
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			Reset();
			return;
		}
		if (!IsReadyToShoot() || unit.state.currentDriverState.velocity.magnitude != 0 || unit.state.currentDriverState.turningSpeed != 0)
		{
			Reset();
			return;
		}
		ServerUnit target = gunner.CurrentCommand.TargetUnit;
		if (target == null || target.isDead)
		{
			Stop();
			return;
		}
		HealthStatus health = target.GetHealthStatus();
		if (health != HealthStatus.Injured && health != HealthStatus.Suffering)
		{
			Stop();
			return;
		}
		var nurses = new List<ServerUnit>();
		if (gunner.ownedNurseUnit != null)
		{
			nurses.Add(gunner.ownedNurseUnit);
		}
		ServerSupplyManager.IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteMedicineHeal, unit.prototype.nurseCrewType, " nurse", nurses, CommandFlags.None);
		if (nurses.Count > 0)
		{
			gunner.ownedNurseUnit = nurses[0];
		}
	}
}
