using System.Collections.Generic;

/// <summary>
/// A point of a patrol network, with the nodes a patrol may go on to from it. Its location's name
/// contains "patrolNode" and ends in "_" and the node's name; the path from node A to node B is
/// P_A_out_B.
/// </summary>
public class PatrolGraphNode
{
	internal string name;

	internal List<PatrolGraphNode> availableNodes = new List<PatrolGraphNode>();

	internal PatrolGraphNode(string name)
	{
		this.name = name;
	}

	internal void AddAvailableNode(List<PatrolGraphNode> nodes)
	{
		availableNodes.AddRange(nodes);
	}
}
