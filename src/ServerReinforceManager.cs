/// <summary>
/// Reinforcing vehicle weapon: it sends out engineer crews that reinforce a stationary target
/// (its hp above full, as far as the reinforce skill allows), with the Reinforce flag.
/// </summary>
public class ServerReinforceManager : ServerWeapon
{
	private ServerUnit target = null;

	/// <summary>
	/// Calls back every engineer this unit sent and clears the processed mark, so the next ready
	/// tick sends engineers again.
	/// </summary>
	internal override void Reset()
	{
		for (int i = 0, m = unit.ownedReinforceEngineerUnits.Count; i < m; i++)
		{
			ServerSupplyManager.ResetEngineer(unit, unit.ownedReinforceEngineerUnits[i]);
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
		if (target.reinforcerUnit != null)
		{
			if (target.reinforcerUnit.parentSupplyUnit != unit)
			{
				Stop();
			}
			return;
		}
		if (target.CanBeReinforced())
		{
			ServerSupplyManager.IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteRepair, unit.prototype.engineerCrewType, " reinforce engineer", unit.ownedReinforceEngineerUnits, CommandFlags.Reinforce);
		}
		else
		{
			Stop();
		}
	}
}
