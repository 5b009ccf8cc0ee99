using System.Collections.Generic;

/// <summary>
/// Turns a move order given to several units at once into one movement group, so they keep a
/// formation. A queued (shift) order waits until every unit of it has finished its current order;
/// the interface shows it meanwhile as a queued group command.
/// </summary>
internal class GroupCommandQueue
{
	private class QueuedGroupCommand
	{
		internal List<ServerUnit> units;
		internal UnitCommand command;
	}

	private readonly List<QueuedGroupCommand> queued = new List<QueuedGroupCommand>();

	/// <summary>
	/// Starts or queues the group movement of the units that sender may control. Returns false
	/// when none remain, so the order is given to the units one by one.
	/// </summary>
	internal bool AddGroupMovement(List<int> unitIndices, UnitCommand command, PlayerId sender)
	{
		GameLogic gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
		var units = new List<ServerUnit>();
		foreach (int index in unitIndices)
		{
			ServerUnit unit;
			if (gameLogic.unitsByIndex.TryGetValue(index, out unit) && !unit.isDead && GameLogic.CanControl(unit, sender))
			{
				units.Add(unit);
			}
		}
		if (units.Count == 0)
		{
			return false;
		}
		if ((command.flags & CommandFlags.QueueCommand) != 0 && units.Exists(unit => unit.currentCommand != null))
		{
			queued.Add(new QueuedGroupCommand { units = units, command = command });
			gameLogic.AddEvent(new OnInsertQueuedGroupCommandEvent(units, command.targetPoint));
			return true;
		}
		foreach (ServerUnit unit in units)
		{
			RemoveUnitFromGroups(unit);
		}
		Start(units, command);
		return true;
	}

	/// <summary>
	/// The unit got an order of its own: it leaves the queued group commands.
	/// </summary>
	internal void RemoveUnitFromGroups(ServerUnit unit)
	{
		for (int i = queued.Count - 1; i >= 0; i--)
		{
			if (queued[i].units.Remove(unit))
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnRemoveQueuedGroupCommandEvent(unit));
				if (queued[i].units.Count == 0)
				{
					queued.RemoveAt(i);
				}
			}
		}
	}

	/// <summary>
	/// Starts, oldest first, the queued group commands whose units have all finished their orders
	/// (dead units drop out).
	/// </summary>
	internal void ServerUpdate()
	{
		for (int i = 0; i < queued.Count; i++)
		{
			QueuedGroupCommand entry = queued[i];
			entry.units.RemoveAll(unit => unit.isDead);
			if (entry.units.Exists(unit => unit.currentCommand != null))
			{
				continue;
			}
			queued.RemoveAt(i--);
			foreach (ServerUnit unit in entry.units)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnRemoveQueuedGroupCommandEvent(unit));
			}
			if (entry.units.Count > 0)
			{
				entry.command.flags &= ~CommandFlags.QueueCommand;
				Start(entry.units, entry.command);
			}
		}
	}

	private static void Start(List<ServerUnit> units, UnitCommand command)
	{
		MovementGroup group = command.commandType == UnitCommandType.Scatter ? MovementGroup.CreatePlayerScatter(units, command) : MovementGroup.CreatePlayerMovement(units, command);
		MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(group);
	}
}
