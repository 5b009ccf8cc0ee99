/*
 * Converts server units to their client units at construction and drops any that have none. It
 * then hands that list and the target position to InGameUI, which inserts a queued group command.
 */
using UnityEngine;
using System.Collections.Generic;

class OnInsertQueuedGroupCommandEvent : ServerEvent
{
	List<Unit> unitList;
	Vector3 targetPosition;

	internal OnInsertQueuedGroupCommandEvent(List<ServerUnit> serverUnitList, Vector3 targetPosition)
	{
		unitList = new List<Unit>();
		foreach (ServerUnit serverUnit in serverUnitList)
		{
			if (serverUnit.clientUnit != null)
				unitList.Add(serverUnit.clientUnit);
		}
		this.targetPosition = targetPosition;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.InsertQueuedGroupCommand(unitList, targetPosition);
	}
}
