using System;
using System.Collections.Generic;

/// <summary>
/// Second objective: clear the enemy groups of objective 2 ("obj2" in their names), which the
/// mission hid at the start; with the last one gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_JP03_Bataan_Obj2 : ObjectiveLogic
{
	private Addon2_JP03_Bataan m;

	private readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	public override void OnStart()
	{
		m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
		m.secondObjective = objective;
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj2") && unitGroup.GetActiveUnitCount(true) > 0
				&& unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
			{
				unitGroup.ShowUnitGroup(true);
				enemyGroups.Add(unitGroup);
			}
		}
		objective.AddMarker(MissionHelper.GetUnitGroupsCenter(enemyGroups), MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (enemyGroups.Remove(unitGroup) && enemyGroups.Count == 0)
		{
			m.OnObjectiveCompleted(objective);
		}
	}
}
