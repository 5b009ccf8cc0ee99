using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Routes of aircraft and ships that steer for themselves: a straight line to the target, cut at
/// maxRange when one is given. Every position is open to them.
/// </summary>
internal class AirPath : PathGenerator
{
	internal override bool RequestPosition(Vector3 pos, BlockMap.EBlockFlag blockOverride)
	{
		return true;
	}

	internal override bool RequestPositionWithFlags(Vector3 pos, BlockMap.EBlockFlag flags)
	{
		return true;
	}

	internal override Vec2 RequestProjectedPosition(Vec2 from, Vec2 to, BlockMap.EBlockFlag blockOverride)
	{
		return to;
	}

	protected override Result FindPath(Vec2 from, Vec2 to, BlockMap.EBlockFlag blockOverride, float maxRange, List<Vec2> path)
	{
		path.Clear();
		path.Add(from);
		Vec2 delta = to - from;
		if (maxRange > 0f && delta.magnitude > maxRange)
		{
			path.Add(from + delta.normalized * maxRange);
			return Result.Partial;
		}
		path.Add(to);
		return Result.Complete;
	}
}
