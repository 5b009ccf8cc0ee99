using System;

/// <summary>
/// Final objective: hold against the last counter-attack. The enemy groups of objective 4 are
/// shown and attack the player's core; when they reach it the mission stops its far tank sounds.
/// Wiping them all out completes the objective, losing the core fails it.
/// </summary>
[Serializable]
public class Addon2_US03_Saipan_Obj4 : WipeOutGroupsObjective
{
	private Addon2_US03_Saipan m;

	private UnitGroup coreGroup;

	private bool finished;

	internal override string groupNameFilter { get { return "obj4"; } }

	public override void OnStart()
	{
		m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
		m.fourthObjective = objective;
		coreGroup = GetUnitGroup("G_player1_Core");
		ShowEnemyGroups();
		foreach (UnitGroup unitGroup in enemyGroups)
		{
			unitGroup.AttackMoveToPoint(MissionHelper.GetUnitsCenter(coreGroup.units));
		}
		objective.AddMarker(MissionHelper.GetUnitsCenter(coreGroup.units), MarkerType.Defend, MarkerSize.Large);
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (unit.unitGroup != null && enemyGroups.Contains(unit.unitGroup))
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
		else
		{
			base.OnUnitGroupWipedOut(wipedGroup);
		}
	}

	internal override void Complete()
	{
		finished = true;
		m.OnObjectiveCompleted(objective);
	}
}
