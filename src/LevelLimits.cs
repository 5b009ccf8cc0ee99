/*
 * Holds an ordered array of rectangular level bounds, an index to the current one, and child
 * TerrainArea strips drawn along rectangle edges. ServerStart resets to the first rect, and
 * IncreaseLevelLimits steps forward, refreshes visibility and block-map edges, and queues an
 * OnIncreaseLevelLimits event with GameLogic. UpdateAreas, run from ServerStart, OnLevelLoaded and
 * OnIncreaseLevelLimits, pushes the current rect into global shader vectors and rebuilds the
 * strips in blocks of four per rect. There is one block while playing, and in the editor one block
 * per rect plus one for inner limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

public class LevelLimits : MonoBehaviourSingletonEditMode<LevelLimits>
{
	[Serializable]
	public class LevelRect
	{
		/// <summary>
		/// 1000 &gt;&gt; 1 is 500, so the default rect spans -500..500 on both axes, a 1000 by 1000
		/// square around the origin.
		/// </summary>
		public int minX = -1000 >> 1;
		public int maxX = 1000 >> 1;
		public int minZ = -1000 >> 1;
		public int maxZ = 1000 >> 1;
		public Kite.Vec2 Center {
			get {
				// Example: minX -500 and maxX 501 give a center x of 0.5, Size 1001 and Extents
				// 500.5.
				return new Kite.Vec2((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f);
			}
		}
		public Kite.Vec2 Size {
			get {
				return new Kite.Vec2(maxX - minX, maxZ - minZ);
			}
		}
		public Kite.Vec2 Extents {
			get {
				return Size * 0.5f;
			}
		}
	}
	public enum LevelOrientation { Original, Rotated90, Rotated180, RotatedMinus90 }
	const int defaultWidth = 1000;
	const int defaultHeight = 1000;
	/// <summary>
	/// Used only in OnDrawGizmos, rounded up to whole units of padding on each side.
	/// </summary>
	const float levelLimitsFadeWidth = 20.0f; // We need at least LevelBorderVisionArea outside of the world.

	

	public LevelRect[] limits;
	public LevelRect[] innerLimits;
	public LevelOrientation levelOrientation;
	public int borderWidth = 1;
	/// <summary>
	/// Index into limits, kept within 0..limits.Length-1 by the guard in IncreaseLevelLimits.
	/// </summary>
	internal int currentLimits;
	LevelOrientation oldLevelOrientation;
	public Material material;
	MaterialPropertyBlock materialProperties;
	bool dirty;

	/// <summary>
	/// Strip block i occupies indices 4i..4i+3, in the order left, right, bottom, top.
	/// </summary>
	List<TerrainArea> areas = new List<TerrainArea> ();

	internal void ServerStart ()
	{
		currentLimits = 0;

		UpdateAreas();
	}

	[ContextMenu("Increase level limts")]
	internal void IncreaseLevelLimits ()
	{
		// At the last rect the call does nothing: no caches are touched and no event is queued.
		if (currentLimits < limits.Length-1)
		{
			currentLimits += 1;

            VisibilitySystem.InvalidateVisCache();
            MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.UpdateMapBorder();
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UpdateMapEdge (true);
            
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIncreaseLevelLimits());
		}
	}

	internal void OnIncreaseLevelLimits()
	{
		UpdateAreas();

		//RADAR
		MonoBehaviourSingleton<MiniMap>.instance.UpdateLevelEdge();
	}

	internal void OnLevelLoaded ()
	{
		MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.CreateMapBorder();
		MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.UpdateMapBorder();
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UpdateMapEdge (false);

		UpdateAreas();

		MonoBehaviourSingleton<MiniMap>.instance.UpdateLevelEdge();
	}

	internal LevelRect limitRect {
		get {
			return limits[currentLimits];
		}
	}

	internal bool IsInside (Kite.Vec2 pos)
	{
		var rect = limitRect;

		// Half-open test with min inclusive and max exclusive: for the default rect, x = -500 is
		// inside and x = 500 is outside.
		return pos.x >= rect.minX
			&& pos.x < rect.maxX
			&& pos.z >= rect.minZ
			&& pos.z < rect.maxZ;
	}

	// Level size can be reduced by the mod map, but the units will still stay within the level original area
	// because of pathfinding grid size.
	internal bool IsInsideInnner (Kite.Vec2 pos)
	{
		// Without inner limits there is no extra restriction, so every position passes.
		if (innerLimits == null || innerLimits.Length <= 0)
			return true;

		var rect = innerLimits[0];

		return pos.x >= rect.minX
			&& pos.x < rect.maxX
			&& pos.z >= rect.minZ
			&& pos.z < rect.maxZ;
	}

	public float maximumLevelExtent {
		get {
			var rect = limits [limits.Length - 1];
			// Largest absolute coordinate of the last rect, not the current one. Example: minX
			// -600, maxX 400, minZ -300, maxZ 500 gives 600.
			return Mathf.Max (Mathf.Max (-rect.minX, rect.maxX), Mathf.Max (-rect.minZ, rect.maxZ));
		}
	}

	internal float lastMaxSize {
		get {
			var rect = limits[limits.Length-1];

			// The longer side of the last rect: 1000 wide by 800 deep gives 1000.
			return Mathf.Max(rect.maxX - rect.minX, rect.maxZ - rect.minZ);
		}
	}

	internal Kite.Vec2 lastCenter {
		get {
			var rect = limits[limits.Length-1];
			
			return (new Kite.Vec2(rect.minX, rect.minZ) + new Kite.Vec2(rect.maxX, rect.maxZ)) * 0.5f;
		}
	}
	internal void UpdateShaderVariables ()
	{
		var rect = limitRect;
		Shader.SetGlobalVector("_LevelLimitsMin", new Vector3(rect.minX, 0, rect.minZ));
		Shader.SetGlobalVector("_LevelLimitsMax", new Vector3(rect.maxX, 0, rect.maxZ));
	}

	void UpdateAreas ()
	{
		UpdateShaderVariables();

		// Example: three limit rects plus inner limits need 16 strips in the editor but only 4
		// while playing.
		int areaCount = Application.isPlaying ? 4 : limits.Length * 4;

		if (!Application.isPlaying)
		{
			if (innerLimits != null && innerLimits.Length > 0)
			{
				areaCount += 4;
			}
		}

		// Assume areas are added to the end only

		if (areaCount < areas.Count)
		{
			// Surplus strips are destroyed from the tail and then removed, so the surviving blocks
			// keep their indices.
			for (int i = areaCount; i < areas.Count; i++)
			{
				DeleteArea(areas[i]);
			}

			areas.RemoveRange(areaCount, areas.Count-areaCount);
		}

		// areaCount and areas.Count only ever change in steps of four, so adding four at a time
		// stops exactly at areaCount.
		while (areas.Count < areaCount)
		{
			areas.Add(CreateArea());
			areas.Add(CreateArea());
			areas.Add(CreateArea());
			areas.Add(CreateArea());
		}

		// Instead of creating 8 meshes (4 for each map), we create just 4 which represent the current limits
		if (Application.isPlaying)
		{
			// In earlier version we were using current limits and inner limits. But now we are guarding inner limits. 
			if (innerLimits != null && innerLimits.Length > 0)
			{
				// While playing, the single block shows innerLimits[0] when present and the
				// current limit rect otherwise.
				UpdateLimits(innerLimits[0], 0);
			}
			else
			{
				UpdateLimits(limits[currentLimits], 0);
			}
		}
		else
		{
			for (int i = 0; i < limits.Length; i++)
			{
				UpdateLimits (limits[i], i);
			}
			if (innerLimits != null && innerLimits.Length > 0)
			{
				// The inner-limits block comes after every limit block, at block index
				// limits.Length.
				UpdateLimits(innerLimits[0], limits.Length);
			}
		}
	}

	internal void SetLevelBorderAlpha (float alpha)
	{
		// The property block is created once and reused. The alpha scales the material's own alpha
		// instead of replacing it (0.8 × 0.5 = 0.4), and only the renderers get the override, not
		// the material.
		if (materialProperties == null)
			materialProperties = new MaterialPropertyBlock ();

		var color = material.color;

		color.a = color.a * alpha;

		materialProperties.SetColor ("_Color", color);

		foreach (var area in areas)
		{
			area.meshRenderer.SetPropertyBlock (materialProperties);
		}
	}

	TerrainArea CreateArea()
	{
		var gameObject = new GameObject("LevelBorder");
		gameObject.transform.parent = transform;
		gameObject.transform.localPosition = Vector3.zero;
		gameObject.transform.localRotation = Quaternion.identity;
		// HideAndDontSave keeps the strips out of the hierarchy and out of saved scenes.
		gameObject.hideFlags = HideFlags.HideAndDontSave;

		var area = gameObject.AddComponent<TerrainArea>();
		area.material = material;
		return area;
	}

	void DeleteArea(TerrainArea area)
	{
		if (Application.isPlaying)
		{
			// Destroy is deferred and meant for play mode, while the editor path needs
			// DestroyImmediate.
			Destroy(area.gameObject);
		}
		else
		{
			DestroyImmediate(area.gameObject);
		}
	}

	void UpdateLimits (LevelRect rect, int i)
	{
		// Left and right strips span the full Z depth, and bottom and top are inset by borderWidth
		// on X so corners are not covered twice. With borderWidth 1 and x -500..500, left is
		// -500..-499, right is 499..500, and bottom and top run -499..499.
		var area = areas[i * 4 + 0];
		area.xmin = rect.minX;
		area.xmax = rect.minX + borderWidth;
		area.zmin = rect.minZ;
		area.zmax = rect.maxZ;
		area.UpdateMesh();

		area = areas[i * 4 + 1];
		area.xmin = rect.maxX - borderWidth;
		area.xmax = rect.maxX;
		area.zmin = rect.minZ;
		area.zmax = rect.maxZ;
		area.UpdateMesh();

		area = areas[i * 4 + 2];
		area.xmin = rect.minX + borderWidth;
		area.xmax = rect.maxX - borderWidth;
		area.zmin = rect.minZ;
		area.zmax = rect.minZ + borderWidth;
		area.UpdateMesh();

		area = areas[i * 4 + 3];
		area.xmin = rect.minX + borderWidth;
		area.xmax = rect.maxX - borderWidth;
		area.zmin = rect.maxZ - borderWidth;
		area.zmax = rect.maxZ;
		area.UpdateMesh();
	}

	public float gizmoHeight = 100.0f;

	void OnDrawGizmos ()
	{
		// Uses the last rect, grown by the fade width (-500 becomes -520), and draws four
		// zero-thickness boxes of gizmoHeight centred on the edge midpoints.
		var limit = limits[limits.Length-1];

		var rect = new LevelRect();
		rect.minX = limit.minX - Mathf.CeilToInt(LevelLimits.levelLimitsFadeWidth);
		rect.maxX = limit.maxX + Mathf.CeilToInt(LevelLimits.levelLimitsFadeWidth);
		rect.minZ = limit.minZ - Mathf.CeilToInt(LevelLimits.levelLimitsFadeWidth);
		rect.maxZ = limit.maxZ + Mathf.CeilToInt(LevelLimits.levelLimitsFadeWidth);

		var p0 = new Kite.Vec2(rect.minX, rect.minZ);
		var p1 = new Kite.Vec2(rect.maxX, rect.minZ);
		var p2 = new Kite.Vec2(rect.minX, rect.maxZ);
		var p3 = new Kite.Vec2(rect.maxX, rect.maxZ);

		Gizmos.color = new Color(0, 0, 0, 0.5f);
		Gizmos.DrawCube((p0+p1) * 0.5f, new Vector3(rect.Size.x, gizmoHeight, 0));
		Gizmos.DrawCube((p2+p3) * 0.5f, new Vector3(rect.Size.x, gizmoHeight, 0));

		Gizmos.DrawCube((p0+p2) * 0.5f, new Vector3(0, gizmoHeight, rect.Size.z));
		Gizmos.DrawCube((p1+p3) * 0.5f, new Vector3(0, gizmoHeight, rect.Size.z));
	}
}
