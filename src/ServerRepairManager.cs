/// <summary>
/// Repair vehicle weapon: it keeps no stock itself, but sends out engineer crews to a stationary
/// target that needs repair (a damaged unit, or a broken bridge or pontoon).
/// </summary>
public class ServerRepairManager : ServerWeapon
{
	private ServerUnit target = null;

	/// <summary>
	/// Calls back every engineer this unit sent and clears the processed mark, so the next ready
	/// tick sends engineers again.
	/// </summary>
	internal override void Reset()
	{
		for (int i = 0, m = unit.ownedEngineerUnits.Count; i < m; i++)
		{
			ServerSupplyManager.ResetEngineer(unit, unit.ownedEngineerUnits[i]);
		}
		gunner.CurrentCommand.supplyProcessed = false;
		target = null;
	}

	private void Stop()
	{
		Reset();
		gunner.CompleteCommand();
	}

	internal override void ServerUpdate()
	{
		if (!unit.IsAlive() || !IsOperational() || !gunner.CurrentCommand.IsValid())
		{
			Reset();
			return;
		}
		if (!IsReadyToShoot())
		{
			// A unit that can neither work nor move while it has a target drops the order.
			if (target != null && !unit.CanMove())
			{
				Reset();
				gunner.CompleteCommand(true);
			}
			else
			{
				Reset();
			}
			return;
		}
		if (unit.state.currentDriverState.velocity.magnitude != 0 || unit.state.currentDriverState.turningSpeed != 0)
		{
			Reset();
			return;
		}
		target = gunner.CurrentCommand.TargetUnit;
		if (target == null)
		{
			Stop();
			return;
		}
		// A target that another unit's engineer already works on is left to it.
		if (target.repairerUnit != null)
		{
			if (target.repairerUnit.parentSupplyUnit != unit)
			{
				Stop();
			}
			return;
		}
		if (target.NeedRepair(unit.state.player))
		{
			ServerSupplyManager.IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteRepair, unit.prototype.engineerCrewType, " engineer", unit.ownedEngineerUnits, CommandFlags.None);
		}
		else
		{
			Stop();
		}
	}
}
