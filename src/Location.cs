/*
 * Tracks a square trigger area of ±5 local units in X and Z around the transform and reports units
 * crossing it to Mission. Awake caches the transform matrices, pose, an axis-aligned rect and the
 * child renderers, so later checks use the pose from that moment. ServerStart hides the renderers
 * and sizes the per-player counters. ServerUpdate, only while activeLocation is set, recounts
 * units per player and compares each unit's containment with its location bit mask to raise
 * entered and left notifications.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Locations containing these features:
/// - checks if this location is entered by a unit
/// - checks if this location is left by a unit
/// - can be linked to the mission system
/// </summary>
[ExecuteInEditMode, SelectionBase]
public class Location : MonoBehaviour
{
	public bool activeLocation;
	/// <summary>
	/// Bits for this location. Each unit's locationMask holds the bits of locations it is flagged
	/// in, and tests use AND.
	/// </summary>
	[KiteSerializer.Transient] internal ulong locationMask;

	[KiteSerializer.Transient] internal Rect rect;
	[KiteSerializer.Transient] internal MeshRenderer[] meshRenderers;
	[KiteSerializer.Transient] internal string locationName;

	[KiteSerializer.Transient] internal Vector3 position;
	[KiteSerializer.Transient] internal Quaternion rotation;
	[KiteSerializer.Transient] Matrix4x4 worldToLocalMatrix;
	[KiteSerializer.Transient] Matrix4x4 localToWorldMatrix;

	internal List<int> playerUnitNum = new List<int>();
	[KiteSerializer.Transient] List<ServerUnit> enteredUnits = new List<ServerUnit>();
	[KiteSerializer.Transient] List<ServerUnit> leftUnits = new List<ServerUnit>();

	public void Awake()
	{
		// Built from position and scale only, ignoring rotation, and its y holds world Z. Example:
		// x 10 with scale 2 gives xMin 0 and xMax 20.
		rect = new Rect
		{
			xMin = transform.position.x - 5f * transform.localScale.x,
			xMax = transform.position.x + 5f * transform.localScale.x,
			yMin = transform.position.z - 5f * transform.localScale.z,
			yMax = transform.position.z + 5f * transform.localScale.z,
		};
		meshRenderers = GetComponentsInChildren<MeshRenderer>();

		position = transform.position;
		rotation = transform.rotation;
		worldToLocalMatrix = transform.worldToLocalMatrix;
		localToWorldMatrix = transform.localToWorldMatrix;
	}

	public void Start()
	{
		locationName = name;
	}

	internal void ServerStart()
	{
		ShowLocation(false);
		// initialize player unit numbers

		for (int i = 0, count = System.Enum.GetValues(typeof(PlayerId)).Length; i < count; ++i)
		{
			// One counter per PlayerId value, read by casting the player to int, so the list
			// covers indices 0 to count-1.
			playerUnitNum.Add(0);
		}
	}

	internal void ShowLocation(bool state)
	{
		foreach (var meshRenderer in meshRenderers)
		{
			meshRenderer.enabled = state;
		}
	}

	public void ServerUpdate()
	{
		if (!activeLocation)
		{
			return;
		}
		UpdateLocation();
	}

	internal int GetPlayerUnitNum(PlayerId player) {

		return playerUnitNum[(int)player];	
	}


    /// <summary>
    /// Tells if an object is inside this container
    /// </summary>
	internal bool IsInLocation(ServerUnit unit)
	{
		// Active locations answer from the mask set during the last UpdateLocation, so idle units
		// keep whatever flag they had before. Inactive locations test the position right away.
		if(activeLocation)
			return (unit.locationMask & locationMask) != 0;
		else
			return IsInLocation(unit.ServerPosition);
	}

	/// <summary>
	/// Tells if a position is inside this container
	/// </summary>
	/// <param name="position"></param>
	/// <returns></returns>
	internal bool IsInLocation(Vector3 position)
	{
		var positionVec2 = (Kite.Vec2) worldToLocalMatrix.MultiplyPoint3x4(position);
		// Uses a strict comparison, so points exactly on the edge are outside. Rotation and scale
		// come from the cached matrix, and height is dropped.
		return Mathf.Abs(positionVec2.x) < 5f && Mathf.Abs(positionVec2.z) < 5f;
	}

	internal Vector3[] GetWorldSpaceCorners()
	{
		var corners = new Vector3[4];
		var size = 5f;
		// Corners go around the square in order, starting from local (-5, -5).
		corners[0] = localToWorldMatrix.MultiplyPoint3x4(new Vector3(-1f, 0f, -1f)*size);
		corners[1] = localToWorldMatrix.MultiplyPoint3x4(new Vector3(-1f, 0f, 1f) *size);
		corners[2] = localToWorldMatrix.MultiplyPoint3x4(new Vector3(1f, 0f, 1f)  * size);
		corners[3] = localToWorldMatrix.MultiplyPoint3x4(new Vector3(1f, 0f, -1f) * size);
		return corners;
	}

	void UpdateLocation()
	{
		for (int i = 0, count = playerUnitNum.Count; i < count; ++i)
		{
			playerUnitNum[i] = 0;
		}

		enteredUnits.Clear();
		leftUnits.Clear();

		for (int i = 0, count = GameLogic.instance.activeServerUnits.Count; i < count; i++)
		{
			var unit = GameLogic.instance.activeServerUnits[i];

			// Excluded units are neither counted nor flagged.
			if (unit.HasOwner() || unit.isDead || unit.IsNeutralTarget() || unit.IsSupplyDepot() || 
				unit.IsExplosive() || unit.IsDestroyableObject())
				continue;

			bool currentInLocation = IsInLocation(unit.ServerPosition);
			// Idle units are still counted per player before the idle check skips their mask
			// update.
			if(currentInLocation)
				playerUnitNum[(int)unit.state.player]++;

			// Ignore idle units for GameEvents (skirmish)
			if (unit.IsIdle(UnitCommandType.Stop))
				continue;

			bool inLocation = (unit.locationMask & locationMask) != 0;
			if(currentInLocation && !inLocation)
			{
				enteredUnits.Add(unit);
				// The add and subtract act as setting and clearing the bits only because the
				// inLocation test guarantees the bits are clear or set, respectively.
				unit.locationMask += locationMask;
			}
			else if(!currentInLocation && inLocation)
			{
				leftUnits.Add(unit);
				unit.locationMask -= locationMask;
			}
		}

		// Notifications are sent after the scan. If a Mission handler deactivates the location,
		// the remaining notifications for this update are dropped, although the masks were already
		// changed.
		for (int i = 0, count = enteredUnits.Count; i < count; ++i)
		{
			Mission.instance.UnitEnteredLocation(locationName, enteredUnits[i]);
			if(!activeLocation) return;
		}

		for (int i = 0, count = leftUnits.Count; i < count; ++i)
		{
			Mission.instance.UnitLeftLocation(locationName, leftUnits[i]);
			if(!activeLocation) return;
		}
	}
}
