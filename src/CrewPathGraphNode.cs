/*
 * Wraps a path-node transform and, in the constructor, collects every sibling under the same
 * parent whose name contains an underscore followed by this node's number, which can include the
 * node itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class CrewPathGraphNode
{

	protected const int numberIndex = 10;
	protected const int connectionsIndex = 13;

	public HashSet<Transform> ConnectedNodes;
	public Transform Transform { get; protected set; }

	public CrewPathGraphNode(Transform Transform) {
		this.Transform = Transform;
		GenerateConnections();
	}

	private void GenerateConnections() {
		ConnectedNodes = new HashSet<Transform>();

		foreach(Transform tr in Transform.parent) {
			if (tr.name.Contains("_" + Number(Transform))) {
				ConnectedNodes.Add(tr);
			}
		}
	}

	public static int Number(Transform tr) {
		// Reads the name's eleventh character as a digit; a non-digit gives -1, and shorter names
		// throw.
		return (int)char.GetNumericValue(tr.name[numberIndex]);
	}

	public string Name {
		get { return Transform.name; }
		set { Transform.name = value; }
	}

	public Vector3 Position {
		get { return Transform.position; }
		private set { Transform.position = value; }
	}
}
