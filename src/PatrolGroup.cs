using UnityEngine;
using Kite;

/// <summary>
/// A group that walks the patrol network on the path from its previous node to its current node,
/// and on arrival on to a random neighbour of that node other than the one it came from (back only
/// where there is no other way).
/// </summary>
public class PatrolGroup
{
	internal UnitGroup unitGroup;

	internal PatrolGraphNode previousNode;

	internal PatrolGraphNode currentNode;

	internal bool isActive;

	internal PatrolGroup(UnitGroup unitGroup, PatrolGraphNode previousNode, PatrolGraphNode currentNode)
	{
		this.unitGroup = unitGroup;
		this.previousNode = previousNode;
		this.currentNode = currentNode;
	}

	internal Vector3 GetCenter()
	{
		return UnitGroup.GetCenterPosOfUnits(unitGroup.units);
	}

	internal bool ContainsUnit(ServerUnit unit)
	{
		return unitGroup.units.Contains(unit);
	}

	internal void StartPatrol()
	{
		isActive = true;
		SendPatrolOnNextPath();
	}

	internal bool IsCurrentNodeReached(string locationName)
	{
		return locationName.Contains("patrolNode") && locationName.EndsWith("_" + currentNode.name);
	}

	internal void UpdatePatrolGroupNodes()
	{
		PatrolGraphNode from = previousNode;
		previousNode = currentNode;
		var choices = currentNode.availableNodes.FindAll(node => node != from && node != currentNode);
		if (choices.Count == 0)
		{
			choices = currentNode.availableNodes;
		}
		if (choices.Count > 0)
		{
			currentNode = choices[ServerRandom.Range(0, choices.Count)];
		}
	}

	internal void SendPatrolOnNextPath()
	{
		MonoBehaviourSingleton<Mission>.instance.MoveOnPath(unitGroup, "P_" + previousNode.name + "_out_" + currentNode.name, MoveMode.Patrol);
	}
}
