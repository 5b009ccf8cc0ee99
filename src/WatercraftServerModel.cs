/*
 * Keeps a watercraft unit's pose on the server in step with a 2D physics body and with the water
 * or terrain under its wheels. ServerStart creates a physics body and a ghost body for warships
 * only. Every ServerUpdate copies that body's yaw and x/z position onto the unit before the base
 * update runs. ServerUpdatePositionAndTilt samples a surface for each wheel and counts sunk wheels
 * to pick a sink state. From the wheel contact points it derives height and tilt, and on sinking
 * it brakes or kills the unit. OnTeleport snaps both bodies to the unit's new pose.
 */
using UnityEngine;
using System.Collections.Generic;
using KiteExternal;

public class WatercraftServerModel : VehicleServerModel
{
	private struct WatercraftCollision
	{
		public ServerUnit otherUnit;
		public Vector3 collisionPoint;
		public Vector3 collisionDirection;
	}

	/// <summary>
	/// Degrees of tilt added so far while a warship sinks; it grows until it reaches sinkMaxTilt.
	/// </summary>
	private float sinkTiltAngle = 0f;

	/// <summary>
	/// Stays null for non-warships, so every use below is null-checked.
	/// </summary>
	internal Kite.Physics2D.Body physicsBody;
	internal Kite.Physics2D.Body ghost;

	/// <summary>
	/// Average wheel bottom with each wheel lowered by its radius; it is blended in by the share of
	/// wheels resting on terrain.
	/// </summary>
	protected Vector3 averageWheelBottomLocalPositionOnGround = Vector3.zero;
	/// <summary>
	/// Horizontal axis picked at random each time the sink state changes; a sinking warship tilts
	/// about it.
	/// </summary>
	private Vector3 sinkTiltAxis = Vector3.zero;

	[KiteSerializer.Transient]
	private List<WatercraftCollision> collisions = new List<WatercraftCollision>();

	#region Server

	internal override void ServerStart(ServerUnit unit)
	{
		base.ServerStart(unit);

		if (unit.IsWarship())
		{
			physicsBody = GameLogic.instance.physicsWorld.AddBody(prototype.physicsProperties, unit, unit.ServerPosition, unit.ServerYaw, false);
			ghost = GameLogic.instance.physicsWorld.AddBody(prototype.ghostProperties, unit, unit.ServerPosition, unit.ServerYaw, true);

            // The driver is reset only after both bodies exist.
            if (unit.currentDriver != null)
            {
                unit.currentDriver.Reset();
            }
		}
	}		
	
	internal override ServerModel Clone()
	{
		WatercraftServerModel clone = new WatercraftServerModel();
		// CloneServerSkeleton fills this map by ref and FillClone then reads it, so the skeleton
		// must be cloned first.
		Dictionary<Kite.ServerTransform, Kite.ServerTransform> srcDictionary = new Dictionary<Kite.ServerTransform, Kite.ServerTransform>();
		clone.serverSkeleton = CloneServerSkeleton(ref srcDictionary);
		
		FillClone(clone, srcDictionary);
		return clone;
	}
	
	internal override void ServerUpdate()
	{		
		// Physics runs first so that the base update sees the pose taken from the body.
		UpdatePhysics();		
		base.ServerUpdate();
	}

	private void UpdatePhysics()
	{
		if (physicsBody == null)
		{
			return;
		}

		unit.ServerYaw = physicsBody.rotation;
		Vector3 position = unit.ServerPosition;
		// Only x and z come from the 2D body; the height is set later from wheel alignment.
		position.x = physicsBody.position.x;
		position.z = physicsBody.position.z;
		unit.ServerPosition = position;
	}

