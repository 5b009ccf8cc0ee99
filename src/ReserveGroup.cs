/*
 * Tracks a set of unit groups together with the 2D center each had when it was added. Init hides
 * the groups, and they are revealed all at once. That happens the first time any of them comes
 * within the trigger distance, or when ForcedUpdateVisibility is called. A helper group that
 * finishes helping is attack-moved back to its recorded center.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class ReserveGroup
{
	public ReserveGroup()
	{
		unitGroupDictionary = new Dictionary<UnitGroup, Vec2>();
		isActive = false;
	}
	
	public Dictionary<UnitGroup, Vec2> unitGroupDictionary { get; private set; }

	public string reserveGroupName { get; private set; }
	
	public void OnReserveGroupFinishedHelping(UnitGroup helperGroup)
	{
		foreach (var unitGroup in unitGroupDictionary.Keys)
		{
			if (unitGroup == helperGroup)
			{
				MonoBehaviourSingleton<Mission>.instance.AttackMoveToPoint(helperGroup.name, (Vector3)unitGroupDictionary[unitGroup], MoveMode.EdgeWalk, null);
			}
		}
	}

	public void Add(List<UnitGroup> unitGroups)
	{
		foreach (var unitGroup in unitGroups)
		{
			// Dictionary.Add throws if the same unit group is added twice.
			unitGroupDictionary.Add(unitGroup, unitGroup.center);			
		}

		if (unitGroups.Count > 0)
		{
			// The first group's name must be at least 25 characters long, and its 25th character
			// becomes the suffix. A later Add with a non-empty list replaces the name.
			reserveGroupName = "ReserveGroup " + unitGroups[0].name.Substring(24, 1);
		}
	}

	public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
	{
		if (!isActive)
		{
			foreach (var unitGroup in unitGroupDictionary.Keys)
			{
				// The distance is measured between each group's 2D center and unitPos cast to
				// Vec2.
				if ((unitGroup.center - (Vec2)unitPos).magnitude < triggerDistance)
				{
					isActive = true;
					Debug.Log(string.Format("<color=yellow>{0} is visible from now on.</color>", reserveGroupName));
					break;
				}
			}

			if (isActive)
			{
				foreach (var unitGroup in unitGroupDictionary.Keys)
				{
					unitGroup.ShowUnitGroup(true);
				}
			}
		}
	}

	public void ForcedUpdateVisibility()
	{
		if (isActive) return;
		
		isActive = true;
		Debug.Log(string.Format("<color=yellow>{0} is visible from now on.</color>", reserveGroupName));
		foreach (var unitGroup in unitGroupDictionary.Keys)
		{
			unitGroup.ShowUnitGroup(true);
		}
	}
	
	/// <summary>
	/// Hides all unit groups of this reserve group
	/// </summary>
	public void Init()
	{
		foreach (var unitGroup in unitGroupDictionary.Keys)
		{
			unitGroup.ShowUnitGroup(false);
		}
		
		Debug.Log(string.Format("<color=green>{0}</color> has been initialized", reserveGroupName));
	}

	/// <summary>
	/// A one-way latch: once set, visibility is never checked again, and nothing clears it.
	/// </summary>
	private bool isActive;
	public void OnReserveGroupWipedOut(UnitGroup wipedGroup)
	{
		// Removing a group that is not in this reserve has no effect.
		unitGroupDictionary.Remove(wipedGroup);
		if (unitGroupDictionary.Count <= 0)
		{
			Debug.Log(string.Format("<color=magenta>All groups in {0} has been wiped out.</color>", reserveGroupName));
		}
	}
}
