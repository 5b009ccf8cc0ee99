/*
 * Unit-tests simulation pieces in isolation. The pieces are grid pathfinding around walls and into
 * enclosures, Dubins curves replayed with DubinsMath.Step, a steering controller settling on a
 * target, unit state copying, command serialization, damage-table lookups, 2D physics contact
 * against a half-space wall, and the seeded server random generator. Each test builds its own
 * inputs.
 */
using System.IO;
using Kite;
using Path = Kite.Path;
using UnityEngine;
using Xunit;

public class SimulationTests
{
	[Fact]
	public void APathGoesAroundAWallAndEndsAtTheGoal()
	{
		// 32 x 32 cells of one unit; a wall at x = 0 from z = -10 to z = 10.
		var map = new BlockMap(32f, 32f, 1f, true);
		for (int z = -10; z <= 10; z++)
		{
			map.MarkBlockmap(new Vec2(0.5f, z + 0.5f), 1f, BlockMap.EBlockFlag.RestrictInfantry);
		}
		var path = new Path { blockMap = map };
		// Start and goal lie on the same row, five units either side of the wall, so a complete
		// path has to detour past one of the wall's ends.
		path.FindPath(new Vec2(-5.5f, 0.5f), new Vec2(5.5f, 0.5f), 1f, -1f, BlockMap.EBlockFlag.RestrictInfantry);
		Assert.Equal(Path.resultComplete, path.result);
		Assert.Equal(new Vec2(5.5f, 0.5f), path.vectorPath[path.vectorPath.Count - 1]);
		for (int i = 1; i < path.vectorPath.Count; i++)
		{
			Vec2 from = path.vectorPath[i - 1];
			Vec2 to = path.vectorPath[i];
			// Each segment is sampled about a hundred times, and every sample must be free for
			// size 1, so no leg may cut through the wall.
			for (float t = 0f; t <= 1f; t += 0.01f)
			{
				Assert.True(map.IsBLockFree(from + (to - from) * t, 1f, BlockMap.EBlockFlag.RestrictInfantry));
			}
		}
	}

	[Fact]
	public void AnEnclosedGoalGivesAPartialPathToTheNearestReachableCell()
	{
		var map = new BlockMap(32f, 32f, 1f, true);
		for (int x = 3; x <= 9; x++)
		{
			for (int z = -3; z <= 3; z++)
			{
				// Only the ring of cells with x 3 or 9, or z -3 or 3, is blocked. This leaves a
				// hollow box around the goal cell (6, 0).
				if (x == 3 || x == 9 || z == -3 || z == 3)
					map.MarkBlockmap(new Vec2(x + 0.5f, z + 0.5f), 1f, BlockMap.EBlockFlag.RestrictVehicle);
			}
		}
		var path = new Path { blockMap = map };
		path.FindPath(new Vec2(-5.5f, 0.5f), new Vec2(6.5f, 0.5f), 1f, -1f, BlockMap.EBlockFlag.RestrictVehicle);
		Assert.Equal(Path.resultPartial, path.result);
		// The nearest cells outside the box lie four cells from the goal.
		Vec2 end = path.vectorPath[path.vectorPath.Count - 1];
		Assert.True(map.IsBLockFree(end, 1f, BlockMap.EBlockFlag.RestrictVehicle));
		// For example, the cell centre (2.5, 0.5) just west of the box lies 6.5 - 2.5 = 4 from the
		// goal, as do the centres just east, north and south of it.
		Assert.True(Mathf.Abs((end - new Vec2(6.5f, 0.5f)).magnitude - 4f) < 0.01f);
	}

	[Fact]
	public void EveryDubinsPathLeadsFromTheStartPoseToTheGoal()
	{
		var start = new Vec2(0f, 0f);
		var goal = new Vec2(40f, 30f);
		// The start heads 0 degrees and the goal 90 degrees, with turning radius 10. Walk passes
		// the same radius to DubinsMath.Step so that the replay follows the generated curves.
		var paths = new DubinsGeneratePaths().GetAllDubinsPaths(start, Angle.FromDegrees(0f), goal, Angle.FromDegrees(90f), 10f);
		Assert.NotEmpty(paths);
		for (int i = 1; i < paths.Count; i++)
		{
			Assert.True(paths[i - 1].totalLength <= paths[i].totalLength);
		}
		foreach (OneDubinsPath path in paths)
		{
			if (path.pathType == DubinsPathType.Drift)
				continue;
			Vec2 position = start;
			float heading = 0f;
			Walk(ref position, ref heading, path.length1, true, path.segment1TurningRight);
			Walk(ref position, ref heading, path.length2, path.segment2Turning, path.segment2TurningRight);
			Walk(ref position, ref heading, path.length3, true, path.segment3TurningRight);
			Assert.True((position - goal).magnitude < 0.05f, path.pathType + " ends at " + position.x + ", " + position.z);
			// The heading is kept in radians, so it is converted before DeltaAngle, which wraps
			// the difference into -180..180.
			Assert.True(Mathf.Abs(Mathf.DeltaAngle(heading * Mathf.Rad2Deg, 90f)) < 0.5f);
		}
	}

	static void Walk(ref Vec2 position, ref float heading, float length, bool turning, bool right)
	{
		for (int i = 0; i < 200; i++)
		{
			DubinsMath.Step(ref position, ref heading, length / 200f, 10f, turning, right);
		}
	}

