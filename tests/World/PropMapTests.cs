/*
 * Places one crate prop in a PropMap's grid and checks that queries near its collision box find
 * it, while a query away from it does not.
 */
using UnityEngine;
using Xunit;

public class PropMapTests
{
	[Fact]
	public void PropsAreFoundInTheCellsTheirCollisionCovers()
	{
		// A 64 unit map gives 32 x 32 cells of 2 units; the crate's box spans x 3..6, z 4..5.
		var map = new PropMap();
		map.Init(64);
		var crate = new GameObject("crate");
		crate.transform.position = new Vector3(4.5f, 0f, 4.5f);
		var prop = new PropObject(crate) { prototype = new PropData() };
		prop.currentCollision = new PropHitBox { bounds = new[] { new Bounds(Vector3.zero, new Vector3(3f, 1f, 1f)) } };
		map.props.Add(prop);
		map.RequestUpdate(prop);
		map.ClientUpdate(false);

		Assert.Contains(prop, map.GetPropsAround(new Vector3(6.5f, 0f, 4.5f), 1f, false));
		// This query spans x 9.5 to 11.5, clear of the box that ends at x 6.
		Assert.Empty(map.GetPropsAround(new Vector3(10.5f, 0f, 4.5f), 1f, false));
		Assert.Empty(map.GetPropsAround(new Vector3(6.5f, 0f, 4.5f), 1f, true));
	}
}
