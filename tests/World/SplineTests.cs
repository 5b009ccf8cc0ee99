/*
 * Builds a spline with a plain child ahead of three SplineNode children. After ServerStart, its
 * spine must begin at the first node (x 0) and end at the last (x 20), whichever child comes
 * first.
 */
using UnityEngine;
using Xunit;

public class SplineTests
{
	[Fact]
	public void APathSplineRunsThroughEveryNodeWhenAnotherChildComesFirst()
	{
		// A map's path: a marker child ahead of its three nodes along x.
		var path = new GameObject("path");
		Spline spline = path.AddComponent<Spline>();
		new GameObject("marker").transform.parent = path.transform;
		for (int i = 0; i < 3; i++)
		{
			var node = new GameObject("node" + i);
			node.AddComponent<SplineNode>();
			node.transform.parent = path.transform;
			node.transform.position = new Vector3(10f * i, 0f, 0f);
		}
		spline.ServerStart();

		Assert.Equal(0f, spline.data.spine[0].point.x, 3);
		Assert.Equal(20f, spline.data.spine[spline.data.spine.Count - 1].point.x, 3);
	}
}
