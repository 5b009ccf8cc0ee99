/*
 * Checks the Kite BlockMap: a marked footprint blocks only its own flag until unmarked, off-map
 * spots are blocked, and ProjectPosition stops short of a block.
 */
using Kite;
using Xunit;

public class BlockMapTests
{
	static BlockMap CreateMap()
	{
		// 64 x 64 cells of one world unit, centred on the origin.
		return new BlockMap(64f, 64f, 1f, true);
	}

	[Fact]
	public void AMarkedFootprintBlocksOnlyItsFlagsUntilUnmarked()
	{
		BlockMap map = CreateMap();
		// A footprint of 4 at (10, 10) covers (11, 9) for Unit only; a Dynamic query there and a
		// Unit query ten units away stay free.
		map.MarkBlockmap(new Vec2(10f, 10f), 4f, BlockMap.EBlockFlag.Unit);
		Assert.False(map.IsBLockFree(new Vec2(11f, 9f), 1f, BlockMap.EBlockFlag.Unit));
		Assert.True(map.IsBLockFree(new Vec2(11f, 9f), 1f, BlockMap.EBlockFlag.Dynamic));
		Assert.True(map.IsBLockFree(new Vec2(20f, 10f), 4f, BlockMap.EBlockFlag.Unit));
		map.UnmarkBlockmap(new Vec2(10f, 10f), 4f, BlockMap.EBlockFlag.Unit);
		Assert.True(map.IsBLockFree(new Vec2(11f, 9f), 1f, BlockMap.EBlockFlag.Unit));
	}

	[Fact]
	public void PositionsOffTheMapAreNeverFree()
	{
		// x = 40 is past the half width of 32, so even the None flag finds it blocked.
		Assert.False(CreateMap().IsBLockFree(new Vec2(40f, 0f), 1f, BlockMap.EBlockFlag.None));
	}

	[Fact]
	public void ProjectingTowardABlockStopsBeforeIt()
	{
		BlockMap map = CreateMap();
		map.MarkBlockmap(new Vec2(10.5f, 0.5f), 1f, BlockMap.EBlockFlag.RestrictInfantry);
		Vec2 projected = map.ProjectPosition(new Vec2(0.5f, 0.5f), new Vec2(20.5f, 0.5f), 1f, BlockMap.EBlockFlag.RestrictInfantry);
		// The move runs straight at the block at x = 10.5, so it must halt just before.
		Assert.True(projected.x < 10f && projected.x > 8f);
		Assert.True(map.IsBLockFree(projected, 1f, BlockMap.EBlockFlag.RestrictInfantry));
	}
}
