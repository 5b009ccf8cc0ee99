using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The soldiers inside a building fighting as one: every few frames the building lists the
/// enemies it sees (and the target it was ordered to attack), the soldiers' gunners offer to
/// engage them from the firing positions that reach them, and the building gives each enemy its
/// best offer, sending the soldier to that position.
/// </summary>
internal class BuildingGroup
{
	/// <summary>
	/// A set of firing positions (indices into the building's positions).
	/// </summary>
	internal class GunnerPositions
	{
		private readonly List<int> positions = new List<int>();

		internal int Count
		{
			get { return positions.Count; }
		}

		internal void AddPosition(int position)
		{
			if (!positions.Contains(position))
			{
				positions.Add(position);
				positions.Sort();
			}
		}

		internal bool IsPositionValid(int position)
		{
			return positions.Contains(position);
		}

		/// <summary>
		/// The first position after the given one (-1 for the first), or -1 at the end.
		/// </summary>
		internal int GetNextValidPosition(int after)
		{
			foreach (int position in positions)
			{
				if (position > after)
				{
					return position;
				}
			}
			return -1;
		}
	}

	/// <summary>
	/// An enemy (or an ordered ground target when unit is null) and the offers to engage it.
	/// </summary>
	internal class HostileProximity
	{
		internal class EngageCandidate
		{
			internal ServerUnit unit;
			internal int gunnerID;
			internal float priority;
			internal int searchPosition;
			internal float distanceSqr;
			internal GunnerPositions positions;

			internal EngageCandidate(ServerUnit unit, int gunnerID, float priority, int searchPosition, float distanceSqr, GunnerPositions positions)
			{
				this.unit = unit;
				this.gunnerID = gunnerID;
				this.priority = priority;
				this.searchPosition = searchPosition;
				this.distanceSqr = distanceSqr;
				this.positions = positions;
			}
		}

		internal ServerUnit unit;

		private Vector3 _position;

		internal Vector3 position
		{
			get { return unit != null ? unit.ServerPosition : _position; }
			set { _position = value; }
		}

		/// <summary>
		/// Ordered by the player (or the mission) rather than found by the building.
		/// </summary>
		internal bool explicite;

		/// <summary>
		/// A forced attack: the soldiers keep to it whatever else comes near.
		/// </summary>
		internal bool manual;

		internal UnitCommand command;

		internal UnitCommandType commandType = UnitCommandType.AttackUnit;

		internal GunnerPositions accessiblePositions = new GunnerPositions();

		internal List<EngageCandidate> candidates = new List<EngageCandidate>();
	}

	// The soldiers offer to engage once in this many frames, spread over the buildings.
	private const int updateInterval = 5;

	// A firing position covers this half angle in front of it (degrees).
	private const float positionHalfAngle = 75f;

	internal ServerUnit unit;

	internal List<HostileProximity> hostiles = new List<HostileProximity>();

	internal Dictionary<ServerUnit, HostileProximity> unitsWithTarget = new Dictionary<ServerUnit, HostileProximity>();

	internal List<ServerUnit> units
	{
		get { return unit.crewManager.units; }
	}

	private BuildingServerModel Model
	{
		get { return unit.serverModel as BuildingServerModel; }
	}

	internal void ServerStart(ServerUnit building)
	{
		unit = building;
	}

	internal bool DoesUpdateInThisFrame()
	{
		return (MonoBehaviourSingleton<GameLogic>.instance.frameCount + unit.unitIdx) % updateInterval == 0;
	}

	/// <summary>
	/// In an update frame the soldiers have made their offers during their own updates; each
	/// enemy, the ordered one first and then the nearest, gets the best offer of a soldier who has
	/// none yet: the highest priority, then the nearest.
	/// </summary>
	internal void ServerUpdate()
	{
		if (unit.isDead || !DoesUpdateInThisFrame())
		{
			return;
		}
		unitsWithTarget.Clear();
		BuildingServerModel model = Model;
		foreach (HostileProximity hostile in hostiles)
		{
			HostileProximity.EngageCandidate best = null;
			foreach (HostileProximity.EngageCandidate candidate in hostile.candidates)
			{
				if (candidate.unit.isDead || unitsWithTarget.ContainsKey(candidate.unit))
				{
					continue;
				}
				if (best == null || candidate.priority > best.priority || (candidate.priority == best.priority && candidate.distanceSqr < best.distanceSqr))
				{
					best = candidate;
				}
			}
			if (best == null)
			{
				continue;
			}
			unitsWithTarget.Add(best.unit, hostile);
			if (model != null && best.searchPosition < 0)
			{
				for (int p = best.positions.GetNextValidPosition(-1); p >= 0; p = best.positions.GetNextValidPosition(p))
				{
					if (model.MoveCrewToPosition(best.unit, p))
					{
						break;
					}
				}
			}
			Gunner gunner = best.unit.GetGunner(best.gunnerID);
			if (gunner != null)
			{
				gunner.TargetHostile(hostile, hostile.explicite ? CommandAuthority.Unit : CommandAuthority.Group);
			}
		}
	}

