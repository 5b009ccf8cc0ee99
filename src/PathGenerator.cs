using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Finds the route a driver follows. A request is answered at once: the route is in currentPath,
/// PathValid turns true and pathReady is raised.
/// </summary>
internal abstract class PathGenerator
{
	internal enum Result
	{
		None,
		Complete,
		Partial,
		Failed
	}

	internal Action pathReady;

	internal List<Vec2> currentPath = new List<Vec2>();

	internal bool PathValid { get; private set; }

	internal bool PathSearchInProgress { get; private set; }

	internal Result PathResult { get; private set; }

	internal void RequestPath(Vector3 from, Vector3 to, BlockMap.EBlockFlag blockOverride, float maxRange = -1f)
	{
		PathSearchInProgress = true;
		PathResult = FindPath((Vec2)from, (Vec2)to, blockOverride, maxRange, currentPath);
		PathSearchInProgress = false;
		Complete();
	}

	/// <summary>
	/// No search: the driver builds its route from the command itself (a spline, the group's path
	/// or a straight move).
	/// </summary>
	internal void Bypass()
	{
		currentPath.Clear();
		PathResult = Result.Complete;
		Complete();
	}

	internal void Reset()
	{
		currentPath.Clear();
		PathValid = false;
		PathSearchInProgress = false;
		PathResult = Result.None;
	}

	/// <summary>
	/// Whether the unit may stand at pos, with the flags of blockOverride lifted.
	/// </summary>
	internal abstract bool RequestPosition(Vector3 pos, BlockMap.EBlockFlag blockOverride);

	/// <summary>
	/// Whether the unit's footprint at pos is free of exactly these flags.
	/// </summary>
	internal abstract bool RequestPositionWithFlags(Vector3 pos, BlockMap.EBlockFlag flags);

	/// <summary>
	/// The last point the unit can reach on the straight walk from from toward to.
	/// </summary>
	internal abstract Vec2 RequestProjectedPosition(Vec2 from, Vec2 to, BlockMap.EBlockFlag blockOverride);

	protected abstract Result FindPath(Vec2 from, Vec2 to, BlockMap.EBlockFlag blockOverride, float maxRange, List<Vec2> path);

	private void Complete()
	{
		PathValid = true;
		if (pathReady != null)
		{
			pathReady();
		}
	}
}
