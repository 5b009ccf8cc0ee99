using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The server model of buildings and trenches: the firing positions (windows) that the soldiers
/// inside man, one soldier each, the points the building sees from, and where engineers and
/// soldiers get in. The model's transforms are found by name: "gunner" or "window" for firing
/// positions, "sight" for sight points, "repair" for engineer slots, "entrance" for entrances.
/// </summary>
public class BuildingServerModel : ServerModel
{
	internal List<ServerModel.GunnerPos> gunners = new List<ServerModel.GunnerPos>();

	internal List<ServerTransform> sightPoints = new List<ServerTransform>();

	internal override ServerModel Clone()
	{
		BuildingServerModel clone = new BuildingServerModel();
		var pairs = new Dictionary<ServerTransform, ServerTransform>();
		clone.prototype = prototype;
		clone.unit = unit;
		clone.serverSkeleton = CloneServerSkeleton(ref pairs);
		clone.hitProxy = hitProxy;
		foreach (ServerModel.GunnerPos gunner in gunners)
		{
			clone.gunners.Add(new ServerModel.GunnerPos(GetValueFromPairs(pairs, gunner.transform)));
		}
		foreach (ServerTransform sightPoint in sightPoints)
		{
			clone.sightPoints.Add(GetValueFromPairs(pairs, sightPoint));
		}
		foreach (ServerTransform engineerTransform in engineerTransforms)
		{
			clone.engineerTransforms.Add(GetValueFromPairs(pairs, engineerTransform));
		}
		foreach (ServerTransform entrance in entrances)
		{
			clone.entrances.Add(GetValueFromPairs(pairs, entrance));
		}
		return clone;
	}

	internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
	{
		if (tr.name.StartsWith("gunner") || tr.name.StartsWith("window"))
		{
			gunners.Add(new ServerModel.GunnerPos(CloneTransform(tr, ref s)));
		}
		else if (tr.name.StartsWith("sight"))
		{
			sightPoints.Add(CloneTransform(tr, ref s));
		}
		else if (tr.name.StartsWith("repair"))
		{
			engineerTransforms.Add(CloneTransform(tr, ref s));
		}
		else if (tr.name.StartsWith("entrance"))
		{
			entrances.Add(CloneTransform(tr, ref s));
		}
		else
		{
			return;
		}
		s.readonlyPosition = true;
		s.readonlyRotation = true;
	}

	/// <summary>
	/// A building's own weapon fires from its first firing position, or else from its centre.
	/// </summary>
	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		ServerTransform source = gunners.Count > 0 ? gunners[0].transform : serverSkeleton;
		weaponPosition = source.position;
		weaponRotation = source.rotation;
		return gunners.Count > 0;
	}

	/// <summary>
	/// The firing position the soldier mans, or -1.
	/// </summary>
	internal int GetCrewIndex(ServerUnit crewMember)
	{
		for (int i = 0; i < gunners.Count; i++)
		{
			if (gunners[i].crew == crewMember)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Where the soldier stands and faces at his firing position; false when he has none.
	/// </summary>
	internal bool GetWindowInfo(ServerUnit crewMember, ref Vector3 position, ref Angle yaw)
	{
		int index = GetCrewIndex(crewMember);
		if (index < 0)
		{
			return false;
		}
		position = gunners[index].transform.position;
		yaw = Angle.FromDegrees(gunners[index].transform.rotation.eulerAngles.y);
		return true;
	}

	/// <summary>
	/// Puts a soldier who is inside but not posted at a free firing position (one kept for him
	/// first), and frees the positions of soldiers who left or died.
	/// </summary>
	internal void OnCrewChanged()
	{
		List<ServerUnit> crew = unit.crewManager.units;
		foreach (ServerModel.GunnerPos gunner in gunners)
		{
			if (gunner.crew != null && (!crew.Contains(gunner.crew) || gunner.crew.isDead))
			{
				gunner.crew = null;
			}
		}
		foreach (ServerUnit member in crew)
		{
			if (member.isDead || GetCrewIndex(member) >= 0)
			{
				continue;
			}
			ServerModel.GunnerPos free = gunners.Find(g => g.crew == null && g.requiredCrew == member) ?? gunners.Find(g => g.crew == null && g.requiredCrew == null);
			if (free == null)
			{
				break;
			}
			free.crew = member;
		}
	}

	/// <summary>
	/// Moves the soldier to another firing position, when it is free.
	/// </summary>
	internal bool MoveCrewToPosition(ServerUnit crewMember, int index)
	{
		if (index < 0 || index >= gunners.Count || (gunners[index].crew != null && gunners[index].crew != crewMember))
		{
			return false;
		}
		int current = GetCrewIndex(crewMember);
		if (current >= 0)
		{
			gunners[current].crew = null;
		}
		gunners[index].crew = crewMember;
		return true;
	}

	/// <summary>
	/// Whether the player's team sees the building.
	/// </summary>
	internal bool isVisibleByPlayer(PlayerId player)
	{
		TeamId team = MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player);
		return (unit.state.canBeSeenByTeams & UnitProximitySystem.TeamIdToFlag(team)) != 0;
	}

	/// <summary>
	/// A destroyed building still updates while soldiers are posted in it, until they are out.
	/// </summary>
	internal bool RequiresDeadUpdate()
	{
		return gunners.Exists(g => g.crew != null);
	}

	internal override void ServerUpdate()
	{
		base.ServerUpdate();
		OnCrewChanged();
	}
}
