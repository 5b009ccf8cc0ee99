using System;
using System.Collections.Generic;

/// <summary>
/// Final objective: hold against the last counter-attack. The enemy groups of objective 4 are
/// shown and attack the player's core; when they reach it the mission stops its far tank sounds.
/// Wiping them all out completes the objective, losing the core fails it.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj4 : ObjectiveLogic
{
	private Addon2_US03_Saipan m;

	private readonly List<UnitGroup> attackerGroups = new List<UnitGroup>();

	private UnitGroup coreGroup;

	private bool finished;

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.fourthObjective = objective;
		coreGroup = GetUnitGroup("G_player1_Core");
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj4") && unitGroup.GetActiveUnitCount(true) > 0
				&& unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
			{
				unitGroup.ShowUnitGroup(true);
				unitGroup.AttackMoveToPoint(MissionHelper.GetUnitsCenter(coreGroup.units));
				attackerGroups.Add(unitGroup);
			}
		}
		objective.AddMarker(MissionHelper.GetUnitsCenter(coreGroup.units), MarkerType.Defend, MarkerSize.Large);
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (unit.unitGroup != null && attackerGroups.Contains(unit.unitGroup))
		{
			m.obj4_attackersArrived = true;
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (finished)
		{
			return;
		}
		if (wipedGroup == coreGroup)
		{
			finished = true;
			m.OnObjectiveFailed(objective);
		}
		else if (attackerGroups.Remove(wipedGroup) && attackerGroups.Count == 0)
		{
			finished = true;
			m.OnObjectiveCompleted(objective);
		}
	}
}
