using System;
using System.Collections.Generic;

/// <summary>
/// First objective: hold both resupply areas. The enemy groups of objective 1 ("obj1" in their
/// names) attack the two attack locations; when all are wiped out the objective succeeds and
/// the mission plays the cutscene that leads to the second objective.
/// </summary>
[Serializable]
public class Addon3_FI02_Mannerheim_OBJ1 : ObjectiveLogic
{
	private Addon3_FI02_Mannerheim m;

	private readonly List<UnitGroup> attackerGroups = new List<UnitGroup>();

	private bool completed;

	public override void OnStart()
	{
		m = (Addon3_FI02_Mannerheim)MonoBehaviourSingleton<Mission>.instance;
		m.activeObjective = objective;
		m.lastObjectiveName = objective.objectiveLogic.GetType().ToString();
		objective.AddMarker("L_obj1_attackLoc_left", MarkerType.Defend, MarkerSize.Large);
		objective.AddMarker("L_obj1_attackLoc_right", MarkerType.Defend, MarkerSize.Large);
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj1") && unitGroup.GetActiveUnitCount(true) > 0
				&& unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
			{
				attackerGroups.Add(unitGroup);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (attackerGroups.Remove(wipedGroup) && attackerGroups.Count == 0)
		{
			Complete();
		}
	}

	public override void OnSkipObjective()
	{
		Complete();
	}

	private void Complete()
	{
		if (completed)
		{
			return;
		}
		completed = true;
		SetObjectiveSuccess();
		objective.RemoveMarkers();
		m.StartTimer("t_OBJ1CUTSCENE_FIRSTOBJECTIVEDONE", 2f);
		DestroyObjective();
	}
}
