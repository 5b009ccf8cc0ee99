/*
 * Keeps a server-side copy of a unit's transform hierarchy and the per-unit state around it:
 * attachment points, gunner seats, ramps, snow cover and hit tests. InitModel builds the skeleton
 * from the prototype's model and lets subclasses pick nodes through CloneTransformIfNeeded.
 * ServerStart then binds the unit and places the skeleton at the unit's pose, and each frame
 * ServerUpdate and PostServerUpdate advance the snow and finish the skeleton's frame.
 * CloneServerSkeleton copies the hierarchy and records original-to-copy pairs so that references
 * into it can be remapped. TerrainInteractionState separately tracks how far a unit has bogged
 * into or sunk through the surface beneath it.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

public abstract class ServerModel
{
	internal class GunnerPos
	{
		internal ServerTransform transform;

		internal ServerUnit requiredCrew;

		internal ServerUnit crew;

		private GunnerPos()
		{
		}

		internal GunnerPos(ServerTransform s)
		{
			transform = s;
		}

		/// <summary>
		/// Copies only the transform, so requiredCrew and crew stay null in the copy.
		/// </summary>
		internal ServerModel.GunnerPos Clone()
		{
			ServerModel.GunnerPos obj = new ServerModel.GunnerPos();
			obj.transform = transform.Clone();
			return obj;
		}
	}

	/// <summary>
	/// UpdateSurface is called with the surface under the unit. It rebuilds the depth thresholds
	/// and speeds when the surface or immersion immunity changes, then moves offset one step. Lower
	/// values are deeper, as the clamps in UpdateSurface show.
	/// </summary>
	protected class TerrainInteractionState
	{
		internal ServerUnit unit;

		private SurfaceTypes.SurfaceType runningSurface;

		private float immerseSpeed;

		private float sinkSpeed;

		private float bogLevel;

		private float bogEntryLevel;

		private float bogSinkLevel;

		private float sinkBottom;

		private UnitState.SinkState sinkMode;

		private float offset;

		private UnitState.SinkState sinkState;

		private bool sunk;

		private bool immerseImmune;

		/// <summary>
		/// PrepareUpdate clears this and UpdateSurface sets it, so a caller can tell whether
		/// UpdateSurface has run since the last PrepareUpdate.
		/// </summary>
		private bool updated;

		private bool allowSink;

		internal TerrainInteractionState()
		{
		}

		internal float SinkSpeed
		{
			get
			{
				return sinkSpeed;
			}
		}

		internal bool Sunk
		{
			get
			{
				return sunk;
			}
		}

		internal bool Updated
		{
			get
			{
				return updated;
			}
		}

		internal bool AllowSink
		{
			get
			{
				return allowSink;
			}
			set
			{
				allowSink = value;
			}
		}

		internal float Offset
		{
			get
			{
				return offset;
			}
		}

		internal UnitState.SinkState SinkState
		{
			get
			{
				return sinkState;
			}
		}

		internal UnitState.SinkState SurfaceSinkMode
		{
			get
			{
				return sinkMode;
			}
		}

		internal bool UpdateSurface(SurfaceTypes.SurfaceType surface)
		{
			updated = true;
			// A null runningSurface means no surface has been seen yet. Only the terrain is
			// compared, so two surfaces with the same terrain count as unchanged.
			bool surfaceChanged = runningSurface == null || runningSurface.terrain != surface.terrain;
			bool immunityChanged = false;
			// Immunity is re-evaluated only for vehicles on immersing surfaces. It needs the
			// skill, a unit that is not abandoned, and a unit whose own state is not already
			// Immerse.
			if (surface.sinkMode == UnitState.SinkState.Immerse && !unit.prototype.IsInfantry())
			{
				bool immune = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PerpetumMobile2, unit.prototype.subtype) && !unit.IsAbandoned() && unit.state.sinkState != UnitState.SinkState.Immerse;
				immunityChanged = immerseImmune != immune;
				immerseImmune = immune;
			}
			if (surfaceChanged || immunityChanged)
			{
				// Reset clears sinkState, allowSink and sunk but keeps offset, so the new
				// thresholds take over from the unit's current depth.
				Reset();
				runningSurface = surface;
				if (unit.prototype.IsInfantry())
				{
					bogLevel = runningSurface.infantrySinkLevel * unit.prototype.feedback.sinkScale;
					bogEntryLevel = runningSurface.infantrySinkEntryLevel * unit.prototype.feedback.sinkScale;
					bogSinkLevel = runningSurface.vehicleStuckLevel * unit.prototype.feedback.sinkScale;
					sinkBottom = bogSinkLevel;
					// Example: bogLevel -0.3, bogEntryLevel -0.1, infantrySinkTime 2 and a 0.1 s
					// frame give (-0.2)/2*0.1 = -0.01 per frame, so going from entry level to bog
					// level takes 20 frames. Infantry sink at the same rate.
					immerseSpeed = (bogLevel - bogEntryLevel) / runningSurface.infantrySinkTime * GameLogic.serverFrameTime;
					sinkSpeed = immerseSpeed;
					// Infantry never enter Immerse; that mode becomes None.
					sinkMode = ((runningSurface.sinkMode != UnitState.SinkState.Immerse) ? runningSurface.sinkMode : UnitState.SinkState.None);
				}
				else
				{
					float sinkLevel = runningSurface.vehicleSinkLevel;
					float sinkEntryLevel = runningSurface.vehicleSinkEntryLevel;
					float stuckLevel = runningSurface.vehicleStuckLevel;
					float immerseTime = runningSurface.vehicleImmerseTime;
					float sinkTime = runningSurface.vehicleSinkTime;
					UnitState.SinkState vehicleSinkMode = runningSurface.sinkMode;
					// Amphibious vehicles never take the surface's sink mode, and on deep water
					// all their depths and times are zeroed.
					if (Utils.HasFlag<AuxiliaryType>(unit.prototype.auxType, AuxiliaryType.Amphibious))
					{
						if (TerrainTypeHelper.IsDeepWater(runningSurface.terrain))
						{
							sinkLevel = 0f;
							sinkEntryLevel = 0f;
							stuckLevel = 0f;
							immerseTime = 0f;
							sinkTime = 0f;
						}
						vehicleSinkMode = UnitState.SinkState.None;
					}
					bogLevel = sinkLevel * unit.prototype.feedback.sinkScale;
					bogEntryLevel = sinkEntryLevel * unit.prototype.feedback.sinkScale;
					bogSinkLevel = stuckLevel * unit.prototype.feedback.sinkScale;
					// Warships can go down to the ocean bottom; other vehicles stop at the stuck
					// level.
					sinkBottom = (unit.IsWarship() ? DamageSystemPrototype.instance.navalParams.oceanBottom : bogSinkLevel);
					// Vehicle speeds are measured from zero, not from the entry level. For
					// example, bogLevel -0.5 with vehicleImmerseTime 5 and a 0.1 s frame gives
					// -0.01 per frame.
					immerseSpeed = bogLevel / immerseTime * GameLogic.serverFrameTime;
					sinkSpeed = bogLevel / sinkTime * GameLogic.serverFrameTime;
					// Rescue vehicles, sliders and immune units have Immerse downgraded to None;
					// other sink modes pass through unchanged.
					if (Utils.HasFlag<AuxiliaryType>(unit.prototype.auxType, AuxiliaryType.RescueVehicle) || unit.IsSlider() || immerseImmune)
					{
						sinkMode = ((vehicleSinkMode != UnitState.SinkState.Immerse) ? vehicleSinkMode : UnitState.SinkState.None);
					}
					else
					{
						sinkMode = vehicleSinkMode;
					}
				}
			}
			float previousOffset = offset;
			// While a unit on an Immerse surface is being rescue-towed, the sinking branch is
			// skipped and the offset falls through to the branches below.
			bool rescueTowed = sinkMode == UnitState.SinkState.Immerse && unit.IsBeingRescueTowed();
			// Sinking needs the caller's allowSink and a sinkState set earlier, when the offset
			// reached bogLevel.
			if (allowSink && sinkState != UnitState.SinkState.None && !rescueTowed)
			{
				offset += sinkSpeed;
				// Below the stuck level the offset is floored at sinkBottom, and on Sink surfaces
				// the unit is marked sunk. Above that level it just keeps moving by sinkSpeed.
				if (offset < bogSinkLevel)
				{
					if (offset < sinkBottom)
					{
						offset = sinkBottom;
					}
					sunk = sinkMode == UnitState.SinkState.Sink;
				}
			}
			else if (offset > bogEntryLevel || offset < bogLevel)
			{
				// Outside the band between bogLevel and bogEntryLevel, the offset is pulled toward
				// the entry level, capped per frame by the infantry or vehicle limit. This also
				// lifts a unit that is deeper than a new surface's bogLevel.
				offset = Mathf.MoveTowards(offset, bogEntryLevel, (!unit.prototype.IsInfantry()) ? runningSurface.vehicleMaxSinkPerFrame : runningSurface.infantryMaxSinkPerFrame);
			}
			else if (offset > bogLevel || immunityChanged)
			{
				// Inside the band the offset advances by immerseSpeed until it passes bogLevel. It
				// is then clamped there and sinkState takes the surface's mode, which enables the
				// sinking branch above. An immunity change forces one step even when the offset
				// sits exactly at bogLevel.
				offset += immerseSpeed;
				if (offset < bogLevel)
				{
					offset = bogLevel;
					sinkState = sinkMode;
				}
			}
			// True when the surface, the immunity or the offset changed in this call.
			return surfaceChanged || immunityChanged || !(previousOffset == offset);
		}

		internal void Reset()
		{
			// Entry 0 of the surface table is a fallback; when UpdateSurface calls Reset, it
			// overwrites this right afterwards.
			runningSurface = SurfaceTypes.instance.surfaceTypes[0];
			sinkState = UnitState.SinkState.None;
			allowSink = false;
			sunk = false;
		}

		internal void PrepareUpdate()
		{
			updated = false;
		}
	}

	internal class Ramp
	{
		internal ServerTransform ramp;

		internal ServerTransform extend;

		internal ServerTransform leftGate;

		internal Quaternion leftGateAxis;

		internal ServerTransform rightGate;

		internal Quaternion rightGateAxis;

		internal List<ServerTransform> contacts = new List<ServerTransform>();
	}

	internal class PlatformPoint
	{
		internal int id;

		internal ServerTransform openPoint;

		internal ServerTransform closedPoint;
	}

	protected UnitPrototype prototype;

	internal ServerUnit unit;

	internal ServerTransform serverSkeleton;

	internal ServerTransform moduleAttachPoint;

	internal HitProxy hitProxy;

	internal ServerTransform deployPoint;

	internal List<ServerTransform> engineerTransforms = new List<ServerTransform>();

	// A unit has this many engineer slots (ServerUnit.engineerSlots); models with more repair points log an error.
	internal const int engineerSlotCount = ServerUnit.engineerSlotCount;

	internal List<ServerTransform> cargoPoints = new List<ServerTransform>();

	internal List<ServerTransform> passengerPoints = new List<ServerTransform>();

	internal List<ServerTransform> demolishPoints = new List<ServerTransform>();

	internal List<ServerTransform> modulePoints = new List<ServerTransform>();

	internal float lastSeenHP;

	internal bool isVisibleByVisibilitySystem = true;

	internal int satchelChargeModuleID = -1;

	internal List<GunnerPos> gunners = new List<GunnerPos>();

	internal List<ServerTransform> entrances = new List<ServerTransform>();

	internal bool[] entranceValidator;

	internal Ramp ramp;

	internal List<PlatformPoint> platformGridPoints = new List<PlatformPoint>();

	private const float snowAccumulation = 0.01f;

	private const float snowBrushOff = -0.05f;

	internal abstract ServerModel Clone();

	internal abstract bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation);

	protected ServerModel()
	{
	}

	/// <summary>
	/// A null key maps to null; a key that was never recorded throws KeyNotFoundException.
	/// </summary>
	protected ServerTransform GetValueFromPairs(Dictionary<ServerTransform, ServerTransform> pairs, ServerTransform key)
	{
		return key == null ? null : pairs[key];
	}

	protected ServerTransform CloneServerSkeleton()
	{
		Dictionary<ServerTransform, ServerTransform> pairs = new Dictionary<ServerTransform, ServerTransform>();
		return CloneServerSkeleton(ref pairs);
	}

	/// <summary>
	/// Fills pairs with every original skeleton node mapped to its copy, so subclasses can
	/// translate their stored references through GetValueFromPairs.
	/// </summary>
	protected ServerTransform CloneServerSkeleton(ref Dictionary<ServerTransform, ServerTransform> pairs)
	{
		ServerTransform serverTransform = null;
		serverTransform = CloneServerTransformsRecursive(serverSkeleton, ref pairs);
		return serverTransform;
	}

	/// <summary>
	/// Depth-first: each node is cloned and recorded before its children, and every child copy is
	/// reparented under this node's copy.
	/// </summary>
	private ServerTransform CloneServerTransformsRecursive(ServerTransform tr, ref Dictionary<ServerTransform, ServerTransform> pairs)
	{
		ServerTransform serverTransform = null;
		CloneServerTransform(tr, ref serverTransform);
		pairs.Add(tr, serverTransform);
		int i = 0;
		for (int childCount = tr.childCount; i < childCount; i++)
		{
			ServerTransform childClone = CloneServerTransformsRecursive(tr.GetChild(i), ref pairs);
			if (childClone != null)
			{
				CloneServerTransform(tr, ref serverTransform);
				childClone.parent = serverTransform;
			}
		}
		return serverTransform;
	}

	protected ServerTransform CloneServerTransform(ServerTransform tr, ref ServerTransform s)
	{
		if (s == null)
		{
			s = tr.Clone();
		}
		return s;
	}

	internal virtual void ServerStart(ServerUnit unit)
	{
		this.unit = unit;
		// serverSkeleton is created in InitModel, so InitModel must run first. The root is placed
		// at the unit's pose before it is started.
		serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
		serverSkeleton.ServerStart();
		unit.state.snowLayerStrength = 0f;
		// One flag per entrance, all starting true; entrances added after this call get no flag.
		entranceValidator = new bool[entrances.Count];
		Utils.Fill<bool>(entranceValidator, true);
	}

	internal virtual void OnTeleport()
	{
		// Re-anchors the skeleton after a jump, as ServerStart does, without resetting snow or the
		// entrance flags.
		serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
		serverSkeleton.ServerStart();
	}

	internal virtual void OnDie()
	{
	}

	internal virtual void ServerUpdate()
	{
		// Airborne aircraft and zeppelins keep their current snow layer unchanged.
		if (!unit.IsAirborneAircraft() && !unit.IsZeppelin())
		{
			ServerUpdateSnowLayer();
		}
	}

	internal void PostServerUpdate()
	{
		// Dead, static, explosive-static and destructible units skip finishing the skeleton frame.
		if (!unit.IsStructurallyDead() && !unit.IsStructure() && !unit.IsStaticExplosive() && !unit.IsZeppelin() && unit.prototype.type != UnitType.Destructible)
		{
			serverSkeleton.FinishServerFrame();
		}
	}

	internal static float GetMaxSnow(ServerUnit unit)
	{
		// Structures can be fully covered; every other unit tops out at 0.6.
		return (!unit.IsStructure()) ? 0.6f : 1f;
	}

	protected void ServerUpdateSnowLayer()
	{
		if (!MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow)
		{
			return;
		}
		float maxSnow = GetMaxSnow(unit);
		// A unit with an owner that is not a building takes its motion from the owner's driver
		// state.
		UnitDriverState unitDriverState = (!unit.HasOwner() || unit.ownerUnit.IsBuilding()) ? unit.state.currentDriverState : unit.ownerUnit.state.currentDriverState;
		if (unitDriverState.IsValid())
		{
			// Stationary units gain 0.01 per second and moving ones lose 0.05. With a 0.1 s frame
			// that is +0.001 or -0.005 per frame, so a stationary unit goes from bare to the 0.6
			// cap in 60 seconds.
			unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength + ((!(Mathf.Abs(unitDriverState.compositeSpeed) > Mathf.Epsilon)) ? 0.01f : (-0.05f)) * GameLogic.serverFrameTime, 0f, maxSnow);
		}
		else
		{
			// Without a valid driver state, snow grows by a fixed 0.0005 per call, not scaled by
			// frame time.
			unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength + 0.0005f, 0f, maxSnow);
		}
	}

	internal virtual void OnRepair()
	{
	}

	internal virtual int GetWeaponMuzzleCount(int weaponId)
	{
		return 1;
	}

	internal virtual void KickSuspension()
	{
	}

	internal virtual void OnImpact(Vector3 impactDir, float damage)
	{
		if (!Utils.HasFlag<Subtype>(prototype.subtype, Subtype.SandbagInstallation))
		{
			// An impact removes 0.2 of snow, clamped to 0..1 rather than to GetMaxSnow. Sandbag
			// installations keep theirs.
			unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength - 0.2f, 0f, 1f);
		}
		unit.AddEvent(new OnImpactEvent(impactDir, damage));
	}

	internal virtual void OnWeaponShoot(int weaponIdx, int barrelIdx)
	{
	}

	private Vector3 ConvertPointFromWorldToUnitSpace(Vector3 worldSpacePoint)
	{
		return Utils.ConvertPointFromWorldToUnitSpace(worldSpacePoint, unit);
	}

	private Vector3 ConvertPointFromUnitToWorldSpace(Vector3 unitSpacePoint)
	{
		return Utils.ConvertPointFromUnitToWorldSpace(unitSpacePoint, unit);
	}

	internal virtual bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
		return IntersectLine(hitProxy, p1, p2, out hitPoint);
	}

	protected bool IntersectLine(HitProxy hitProxy, Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
		// Hit proxies work in unit space, so both ends are converted in and any hit is converted
		// back to world space.
		Vector3 localP1 = ConvertPointFromWorldToUnitSpace(p1);
		Vector3 localP2 = ConvertPointFromWorldToUnitSpace(p2);
		if (hitProxy != null)
		{
			Vector3? localHit = hitProxy.IntersectLine(localP1, localP2);
			if (localHit.HasValue)
			{
				Vector3 value = localHit.Value;
				hitPoint = ConvertPointFromUnitToWorldSpace(value);
				return true;
			}
		}
		// On a miss, or when there is no proxy, the method returns false with hitPoint set to p1.
		hitPoint = p1;
		return false;
	}

	internal virtual bool IntersectSphere(Vector3 p1, float range, out float distance)
	{
		return IntersectSphere(hitProxy, p1, range, out distance);
	}

	protected bool IntersectSphere(HitProxy hitProxy, Vector3 p1, float range, out float distance)
	{
		Vector3 localPoint = ConvertPointFromWorldToUnitSpace(p1);
		if (hitProxy != null)
		{
			float? hitDistance = hitProxy.IntersectSphere(localPoint, range);
			if (hitDistance.HasValue)
			{
				distance = hitDistance.Value;
				return true;
			}
		}
		// float.MaxValue stands for no hit.
		distance = 3.40282347E+38f;
		return false;
	}

	internal virtual void InitAfterLoad()
	{
	}

	internal virtual void InitModel(UnitPrototype prototype)
	{
		this.prototype = prototype;
		serverSkeleton = new ServerTransform();
		if ((bool)prototype.feedback.model)
		{
			// A null result means CloneTransformIfNeeded chose no node, and the skeleton stays an
			// empty root.
			ServerTransform serverTransform = CloneTransformRecursive(prototype.feedback.model.transform);
			if (serverTransform != null)
			{
				serverTransform.parent = serverSkeleton;
				if (prototype.feedback.resetTransforms)
				{
					// With resetTransforms set, the copied root sits at the skeleton's origin
					// instead of at the source model's world pose.
					serverTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
				}
			}
		}
	}

	/// <summary>
	/// A node that was not picked is still created when one of its descendants was, so the chain
	/// between them is kept. A parent clears readonlyChildren when any child can move or has
	/// movable children.
	/// </summary>
	protected ServerTransform CloneTransformRecursive(Transform tr)
	{
		ServerTransform serverTransform = null;
		CloneTransformIfNeeded(tr, ref serverTransform);
		int i = 0;
		for (int childCount = tr.childCount; i < childCount; i++)
		{
			ServerTransform childClone = CloneTransformRecursive(tr.GetChild(i));
			if (childClone != null)
			{
				if (serverTransform == null)
				{
					CloneTransform(tr, ref serverTransform);
				}
				childClone.parent = serverTransform;
				if (!childClone.readonlyPosition || !childClone.readonlyRotation || !childClone.readonlyChildren)
				{
					serverTransform.readonlyChildren = false;
				}
			}
		}
		return serverTransform;
	}

	/// <summary>
	/// Copies the source's world position, rotation and name, starting with readonlyChildren true.
	/// An existing s is returned unchanged, so repeated calls for one node create only one copy.
	/// </summary>
	internal ServerTransform CloneTransform(Transform tr, ref ServerTransform s)
	{
		if (s == null)
		{
			s = new ServerTransform();
			s.readonlyChildren = true;
			s.SetPositionAndRotation(tr.position, tr.rotation);
			s.ServerStart();
			s.name = tr.name;
		}
		return s;
	}

	internal virtual void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
	{
	}

	internal virtual void InitCompositeServerModel(GameObject host)
	{
	}

	internal virtual void PostServerStartComposite(GameObject host)
	{
	}

	protected void TryParseModulePoint(Transform tr, ref ServerTransform s)
	{
		// Any node whose name contains "module", in any case, is a module point, except
		// "module_references".
		if (tr.name != "module_references" && tr.name.IndexOf("module", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			// Two digits after the seven-character prefix give a 1-based slot. For example,
			// "module_03" gives index 2, and the list is padded with nulls up to that index, so
			// points can arrive in any order.
			if (tr.name.Length >= "module_".Length + 2 && int.TryParse(tr.name.Substring("module_".Length, 2), out int moduleNumber))
			{
				int i = moduleNumber - 1;
				for (int count = modulePoints.Count; count <= i; count++)
				{
					modulePoints.Add(null);
				}
				modulePoints[i] = CloneTransform(tr, ref s);
			}
			else if (modulePoints.Count <= 0)
			{
				// A module name with no number fills slot 0, and only when the list is still
				// empty.
				modulePoints.Add(CloneTransform(tr, ref s));
			}
		}
	}
}
