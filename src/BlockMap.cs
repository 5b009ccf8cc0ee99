using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The movement grid of a level: one EBlockFlag cell per surface map cell, the map centred on the
/// world origin (cell 0 is the corner at minus half the map on x and z). A position is free for a
/// unit when no cell under its footprint carries any of the unit's restriction flags.
/// </summary>
[Serializable]
public class BlockMap
{
	/// <summary>
	/// The low eight bits are the cell's stored restrictions (the part a native blockmap takes);
	/// the bits above them are further marks. Bridges rely on the low values: 1|2|4 closes a cell
	/// to all ground units, and a deck keeps only Dynamic, Unit and Road (mask 176).
	/// </summary>
	[Flags]
	public enum EBlockFlag
	{
		None = 0,
		RestrictInfantry = 1 << 0,
		RestrictLightVehicle = 1 << 1,
		RestrictHeavyVehicle = 1 << 2,
		DeepWater = 1 << 3,
		Dynamic = 1 << 4,
		Unit = 1 << 5,
		RestrictWatercraft = 1 << 6,
		Road = 1 << 7,
		MapEdge = 1 << 8,
		Ice = 1 << 9,
		AllowVTOLsHalf = 1 << 10,
		AllowVTOLsOnly = 1 << 11,
		AllowTanksOnly = 1 << 12,
		AllowShipsOnly = 1 << 13,
		AllowSubmarinesOnly = 1 << 14,
		AllowInfantryOnly = 1 << 15,
		DebployableUnit = 1 << 16,
		UserCacheEnd = 1 << 17,
		IllegalFlag = 1 << 18,

		// Names the movement classes use for the same restrictions.
		Infantry = RestrictInfantry,
		Car = RestrictLightVehicle,
		HeavyVehicle = RestrictHeavyVehicle,
		RestrictArmored = RestrictHeavyVehicle,
		RestrictVehicle = RestrictLightVehicle | RestrictHeavyVehicle,
		Ground = DeepWater,
		Land = RestrictWatercraft,
		Water = RestrictWatercraft,
		RestrictAllInfantry = RestrictInfantry | AllowInfantryOnly,
		RestrictAll = RestrictInfantry | RestrictLightVehicle | RestrictHeavyVehicle | RestrictWatercraft | AllowVTOLsHalf | AllowVTOLsOnly,
		AllAndPass = Dynamic | Unit,
		Null = None,
		Player1 = RestrictInfantry,
		UnitCommandType_MoveToPoint = RestrictLightVehicle | RestrictHeavyVehicle,
		EnemyAt7 = RestrictInfantry | RestrictLightVehicle | RestrictHeavyVehicle
	}

	/// <summary>
	/// A connected part of the map: area 0 holds the cells closed to everything, a portal's area
	/// the cells under that portal (a bridge or gate).
	/// </summary>
	[Serializable]
	public class BlockMapArea
	{
		public Vec2 center;
		[NonSerialized]
		internal ServerPortal portal;
		public int blockCount;

		internal bool hasPortal { get { return portal != null; } }
	}

	public int sizeX;
	public int sizeZ;
	public float blockSize;
	public EBlockFlag[] map;
	[NonSerialized]
	internal byte[] areaMap;
	[NonSerialized]
	internal List<BlockMapArea> areas;
	[NonSerialized]
	internal bool runtime;
	[NonSerialized]
	internal List<Rect> debugBlocks = new List<Rect>();

	/// <summary>
	/// width and height are in cells, blockSize is the world size of one cell.
	/// </summary>
	public BlockMap(float width, float height, float blockSize, bool runtime)
	{
		sizeX = (int)width;
		sizeZ = (int)height;
		this.blockSize = blockSize;
		this.runtime = runtime;
		map = new EBlockFlag[sizeX * sizeZ];
	}

	internal BlockMap Clone()
	{
		BlockMap clone = (BlockMap)MemberwiseClone();
		clone.map = (EBlockFlag[])map.Clone();
		clone.areaMap = areaMap == null ? null : (byte[])areaMap.Clone();
		clone.areas = areas == null ? null : new List<BlockMapArea>(areas);
		clone.debugBlocks = new List<Rect>();
		return clone;
	}

	internal void InitRuntime()
	{
		runtime = true;
		debugBlocks.Clear();
	}

	// Cell of a world position; false when it lies off the map.
	internal bool WorldToBlock(Vec2 pos, out int x, out int z)
	{
		x = Mathf.FloorToInt(pos.x / blockSize + sizeX * 0.5f);
		z = Mathf.FloorToInt(pos.z / blockSize + sizeZ * 0.5f);
		return x >= 0 && z >= 0 && x < sizeX && z < sizeZ;
	}

	// World position of a cell's centre.
	internal Vec2 BlockToWorld(int x, int z)
	{
		return new Vec2((x + 0.5f - sizeX * 0.5f) * blockSize, (z + 0.5f - sizeZ * 0.5f) * blockSize);
	}

