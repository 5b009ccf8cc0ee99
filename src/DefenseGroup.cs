using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

/// <summary>
/// A set of hidden defending unit groups that hold their places. The whole set shows up once a
/// unit comes near any of them or one of them calls for air support; a group called out returns to
/// its place when its fight is over.
/// </summary>
public class DefenseGroup
{
	public DefenseGroup()
	{
		defenseGroups = new List<UnitGroup>();
		homePositions = new Dictionary<UnitGroup, Vec2>();
		calledGroups = new List<UnitGroup>();
	}

	public List<UnitGroup> defenseGroups { get; private set; }

	public string defenseGroupName { get; private set; }

	public int lostUnitCount { get; private set; }

	private Dictionary<UnitGroup, Vec2> homePositions;
	private List<UnitGroup> calledGroups;
	private bool isActive;

	/// <summary>
	/// Each group's place is its center when it is added; the set is named after the first group.
	/// </summary>
	public void Add(List<UnitGroup> unitGroups)
	{
		foreach (var unitGroup in unitGroups)
		{
			if (homePositions.ContainsKey(unitGroup))
			{
				continue;
			}
			defenseGroups.Add(unitGroup);
			homePositions.Add(unitGroup, unitGroup.center);
		}

		if (defenseGroupName == null && defenseGroups.Count > 0)
		{
			defenseGroupName = "DefenseGroup " + defenseGroups[0].name;
		}
	}

	/// <summary>
	/// Hides all groups of the set.
	/// </summary>
	public void Init()
	{
		foreach (var unitGroup in defenseGroups)
		{
			unitGroup.ShowUnitGroup(false);
		}
		Debug.Log(string.Format("<color=green>{0}</color> has been initialized", defenseGroupName));
	}

	/// <summary>
	/// A called group out of combat is sent back to its place and is no longer called.
	/// </summary>
	public void Update()
	{
		for (int i = calledGroups.Count - 1; i >= 0; i--)
		{
			var unitGroup = calledGroups[i];
			if (unitGroup.isGroupInCombat)
			{
				continue;
			}
			calledGroups.RemoveAt(i);
			unitGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.MoveToDefensePoint) { targetPoint = (Vector3)homePositions[unitGroup] });
		}
	}

	public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
	{
		if (isActive)
		{
			return;
		}
		if (defenseGroups.Any(g => (g.center - (Vec2)unitPos).magnitude < triggerDistance))
		{
			Activate();
		}
	}

	/// <summary>
	/// The caller is revealed with the whole set and counted as called until its fight is over.
	/// </summary>
	public void OnDefenseGroupCalledForAirSupport(UnitGroup callerGroup)
	{
		Activate();
		if (!calledGroups.Contains(callerGroup))
		{
			calledGroups.Add(callerGroup);
		}
	}

	public void OnDefenseGroupWipeOut(UnitGroup wipedGroup)
	{
		defenseGroups.Remove(wipedGroup);
		homePositions.Remove(wipedGroup);
		calledGroups.Remove(wipedGroup);
		if (defenseGroups.Count <= 0)
		{
			Debug.Log(string.Format("<color=magenta>All groups in {0} has been wiped out.</color>", defenseGroupName));
		}
	}

	public bool ContainsUnit(ServerUnit unit)
	{
		return defenseGroups.Any(g => g.HasUnit(unit));
	}

	/// <summary>
	/// A loss reveals the set, since it is under attack.
	/// </summary>
	public void OnUnitDied(ServerUnit unit)
	{
		lostUnitCount++;
		Activate();
	}

	private void Activate()
	{
		if (isActive)
		{
			return;
		}
		isActive = true;
		Debug.Log(string.Format("<color=yellow>{0} is visible from now on.</color>", defenseGroupName));
		foreach (var unitGroup in defenseGroups)
		{
			unitGroup.ShowUnitGroup(true);
		}
	}
}
