using System;
using System.Collections.Generic;

/// <summary>
/// Objective 3: wipe out the enemy groups of this stage (named with "obj3"); with the last one
/// gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj3 : ObjectiveLogic
{
	private Addon2_US03_Saipan m;

	private readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.thirdObjective = objective;
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj3") && unitGroup.GetActiveUnitCount(true) > 0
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
