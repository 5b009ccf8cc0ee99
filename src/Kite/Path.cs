using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

namespace Kite
{
	/// <summary>
	/// A path search over the level's block map: A* from cell to cell (eight neighbours) where the
	/// unit's footprint is free of the movement flags, then the corners that a straight walk can skip
	/// are dropped. vectorPath runs from the start to the goal, or to the reached cell nearest the
	/// goal when the goal cannot be reached.
	/// </summary>
	internal class Path
	{
		[Flags]
		internal enum PathOptions
		{
			None = 0
		}

		internal const int resultComplete = 0;
		internal const int resultPartial = 1;
		internal const int resultFailed = 2;

		/// <summary>
		/// The map searched; null means the level's block map.
		/// </summary>
		internal BlockMap blockMap;

		internal List<Vec2> vectorPath = new List<Vec2>();

		/// <summary>
		/// resultComplete when the goal was reached, resultPartial when the path ends at the reached
		/// cell nearest to it, resultFailed when the start has no free cell.
		/// </summary>
		internal int result = resultFailed;

		private static readonly int[] neighbourX = { 1, -1, 0, 0, 1, 1, -1, -1 };
		private static readonly int[] neighbourZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

		private BlockMap Map
		{
			get
			{
				return blockMap ?? MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap;
			}
		}

		/// <summary>
		/// The flags that stop a unit of this type: its own restriction, the cells only other kinds
		/// may use, deep water for ground units, land for watercraft and the map edge; the flags in
		/// blockOverride are taken out. Aircraft are stopped by the map edge only.
		/// </summary>
		internal static BlockMap.EBlockFlag GetMovementFlags(UnitType type, BlockMap.EBlockFlag blockOverride)
		{
			BlockMap.EBlockFlag flags = BlockMap.EBlockFlag.MapEdge;
			switch (type)
			{
				case UnitType.Infantry:
					flags |= BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.AllowTanksOnly | BlockMap.EBlockFlag.AllowShipsOnly | BlockMap.EBlockFlag.AllowSubmarinesOnly | BlockMap.EBlockFlag.AllowVTOLsOnly;
					break;
				case UnitType.Vehicle:
					flags |= BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.AllowInfantryOnly | BlockMap.EBlockFlag.AllowShipsOnly | BlockMap.EBlockFlag.AllowSubmarinesOnly | BlockMap.EBlockFlag.AllowVTOLsOnly;
					break;
				case UnitType.Armor:
					flags |= BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.AllowInfantryOnly | BlockMap.EBlockFlag.AllowShipsOnly | BlockMap.EBlockFlag.AllowSubmarinesOnly | BlockMap.EBlockFlag.AllowVTOLsOnly;
					break;
				case UnitType.Aircraft:
					break;
				default:
					flags |= BlockMap.EBlockFlag.RestrictAll;
					break;
			}
			return flags & ~blockOverride;
		}

		/// <summary>
		/// As for the unit's type; watercraft are stopped by land instead of water, and amphibious
		/// units by neither.
		/// </summary>
		internal static BlockMap.EBlockFlag GetMovementFlags(ServerUnit unit, BlockMap.EBlockFlag blockOverride)
		{
			AuxiliaryType aux = unit.prototype.auxType;
			if (Utils.HasFlag(aux, AuxiliaryType.Watercraft))
			{
				return (BlockMap.EBlockFlag.RestrictWatercraft | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.AllowTanksOnly | BlockMap.EBlockFlag.AllowInfantryOnly | BlockMap.EBlockFlag.AllowVTOLsOnly) & ~blockOverride;
			}
			BlockMap.EBlockFlag flags = GetMovementFlags(unit.GetUnitType(), blockOverride);
			if (Utils.HasFlag(aux, AuxiliaryType.Amphibious))
			{
				flags &= ~BlockMap.EBlockFlag.DeepWater;
			}
			return flags;
		}

