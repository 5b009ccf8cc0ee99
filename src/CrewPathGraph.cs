using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A bi-directional graph constructed from the path node transforms in the level
/// </summary>
public class CrewPathGraph
{
	/// <summary>
	/// Root whose descendants are searched for path nodes; nodes keep references to the transforms,
	/// nothing is copied.
	/// </summary>
	protected Transform pathNodeRoot;

	/// <summary>
	/// Does not copy any of the transforms, just translates them into a list of nodes and connections
	/// </summary>
	public CrewPathGraph(Transform pathNodeRoot) {
		this.pathNodeRoot = pathNodeRoot;
		// Runs the virtual CreateGraph from the constructor, so an override sees only fields set
		// up to this point.
		CreateGraph();
	}

	// each element in the list corresponds to a distinct node and its unique connections
	public List<CrewPathGraphNode> Graph { get; protected set; }

	/// <summary>
	/// Automatically called in constructor
	/// </summary>
	protected virtual void CreateGraph() {
		// find all pathnodes by their name
		List<Transform> pathNodeTransforms = Utils.FindChildren(pathNodeRoot, "pathnode_n");

		// setup Graph
		Graph = new List<CrewPathGraphNode>();

		// generate nodes
		foreach (Transform pathNodeTransform in pathNodeTransforms) {
			// One entry per found transform; its links are computed from sibling names under that
			// transform's parent.
			Graph.Add(new CrewPathGraphNode(pathNodeTransform));
		}
	}
}
