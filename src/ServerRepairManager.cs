using System.Collections.Generic;

/// <summary>
/// Repair vehicle weapon: it keeps no stock itself, but sends out engineer crews to a stationary
/// target that needs repair (a damaged unit, or a broken bridge or pontoon). The reinforce
/// manager does the same work with its own engineers, target check and order flag.
/// </summary>
public class ServerRepairManager : ServerWeapon
{
	private ServerUnit target = null;

	/// <summary>
	/// The engineers this unit sent out for this work, the end of their names and their order flags.
	/// </summary>
	internal virtual List<ServerUnit> ownedEngineers { get { return unit.ownedEngineerUnits; } }

	internal virtual string engineerNameSuffix { get { return " engineer"; } }

	internal virtual CommandFlags engineerFlags { get { return CommandFlags.None; } }

	/// <summary>
	/// The engineer that already works on the target for this work, if any.
	/// </summary>
	internal virtual ServerUnit GetEngineerAtWork(ServerUnit target)
	{
		return target.repairerUnit;
	}

	internal virtual bool NeedsWork(ServerUnit target)
	{
		return target.NeedRepair(unit.state.player);
	}

	/// <summary>
	/// Calls back every engineer this unit sent and clears the processed mark, so the next ready
	/// tick sends engineers again.
	/// </summary>
	internal override void Reset()
	{
		for (int i = 0, m = ownedEngineers.Count; i < m; i++)
		{
			ServerSupplyManager.ResetEngineer(unit, ownedEngineers[i]);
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
		ServerUnit engineerAtWork = GetEngineerAtWork(target);
		if (engineerAtWork != null)
		{
			if (engineerAtWork.parentSupplyUnit != unit)
			{
				Stop();
			}
			return;
		}
		if (NeedsWork(target))
		{
			ServerSupplyManager.IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteRepair, unit.prototype.engineerCrewType, engineerNameSuffix, ownedEngineers, engineerFlags);
		}
		else
		{
			Stop();
		}
	}
}
