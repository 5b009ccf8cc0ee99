/*
 * Objective logic for DT2 whose location-entry handler singles out units owned by Player1.
 */
using System;
using UnityEngine;
using Kite;

[Serializable]
public class DT2_Obj1 : ObjectiveLogic
{
	public DT2_Obj1()
	{
	}

	public override void OnStart()
	{
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1)
		{
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
	}
}
