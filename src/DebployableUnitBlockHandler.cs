using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The ground that deployable units (foxholes) hold or have reserved while being dug: a circle
/// of the unit's size per unit, so no second one is placed over it.
/// </summary>
internal class DebployableUnitBlockHandler
{
	private struct BlockInfo
	{
		internal Vec2 center;
		internal float size;
	}

	private readonly Dictionary<ServerUnit, BlockInfo> blocks = new Dictionary<ServerUnit, BlockInfo>();

	internal void AddDeployableUnitBlockInfo(ServerUnit unit, Vector3 position, float size)
	{
		blocks[unit] = new BlockInfo { center = (Vec2)position, size = size };
	}

	internal void Remove(ServerUnit unit)
	{
		blocks.Remove(unit);
	}

	/// <summary>
	/// Whether a deployable of this size fits at position without overlapping the blocks of other
	/// units than self (null checks against all).
	/// </summary>
	internal bool IsBlockFree(ServerUnit self, Vector3 position, float size)
	{
		Vec2 center = (Vec2)position;
		foreach (KeyValuePair<ServerUnit, BlockInfo> entry in blocks)
		{
			if (entry.Key == self)
			{
				continue;
			}
			float minDistance = (entry.Value.size + size) * 0.5f;
			if ((entry.Value.center - center).sqrMagnitude < minDistance * minDistance)
			{
				return false;
			}
		}
		return true;
	}
}