		/// <summary>
		/// Searches from from to to. A maxRange above 0 ends the path where it leaves that distance
		/// from the start; a limitRadius above 0 searches only the cells within it.
		/// </summary>
		internal void FindPath(Vec2 from, Vec2 to, float size, float maxRange, BlockMap.EBlockFlag flags, PathOptions options = PathOptions.None, float limitRadius = -1f)
		{
			BlockMap map = Map;
			vectorPath.Clear();
			int sx, sz, gx, gz;
			map.WorldToBlock(from, out sx, out sz);
			map.WorldToBlock(to, out gx, out gz);
			if (!IsCellFree(map, sx, sz, size, flags))
			{
				Vec2 start = BlockMap.FindNearestValidPoint((Vector3)from, size, flags, map);
				map.WorldToBlock(start, out sx, out sz);
				if (!IsCellFree(map, sx, sz, size, flags))
				{
					result = resultFailed;
					return;
				}
			}
			int count = map.sizeX * map.sizeZ;
			float[] cost = new float[count];
			int[] parent = new int[count];
			for (int i = 0; i < count; i++)
			{
				cost[i] = float.MaxValue;
				parent[i] = -1;
			}
			bool[] closed = new bool[count];
			var open = new PriorityQueue<int, float>();
			int startIdx = sz * map.sizeX + sx;
			int goalIdx = (gx >= 0 && gz >= 0 && gx < map.sizeX && gz < map.sizeZ) ? gz * map.sizeX + gx : -1;
			cost[startIdx] = 0f;
			open.Enqueue(startIdx, Heuristic(sx, sz, gx, gz));
			int best = startIdx;
			float bestDistance = Heuristic(sx, sz, gx, gz);
			float limitCells = limitRadius > 0f ? limitRadius / map.blockSize : float.MaxValue;
			while (open.Count > 0)
			{
				int idx = open.Dequeue();
				if (closed[idx])
				{
					continue;
				}
				closed[idx] = true;
				int x = idx % map.sizeX;
				int z = idx / map.sizeX;
				float distance = Heuristic(x, z, gx, gz);
				if (distance < bestDistance)
				{
					best = idx;
					bestDistance = distance;
				}
				if (idx == goalIdx)
				{
					break;
				}
				for (int n = 0; n < 8; n++)
				{
					int nx = x + neighbourX[n];
					int nz = z + neighbourZ[n];
					if (nx < 0 || nz < 0 || nx >= map.sizeX || nz >= map.sizeZ)
					{
						continue;
					}
					int nIdx = nz * map.sizeX + nx;
					if (closed[nIdx] || Heuristic(nx, nz, sx, sz) > limitCells || !IsCellFree(map, nx, nz, size, flags))
					{
						continue;
					}
					// A diagonal step may not cut the corner of a blocked cell.
					if (n >= 4 && (!IsCellFree(map, nx, z, size, flags) || !IsCellFree(map, x, nz, size, flags)))
					{
						continue;
					}
					float newCost = cost[idx] + (n >= 4 ? 1.41421356f : 1f);
					if (newCost < cost[nIdx])
					{
						cost[nIdx] = newCost;
						parent[nIdx] = idx;
						open.Enqueue(nIdx, newCost + Heuristic(nx, nz, gx, gz));
					}
				}
			}
			bool reached = best == goalIdx;
			result = reached ? resultComplete : resultPartial;
			var cells = new List<Vec2>();
			for (int idx = best; idx >= 0; idx = parent[idx])
			{
				cells.Add(map.BlockToWorld(idx % map.sizeX, idx / map.sizeX));
			}
			cells.Reverse();
			cells[0] = map.IsBLockFree(from, size, flags) ? from : cells[0];
			if (reached && map.IsBLockFree(to, size, flags))
			{
				cells[cells.Count - 1] = to;
			}
			if (cells.Count == 1)
			{
				cells.Add(cells[0]);
			}
			Smooth(map, cells, size, flags);
			if (maxRange > 0f)
			{
				CutAtRange(maxRange);
			}
		}

