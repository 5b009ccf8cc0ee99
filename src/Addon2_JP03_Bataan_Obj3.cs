using System;
using System.Collections.Generic;

/// <summary>
/// Third objective: destroy the enemy groups of objective 3 while the allied convoy of
/// objective 3 survives. The text counts the destroyed groups against all of them; losing a
/// convoy group fails the objective as intercepted.
/// </summary>
[Serializable]
public class Addon2_JP03_Bataan_Obj3 : ObjectiveLogic
{
	private Addon2_JP03_Bataan m;

	private readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	private readonly List<UnitGroup> convoyGroups = new List<UnitGroup>();

	private int groupCount;

	private bool finished;

	public override void OnStart()
	{
		m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (!unitGroup.name.Contains("obj3") || unitGroup.GetActiveUnitCount(true) <= 0)
			{
				continue;
			}
			Unit.UnitAlignment alignment = unitGroup.GetUnitGroupAlignment(PlayerId.Player1);
			if (alignment == Unit.UnitAlignment.Enemy)
			{
				unitGroup.ShowUnitGroup(true);
				enemyGroups.Add(unitGroup);
			}
			else if (alignment == Unit.UnitAlignment.Allied)
			{
				convoyGroups.Add(unitGroup);
			}
		}
		groupCount = enemyGroups.Count;
		UpdateObjectiveText("a2_jp03_obj2", 0, groupCount);
		objective.AddMarker(MissionHelper.GetUnitGroupsCenter(enemyGroups), MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (finished)
		{
			return;
		}
		if (convoyGroups.Contains(unitGroup))
		{
			finished = true;
			m.OnObjectiveFailed(objective, true);
			return;
		}
		if (enemyGroups.Remove(unitGroup))
		{
			UpdateObjectiveText("a2_jp03_obj2", groupCount - enemyGroups.Count, groupCount);
			if (enemyGroups.Count == 0)
			{
				finished = true;
				m.OnObjectiveCompleted(objective);
			}
		}
	}
}