	[Fact]
	public void AnAircraftsElevatorComesToRestAtItsHeight()
	{
		// Set up as AircraftLocomotion sets up an airplane's elevator, climbing from 50 m to 100 m.
		var elevator = new SteeringSystem
		{
			deltaThreshold = 1.5f,
			currentValue = 50f,
			maxSpeed = 55f,
			Acceleration = 9f,
			deltaRange = 10f,
			minAccelerationEffort = 0.05f,
			minInverseAccelerationEffort = 0.05f,
			maxAccelerationEffort = 1.2f,
			maxInverseAccelerationEffort = 1.2f,
			gravity = -5f
		};
		for (int i = 0; i < 2000; i++)
		{
			elevator.Update(100f, false);
		}
		float height = elevator.currentValue;
		// The tolerance equals deltaThreshold, 1.5. The next loop then demands an exact
		// standstill, so the controller must settle near 100 rather than keep oscillating.
		Assert.True(Mathf.Abs(height - 100f) < 1.5f, "height " + height);
		for (int i = 0; i < 20; i++)
		{
			elevator.Update(100f, false);
			Assert.Equal(0f, elevator.currentSpeed);
		}
		Assert.Equal(height, elevator.currentValue);
	}

	[Fact]
	public void CopyingAUnitStateSharesNoGunnerRecords()
	{
		var source = new UnitState();
		source.hp = 0.5f;
		source.gunners = new UnitState.GunnerState[] { new UnitState.GunnerState { nextShotTime = 2f } };
		var target = new UnitState();
		// The source's hp and gunner are changed after the copy. The target keeping 0.5 and 2
		// shows it holds its own values.
		source.CopyTo(target);
		source.gunners[0].nextShotTime = 7f;
		source.hp = 0.25f;
		Assert.Equal(0.5f, target.hp);
		Assert.Equal(2f, target.gunners[0].nextShotTime);
		Assert.NotSame(source.gunners[0], target.gunners[0]);
	}

	[Fact]
	public void ASentCommandKeepsATypeAbove255()
	{
		var command = new CommandQueue.Command { commandType = UnitCommandType.SetLay, targetUnitIdx = 3, flags = CommandFlags.PlayerCommand | CommandFlags.ShiftCommand };
		command.unitIndices.Add(12);
		var stream = new MemoryStream();
		command.Serialize(new BinaryWriter(stream));
		stream.Position = 0;
		var received = new CommandQueue.Command();
		// Besides the type, the flags and the unit index list must survive the write and read
		// through the same stream.
		received.Deserialize(new BinaryReader(stream));
		Assert.Equal(UnitCommandType.SetLay, received.commandType);
		Assert.Equal(command.flags, received.flags);
		Assert.Equal(12, received.unitIndices[0]);
	}

	[Fact]
	public void DamageMultipliersApplyOnlyToTheirAttackersAndTargets()
	{
		var prototype = ScriptableObject.CreateInstance<DamageSystemPrototype>();
		prototype.damageMultipliers = new[]
		{
			new DamageSystemPrototype.DamageMultiplier { projectileType = ProjectileType.AP, attackerSubtypes = Subtype.TowedAntiTank | Subtype.SPAntiTank, targetTypes = UnitType.Armor, multiplier = 1.5f }
		};
		// Each later call differs from the entry in one field only: first the attacker subtype,
		// then the projectile, then the target type. Any mismatch gives the neutral 1.
		Assert.Equal(1.5f, prototype.GetDamageMultiplier(ProjectileType.AP, Subtype.SPAntiTank, UnitType.Armor));
		Assert.Equal(1f, prototype.GetDamageMultiplier(ProjectileType.AP, Subtype.Rifle, UnitType.Armor));
		Assert.Equal(1f, prototype.GetDamageMultiplier(ProjectileType.HE, Subtype.SPAntiTank, UnitType.Armor));
		Assert.Equal(1f, prototype.GetDamageMultiplier(ProjectileType.AP, Subtype.SPAntiTank, UnitType.Infantry));
	}

	[Fact]
	public void AShipWhoseBowIsFarPastAMapWallStillTouchesTheWall()
	{
		// The north wall of the Leyte map, as the mission adds it, and a ship of beam 2 and length 10
		// heading into it: its bow is 5 past the wall, its stern 3 short of it.
		var world = new Kite.Physics2D.World();
		var wall = world.AddBody(new Kite.Physics2D.BodyPrototype { shape = Kite.Physics2D.Shape.ShapeType.HalfSpace, restitution = 0.9f, size = Vector3.zero }, null, new Vec2(0f, 1700f), Angle.FromDegrees(180f));
		var ship = world.AddBody(new Kite.Physics2D.BodyPrototype { shape = Kite.Physics2D.Shape.ShapeType.Capsule, density = 1f, size = new Vector3(2f, 1f, 10f) }, null, new Vec2(0f, 1701f), Angle.Zero);
		// Contact is checked in both argument orders, so either pairing of capsule and half-space
		// must report it.
		Assert.True(Kite.Physics2D.Shape.CalculateCollision(ship, wall).hasContact);
		Assert.True(Kite.Physics2D.Shape.CalculateCollision(wall, ship).hasContact);
	}

	[Fact]
	public void GamesSeededOneAndTwoDrawDifferentNumbers()
	{
		// GameLogic seeds the simulation with the game's seed, as the debug menu and the lobby set it.
		ServerRandom.SetSeed(1);
		int[] first = { ServerRandom.Range(0, 1000000), ServerRandom.Range(0, 1000000), ServerRandom.Range(0, 1000000) };
		ServerRandom.SetSeed(2);
		int[] second = { ServerRandom.Range(0, 1000000), ServerRandom.Range(0, 1000000), ServerRandom.Range(0, 1000000) };
		// There are three draws per seed, and NotEqual on arrays compares them element by element.
		Assert.NotEqual(first, second);
	}
}
