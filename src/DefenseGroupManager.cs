/*
 * Holds a list of DefenseGroup objects and forwards update, init, visibility, wipe-out,
 * air-support and unit-death events to them. InitDefenseGroups covers only the groups added before
 * it is called. An entry is dropped once its unit-group list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using Random = System.Random;

using UnityEngine;

public class DefenseGroupManager
{
	public DefenseGroupManager()
	{
		defenseGroups = new List<DefenseGroup>();
	}

	private List<DefenseGroup> defenseGroups;

	public void Update()
	{
		foreach (var defenseGroup in defenseGroups)
		{
			defenseGroup.Update();
		}
	}
	
	public void Add(List<DefenseGroup> newDefenseGroups)
	{
		defenseGroups.AddRange(newDefenseGroups);
	}

	public void Add(DefenseGroup newDefenseGroup)
	{
		var groupList = new List<DefenseGroup>();
		groupList.Add(newDefenseGroup);
		
		Add(groupList);
	}

	public void InitDefenseGroups()
	{		
		foreach (var defenseGroup in defenseGroups)
		{
			defenseGroup.Init();
		}
	}
	
	public void HandleDefenseGroupWipeOut(UnitGroup wipedGroup)
	{
		// Walks the list backward, so removing an emptied entry does not shift the items still to
		// be visited. Every entry receives the wipe call.
		for (int i = defenseGroups.Count - 1; i >= 0; i--)
		{
			var defenseGroup = defenseGroups[i];
			defenseGroup.OnDefenseGroupWipeOut(wipedGroup);
			if (defenseGroup.defenseGroups.Count <= 0)
			{
				defenseGroups.Remove(defenseGroup);
			}
		}
	}

	public void HandleDefenseGroupCalledForAirSupport(UnitGroup callerGroup)
	{
		foreach (var defenseGroup in defenseGroups)
		{
			// Only the first entry whose list contains the caller is notified; OnUnitDied stops at
			// its first match in the same way.
			if (defenseGroup.defenseGroups.Contains(callerGroup))
			{
				defenseGroup.OnDefenseGroupCalledForAirSupport(callerGroup);
				break;
			}
		}
	}

	public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
	{
		foreach (var defenseGroup in defenseGroups)
		{
			defenseGroup.UpdateVisibility(unitPos, triggerDistance);
		}
	}

	public void OnUnitDied(ServerUnit unit)
	{
		foreach (var defenseGroup in defenseGroups)
		{
			if (defenseGroup.ContainsUnit(unit))
			{
				defenseGroup.OnUnitDied(unit);
				break;
			}
		}
	}
}
