using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The spots that animal flocks flee from: impacts for a while, and moving units for as long as
/// they keep moving. Each node lives for its lifeTime unless its unit refreshes it.
/// </summary>
internal class FlockManager
{
	internal static readonly FlockManager instance = new FlockManager();

	internal readonly List<AntiGoalNode> antiGoalNodes = new List<AntiGoalNode>();

	private readonly Dictionary<Unit, AntiGoalNode> unitNodes = new Dictionary<Unit, AntiGoalNode>();

	internal void ClientStart()
	{
		antiGoalNodes.Clear();
		unitNodes.Clear();
	}

	internal void ClientUpdate()
	{
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.Values)
		{
			if (!unit || unit.isDead || !unit.state.currentDriverState.isMoving)
			{
				continue;
			}
			AntiGoalNode node;
			if (unitNodes.TryGetValue(unit, out node))
			{
				node.ResetLifeTimeAndSetPosition();
			}
			else
			{
				node = new AntiGoalNode(unit);
				unitNodes.Add(unit, node);
				antiGoalNodes.Add(node);
			}
		}
		float deltaTime = Time.deltaTime;
		for (int i = antiGoalNodes.Count - 1; i >= 0; i--)
		{
			AntiGoalNode node = antiGoalNodes[i];
			node.currentLifeTime -= deltaTime;
			if (node.currentLifeTime <= 0f)
			{
				antiGoalNodes.RemoveAt(i);
				if (node.unit != null)
				{
					unitNodes.Remove(node.unit);
				}
			}
		}
	}

	internal void TrampleFlock(Vector3 position, FlockTrampleType trampleType)
	{
		antiGoalNodes.Add(new AntiGoalNode(position, trampleType));
	}
}