	// The cells under a footprint of the given size (its width) centred on pos, clipped to the map.
	// A footprint always covers at least the cell under pos.
	void GetFootprint(Vec2 pos, float size, out int x0, out int z0, out int x1, out int z1)
	{
		float half = Mathf.Max(size * 0.5f, 0f);
		x0 = Mathf.FloorToInt((pos.x - half) / blockSize + sizeX * 0.5f);
		z0 = Mathf.FloorToInt((pos.z - half) / blockSize + sizeZ * 0.5f);
		x1 = Mathf.Max(x0, Mathf.CeilToInt((pos.x + half) / blockSize + sizeX * 0.5f) - 1);
		z1 = Mathf.Max(z0, Mathf.CeilToInt((pos.z + half) / blockSize + sizeZ * 0.5f) - 1);
	}

	/// <summary>
	/// True when every cell under the footprint is on the map and carries none of the flags.
	/// </summary>
	internal bool IsBLockFree(Vec2 pos, float size, EBlockFlag flags)
	{
		int x0, z0, x1, z1;
		GetFootprint(pos, size, out x0, out z0, out x1, out z1);
		if (x0 < 0 || z0 < 0 || x1 >= sizeX || z1 >= sizeZ)
		{
			return false;
		}
		for (int z = z0; z <= z1; z++)
		{
			for (int x = x0; x <= x1; x++)
			{
				if ((map[z * sizeX + x] & flags) != 0)
				{
					return false;
				}
			}
		}
		return true;
	}

	internal void MarkBlockmap(Vec2 pos, float size, EBlockFlag flags)
	{
		SetFlags(pos, size, flags, true);
	}

	internal void UnmarkBlockmap(Vec2 pos, float size, EBlockFlag flags)
	{
		SetFlags(pos, size, flags, false);
	}

	void SetFlags(Vec2 pos, float size, EBlockFlag flags, bool set)
	{
		int x0, z0, x1, z1;
		GetFootprint(pos, size, out x0, out z0, out x1, out z1);
		for (int z = Mathf.Max(z0, 0); z <= Mathf.Min(z1, sizeZ - 1); z++)
		{
			for (int x = Mathf.Max(x0, 0); x <= Mathf.Min(x1, sizeX - 1); x++)
			{
				if (set)
					map[z * sizeX + x] |= flags;
				else
					map[z * sizeX + x] &= ~flags;
			}
		}
	}

	// A fallen tree no longer closes its cell to ground units.
	internal void UnmarkTreeOnBlockmap(Tree tree)
	{
		UnmarkBlockmap((Vec2)tree.transform.position, blockSize, EBlockFlag.RestrictInfantry | EBlockFlag.RestrictVehicle);
	}

	/// <summary>
	/// Sets MapEdge on the cells outside the current level limits and clears it inside. Limits only
	/// grow, so an update after an increase (grown) only clears.
	/// </summary>
	internal void UpdateMapEdge(bool grown)
	{
		LevelLimits limits = MonoBehaviourSingletonEditMode<LevelLimits>.Instance;
		for (int z = 0; z < sizeZ; z++)
		{
			for (int x = 0; x < sizeX; x++)
			{
				int i = z * sizeX + x;
				if (limits.IsInside(BlockToWorld(x, z)))
					map[i] &= ~EBlockFlag.MapEdge;
				else if (!grown)
					map[i] |= EBlockFlag.MapEdge;
			}
		}
	}

	/// <summary>
	/// Snaps a position to the grid the unit's footprint lies on: the centre of a cell for an odd
	/// number of cells across, a cell corner for an even one.
	/// </summary>
	internal Vec2 SnapToBlock(Vec2 pos, float unitSize)
	{
		int cells = Mathf.Max(1, Mathf.RoundToInt(unitSize / blockSize));
		float offset = (cells % 2 == 1) ? 0.5f : 0f;
		float bx = Mathf.Floor(pos.x / blockSize + sizeX * 0.5f + 0.5f - offset) + offset;
		float bz = Mathf.Floor(pos.z / blockSize + sizeZ * 0.5f + 0.5f - offset) + offset;
		return new Vec2((bx - sizeX * 0.5f) * blockSize, (bz - sizeZ * 0.5f) * blockSize);
	}

	/// <summary>
	/// Walks from from toward to cell by cell and returns the last position where the footprint is
	/// free; from itself when the first step is already blocked.
	/// </summary>
	internal Vec2 ProjectPosition(Vec2 from, Vec2 to, float size, EBlockFlag flags)
	{
		Vec2 delta = to - from;
		int steps = Mathf.CeilToInt(delta.magnitude / blockSize);
		Vec2 last = from;
		for (int i = 1; i <= steps; i++)
		{
			Vec2 p = from + delta * ((float)i / steps);
			if (!IsBLockFree(p, size, flags))
			{
				break;
			}
			last = p;
		}
		return last;
	}

