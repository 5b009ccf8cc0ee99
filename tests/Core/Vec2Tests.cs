using Kite;
using UnityEngine;
using Xunit;

public class Vec2Tests
{
	[Fact]
	public void RotatingForwardByAYawGivesThatYawsHeading()
	{
		// Locomotion turns (0, speed) by the unit's yaw; it must point where Angle.ToDir does.
		Vec2 rotated = Vec2.Rotate(Vec2.forward, 30f);
		Vec2 heading = Angle.FromDegrees(30f).ToDir();
		Assert.Equal(heading.x, rotated.x, 4);
		Assert.Equal(heading.z, rotated.z, 4);
		Assert.Equal(1f, Vec2.Rotate(Vec2.forward, 90f).x, 4);
	}

	[Fact]
	public void PerpendicularWithSignOneLiesOnTheSideOfAPositiveTurn()
	{
		// Path turns put their centre at Perpendicular(dir, sign of AngleBetween).
		Vec2 dir = new Vec2(3f, 4f).normalized;
		Assert.Equal(90f, Angle.AngleBetween(dir, Vec2.Perpendicular(dir, 1f)).degrees, 3);
		Assert.Equal(-90f, Angle.AngleBetween(dir, Vec2.Perpendicular(dir, -1f)).degrees, 3);
	}

	[Fact]
	public void AGroundOffsetMovesAWorldPositionAndKeepsItsHeight()
	{
		Vector3 moved = new Vector3(1f, 7f, 2f) + new Vec2(10f, 20f);
		Assert.Equal(new Vector3(11f, 7f, 22f), moved);
		Vec2 ground = new Vector3(5f, 9f, 6f);
		Assert.Equal(new Vec2(5f, 6f), ground);
	}

	[Fact]
	public void CrossOfVelocityFromSpinMatchesTheSpinDirection()
	{
		// Body physics: a clockwise spin (the way Angle grows) moves the nose (forward) to the right.
		Vec2 velocity = Vec2.Cross(1f, Vec2.forward);
		Assert.Equal(Vec2.right, velocity);
		Assert.True(Vec2.Cross(Vec2.forward, Vec2.right) > 0f);
	}
}
