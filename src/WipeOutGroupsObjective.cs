using System;
using System.Collections.Generic;

/// <summary>
/// An objective to wipe out enemy groups: at the start the groups with units left whose names
/// contain the objective's filter and that are enemies of Player1 are shown and kept, and an attack
/// marker is set at their centre; with the last of them wiped out the objective calls Complete.
/// Each objective gives its filter and what completing means for its mission.
/// </summary>
[Serializable]
public abstract class WipeOutGroupsObjective : ObjectiveLogic
{
	internal readonly List<UnitGroup> enemyGroups = new List<UnitGroup>();

	/// <summary>
	/// The part of the group names that marks the groups of this objective.
	/// </summary>
	internal abstract string groupNameFilter { get; }

	/// <summary>
	/// Tells the mission that the objective is completed.
	/// </summary>
	internal abstract void Complete();

	/// <summary>
	/// Called for each kept enemy group when it is wiped out, before the check for the last one.
	/// </summary>
	internal virtual void OnEnemyGroupWipedOut() { }

	public override void OnStart()
	{
		ShowEnemyGroups();
		objective.AddMarker(MissionHelper.GetUnitGroupsCenter(enemyGroups), MarkerType.Attack, MarkerSize.Large);
	}

	/// <summary>
	/// The groups of this objective with units left whose alignment to Player1 is the given one.
	/// </summary>
	internal List<UnitGroup> FindGroups(Unit.UnitAlignment alignment)
	{
		List<UnitGroup> groups = new List<UnitGroup>();
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains(groupNameFilter) && unitGroup.GetActiveUnitCount(true) > 0
				&& unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == alignment)
			{
				groups.Add(unitGroup);
			}
		}
		return groups;
	}

	/// <summary>
	/// Keeps the enemy groups of this objective as the ones to wipe out and shows them.
	/// </summary>
	internal void ShowEnemyGroups()
	{
		enemyGroups.AddRange(FindGroups(Unit.UnitAlignment.Enemy));
		foreach (UnitGroup unitGroup in enemyGroups)
		{
			unitGroup.ShowUnitGroup(true);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (enemyGroups.Remove(unitGroup))
		{
			OnEnemyGroupWipedOut();
			if (enemyGroups.Count == 0)
			{
				Complete();
			}
		}
	}
}
