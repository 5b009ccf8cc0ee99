using System.Collections.Generic;

/// <summary>
/// Repair vehicle weapon: it keeps no stock itself, but sends out engineer crews to a stationary
/// target that needs repair (a damaged unit, or a broken bridge or pontoon). The reinforce
/// manager does the same work with its own engineers, target check and order flag.
/// </summary>
public class ServerRepairManager : ServerSupplyManager
{
	/// <summary>
	/// The engineers this unit sent out for this work, the end of their names and their order flags.
	/// </summary>
	internal virtual List<ServerUnit> ownedEngineers { get { return unit.ownedEngineerUnits; } }

	internal virtual string engineerNameSuffix { get { return " engineer"; } }

	internal virtual CommandFlags engineerFlags { get { return CommandFlags.None; } }

	internal override IEnumerable<ServerUnit> sentCrews { get { return ownedEngineers; } }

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

	protected override void UpdateWork()
	{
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
		if (!TakeTarget())
		{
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
			IssueEngineer(unit, gunner, target, UnitCommandType.ExecuteRepair, unit.prototype.engineerCrewType, engineerNameSuffix, ownedEngineers, engineerFlags);
		}
		else
		{
			Stop();
		}
	}
}