	/// <summary>
	/// The nearest cell centre (searched ring by ring, up to a quarter of the map away) where the
	/// footprint is free; from itself when it is free or nothing is found. A null map means the
	/// level's block map.
	/// </summary>
	internal static Vec2 FindNearestValidPoint(Vector3 from, float size, EBlockFlag flags, BlockMap blockMap)
	{
		if (blockMap == null)
		{
			blockMap = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap;
		}
		Vec2 start = (Vec2)from;
		if (blockMap.IsBLockFree(start, size, flags))
		{
			return start;
		}
		int cx, cz;
		blockMap.WorldToBlock(start, out cx, out cz);
		int maxRing = Mathf.Max(blockMap.sizeX, blockMap.sizeZ) / 4;
		for (int ring = 1; ring <= maxRing; ring++)
		{
			bool found = false;
			Vec2 best = start;
			float bestSqr = float.MaxValue;
			for (int z = cz - ring; z <= cz + ring; z++)
			{
				for (int x = cx - ring; x <= cx + ring; x++)
				{
					if (Mathf.Abs(x - cx) != ring && Mathf.Abs(z - cz) != ring)
						continue;
					Vec2 p = blockMap.BlockToWorld(x, z);
					float sqr = (p - start).sqrMagnitude;
					if (sqr < bestSqr && blockMap.IsBLockFree(p, size, flags))
					{
						best = p;
						bestSqr = sqr;
						found = true;
					}
				}
			}
			if (found)
			{
				return best;
			}
		}
		return start;
	}

	// Debug marks shown by the level validation.
	internal void MarkDebugBlock(Vec2 pos, float size)
	{
		debugBlocks.Add(new Rect(pos.x - size * 0.5f, pos.z - size * 0.5f, size, size));
	}

	internal void ClearDebugBlocks()
	{
		debugBlocks.Clear();
	}

	/// <summary>
	/// Splits the map into areas: area 0 is every cell closed to all movement (RestrictAll), then one
	/// area per portal prop over the cells it covers, then the 4-connected regions of the remaining
	/// cells. areaMap holds bytes, so regions past 255 share the last area.
	/// </summary>
	internal void GenerateAreaMap()
	{
		int n = sizeX * sizeZ;
		areaMap = new byte[n];
		areas = new List<BlockMapArea> { new BlockMapArea() };
		bool[] done = new bool[n];
		for (int i = 0; i < n; i++)
		{
			if ((map[i] & EBlockFlag.RestrictAll) == EBlockFlag.RestrictAll)
			{
				done[i] = true;
				areas[0].blockCount++;
			}
		}
		TerrainManager terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		if (terrain != null && terrain.surfaceMap != null && terrain.surfaceMap.propMap != null)
		{
			foreach (PropObject prop in terrain.surfaceMap.propMap.props)
			{
				if (!prop.portal || prop.dynamics == null || prop.dynamics.affectedBlocks == null || areas.Count > 255)
					continue;
				BlockMapArea area = new BlockMapArea { portal = prop.serverPortal };
				Vec2 sum = Vec2.zero;
				foreach (int block in prop.dynamics.affectedBlocks)
				{
					if (block < 0 || block >= n || done[block])
						continue;
					done[block] = true;
					areaMap[block] = (byte)areas.Count;
					sum += BlockToWorld(block % sizeX, block / sizeX);
					area.blockCount++;
				}
				if (area.blockCount == 0)
					continue;
				area.center = sum / area.blockCount;
				areas.Add(area);
			}
		}
		Stack<int> open = new Stack<int>();
		for (int seed = 0; seed < n; seed++)
		{
			if (done[seed])
				continue;
			int index = Mathf.Min(areas.Count, 255);
			BlockMapArea area = index < areas.Count ? areas[index] : new BlockMapArea();
			if (index == areas.Count)
				areas.Add(area);
			Vec2 sum = area.center * area.blockCount;
			done[seed] = true;
			open.Push(seed);
			while (open.Count > 0)
			{
				int i = open.Pop();
				int x = i % sizeX;
				int z = i / sizeX;
				areaMap[i] = (byte)index;
				sum += BlockToWorld(x, z);
				area.blockCount++;
				if (x > 0 && !done[i - 1]) { done[i - 1] = true; open.Push(i - 1); }
				if (x < sizeX - 1 && !done[i + 1]) { done[i + 1] = true; open.Push(i + 1); }
				if (z > 0 && !done[i - sizeX]) { done[i - sizeX] = true; open.Push(i - sizeX); }
				if (z < sizeZ - 1 && !done[i + sizeX]) { done[i + sizeX] = true; open.Push(i + sizeX); }
			}
			area.center = sum / area.blockCount;
		}
	}
}
