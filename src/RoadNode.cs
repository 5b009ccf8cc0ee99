using UnityEngine;

/// <summary>
/// Road spline node component: the road's sideways offset, edge opacity and width at this node.
/// </summary>
[ExecuteInEditMode]
public class RoadNode : MonoBehaviour
{
	[System.Serializable]
	public class NodeProperties
	{
		public float offset;
		[Range(0.0f, 1.0f)]
		public float leftAlpha;
		[Range(0.0f, 1.0f)]
		public float rightAlpha;
		public float widthScale;

		/// <summary>
		/// Defaults are a centred road, opaque on both edges, at unit width.
		/// </summary>
		public NodeProperties()
		{
			offset = 0.0f;
			leftAlpha = rightAlpha = 1.0f;
			widthScale = 1.0f;
		}
	}

	public NodeProperties nodeProperties = new NodeProperties();
}