	/// <summary>
	/// Example: wheels at local (0,0,1) and (0,0,-1) with radius 0.5 give (0,0,0) and an on-ground
	/// average of (0,-0.5,0).
	/// </summary>
	protected override void RecalculateServerWheelData(List<ServerWheel> serverWheels, ref Vector3 averageWheelBottomLocalPosition)
	{
		averageWheelBottomLocalPosition = Vector3.zero;
		averageWheelBottomLocalPositionOnGround = Vector3.zero;
		
		for (int i = 0; i < serverWheels.Count; i++)
		{
			averageWheelBottomLocalPosition += serverWheels[i].defaultLocalPosition;
			averageWheelBottomLocalPositionOnGround += (serverWheels[i].defaultLocalPosition - Vector3.up * serverWheels[i].radius);
		}
		
		averageWheelBottomLocalPosition /= serverWheels.Count;
		averageWheelBottomLocalPositionOnGround /= serverWheels.Count;
	}
	
	internal override void ServerUpdatePositionAndTilt(bool dead)
	{
		// Fallback when there are no wheel sources, no driver, or the unit is dead: snap to the
		// ground and tilt to the terrain normal.
		if (serverWheelSources.Count == 0 || unit.currentDriver == null || dead)
		{
			unit.ServerPosition = AlignToGroundWithNoise(unit.ServerPosition);

			Vector3 normal = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(unit.ServerPosition);
			unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, normal);

			serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
			ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
			return;
		}		

		ServerUpdateSlide();

		for (int j = 0; j < serverWheelStates.Count; j++)
		{
			// Wheel states that were not updated since the last pass are reset before the new
			// pass.
			if (!serverWheelStates[j].Updated)
			{
				serverWheelStates[j].Reset();
			}

			serverWheelStates[j].PrepareUpdate();
		}
		
		Vector3 averageBottomPosition = Vector3.zero;
		Vector3 normalAverage = Vector3.up;

		List<ServerWheel> serverWheels = serverWheelsNormal;
		Vector3 averageWheelBottomLocalPosition = averageNormalWheelBottomLocalPosition;

		int wheelCount = serverWheels.Count;
		bool sink = false;
		// sunkWheels holds one counter per sink state, indexed by the state's value.
		for (int k = 0; k < 3; k++)
		{
			sunkWheels[k] = 0;
		}

		// Half the wheels, rounded; for example 6 wheels give 3.
		int sinkCount = Mathf.RoundToInt(0.5f * wheelCount);
		if (unit.state.sinkState > UnitState.SinkState.None)
		{
			// The first loop counts wheels already allowed to sink on a sinking surface and not
			// yet sunk. The second loop allows more wheels until sinkCount are in play.
			int iterationCount = sinkCount;
			for (int l = 0; l < wheelCount; l++)
			{
				if (iterationCount <= 0)
				{
					break;
				}

				if (serverWheelStates[serverWheels[l].wheelId].AllowSink && serverWheelStates[serverWheels[l].wheelId].SurfaceSinkMode != UnitState.SinkState.None && !serverWheelStates[serverWheels[l].wheelId].Sunk)
				{
					iterationCount--;
				}
			}

			for (int m = 0; m < wheelCount; m++)
			{
				if (iterationCount <= 0)
				{
					break;
				}

				// Start the scan at randomSinkOffset; with 4 wheels and offset 3 the order is 3,
				// 0, 1, 2.
				int idx = (m + randomSinkOffset) % wheelCount;
				if (!serverWheelStates[serverWheels[idx].wheelId].AllowSink && serverWheelStates[serverWheels[idx].wheelId].SurfaceSinkMode != UnitState.SinkState.None)
				{							
					iterationCount--;
					serverWheelStates[serverWheels[idx].wheelId].AllowSink = true;
				}
			}
		}

