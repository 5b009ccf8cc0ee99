using System;
using System.Collections.Generic;

/// <summary>
/// Fourth objective: destroy the enemy groups of objective 4; the text counts the destroyed
/// groups, and with the last one gone the mission completes the objective.
/// </summary>
[Serializable]
public class Addon2_JP03_Bataan_Obj4 : ObjectiveLogic
{
	private Addon2_JP03_Bataan m;

	private readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	private int destroyedCount;

	public override void OnStart()
	{
		m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
		m.fourthObjective = objective;
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj4") && unitGroup.GetActiveUnitCount(true) > 0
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
		if (m.fourthObjective == objective && enemyGroups.Remove(unitGroup))
		{
			destroyedCount++;
			UpdateObjectiveText("a2_jp03_obj4", destroyedCount);
			if (enemyGroups.Count == 0)
			{
				m.OnObjectiveCompleted(objective);
			}
		}
	}
}
