using System;
using System.Collections.Generic;

/// <summary>
/// Third objective: destroy the enemy groups of objective 3 while the allied convoy of
/// objective 3 survives. The text counts the destroyed groups against all of them; losing a
/// convoy group fails the objective as intercepted.
/// </summary>
[Serializable]
public class Addon2_JP03_Bataan_Obj3 : WipeOutGroupsObjective
{
	private Addon2_JP03_Bataan m;

	private List<UnitGroup> convoyGroups;

	private int groupCount;

	private bool finished;

	internal override string groupNameFilter { get { return "obj3"; } }

	public override void OnStart()
	{
		m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
		ShowEnemyGroups();
		convoyGroups = FindGroups(Unit.UnitAlignment.Allied);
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
		base.OnUnitGroupWipedOut(unitGroup);
	}

	internal override void OnEnemyGroupWipedOut()
	{
		UpdateObjectiveText("a2_jp03_obj2", groupCount - enemyGroups.Count, groupCount);
	}

	internal override void Complete()
	{
		finished = true;
		m.OnObjectiveCompleted(objective);
	}
}