	/// <summary>
	/// Lists the enemies for the next update frame: the building's ordered target, then the
	/// enemies near it that its player sees, nearest first, each with the firing positions that
	/// face it.
	/// </summary>
	internal void PostServerUpdate()
	{
		hostiles.Clear();
		if (unit.isDead)
		{
			return;
		}
		PlayerId player = unit.state.player;
		UnitCommand order = unit.currentCommand;
		if (order != null && (order.IsAttacking() || order.IsAttackingPoint()))
		{
			var ordered = new HostileProximity();
			ordered.unit = order.targetUnit;
			ordered.position = order.targetPoint;
			ordered.explicite = true;
			ordered.manual = order.forceCommand;
			ordered.command = order;
			ordered.commandType = order.commandType;
			AddHostile(ordered);
		}
		var enemies = new List<HostileProximity>();
		foreach (ServerUnit other in unit.proximity.proximityUnits)
		{
			if (other.IsDeadOrDestroyed || (order != null && other == order.targetUnit) || other.GetUnitAlignment(player) != Unit.UnitAlignment.Enemy || !other.IsVisible(player))
			{
				continue;
			}
			enemies.Add(new HostileProximity { unit = other });
		}
		Vector3 center = unit.ServerPosition;
		enemies.Sort((a, b) => (a.position - center).sqrMagnitude.CompareTo((b.position - center).sqrMagnitude));
		foreach (HostileProximity enemy in enemies)
		{
			AddHostile(enemy);
		}
	}

	private void AddHostile(HostileProximity hostile)
	{
		BuildingServerModel model = Model;
		int count = model != null ? model.gunners.Count : 0;
		for (int p = 0; p < count; p++)
		{
			if (ValidateGunnerDirection((Vec2)(hostile.position - model.gunners[p].transform.position), p))
			{
				hostile.accessiblePositions.AddPosition(p);
			}
		}
		hostiles.Add(hostile);
	}

	/// <summary>
	/// The place of a firing position (the building's centre when it has none).
	/// </summary>
	internal Vector3 GetGunnerPosition(int position)
	{
		BuildingServerModel model = Model;
		return model != null && position >= 0 && position < model.gunners.Count ? model.gunners[position].transform.position : unit.ServerPosition;
	}

	/// <summary>
	/// Whether a direction (relative to the position) lies in front of the firing position.
	/// </summary>
	internal bool ValidateGunnerDirection(Vec2 targetRel, int gunnerIdx)
	{
		BuildingServerModel model = Model;
		if (model == null || gunnerIdx < 0 || gunnerIdx >= model.gunners.Count || targetRel.sqrMagnitude == 0f)
		{
			return true;
		}
		Vec2 forward = Angle.FromDegrees(model.gunners[gunnerIdx].transform.rotation.eulerAngles.y).ToDir();
		return Vec2.Dot(forward, targetRel.normalized) >= Mathf.Cos(positionHalfAngle * Mathf.Deg2Rad);
	}

	/// <summary>
	/// The direction a soldier inside faces: that of his firing position, or the building's.
	/// </summary>
	internal Vec2 GetCrewUnitDir(ServerUnit crewMember)
	{
		BuildingServerModel model = Model;
		int index = model != null ? model.GetCrewIndex(crewMember) : -1;
		return index >= 0 ? Angle.FromDegrees(model.gunners[index].transform.rotation.eulerAngles.y).ToDir() : unit.ServerYaw.ToDir();
	}

	/// <summary>
	/// The firing positions free for a newcomer (target is the unit asking, or null).
	/// </summary>
	internal int GetNumOfGoodPositions(ServerUnit target)
	{
		BuildingServerModel model = Model;
		if (model == null)
		{
			return 0;
		}
		int count = 0;
		foreach (ServerModel.GunnerPos gunner in model.gunners)
		{
			if (gunner.crew == null || gunner.crew == target)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Whether a free firing position faces the target and is within range of it.
	/// </summary>
	internal bool HasFreePositionsAgainstTarget(ServerUnit target, float range)
	{
		BuildingServerModel model = Model;
		if (model == null)
		{
			return false;
		}
		for (int p = 0; p < model.gunners.Count; p++)
		{
			Vector3 delta = target.ServerPosition - model.gunners[p].transform.position;
			if (model.gunners[p].crew == null && delta.sqrMagnitude <= range * range && ValidateGunnerDirection((Vec2)delta, p))
			{
				return true;
			}
		}
		return false;
	}
}