		int wheelsUnderNormal = 0;
		// This first pass uses yaw only, and normalAverage is still up, because the tilt is not
		// known yet.
		var rotation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);

		for (int n = 0; n < wheelCount; n++)
		{
			float offset = 0f;
			Vector3 wheelPosition = serverSkeleton.position + (rotation * serverWheels[n].defaultLocalPosition);
			Vector3 belowWheelPosition = (wheelPosition - normalAverage * serverWheels[n].radius);
			
			// A live watercraft always takes the field surface; otherwise the terrain is sampled
			// under the wheel.
			if (unit.IsWatercraft() && !unit.isDead)
			{
				serverWheelStates[serverWheels[n].wheelId].UpdateSurface(SurfaceTypes.instance.field);
			} 
			else
			{
				serverWheelStates[serverWheels[n].wheelId].UpdateSurface(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(belowWheelPosition, true));
			}

			sunkWheels[(int)serverWheelStates[serverWheels[n].wheelId].SinkState]++;
			// One sunk wheel is enough to set sink, which later triggers SinkKill.
			sink |= serverWheelStates[serverWheels[n].wheelId].Sunk;
			offset += serverWheelStates[serverWheels[n].wheelId].Offset;

			Vector3 onWaterPosition = AlignToWater(wheelPosition) + (normalAverage * (offset + prototype.feedback.draftOffset));
			Vector3 onTerrainPosition = AlignToGroundWithNoise(belowWheelPosition) + normalAverage * offset + normalAverage * serverWheels[n].radius;
			if (unit.IsWarship())
			{
				// Forcing the terrain height to the minimum keeps warship wheels always on water.
				onTerrainPosition.y = float.MinValue;
			}

			// The higher of the terrain and water points wins; terrain wins are counted in
			// wheelsUnderNormal.
			bool alignedToGround = onTerrainPosition.y > onWaterPosition.y;
			if (alignedToGround)
			{
				wheelsUnderNormal++;
			}

			serverWheels[n].groundPosition = alignedToGround ? onTerrainPosition : onWaterPosition;
			serverWheels[n].transform.position = serverWheels[n].groundPosition;
			averageBottomPosition += serverWheels[n].groundPosition;
		}

		UnitState.SinkState sinkState = UnitState.SinkState.None;
		// The loop starts at 1, so None never wins. The highest state whose count reaches
		// sinkCount is taken.
		for (int o = 1; o < 3; o++)
		{
			if (sunkWheels[o] >= sinkCount)
			{
				sinkState = (UnitState.SinkState)o;
			}
		}

		if (unit.state.sinkState != sinkState)
		{
			randomSinkOffset = Kite.ServerRandom.Range(0, wheelCount);
			sinkTiltAxis = Quaternion.AngleAxis(Kite.ServerRandom.Range(-180, 180), Vector3.up) * Vector3.left;
		}
		
		unit.state.sinkState = sinkState;

		averageBottomPosition /= wheelCount;
		Vector3 averageNormal = Vector3.zero;
		// A sinking warship tilts by sinkTiltSpeed times frame time per update until the limit.
		// For example, a speed of 10 and a frame time of 0.1 add 1 degree per frame.
		if (unit.IsWarship() && unit.state.sinkState == UnitState.SinkState.Sink)
		{
			var diff = unit.prototype.feedback.sinkTiltSpeed * GameLogic.serverFrameTime;
			if (sinkTiltAngle < unit.prototype.feedback.sinkMaxTilt)
			{
				sinkTiltAngle += diff;
				unit.ServerTilt *= Quaternion.AngleAxis(diff, sinkTiltAxis);
			}

			averageNormal = (unit.ServerTilt * Vector3.up);
		}
		else
		{
			// Cross products of consecutive contact points around their average sum to a normal.
			// Its direction depends on the order of the wheel list.
			for (int p = 0; p < wheelCount; p++)
			{	
				Vector3 vectorA = (serverWheels[p].groundPosition - averageBottomPosition);
				Vector3 vectorB = serverWheels[(p + 1) % wheelCount].groundPosition - averageBottomPosition;
				averageNormal += Vector3.Cross(vectorA, vectorB);
			}

			averageNormal.Normalize();
			unit.ServerTilt = Utils.FromToRotation(Vector3.up, averageNormal);
		}

		Quaternion rot = unit.ServerRotation;
		normalAverage = averageNormal;

		// The second pass places wheel transforms with the full rotation and the new normal.
		// groundPosition keeps its first-pass value.
		for (int q = 0; q < wheelCount; q++)
		{
			Vector3 wheelPosition = serverSkeleton.position + serverSkeleton.rotation * serverWheels[q].defaultLocalPosition;
			Vector3 belowWheelPosition = wheelPosition - normalAverage * serverWheels[q].radius;		

			float offset = serverWheelStates[serverWheels[q].wheelId].Offset;
			Vector3 onWaterPosition = AlignToWater(wheelPosition) + (normalAverage * (offset + prototype.feedback.draftOffset));
			Vector3 onTerrainPosition = AlignToGroundWithNoise(belowWheelPosition) + normalAverage * offset + normalAverage * serverWheels[q].radius;
			if (unit.IsWarship())
			{
				onTerrainPosition.y = float.MinValue;
			}

			bool alignedToGround = onTerrainPosition.y > onWaterPosition.y;
			Vector3 onSurfacePosition = alignedToGround ? onTerrainPosition : onWaterPosition;
			serverWheels[q].transform.position = onSurfacePosition;
		}

		Vector3 experimental = averageBottomPosition;
		// Share of wheels on terrain; for example 1 of 4 gives 0.25, moving the bottom offset a
		// quarter of the way toward the on-ground average.
		float pct = (float)wheelsUnderNormal / wheelCount;

		averageWheelBottomLocalPosition = Vector3.Lerp(averageWheelBottomLocalPosition, averageWheelBottomLocalPositionOnGround, pct);

		// Only the height is taken here; x and z stay with the physics body.
		Vector3 vec = experimental + rot * (-1f * averageWheelBottomLocalPosition);
		unit.ServerPosition = new Vector3(unit.ServerPosition.x, vec.y, unit.ServerPosition.z);

		serverSkeleton.SetPositionAndRotation(unit.ServerPosition, rot);
		// While sinking, the body is braked. Once a wheel has sunk, the unit is killed, its body
		// is set irrelevant and its ghost is removed.
		if (unit.state.sinkState == UnitState.SinkState.Sink)
		{
			if (physicsBody != null)
			{
				physicsBody.Control(Kite.Vec2.zero, 0, unit.prototype.feedback.sinkBrake);
			}

			if (sink)
			{
				unit.SinkKill();

				if (physicsBody != null)
				{
					physicsBody.SetBodyType(Kite.Physics2D.Body.BodyType.Irrelevant, Kite.Physics2D.Body.BodyType.None);
				}
				if (ghost != null)
				{
					GameLogic.instance.physicsWorld.RemoveBody(ghost);
					ghost = null;
				}
			}
		}
		else
		{
			// Warships and units with anisotropic suspension use the 2D suspension settings.
			if (unit.IsWarship() || unit.prototype.feedback.anisotropicSuspension)
			{
                ServerUpdateBody2D(unit.prototype.feedback.suspensionOscillationPeriod2D, unit.prototype.feedback.suspensionDampingFactor2D, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
			} 
			else
			{
				ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
			}			
		}

		// When every wheel rests on terrain, pct is 1 and the body rotation snaps to identity.
		body.localRotation = Quaternion.Lerp(body.localRotation, Quaternion.identity, pct);
	}

	internal override void OnTeleport()
	{
		base.OnTeleport();

		// Both bodies are moved to the new pose so the next UpdatePhysics does not pull the unit
		// back.
		if (physicsBody != null)
		{
			physicsBody.Reset(unit.ServerPosition, unit.ServerYaw);
		}

		if (ghost != null)
		{
			ghost.Reset(unit.ServerPosition, unit.ServerYaw);
		}
	}

    #endregion
}