		/// <summary>
		/// The nearest point to pos where the footprint is free on the level's map and, when given, on
		/// the dynamic map too; pos itself when nothing is found.
		/// </summary>
		internal Vec2 FindNearestValidPoint(Vec2 pos, float size, BlockMap.EBlockFlag flags, BlockMap dynamicBlockMap)
		{
			BlockMap map = Map;
			if (IsFree(map, dynamicBlockMap, pos, size, flags))
			{
				return pos;
			}
			int cx, cz;
			map.WorldToBlock(pos, out cx, out cz);
			int maxRing = Mathf.Max(map.sizeX, map.sizeZ) / 4;
			for (int ring = 1; ring <= maxRing; ring++)
			{
				bool found = false;
				Vec2 best = pos;
				float bestSqr = float.MaxValue;
				for (int z = cz - ring; z <= cz + ring; z++)
				{
					for (int x = cx - ring; x <= cx + ring; x++)
					{
						if (Mathf.Abs(x - cx) != ring && Mathf.Abs(z - cz) != ring)
						{
							continue;
						}
						Vec2 p = map.BlockToWorld(x, z);
						float sqr = (p - pos).sqrMagnitude;
						if (sqr < bestSqr && IsFree(map, dynamicBlockMap, p, size, flags))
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
			return pos;
		}

		/// <summary>
		/// The last free point on the straight walk from from toward to.
		/// </summary>
		internal Vec2 ProjectToNearestValidPoint(Vec2 from, Vec2 to, float size, BlockMap.EBlockFlag flags)
		{
			return Map.ProjectPosition(from, to, size, flags);
		}

		private static bool IsFree(BlockMap map, BlockMap dynamicBlockMap, Vec2 pos, float size, BlockMap.EBlockFlag flags)
		{
			return map.IsBLockFree(pos, size, flags) && (dynamicBlockMap == null || dynamicBlockMap.IsBLockFree(pos, size, flags));
		}

		private static bool IsCellFree(BlockMap map, int x, int z, float size, BlockMap.EBlockFlag flags)
		{
			return x >= 0 && z >= 0 && x < map.sizeX && z < map.sizeZ && map.IsBLockFree(map.BlockToWorld(x, z), size, flags);
		}

		// Octile distance in cells.
		private static float Heuristic(int x, int z, int gx, int gz)
		{
			int dx = Math.Abs(x - gx);
			int dz = Math.Abs(z - gz);
			return Math.Max(dx, dz) + 0.41421356f * Math.Min(dx, dz);
		}

		// Keeps a corner only where the straight walk from the last kept point to the next one is
		// blocked.
		private void Smooth(BlockMap map, List<Vec2> cells, float size, BlockMap.EBlockFlag flags)
		{
			vectorPath.Add(cells[0]);
			int anchor = 0;
			for (int i = 2; i < cells.Count; i++)
			{
				if (!IsStraightFree(map, cells[anchor], cells[i], size, flags))
				{
					vectorPath.Add(cells[i - 1]);
					anchor = i - 1;
				}
			}
			vectorPath.Add(cells[cells.Count - 1]);
		}

		private static bool IsStraightFree(BlockMap map, Vec2 from, Vec2 to, float size, BlockMap.EBlockFlag flags)
		{
			Vec2 delta = to - from;
			int steps = Mathf.CeilToInt(delta.magnitude / (map.blockSize * 0.1f));
			for (int i = 1; i <= steps; i++)
			{
				if (!map.IsBLockFree(from + delta * ((float)i / steps), size, flags))
				{
					return false;
				}
			}
			return true;
		}

		private void CutAtRange(float maxRange)
		{
			Vec2 start = vectorPath[0];
			for (int i = 1; i < vectorPath.Count; i++)
			{
				if ((vectorPath[i] - start).magnitude > maxRange)
				{
					Vec2 inside = vectorPath[i - 1];
					Vec2 outside = vectorPath[i];
					float low = 0f;
					float high = 1f;
					for (int step = 0; step < 16; step++)
					{
						float mid = (low + high) * 0.5f;
						if ((inside + (outside - inside) * mid - start).magnitude > maxRange)
							high = mid;
						else
							low = mid;
					}
					vectorPath[i] = inside + (outside - inside) * low;
					vectorPath.RemoveRange(i + 1, vectorPath.Count - i - 1);
					result = resultPartial;
					return;
				}
			}
		}
	}
}
