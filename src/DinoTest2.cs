/*
 * Test mission that combines a skirmish setup with a standalone 2D physics sandbox. OnStart sets
 * nations and air support, turns the public target GameObject lists into server unit lists, and
 * builds a physics world with four walls and three bodies. OnServerUpdate counts down three timers
 * in steps of 0.05, steers body1 toward target with a PID pilot, pushes body2 and body3 toward the
 * origin, then steps the world by the same 0.05. When the first timer runs out, TestTowing uses
 * the first unit list to call a train.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;
using Kite.Physics2D;

public class DinoTest2 : Mission
{
	public DinoTest2() {}

	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
		// Player3 joins whatever team GameLogic already reports for Player1, because this file
		// sets no team with SetPlayerTeam.
		SetPlayerTeam(PlayerId.Player3, GameLogic.instance.GetPlayerTeam(PlayerId.Player1));
		SetPlayerNation(PlayerId.Player1, Nation.Russian);
		SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerNation(PlayerId.Player4, Nation.Russian);
		SetPlayerNation(PlayerId.Player5, Nation.Russian);
		SetPlayerNation(PlayerId.Player6, Nation.Russian);
		SetPlayerNation(PlayerId.Player7, Nation.Russian);
		SetPlayerNation(PlayerId.Player8, Nation.Russian);
		SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 10, 20);
		SetAirSupport(PlayerId.Player1, AircraftType.Recon, 10, 20);
		SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 10, 20);
		SetAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 10, 20);
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 10, 20);
		SetAirSupport(PlayerId.Player2, AircraftType.Recon, 10, 20);
		SetAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 10, 20);
		SetAirSupport(PlayerId.Player2, AircraftType.ParatrooperPlane, 10, 20);
		AddAirSupport(PlayerId.Player3, AircraftType.Recon, 10, 20);
        for (int i = 0, n = targets.Count; i < n; ++i)
        {
            // Unity's bool conversion skips null or destroyed entries, so targetUnits can end up
            // shorter than targets.
            if (targets[i])  
            {
                Unit u = targets[i].GetComponent<Unit>();
                targetUnits.Add(u.serverUnit);
            }
        }
        for (int i = 0, n = targets2.Count; i < n; ++i)
        {
            if (targets2[i])
            {
                Unit u = targets2[i].GetComponent<Unit>();
                targetUnits2.Add(u.serverUnit);
            }
        }
		// The three bodies start at (-500,-500) at angle zero, (-500,500) at -45° and (500,500) at
		// 45°. body1's start pose is repeated by the reset branch in OnServerUpdate.
		body1 = PhysicsWorld.AddBody(bodyProto1, null, new Vec2(-500.0f, -500.0f), Angle.Zero);
		body2 = PhysicsWorld.AddBody(bodyProto2, null, new Vec2(-500.0f, 500.0f), Angle.FromDegrees(-45));
		body3 = PhysicsWorld.AddBody(bodyProto3, null, new Vec2(500.0f, 500.0f), Angle.FromDegrees(45));

        // Four zero-density half-spaces sit at ±600 on each axis, each turned a different quarter
        // turn, to bound the area around the origin; restitution 0.9 makes contacts rebound.
        PhysicsWorld.AddBody(new BodyPrototype {
	        shape = Shape.ShapeType.HalfSpace,
	        density = 0,
	        restitution = 0.9f,
	        dragCoefficient = Vec2.zero,
	        size = Vector3.zero
        }, null, new Vec2(0, 600), Angle.FromDegrees(180));
        PhysicsWorld.AddBody(new BodyPrototype {
	        shape = Shape.ShapeType.HalfSpace,
	        density = 0,
	        restitution = 0.9f,
	        dragCoefficient = Vec2.zero,
	        size = Vector3.zero
        }, null, new Vec2(0, -600), Angle.FromDegrees(0));
        PhysicsWorld.AddBody(new BodyPrototype {
	        shape = Shape.ShapeType.HalfSpace,
	        density = 0,
	        restitution = 0.9f,
	        dragCoefficient = Vec2.zero,
	        size = Vector3.zero
        }, null, new Vec2(600, 0), Angle.FromDegrees(-90));
        PhysicsWorld.AddBody(new BodyPrototype {
	        shape = Shape.ShapeType.HalfSpace,
	        density = 0,
	        restitution = 0.9f,
	        dragCoefficient = Vec2.zero,
	        size = Vector3.zero
        }, null, new Vec2(-600, 0), Angle.FromDegrees(90));
		// The pilot is built from the pid prototype here, so pid must be assigned before OnStart;
		// OnServerUpdate calls it every update.
		PIDPilot = new PIDPilot(pid);
	}

    /// <summary>
    /// acceleration scales the thrust given to all three bodies. maxSpeed stops body1's thrust once
    /// its speed reaches that value, and it also divides the velocity term for body2 and body3.
    /// </summary>
    public float acceleration = 1.0f;
	public float maxSpeed = 5.0f;

	/// <summary>
	/// This is the point the PID pilot steers body1 toward; the default is the origin.
	/// </summary>
	public Vec2 target = Vec2.zero;

	/// <summary>
	/// OnStart copies the server units of these objects into targetUnits, which TestTowing loads
	/// onto the train; targets2 fills targetUnits2 the same way.
	/// </summary>
	public List<GameObject> targets = new List<GameObject>();
    private List<ServerUnit> targetUnits = new List<ServerUnit>();

	public List<GameObject> targets2 = new List<GameObject>();
    private List<ServerUnit> targetUnits2 = new List<ServerUnit>();

	private Kite.Physics2D.World PhysicsWorld = new Kite.Physics2D.World();

	public UnitPrototype geRifle;
	public TrainSetup trainSetup;
	public BodyPrototype bodyProto1;
	public BodyPrototype bodyProto2;
	public BodyPrototype bodyProto3;
	public PIDPilotPrototype pid;
	private PIDPilot PIDPilot;
	/// <summary>
	/// When set, the next update moves body1 back to its start pose and clears the flag.
	/// </summary>
	public bool reset;
	/// <summary>
	/// The timers lose 0.05 per server update, so 5.0 gives TestTowing after about 100 updates and
	/// 6.0 gives Test2 after about 120. timeToAction3 fires after about 40 updates and then repeats
	/// every 2.0.
	/// </summary>
	private float timeToAction = 5.0f;
	private float timeToAction2 = 6.0f;
	private float timeToAction3 = 2.0f;
	private const float action3Interval = 2.0f;
	private Body body1;
	private Body body2;
	private Body body3;

	internal override void OnUnitDied(ServerUnit unit)
	{
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
	}

	internal override void OnUnitLeftLocation(string locationName, ServerUnit unit)
	{
	}

	protected override void OnServerUpdate()
	{
		// Each of the first two timers fires once, when it first drops to zero or below, and its >
		// 0 guard then skips it for good; the third reloads to action3Interval, so Test3 keeps
		// repeating.
		if (timeToAction > 0.0f)
		{
			timeToAction -= 0.05f;
			if(timeToAction <= 0.0f) {
				TestTowing();
			}
		}
		if (timeToAction2 > 0.0f)
		{
			timeToAction2 -= 0.05f;
			if(timeToAction2 <= 0.0f) {
				Test2();
			}
		}
		if (timeToAction3 > 0.0f)
		{
			timeToAction3 -= 0.05f;
			if(timeToAction3 <= 0.0f) {
				timeToAction3 = action3Interval;
				Test3();
			}
		}
		
        if (reset)
        {
            reset = false;
            body1.Reset(new Vec2(-500.0f, -500.0f), Angle.Zero);
        }

        // body1 thrusts along its own heading only while it is slower than maxSpeed. The PID pilot
        // turns position, heading and target into a steering value, using the same 0.05 time step.
        Angle heading = body1.rotation;
        Vec2 forward = heading.ToDir();
        float speed = body1.velocity.magnitude;
        Vec2 linearAcceleration = (speed < maxSpeed ? acceleration * forward : Vec2.zero);

        float steering = PIDPilot.Control(body1.position, heading, target, 0.05f);

        body1.Control(linearAcceleration, steering, 1.0f);

        {
            Vec2 away = Vec2.zero - body1.position;
            Vec2 dir = away.normalized;
            Vec2 velocity = body1.velocity;
            Vec2 direction = dir - dir * Vec2.Dot(dir, velocity.normalized / maxSpeed);
            Vec2 acceleration = direction.normalized;
        }
        {
            // The subtracted term is dir times a scalar, so direction stays parallel to dir. With
            // maxSpeed 5 the scalar lies between 0.8 and 1.2, so after normalizing the push is the
            // unit vector toward the origin.
            Vec2 dir = (Vec2.zero - body2.position).normalized;
            Vec2 velocity = body2.velocity;
            Vec2 direction = dir - dir * Vec2.Dot(dir, velocity.normalized / maxSpeed);
            Vec2 acceleration = direction.normalized;
            // A local acceleration hides the field here, so the field is reached through
            // this.acceleration; body2 gets the full value and no steering input.
            body2.Control(acceleration * this.acceleration, 0, 1.0f);
        }
        {
            Vec2 dir = (Vec2.zero - body3.position).normalized;
            Vec2 velocity = body3.velocity;
            Vec2 direction = dir - dir * Vec2.Dot(dir, velocity.normalized / maxSpeed);
            Vec2 acceleration = direction.normalized;
            // body3 gets 0.85 of body2's push toward the origin.
            body3.Control(acceleration * this.acceleration * 0.85f, 0, 1.0f);
        }

        // The world advances by 0.05 on each server update, the same step used by the timers and
        // the PID pilot.
        PhysicsWorld.Step(0.05f);
	}

	protected void OnAirstrikeComplete(ServerUnit executor, UnitCommand cmd)
	{
		Debug.Log("Mission: Airstrike Complete\n");
	}
	
	private void TestTowing()
	{
		IncreaseLevelLimits();
        // The train goes from "Route" to "Route2" for Player1 and carries the targetUnits gathered
        // in OnStart, with DestroyOnDone set.
        CallTrain(trainSetup, "Route", "Route2", PlayerId.Player1,	targetUnits, Player.DeliveryFlags.DestroyOnDone, null, null);
	}
	
	private void Test2()
	{
	}
	
	private void Done(ServerUnit su, UnitCommand uc)
	{
	}
	
	private void OpenDone(ServerUnit su, UnitCommand uc)
	{
	}
	
	private void ConvoyLeaderDone(ServerUnit su, UnitCommand uc)
	{
	}
	
	private void HitchDone(ServerUnit executor, UnitCommand command)
	{
	}

	private void Test3()
	{
	}
	
	private void AircraftListenerDelegate(ServerUnit executor, Vector3 targetPosition)
	{
		Debug.Log(">>>>>>>>>>>>>>>>> AIRCRAFT " + executor.name + " CALLED AT " + targetPosition);
	}
}
