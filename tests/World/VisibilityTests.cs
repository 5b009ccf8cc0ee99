/*
 * Checks line-of-sight cell collection on a flat 20 by 20 grid. Seen gathers the cells visible
 * from a fixed eye within a range, and the tests block sight through either the obstacle-height
 * array or the density array.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class VisibilityTests
{
	const int width = 20;

	// A flat 20 x 20 map without obstacles; the eye stands 2 units up in cell (10, 10).
	static float[] ground = new float[width * width];
	static float[] Open() { var v = new float[width * width]; for (int i = 0; i < v.Length; i++) v[i] = VisibilitySystem.noObstacle; return v; }
	static int Cell(float x, float z) { return VisibilitySystem.WorldToCell(width, new Kite.Vec2(x, z)); }

	static List<int> Seen(float[] vis, float[] density, float range)
	{
		var cells = new List<int>();
		VisibilitySystem.CollectVisibleCells(width, ground, vis, density, new Vector3(0.5f, 2f, 0.5f), range, cells);
		return cells;
	}

	[Fact]
	public void OpenGroundIsSeenOnlyWithinRange()
	{
		var seen = Seen(Open(), new float[width * width], 5f);
		Assert.Contains(Cell(3.5f, 0.5f), seen);
		Assert.Contains(Cell(0.5f, -3.5f), seen);
		Assert.DoesNotContain(Cell(7.5f, 0.5f), seen);
	}

	[Fact]
	public void WallHidesTheGroundBehindIt()
	{
		var vis = Open();
		// Column 12, rows 5 to 15, gets height 10. World x 2.5 falls in that column and stays
		// visible, while 5.5, in column 15, lies behind the wall.
		for (int z = 5; z <= 15; z++) vis[12 + z * width] = 10f;
		var seen = Seen(vis, new float[width * width], 8f);
		Assert.Contains(Cell(2.5f, 0.5f), seen);
		Assert.DoesNotContain(Cell(5.5f, 0.5f), seen);
		Assert.Contains(Cell(-5.5f, 0.5f), seen);
	}

	[Fact]
	public void DenseCoverStopsSightButThinVegetationDoesNot()
	{
		var density = new float[width * width];
		for (int x = 12; x <= 14; x++) density[x + 10 * width] = 1.8181819f;
		// The dense band covers columns 12 to 14, so x 5.5 in column 15 is hidden. x -5.5 in
		// column 4 is still seen past the thin band in columns 6 to 8.
		for (int x = 6; x <= 8; x++) density[x + 10 * width] = 0.2f;
		var seen = Seen(Open(), density, 8f);
		Assert.Contains(Cell(2.5f, 0.5f), seen);
		Assert.DoesNotContain(Cell(5.5f, 0.5f), seen);
		Assert.Contains(Cell(-5.5f, 0.5f), seen);
	}
}
