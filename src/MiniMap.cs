using System.Collections.Generic;
using Kite;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The minimap of the in-game interface: maps world positions onto the map image and back, turned
/// as the level's orientation turns the camera, keeps the pulsing warnings that players, missions
/// and attacks raise, and knows whether the cursor is over the map.
/// </summary>
public class MiniMap : MonoBehaviourSingleton<MiniMap>
{
	/// <summary>
	/// The map image; its RawImage shows the level's minimap texture.
	/// </summary>
	public GameObject map;
	/// <summary>
	/// The icon shown for a warning, placed under the map.
	/// </summary>
	public GameObject warningPrefab;
	public float warningDuration = 5f;
	/// <summary>
	/// The least time between two warnings of attacks on units.
	/// </summary>
	public float attackWarningInterval = 10f;

	/// <summary>
	/// World units per map unit.
	/// </summary>
	internal float minimapScale = 1f;
	internal Angle currentMapAngle;
	internal bool isInMinimapMode;

	class Warning
	{
		internal MinimapWarningType type;
		internal Vector3 position;
		internal PlayerId player;
		internal float endTime;
		internal GameObject icon;
	}

	List<Warning> warnings = new List<Warning>();
	Vec2 levelCenter;
	float lastAttackWarningTime = float.MinValue;

	RectTransform mapRect { get { return map.GetComponent<RectTransform>(); } }

	internal void ClientStart()
	{
		UpdateLevelEdge();
	}

	/// <summary>
	/// Fits the map to the level's largest area and turns it as the level is turned.
	/// </summary>
	internal void UpdateLevelEdge()
	{
		LevelLimits limits = MonoBehaviourSingletonEditMode<LevelLimits>.Instance;
		if (!limits || !map)
		{
			return;
		}
		levelCenter = limits.lastCenter;
		float mapSize = Mathf.Min(mapRect.rect.width, mapRect.rect.height);
		minimapScale = mapSize > 0f ? limits.lastMaxSize / mapSize : 1f;
		currentMapAngle = Angle.FromDegrees(90f * (int)limits.levelOrientation);
	}

	/// <summary>
	/// The point on the map, in the map's local space, of a world position.
	/// </summary>
	internal Vector2 WorldToMiniMap(Vector3 worldPosition)
	{
		Vec2 offset = Vec2.Rotate((Vec2)worldPosition - levelCenter, -currentMapAngle.degrees);
		return new Vector2(offset.x, offset.z) / minimapScale;
	}

	internal Vector3 MiniMapToWorld(Vector2 mapPosition)
	{
		Vec2 offset = Vec2.Rotate(new Vec2(mapPosition.x, mapPosition.y) * minimapScale, currentMapAngle.degrees);
		return TerrainManager.AlignToGroundOrWater(levelCenter + offset);
	}

	/// <summary>
	/// The world position under the cursor on the map.
	/// </summary>
	internal Vector3 GetWorldPositionFromMousePosition()
	{
		Vector2 local;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(mapRect, Input.mousePosition, null, out local);
		return MiniMapToWorld(local);
	}

	internal void RegisterWarning(MinimapWarningType type, Vector3 position, PlayerId player)
	{
		Warning warning = new Warning { type = type, position = position, player = player, endTime = Time.unscaledTime + warningDuration };
		if (warningPrefab && map)
		{
			warning.icon = Instantiate(warningPrefab);
			warning.icon.transform.SetParent(map.transform, false);
			warning.icon.transform.localPosition = WorldToMiniMap(position);
		}
		warnings.Add(warning);
	}

	/// <summary>
	/// Warns of an attack on a unit of the local player that the camera does not show, at most once
	/// an interval.
	/// </summary>
	internal void RegisterUnitAttacked(Unit unit)
	{
		if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer || Time.unscaledTime < lastAttackWarningTime + attackWarningInterval)
		{
			return;
		}
		lastAttackWarningTime = Time.unscaledTime;
		RegisterWarning(MinimapWarningType.PingAttack, unit.ServerPosition, unit.state.player);
	}

	internal void ClientUpdate()
	{
		isInMinimapMode = map && map.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(mapRect, Input.mousePosition, null);
		for (int i = warnings.Count - 1; i >= 0; i--)
		{
			if (Time.unscaledTime >= warnings[i].endTime)
			{
				if (warnings[i].icon)
				{
					Destroy(warnings[i].icon);
				}
				warnings.RemoveAt(i);
			}
		}
	}
}
