using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fog of war. The level is a grid of 1 × 1 world unit cells (visMapWidth a side, centred on the
/// origin). Each server update every unit's sight points cast rays over the grid: a cell is seen
/// when its top rises above every obstacle between the eye and the cell, and the vegetation
/// density times the length crossed stays below 1. The vis height map gives an obstacle's absolute
/// height (100 means no obstacle, only the ground); a negative value marks cover whose depth is
/// the distance from which a unit inside can still be seen. A team sees what any of its units
/// sees, and nothing outside the current level limits. The cells a sight point sees are cached
/// with it until it moves to another cell or its range changes.
/// </summary>
public class VisibilitySystem : MonoBehaviourSingletonEditMode<VisibilitySystem>
{
	internal class UnitVisCache
	{
		internal float range = -1;
		internal int cell = -1;
		internal float eyeHeight;
		internal List<int> cells = new List<int>();
	}

	internal const float noObstacle = 100f;
	internal const float targetHeight = 1.5f;
	internal const int fogTextureScale = 4;

	internal int visMapWidth;
	internal int visMapSize;
	internal bool updatedThisFrame;

	private float[] groundHeights;
	private bool[] insideBorder;
	private int[][] teamStamps;
	private int stamp;
	private bool serverUpdated;
	private Texture2D fogTexture;
	private Color[] fogPixels;

	internal Texture Texture
	{
		get { return fogTexture; }
	}

	internal void InitSize()
	{
		visMapWidth = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth;
		visMapSize = visMapWidth * visMapWidth;
	}

	internal void ServerStart()
	{
		InitSize();
		teamStamps = new int[(int)TeamId.COUNT][];
		for (int i = 0; i < teamStamps.Length; ++i)
		{
			teamStamps[i] = new int[visMapSize];
		}
		// The maps start at 0, so with stamp 1 nothing is seen before the first server update.
		stamp = 1;
		int texWidth = Mathf.Max(1, visMapWidth / fogTextureScale);
		fogTexture = new Texture2D(texWidth, texWidth, TextureFormat.ARGB32, false, true);
		fogTexture.filterMode = FilterMode.Bilinear;
		fogPixels = new Color[texWidth * texWidth];
	}

	internal void ServerStartAfterTerrainManager()
	{
		groundHeights = new float[visMapSize];
		var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		for (int z = 0; z < visMapWidth; ++z)
		{
			for (int x = 0; x < visMapWidth; ++x)
			{
				groundHeights[x + z * visMapWidth] = terrain.SampleHeight(CellCenter(x, z));
			}
		}
		CreateMapBorder();
		UpdateMapBorder();
	}

	internal void CreateMapBorder()
	{
		if (visMapSize == 0) InitSize();
		insideBorder = new bool[visMapSize];
	}

	/// <summary>
	/// Marks the cells inside the current level limits; the others are never seen.
	/// </summary>
	internal void UpdateMapBorder()
	{
		var limits = MonoBehaviourSingletonEditMode<LevelLimits>.Instance;
		LevelLimits.LevelRect rect = limits && limits.limits != null && limits.limits.Length > 0 ? limits.limits[limits.currentLimits] : null;
		for (int z = 0; z < visMapWidth; ++z)
		{
			for (int x = 0; x < visMapWidth; ++x)
			{
				var c = CellCenter(x, z);
				insideBorder[x + z * visMapWidth] = rect == null || (c.x >= rect.minX && c.x <= rect.maxX && c.z >= rect.minZ && c.z <= rect.maxZ);
			}
		}
	}

	internal static void InvalidateVisCache()
	{
		var gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
		if (!gameLogic) return;
		foreach (var unit in gameLogic.unitsByIndex.Values)
		{
			unit.InvalidateVisCache();
		}
	}

	internal void ServerUpdate()
	{
		var gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
		var surfaceMap = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap;
		++stamp;
		foreach (var unit in gameLogic.activeServerUnits)
		{
			float range = unit.GetSightRange();
			if (range <= 0f) continue;
			var points = unit.GetSightPoints();
			if (points == null) continue;
			int[] marks = teamStamps[(int)unit.team];
			for (int i = 0; i < points.Length; ++i)
			{
				var cache = points[i].visCache;
				int cell = WorldToCell((Kite.Vec2)points[i].pos);
				if (cache.range != range || cache.cell != cell || cache.eyeHeight != points[i].pos.y)
				{
					cache.range = range;
					cache.cell = cell;
					cache.eyeHeight = points[i].pos.y;
					cache.cells.Clear();
					CollectVisibleCells(visMapWidth, groundHeights, surfaceMap.visHeightMap, surfaceMap.visDensityMap, points[i].pos, range, cache.cells);
				}
				for (int j = 0, n = cache.cells.Count; j < n; ++j)
				{
					marks[cache.cells[j]] = stamp;
				}
			}
		}
		serverUpdated = true;
	}

	internal void ClientUpdate()
	{
		updatedThisFrame = serverUpdated;
		serverUpdated = false;
		if (!updatedThisFrame || fogTexture == null) return;
		int[] marks = teamStamps[(int)MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayerTeam()];
		int texWidth = fogTexture.width;
		for (int z = 0; z < texWidth; ++z)
		{
			for (int x = 0; x < texWidth; ++x)
			{
				int seen = 0;
				for (int dz = 0; dz < fogTextureScale; ++dz)
				{
					for (int dx = 0; dx < fogTextureScale; ++dx)
					{
						int cell = (x * fogTextureScale + dx) + (z * fogTextureScale + dz) * visMapWidth;
						if (cell < visMapSize && marks[cell] == stamp) ++seen;
					}
				}
				fogPixels[x + z * texWidth] = new Color(1f, 1f, 1f, (float)seen / (fogTextureScale * fogTextureScale));
			}
		}
		fogTexture.SetPixels(fogPixels);
		fogTexture.Apply();
	}

	internal bool IsPointVisibleByTeam(Kite.Vec2 point, TeamId team)
	{
		if (teamStamps == null) return true;
		int cell = WorldToCell(point);
		return cell >= 0 && insideBorder[cell] && teamStamps[(int)team][cell] == stamp;
	}

	internal bool IsPointVisibleByPlayer(Kite.Vec2 point, PlayerId player)
	{
		return IsPointVisibleByTeam(point, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
	}

	internal bool IsPointVisibleByPlayer(Vector3 point, PlayerId player)
	{
		return IsPointVisibleByPlayer((Kite.Vec2)point, player);
	}

	internal bool IsPointVisibleByLocalPlayer(Vector3 point)
	{
		return IsPointVisibleByPlayer((Kite.Vec2)point, MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
	}

	internal int WorldToCell(Kite.Vec2 point)
	{
		return WorldToCell(visMapWidth, point);
	}

	internal static int WorldToCell(int width, Kite.Vec2 point)
	{
		int x = Mathf.FloorToInt(point.x + width * 0.5f);
		int z = Mathf.FloorToInt(point.z + width * 0.5f);
		if (x < 0 || z < 0 || x >= width || z >= width) return -1;
		return x + z * width;
	}

	private Kite.Vec2 CellCenter(int x, int z)
	{
		return new Kite.Vec2(x + 0.5f - visMapWidth * 0.5f, z + 0.5f - visMapWidth * 0.5f);
	}

	/// <summary>
	/// Casts rays from the eye to every cell on the edge of the range square and adds each cell
	/// within range that a ray reaches. A ray stops at the first cell whose accumulated density
	/// reaches 1; a cell is seen when its top is at or above the steepest obstacle slope so far.
	/// </summary>
	internal static void CollectVisibleCells(int width, float[] groundHeights, float[] visHeights, float[] visDensities, Vector3 eye, float range, List<int> cells)
	{
		int eyeCell = WorldToCell(width, (Kite.Vec2)eye);
		if (eyeCell < 0) return;
		var seen = new HashSet<int>();
		seen.Add(eyeCell);
		cells.Add(eyeCell);
		int r = Mathf.CeilToInt(range);
		int ex = eyeCell % width, ez = eyeCell / width;
		for (int i = -r; i <= r; ++i)
		{
			CastRay(width, groundHeights, visHeights, visDensities, eye, range, ex + i, ez - r, seen, cells);
			CastRay(width, groundHeights, visHeights, visDensities, eye, range, ex + i, ez + r, seen, cells);
			CastRay(width, groundHeights, visHeights, visDensities, eye, range, ex - r, ez + i, seen, cells);
			CastRay(width, groundHeights, visHeights, visDensities, eye, range, ex + r, ez + i, seen, cells);
		}
	}

	private static void CastRay(int width, float[] groundHeights, float[] visHeights, float[] visDensities, Vector3 eye, float range, int tx, int tz, HashSet<int> seen, List<int> cells)
	{
		float half = width * 0.5f;
		float dx = tx + 0.5f - half - eye.x;
		float dz = tz + 0.5f - half - eye.z;
		float length = Mathf.Sqrt(dx * dx + dz * dz);
		if (length < 1e-3f) return;
		dx /= length;
		dz /= length;
		float maxSlope = float.NegativeInfinity;
		float density = 0f;
		const float step = 0.5f;
		int lastCell = -1;
		for (float d = step; d <= range; d += step)
		{
			int x = Mathf.FloorToInt(eye.x + dx * d + half);
			int z = Mathf.FloorToInt(eye.z + dz * d + half);
			if (x < 0 || z < 0 || x >= width || z >= width) return;
			int cell = x + z * width;
			if (cell != lastCell)
			{
				lastCell = cell;
				float ground = groundHeights[cell];
				float vis = visHeights[cell];
				bool cover = vis < 0f;
				float top = ground + targetHeight;
				if ((top - eye.y) / d >= maxSlope && (!cover || d <= -vis) && seen.Add(cell))
				{
					cells.Add(cell);
				}
				float obstacle = (vis == noObstacle || cover) ? ground : Mathf.Max(ground, vis);
				maxSlope = Mathf.Max(maxSlope, (obstacle - eye.y) / d);
			}
			// Density is taken per length of ray, so a cell of density 1 stops sight once crossed.
			density += visDensities[cell] * step;
			if (density >= 1f) return;
		}
	}
}
