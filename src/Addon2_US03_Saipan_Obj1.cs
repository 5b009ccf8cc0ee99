using System;
using System.Collections.Generic;

/// <summary>
/// Objective 1: wipe out the enemy groups of this stage (named with "obj1_Beach"); with the last one
/// gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj1 : ObjectiveLogic
{
	private Addon2_US03_Saipan m;

	private readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.firstObjective = objective;
		m.playerStarterUnitCount = GetUnitGroup("G_player1_Core").GetActiveUnitCount(true, false);
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj1_Beach") && unitGroup.GetActiveUnitCount(true) > 0
				&& unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
			{
				unitGroup.ShowUnitGroup(true);
				enemyGroups.Add(unitGroup);
			}
		}
		objective.AddMarker(MissionHelper.GetUnitGroupsCenter(enemyGroups), MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (enemyGroups.Remove(wipedGroup) && enemyGroups.Count == 0)
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
