/*
 * Captures the client unit at construction, or leaves the field null if there is none, and asks
 * InGameUI to remove that unit from group commands.
 */
using UnityEngine;

class OnRemoveUnitFromGroupCommandsEvent : ServerEvent
{
	Unit unit;

	internal OnRemoveUnitFromGroupCommandsEvent(ServerUnit serverUnit)
	{
		if (serverUnit.clientUnit != null)
			unit = serverUnit.clientUnit;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.RemoveUnitFromGroupCommands(unit);
	}
}
