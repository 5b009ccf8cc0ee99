using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Finnish reserves: the enemy groups named "Reserve" wait hidden at their places. When a
/// defence group ("DefenseGroup" in its name) calls for support, the nearest waiting reserve
/// comes out and attacks towards it; after helping it walks back and waits again. Waiting
/// reserves are shown only while a unit of the player is near them.
/// </summary>
public class Addon3_SU03_ReserveManager
{
	private const float visibilityRange = 150f;

	private readonly List<UnitGroup> waitingReserves = new List<UnitGroup>();

	private readonly Dictionary<UnitGroup, Vector3> homePositions = new Dictionary<UnitGroup, Vector3>();

	private readonly List<UnitGroup> defenseGroups = new List<UnitGroup>();

	private readonly List<UnitGroup> pendingCalls = new List<UnitGroup>();

	private static Mission mission
	{
		get { return MonoBehaviourSingleton<Mission>.instance; }
	}

	internal void OnStart()
	{
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetPlayerID() != PlayerId.Player2 || unitGroup.GetActiveUnitCount() <= 0)
			{
				continue;
			}
			if (unitGroup.name.Contains("Reserve"))
			{
				waitingReserves.Add(unitGroup);
				homePositions[unitGroup] = MissionHelper.GetUnitsCenter(unitGroup.units);
				unitGroup.ShowUnitGroup(false);
			}
			else if (unitGroup.name.Contains("DefenseGroup"))
			{
				defenseGroups.Add(unitGroup);
			}
		}
	}

	/// <summary>
	/// Each second one waiting call for support is answered, if a reserve is free.
	/// </summary>
	internal void OnUpdate()
	{
		if (pendingCalls.Count == 0 || waitingReserves.Count == 0)
		{
			return;
		}
		UnitGroup caller = pendingCalls[0];
		pendingCalls.RemoveAt(0);
		Vector3 target = MissionHelper.GetUnitsCenter(caller.units);
		UnitGroup reserve = null;
		float best = float.MaxValue;
		foreach (UnitGroup candidate in waitingReserves)
		{
			float distance = (homePositions[candidate] - target).sqrMagnitude;
			if (distance < best)
			{
				best = distance;
				reserve = candidate;
			}
		}
		waitingReserves.Remove(reserve);
		reserve.ShowUnitGroup(true);
		mission.AttackMoveToPoint(reserve.name, target, MoveMode.Normal, helper => OnUnitGroupFinishedHelping(helper));
	}

	internal void UpdateVisibility()
	{
		foreach (UnitGroup reserve in waitingReserves)
		{
			bool playerNear = false;
			foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
			{
				if (unit.state.player == PlayerId.Player1 && !unit.isDead && (unit.ServerPosition - homePositions[reserve]).magnitude < visibilityRange)
				{
					playerNear = true;
					break;
				}
			}
			reserve.ShowUnitGroup(playerNear);
		}
	}

	internal void OnDefenseGroupCalledForAirSupport(UnitGroup callerGroup)
	{
		if (defenseGroups.Contains(callerGroup) && !pendingCalls.Contains(callerGroup))
		{
			pendingCalls.Add(callerGroup);
		}
	}

	/// <summary>
	/// A reserve that has helped walks back to its place and waits for the next call.
	/// </summary>
	internal void OnUnitGroupFinishedHelping(UnitGroup helperGroup)
	{
		if (homePositions.ContainsKey(helperGroup) && !waitingReserves.Contains(helperGroup) && !helperGroup.isWipedOut)
		{
			mission.MoveToPoint(helperGroup, homePositions[helperGroup]);
			waitingReserves.Add(helperGroup);
		}
	}

	internal void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		waitingReserves.Remove(unitGroup);
		homePositions.Remove(unitGroup);
		defenseGroups.Remove(unitGroup);
		pendingCalls.Remove(unitGroup);
	}

	internal void OnUnitDied(ServerUnit unit)
	{
		if (unit.unitGroup != null && unit.unitGroup.GetActiveUnitCount() == 0)
		{
			OnUnitGroupWipedOut(unit.unitGroup);
		}
	}

	/// <summary>
	/// A plane of the player over a waiting reserve's place reveals that reserve.
	/// </summary>
	internal void OnAirCalled(ServerUnit unit)
	{
		if (unit.state.player != PlayerId.Player1)
		{
			return;
		}
		foreach (UnitGroup reserve in waitingReserves)
		{
			if ((unit.ServerPosition - homePositions[reserve]).magnitude < visibilityRange)
			{
				reserve.ShowUnitGroup(true);
			}
		}
	}
}
