/*
 * Holds the reserve groups and forwards wipe-outs, finished-helping events, visibility checks and
 * initialization to every one of them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReserveGroupManager
{
	public ReserveGroupManager()
	{
		reserveGroups = new List<ReserveGroup>();
	}

	private List<ReserveGroup> reserveGroups;
	
	public void Add(ReserveGroup reserveGroup)
	{
		var groupList = new List<ReserveGroup>();
		groupList.Add(reserveGroup);
		Add(groupList);
	}
	
	public void Add(List<ReserveGroup> newReserveGroups)
	{
		reserveGroups.AddRange(newReserveGroups);
	}

	public void HandleReserveGroupFinishedHelping(UnitGroup helperGroup)
	{
		foreach (var reserveGroup in reserveGroups)
		{
			// Every reserve group is asked, but only one whose dictionary holds helperGroup sends
			// it back.
			reserveGroup.OnReserveGroupFinishedHelping(helperGroup);
		}
	}

	public void HandleReserveGroupWipedOut(UnitGroup wipedGroup)
	{
		// Iterates backward so that removing a reserve group whose dictionary has emptied does not
		// skip the next one. A removed group no longer gets visibility updates.
		for (int i = reserveGroups.Count - 1; i >= 0; i--)
		{
			var reserveGroup = reserveGroups[i];
			reserveGroup.OnReserveGroupWipedOut(wipedGroup);
			if (reserveGroup.unitGroupDictionary.Count <= 0)
			{
				reserveGroups.Remove(reserveGroup);
			}
		}
	}

	public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
	{
		foreach (var reserveGroup in reserveGroups)
		{
			reserveGroup.UpdateVisibility(unitPos, triggerDistance);
		}
	}

	public void InitReserveGroups()
	{
		foreach (var reserveGroup in reserveGroups)
		{
			reserveGroup.Init();
		}
	}
}
