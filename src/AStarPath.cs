/*
 * Answers one ground unit's route and position queries from the level block map, sized to the unit
 * and filtered by its movement flags; FindPath copies the search's waypoints into the caller's
 * list and maps its result to Complete, Partial or Failed.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The ground units' routes: a block map search (Path) with the unit's size and movement flags.
/// </summary>
internal class AStarPath : PathGenerator
{
	private readonly ServerUnit unit;

	/// <summary>
	/// Reused by every search, so its vectorPath and result hold only the latest FindPath call.
	/// </summary>
	private readonly Path path = new Path();

	internal AStarPath(ServerUnit unit)
	{
		this.unit = unit;
	}

	private static BlockMap LevelBlockMap
	{
		get
		{
			return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap;
		}
	}

	internal override bool RequestPosition(Vector3 pos, BlockMap.EBlockFlag blockOverride)
	{
		return LevelBlockMap.IsBLockFree((Vec2)pos, unit.prototype.unitSize, Path.GetMovementFlags(unit, blockOverride));
	}

	/// <summary>
	/// Takes the flags as given, not merged with the unit's own movement flags.
	/// </summary>
	internal override bool RequestPositionWithFlags(Vector3 pos, BlockMap.EBlockFlag flags)
	{
		return LevelBlockMap.IsBLockFree((Vec2)pos, unit.prototype.unitSize, flags);
	}

	internal override Vec2 RequestProjectedPosition(Vec2 from, Vec2 to, BlockMap.EBlockFlag blockOverride)
	{
		return path.ProjectToNearestValidPoint(from, to, unit.prototype.unitSize, Path.GetMovementFlags(unit, blockOverride));
	}

	protected override Result FindPath(Vec2 from, Vec2 to, BlockMap.EBlockFlag blockOverride, float maxRange, List<Vec2> route)
	{
		path.FindPath(from, to, unit.prototype.unitSize, maxRange, Path.GetMovementFlags(unit, blockOverride));
		// Cleared first, so a reused list never keeps points from an earlier search.
		route.Clear();
		route.AddRange(path.vectorPath);
		switch (path.result)
		{
			case Path.resultComplete:
				return Result.Complete;
			case Path.resultPartial:
				return Result.Partial;
			// Any result code other than complete or partial counts as Failed.
			default:
				return Result.Failed;
		}
	}
}
