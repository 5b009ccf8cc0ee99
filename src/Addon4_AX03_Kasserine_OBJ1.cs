using System;
using System.Collections.Generic;

/// <summary>
/// The first objective: wipe out the enemy groups of objective 1 ("obj1" in their names); with
/// the last one gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon4_AX03_Kasserine_OBJ1 : ObjectiveLogic
{
	private Addon4_AX03_Kasserine m;

	private readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	public override void OnStart()
	{
		m = (Addon4_AX03_Kasserine)MonoBehaviourSingleton<Mission>.instance;
		m.firstObjective = objective;
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj1") && unitGroup.GetActiveUnitCount(true) > 0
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

	public override void OnSkipObjective()
	{
		m.OnObjectiveCompleted(objective);
	}
}
