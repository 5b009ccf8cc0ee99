/*
 * Manages the units carried inside a transport unit on the server: it stores and releases cargo,
 * pins stored cargo to the model's cargo points, animates a loading ramp and side gates open and
 * shut, drives cargo out one at a time, and gives heights on a carried platform. ServerStart must
 * run first, because it binds the owning unit and sizes the platform cache. After that,
 * ServerUpdate runs each server frame. It prunes destroyed cargo and decides whether the ramp
 * should close. It then advances ramp opening, ramp closing and staged unloading, and finally
 * re-pins the remaining cargo. The open, unloading and deploying flags are shared by the ramp
 * methods, while units and unloadingUnits are shared by the storage and unload methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public class CargoManager
{
	/// <summary>
	/// Backing field filled lazily by the deployParams property.
	/// </summary>
	private UnitPrototype.DeployParams _deployParams;
	/// <summary>
	/// Added to the extend piece's local z to get its fully extended position; a default z of 1.0
	/// becomes 1.92.
	/// </summary>
	private const float maxExtendDistance = 0.92f;
	/// <summary>
	/// How many times the ramp tip touches ground and rebounds before it rests; PrepareDeploy
	/// restores it.
	/// </summary>
	private const int defaultBounce = 2;
	/// <summary>
	/// Stored cargo; a unit's list index is the cargo point AttachUnit places it on, and unloading
	/// takes units from the end.
	/// </summary>
	internal List<ServerUnit> units = new List<ServerUnit>();
	/// <summary>
	/// Cargo already driving out; AttachUnit skips these so they are not pulled back onto cargo
	/// points.
	/// </summary>
	internal List<ServerUnit> unloadingUnits = new List<ServerUnit>();
	private ServerUnit unit;
	internal bool unloading;
	internal bool deploying;
	/// <summary>
	/// Stays null when the model has no platform grid points, in which case AlignToPlatform uses
	/// terrain height.
	/// </summary>
	private CargoManager.PlatformCachePoint[] platformCache;
	private bool showCanUnloadFeedback;
	private Angle defaultRampAngle = Angle.Zero;
	internal UnitCommand.UnitCommandDelegate prepareCompletionDelegate;
	/// <summary>
	/// Downward step of the ramp tip per frame; it grows with fallAcceleration and is reversed on
	/// each bounce.
	/// </summary>
	private float fallStep;
	/// <summary>
	/// Set once the ramp has reached the ground, or at once when there is no ramp;
	/// CalculateCachedPlatform picks open or closed points by it.
	/// </summary>
	private bool open;
	private Vector3 defaultExtendLocalPosition = Vector3.zero;
	private Vector3 openedExtendLocalPosition = Vector3.zero;
	private int bounce = defaultBounce;
	private float gateOpenAngle;
	internal UnitCommand.UnitCommandDelegate unloadCompletionDelegate;
	/// <summary>
	/// Cargo count captured when UnloadCargo starts, so spreading and entrance choice stay fixed
	/// while units shrinks.
	/// </summary>
	private int unloadCount;
	private int unloadCounter;
	/// <summary>
	/// Frame number of the last platform cache rebuild; -1 forces a rebuild on the first query.
	/// </summary>
	private int cacheID = -1;

	private UnitPrototype.DeployParams deployParams
	{
		get
		{
			// Falls back to a new default instance, so later reads never see null; needs unit set
			// by ServerStart before the first access.
			return this._deployParams ?? (this._deployParams = ((this.unit.prototype.feedback.deployParams == null) ? new UnitPrototype.DeployParams() : this.unit.prototype.feedback.deployParams));
		}
	}

	internal void ServerStart(ServerUnit unit)
	{
		this.unit = unit;
		// Converts a speed into a per-frame step; for example, speed 2 at a 0.05 frame time gives
		// 0.1 per frame.
		this.fallStep = this.deployParams.defaultFallSpeed * GameLogic.serverFrameTime;
		if (unit.serverModel.platformGridPoints.Count > 0)
		{
			this.platformCache = new CargoManager.PlatformCachePoint[unit.serverModel.platformGridPoints.Count];
		}
		if (unit.serverModel.ramp != null && unit.serverModel.ramp.ramp != null)
		{
			// Remembers the closed ramp pitch, which UpdateDeploy returns the ramp to.
			this.defaultRampAngle = Angle.FromDegrees(unit.serverModel.ramp.ramp.localRotation.eulerAngles.x);
		}
		if (unit.serverModel.ramp != null && unit.serverModel.ramp.extend != null)
		{
			this.defaultExtendLocalPosition = unit.serverModel.ramp.extend.localPosition;
			this.openedExtendLocalPosition = this.defaultExtendLocalPosition;
			this.openedExtendLocalPosition.z = this.openedExtendLocalPosition.z + maxExtendDistance;
		}
	}

	/// <summary>
	/// Unlike StoreUnit, skips CanStoreThisUnit and raises no OnStoreUnit event, and it also hands
	/// the cargo the transport's player.
	/// </summary>
	internal void AddUnit(ServerUnit cargo)
	{
		int cargoIndex = this.units.Count;
		this.units.Add(cargo);
		cargo.SetOwnerUnit(this.unit);
		cargo.state.player = this.unit.state.player;
		this.AttachUnit(cargo, cargoIndex);
	}

	internal void ServerUpdate()
	{
		// Done first so destroyed cargo is neither repositioned nor updated below.
		this.units.RemoveAll((ServerUnit item) => item.isDestroyed);
		// This feedback alone keeps the ramp opening even without PrepareUnload, as long as
		// unloading is allowed and the transport stands still.
		this.showCanUnloadFeedback = (this.CanUnload() && !this.unit.state.currentDriverState.isMoving);
		// An open ramp starts closing when the current command carries the Deploy flag, or when
		// the transport moves or can no longer unload.
		if (this.open && ((this.unit.currentCommand != null && Utils.HasFlag<CommandFlags>(this.unit.currentCommand.flags, CommandFlags.Deploy)) || !this.showCanUnloadFeedback))
		{
			this.PrepareDeploy();
		}
		this.UpdateUnload();
		this.UpdateDeploy();
		this.UpdateCargoUnload();
		// Indices are taken after removals, so remaining cargo shifts down to lower cargo points.
		int i = 0;
		int count = this.units.Count;
		while (i < count)
		{
			this.AttachUnit(this.units[i], i);
			this.units[i].ServerUpdate();
			i++;
		}
	}

	internal void OnDieFromTakeDamage(ServerUnit attacker)
	{
		if (this.units.Count == 0)
		{
			return;
		}
		// Only zeroes the cargo's hp; their death handling is not run here.
		foreach (ServerUnit item in this.units)
		{
			item.state.hp = 0f;
		}
	}

	internal void OnDie()
	{
		// Every cargo is detached; living active cargo dies through OnDie, living inactive cargo
		// is destroyed, and dead cargo is only detached.
		foreach (ServerUnit unit in this.units)
		{
			unit.SetOwnerUnit(null);
			if (!unit.isDead)
			{
				if (unit.isActive)
				{
					unit.OnDie();
				}
				else
				{
					unit.DestroyUnit(false);
				}
			}
		}
	}

	internal void OnDestroyUnits()
	{
		foreach (ServerUnit unit in this.units)
		{
			// Destroys each cargo whatever its state; the list itself is left as is.
			unit.DestroyUnit(false);
		}
	}

	internal void SetActive(bool active)
	{
		int i = 0;
		int count = this.units.Count();
		while (i < count)
		{
			ServerUnit serverUnit = this.units[i];
			// Dead cargo keeps whatever active state it had.
			if (!serverUnit.isDead)
			{
				serverUnit.SetActive(active);
			}
			i++;
		}
	}

	internal void SetPlayer(PlayerId player)
	{
		int i = 0;
		int count = this.units.Count();
		while (i < count)
		{
			ServerUnit serverUnit = this.units[i];
			if (serverUnit != null)
			{
				serverUnit.state.player = player;
			}
			i++;
		}
	}

	internal bool CanStoreUnit()
	{
		// Capacity is the number of cargo points; when cargo and passengers share space, free crew
		// and passenger slots must also cover the prototype's cargoSize.
		return this.units.Count < this.unit.serverModel.cargoPoints.Count && (!this.unit.prototype.cargoAndPassangersShareSpace || this.unit.crewManager.GetAvailableCrewAndPassangerSlots() >= this.unit.prototype.cargoSize);
	}

	internal bool CanStoreThisUnit(ServerUnit cargo, bool teamShare = false)
	{
		// Both units must be alive, and the cargo must be a Vehicle or Armor with auxType 0 and an
		// allowed subtype. Capacity must remain, and the owner must match: same team with
		// teamShare, same player without it.
		return !(this.unit.state.hp <= 0f || cargo.state.hp <= 0f) && (((cargo.prototype.type == UnitType.Vehicle || cargo.prototype.type == UnitType.Armor) && cargo.prototype.auxType == 0) && Utils.HasFlag<Subtype>(this.unit.prototype.allowedCargoTypes, cargo.prototype.subtype)) && this.CanStoreUnit() && ((teamShare && this.unit.team == cargo.team) || (!teamShare && this.unit.state.player == cargo.state.player));
	}

	internal bool CanUnload()
	{
		// Only a water vehicle whose load position is over deep water is refused; every other case
		// can unload.
		return !this.unit.IsWaterVehicle() || !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(this.unit.GetLoadPosition(), true);
	}

	internal void StoreUnit(ServerUnit cargo, bool teamShare)
	{
		if (this.CanStoreThisUnit(cargo, teamShare))
		{
			// Index taken before Add, so the cargo is placed on the next free cargo point.
			int cargoIndex = this.units.Count;
			this.unit.AddEvent(new OnStoreUnit(cargo));
			this.AttachUnit(cargo, cargoIndex);
			cargo.SetOwnerUnit(this.unit);
			this.units.Add(cargo);
		}
	}

	internal void UnStoreUnit(ServerUnit cargo, bool selectCargo = false, bool teleportToFront = false)
	{
		this.UnStoreUnit(cargo, Vector3.zero, selectCargo, teleportToFront, false);
	}

	internal void UnStoreUnit(ServerUnit cargo, Vector3 targetPoint, bool selectCargo = false, bool teleportToFront = false, bool moveToTargetPoint = false)
	{
		// Removed from both lists so AttachUnit no longer moves it and the unload index skips it.
		this.units.Remove(cargo);
		this.unloadingUnits.Remove(cargo);
		cargo.SetOwnerUnit(null);
		if (teleportToFront)
		{
			// Aims 3 units ahead of the load position along the heading, then snaps to the nearest
			// point valid for the cargo's size.
			Vector3 frontPoint = this.unit.GetLoadPosition() + (Vector3)this.unit.ServerYaw.ToDir() * 3f;
			frontPoint = BlockMap.FindNearestValidPoint(frontPoint, cargo.prototype.unitSize, Path.GetMovementFlags(cargo, BlockMap.EBlockFlag.Null), null);
			cargo.Teleport(frontPoint, false);
		}
		if (moveToTargetPoint)
		{
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPoint);
			unitCommand.targetPoint = targetPoint;
			unitCommand.arrivalTolerance = cargo.prototype.unitSize;
			cargo.ExecuteCommand(unitCommand, true);
		}
		this.unit.AddEvent(new OnUnStoreUnit(cargo, selectCargo));
	}

	internal void UnStoreAllUnits(Vector3 targetPoint, bool selectCargo = false, bool teleportToFront = false)
	{
		if (this.CanUnload())
		{
			bool unstoredAny = false;
			// Walks backward because UnStoreUnit removes each entry; a zero targetPoint means no
			// move order is given.
			for (int i = this.units.Count - 1; i >= 0; i--)
			{
				this.UnStoreUnit(this.units[i], targetPoint, selectCargo, teleportToFront, targetPoint != Vector3.zero);
				unstoredAny = true;
			}
			if (selectCargo)
			{
				// Deselects only when something was released and no passengers remain aboard.
				if (unstoredAny && !this.unit.crewManager.HasPassengers())
				{
					this.unit.AddEvent(new OnDeselectUnit());
				}
			}
		}
	}

	internal void InitSkills()
	{
		int i = 0;
		int count = this.units.Count;
		while (i < count)
		{
			// Skips null and dead cargo.
			if (this.units[i] != null && !this.units[i].isDead)
			{
				MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(this.units[i]);
				this.units[i].crewManager.InitSkills();
			}
			i++;
		}
	}

	private void AttachUnit(ServerUnit cargo, int cargoIndex)
	{
		// Cargo that is driving out steers itself, so it is not snapped back.
		if (!this.unloadingUnits.Contains(cargo))
		{
			cargo.ServerPosition = this.unit.serverModel.cargoPoints[cargoIndex].position;
			// Yaw comes from the cargo point's world rotation, while tilt is copied from the
			// transport.
			cargo.ServerYaw = Angle.FromDegrees(this.unit.serverModel.cargoPoints[cargoIndex].rotation.eulerAngles.y);
			cargo.ServerTilt = this.unit.ServerTilt;
		}
	}

	/// <summary>
	/// The combined delegate fires once, from CompletePrepareUnload, when the ramp first opens.
	/// </summary>
	internal void PrepareUnload(UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		this.unloading = true;
		if (completionDelegate != null)
		{
			this.prepareCompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(this.prepareCompletionDelegate, completionDelegate);
		}
	}

	internal void UpdateUnload()
	{
		if (this.unloading || this.showCanUnloadFeedback)
		{
			// With no ramp transform, or once open, preparation completes at once; without a ramp
			// nothing more is animated, otherwise bouncing continues.
			if (this.unit.serverModel.ramp == null || this.unit.serverModel.ramp.ramp == null || this.open)
			{
				this.CompletePrepareUnload();
				if (this.unit.serverModel.ramp == null || this.unit.serverModel.ramp.ramp == null)
				{
					return;
				}
			}
			// Gates swing open before the ramp moves; for example, speed 90 at a 0.05 frame time
			// adds 4.5 degrees per frame, clamped to gateOpenLimit.
			if (this.unit.serverModel.ramp.leftGate != null && this.unit.serverModel.ramp.rightGate != null && this.gateOpenAngle < this.deployParams.gateOpenLimit)
			{
				this.gateOpenAngle = Mathf.Clamp(this.gateOpenAngle + this.deployParams.gateOpenSpeed * GameLogic.serverFrameTime, 0f, this.deployParams.gateOpenLimit);
				this.unit.serverModel.ramp.leftGate.localRotation = this.unit.serverModel.ramp.leftGateAxis * Quaternion.Euler(0f, 0f, -this.gateOpenAngle);
				this.unit.serverModel.ramp.rightGate.localRotation = this.unit.serverModel.ramp.rightGateAxis * Quaternion.Euler(0f, 0f, -this.gateOpenAngle);
			}
			else
			{
				Angle rampAngle = Angle.FromDegrees(this.unit.serverModel.ramp.ramp.localRotation.eulerAngles.x);
				Vector3 rampPosition = this.unit.serverModel.ramp.ramp.position;
				Vector3 contactCenter = Vector3.zero;
				float groundHeight = float.MinValue;
				Vector3 groundContact = Vector3.zero;
				int i = 0;
				int count = this.unit.serverModel.ramp.contacts.Count;
				// For each contact, adds its world position toward the average, builds its offset
				// in ramp space, samples terrain under that offset rotated by yaw around the ramp,
				// and keeps the highest ground.
				while (i < count)
				{
					contactCenter += this.unit.serverModel.ramp.contacts[i].position;
					Vector3 contactOffset = this.unit.serverModel.ramp.contacts[i].localPosition;
					// Sums local positions up the parent chain until the ramp transform, which
					// must be an ancestor of each contact.
					for (ServerTransform parent = this.unit.serverModel.ramp.contacts[i].parent; parent != this.unit.serverModel.ramp.ramp; parent = parent.parent)
					{
						contactOffset += parent.localPosition;
					}
					Vec2 rampXZ = (Vec2)rampPosition;
					Vec2 contactXZ = (Vec2)contactOffset;
					Angle serverYaw = this.unit.ServerYaw;
					float groundY = TerrainManager.AlignToGround(rampXZ + Vec2.Rotate(contactXZ, serverYaw.degrees), 0f).y;
					if (groundY > groundHeight)
					{
						groundHeight = groundY;
						groundContact = contactOffset;
						// Dropping x keeps only the pitch plane; rotating by the current pitch
						// gives the contact's present place relative to the hinge.
						groundContact.x = 0f;
						groundContact = Quaternion.AngleAxis(rampAngle.degrees, Vector3.right) * groundContact;
					}
					i++;
				}
				contactCenter /= (float)this.unit.serverModel.ramp.contacts.Count;
				// Ground height made relative to the ramp hinge, the same frame as groundContact.
				groundHeight -= rampPosition.y;
				// Where the tip would be after falling one more step.
				float fallenHeight = groundContact.y - this.fallStep;
				if (this.fallStep < this.deployParams.maxFallSpeed * GameLogic.serverFrameTime)
				{
					// Step grows until it reaches maxFallSpeed per frame.
					this.fallStep += this.deployParams.fallAcceleration * GameLogic.serverFrameTime * GameLogic.serverFrameTime;
				}
				// The tip can't sink below ground, so the higher of ground and fallen height wins.
				float contactHeight = Mathf.Max(groundHeight, fallenHeight);
				// Horizontal reach of a ramp whose length is the contact's distance from the
				// hinge; length 5 and height -3 give reach 4.
				float contactReach = Mathf.Sqrt(Utils.Sqr(groundContact.magnitude) - Utils.Sqr(contactHeight));
				// With height -3 and reach 4, atan2 gives -36.87 degrees, negated to 36.87; this
				// is capped at 45 degrees, then defaultRampCorrection is subtracted.
				float rampDegrees = Mathf.Min(-Mathf.Atan2(contactHeight, contactReach) * Mathf.Rad2Deg, 45f) - this.deployParams.defaultRampCorrection;
				this.unit.serverModel.ramp.ramp.localRotation = Quaternion.AngleAxis(rampDegrees, Vector3.right);
				if (this.unit.serverModel.ramp.extend != null)
				{
					this.unit.serverModel.ramp.extend.localPosition = Vector3.MoveTowards(this.unit.serverModel.ramp.extend.localPosition, this.openedExtendLocalPosition, this.deployParams.extendOpenSpeed * GameLogic.serverFrameTime);
				}
				// Ground contact: preparation completes and the tip rebounds. Only the first touch
				// raises OnRampOpenedEvent, at whichever is higher, the water surface or the
				// ground under the contact center.
				if (groundHeight > fallenHeight && this.bounce > 0)
				{
					this.CompletePrepareUnload();
					if (this.bounce == defaultBounce)
					{
						Vector3 groundPoint = TerrainManager.AlignToGround((Vec2)contactCenter, 0f);
						Vector3 waterPoint = TerrainManager.AlignToWaterWithWaves((Vec2)contactCenter, 1f, 0f);
						this.unit.AddEvent(new OnRampOpenedEvent((waterPoint.y > groundPoint.y) ? waterPoint : groundPoint));
					}
					// Reverses and quarters the step, so 0.4 becomes -0.1 and the tip rises before
					// falling again; once bounce hits zero it rests on the ground via the max
					// above.
					this.fallStep = -0.25f * this.fallStep;
					this.bounce--;
				}
			}
		}
	}

	private void CompletePrepareUnload()
	{
		if (this.prepareCompletionDelegate != null)
		{
			// Clearing after the call means each registered delegate runs once.
			this.prepareCompletionDelegate(this.unit, new UnitCommand(UnitCommandType.UnloadPassengers));
			this.prepareCompletionDelegate = null;
		}
		this.open = true;
	}

	private void PrepareDeploy()
	{
		this.unloading = false;
		this.deploying = true;
		this.open = false;
		// Resets fall speed and bounces so the next opening starts afresh.
		this.fallStep = this.deployParams.defaultFallSpeed * GameLogic.serverFrameTime;
		this.bounce = defaultBounce;
	}

	private void UpdateDeploy()
	{
		// Closes only while unload feedback is off; deploying is not cleared here.
		if (this.deploying && !this.showCanUnloadFeedback && this.unit.serverModel.ramp != null && this.unit.serverModel.ramp.ramp != null)
		{
			Angle currentAngle = Angle.FromDegrees(this.unit.serverModel.ramp.ramp.localRotation.eulerAngles.x);
			// Turns the ramp back toward its closed pitch one degree per frame.
			Angle angle = Angle.MoveTowards(currentAngle, this.defaultRampAngle, 1f);
			this.unit.serverModel.ramp.ramp.localRotation = Quaternion.AngleAxis(angle.degrees, Vector3.right);
			if (this.unit.serverModel.ramp.extend != null)
			{
				this.unit.serverModel.ramp.extend.localPosition = Vector3.MoveTowards(this.unit.serverModel.ramp.extend.localPosition, this.defaultExtendLocalPosition, this.deployParams.extendCloseSpeed * GameLogic.serverFrameTime);
			}
			// Gates close only once the ramp is back at its closed angle, the reverse of the
			// opening order.
			if (this.unit.serverModel.ramp.leftGate != null && this.unit.serverModel.ramp.rightGate != null && Mathf.Approximately(angle.degrees, this.defaultRampAngle.degrees))
			{
				this.gateOpenAngle = Mathf.MoveTowards(this.gateOpenAngle, 0f, this.deployParams.gateOpenSpeed * GameLogic.serverFrameTime);
				this.unit.serverModel.ramp.leftGate.localRotation = this.unit.serverModel.ramp.leftGateAxis * Quaternion.Euler(0f, 0f, -this.gateOpenAngle);
				this.unit.serverModel.ramp.rightGate.localRotation = this.unit.serverModel.ramp.rightGateAxis * Quaternion.Euler(0f, 0f, -this.gateOpenAngle);
			}
		}
	}

	internal void UnloadCargo(UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		if (completionDelegate != null)
		{
			this.unloadCompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(this.unloadCompletionDelegate, completionDelegate);
		}
		// Snapshot of the count, kept because units shrinks as each cargo finishes.
		this.unloadCount = this.units.Count;
		this.unloadCounter = 0;
		this.BeginCargoUnload();
	}

	internal void UnloadNextCargo()
	{
		// Next cargo is the last one not yet driving out; with 4 units and 1 unloading, index 2.
		ServerUnit serverUnit = this.units[this.units.Count - this.unloadingUnits.Count - 1];
		if (serverUnit == null || serverUnit.isDead)
		{
			// Null or dead cargo is released at once without driving.
			this.CompleteCargoUnload(serverUnit, null);
		}
		else
		{
			float diversionAngle = 0f;
			if (this.unit.prototype.preciseCargoUnload)
			{
				// Spreads exits symmetrically within cargoUnloadDiversion. With diversion 30 and 3
				// units the step is 20, so the angles are 0, -20, 20. With 2 units the step is 30,
				// giving 15 and -15.
				float diversionStep = this.unit.prototype.cargoUnloadDiversion / (float)this.unloadCount * 2f;
				float side = (this.unloadCounter % 2 != 0) ? -1f : 1f;
				if (this.unloadCount % 2 == 0)
				{
					diversionAngle = (this.unloadCounter / 2 + 0.5f) * diversionStep * side;
				}
				else
				{
					diversionAngle = (this.unloadCounter + 1) / 2 * diversionStep * side;
				}
			}
			else
			{
				diversionAngle = ServerRandom.Range(-this.unit.prototype.cargoUnloadDiversion, this.unit.prototype.cargoUnloadDiversion);
			}
			// Entrances are used from high index down, clamped to what exists; 3 units and 2
			// entrances start at index 1.
			int index = Mathf.Clamp(this.unloadCount - this.unloadCounter - 1, 0, this.unit.serverModel.entrances.Count - 1);
			Vector3 entrancePosition = (index >= 0) ? this.unit.serverModel.entrances[index].position : serverUnit.ServerPosition;
			// Exit direction is the entrance rotation applied to rampAlignment, flattened to XZ
			// and normalized.
			Vec2 unloadDir = (Vec2)(this.unit.serverModel.entrances[index].rotation * this.deployParams.rampAlignment);
			unloadDir.Normalize();
			float unloadDistance = this.unit.prototype.cargoUnloadDistance;
			if (this.unit.prototype.cargoUnloadDistanceVariance > 0f)
			{
				unloadDistance += ServerRandom.Range(-this.unit.prototype.cargoUnloadDistanceVariance, this.unit.prototype.cargoUnloadDistanceVariance);
			}
			Vector3 unloadOffset = (Vector3)(Vec2.Rotate(unloadDir, diversionAngle) * unloadDistance);
			serverUnit.currentDriver.Reset();
			Path path = new Path();
			// Target is snapped to the nearest spot valid for the cargo's size and movement flags.
			Vec2 unloadPoint = path.FindNearestValidPoint((Vec2)(entrancePosition + unloadOffset), serverUnit.prototype.unitSize, Path.GetMovementFlags(serverUnit, BlockMap.EBlockFlag.Null), null);
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPoint, (Vector3)unloadPoint, 0.5f);
			unitCommand.offset = (Vec2)entrancePosition;
			unitCommand.arrivalTolerance = serverUnit.prototype.unitSize;
			unitCommand.flags |= (CommandFlags.Intro | CommandFlags.IntroCompletionDelegate);
			unitCommand.reverseMode = ReverseMode.StrictConditionalReverse;
			// When the move completes, CompleteCargoUnload releases the unit and may start the
			// next.
			unitCommand.CompletionDelegate = new UnitCommand.UnitCommandDelegate(this.CompleteCargoUnload);
			serverUnit.ExecuteCommand(unitCommand, true);
			// Marks the unit as leaving, so AttachUnit stops pinning it and the next index skips
			// it.
			this.unloadingUnits.Add(serverUnit);
			this.unloadCounter++;
		}
	}

	internal void CompleteCargoUnload(ServerUnit su, UnitCommand ucmd)
	{
		// Ignores completions for cargo that was already released.
		if (this.units.Contains(su))
		{
			this.UnStoreUnit(su, false, false);
			this.StepCargoUnload();
		}
	}

	private void BeginCargoUnload()
	{
		// With deploySpace set, the first cargo leaves now and UpdateCargoUnload launches the rest
		// by spacing; otherwise each departure waits for the previous one to complete.
		if (this.deployParams.deploySpace > 0f)
		{
			if (this.units.Count > 0)
			{
				this.UnloadNextCargo();
			}
			else
			{
				this.CompleteCargoUnload();
			}
		}
		else
		{
			this.StepCargoUnload();
		}
	}

	private void StepCargoUnload()
	{
		if (this.units.Count > 0)
		{
			if (this.deployParams.deploySpace <= 0f)
			{
				this.UnloadNextCargo();
			}
		}
		else
		{
			this.CompleteCargoUnload();
		}
	}

	private void UpdateCargoUnload()
	{
		int count = this.unloadingUnits.Count;
		// Runs only in spaced mode, after at least one launch, while cargo is still waiting
		// inside.
		if (this.deployParams.deploySpace > 0f && this.unloadCounter > 0 && this.units.Count - count > 0)
		{
			ServerUnit serverUnit = (count > 0) ? this.unloadingUnits[count - 1] : null;
			if (serverUnit != null)
			{
				// Gap between the next waiting cargo and the latest leaver, measured along the
				// transport's heading; launching waits until it reaches deploySpace.
				Vec2 gap = (Vec2)(this.units[this.units.Count - this.unloadingUnits.Count - 1].ServerPosition - serverUnit.ServerPosition);
				float gapAlongHeading = Vec2.Dot(gap, this.unit.ServerYaw.ToDir());
				if (Mathf.Abs(gapAlongHeading) < this.deployParams.deploySpace)
				{
					return;
				}
			}
			this.UnloadNextCargo();
		}
	}

	private void CompleteCargoUnload()
	{
		if (this.unloadCompletionDelegate != null)
		{
			this.unloadCompletionDelegate(this.unit, new UnitCommand(UnitCommandType.UnloadPassengers));
			this.unloadCompletionDelegate = null;
		}
		// Resetting the counter stops UpdateCargoUnload from launching more.
		this.unloadCounter = 0;
	}

	/// <summary>
	/// Returns true when the height came from the platform; on false the whole point is replaced by
	/// terrain with noise.
	/// </summary>
	internal bool AlignToPlatform(ref Vector3 globalPoint)
	{
		bool result;
		if (this.platformCache == null)
		{
			globalPoint = TerrainManager.AlignToGroundWithNoise((Vec2)globalPoint, 0f);
			result = false;
		}
		else
		{
			// Rebuilds the cache at most once per game frame.
			if (this.cacheID != MonoBehaviourSingleton<GameLogic>.instance.frameCount)
			{
				this.CalculateCachedPlatform();
			}
			Vec2 gridPoint = this.GlobalToGrid((Vec2)globalPoint);
			CargoManager.PlatformCachePoint frontLeft = default(CargoManager.PlatformCachePoint);
			CargoManager.PlatformCachePoint frontRight = default(CargoManager.PlatformCachePoint);
			CargoManager.PlatformCachePoint backLeft = default(CargoManager.PlatformCachePoint);
			CargoManager.PlatformCachePoint backRight = default(CargoManager.PlatformCachePoint);
			float frontLeftSqrDist = float.MaxValue;
			float frontRightSqrDist = float.MaxValue;
			float backLeftSqrDist = float.MaxValue;
			float backRightSqrDist = float.MaxValue;
			// Finds the nearest cache point in each quadrant around the query; ties on x count as
			// left and ties on z count as back.
			for (int i = 0; i < this.platformCache.Length; i++)
			{
				Vec2 offset = gridPoint - this.platformCache[i].gridPoint;
				float sqrMagnitude = offset.sqrMagnitude;
				if (this.platformCache[i].gridPoint.x <= gridPoint.x && this.platformCache[i].gridPoint.z > gridPoint.z && sqrMagnitude <= frontLeftSqrDist)
				{
					frontLeft = this.platformCache[i];
					frontLeftSqrDist = sqrMagnitude;
				}
				if (this.platformCache[i].gridPoint.x > gridPoint.x && this.platformCache[i].gridPoint.z > gridPoint.z && sqrMagnitude <= frontRightSqrDist)
				{
					frontRight = this.platformCache[i];
					frontRightSqrDist = sqrMagnitude;
				}
				if (this.platformCache[i].gridPoint.x <= gridPoint.x && this.platformCache[i].gridPoint.z <= gridPoint.z && sqrMagnitude <= backLeftSqrDist)
				{
					backLeft = this.platformCache[i];
					backLeftSqrDist = sqrMagnitude;
				}
				if (this.platformCache[i].gridPoint.x > gridPoint.x && this.platformCache[i].gridPoint.z <= gridPoint.z && sqrMagnitude <= backRightSqrDist)
				{
					backRight = this.platformCache[i];
					backRightSqrDist = sqrMagnitude;
				}
			}
			// A missing quadrant means the point lies outside the platform grid.
			if (frontLeftSqrDist == float.MaxValue || frontRightSqrDist == float.MaxValue || backLeftSqrDist == float.MaxValue || backRightSqrDist == float.MaxValue)
			{
				globalPoint = TerrainManager.AlignToGroundWithNoise((Vec2)globalPoint, 0f);
				result = false;
			}
			else
			{
				// Bilinear blend; with left x 0, right x 2 and point x 0.5, xFraction is 0.25, so
				// heights 1 and 3 give 1.5.
				float cellWidth = frontRight.gridPoint.x - frontLeft.gridPoint.x;
				float cellDepth = frontLeft.gridPoint.z - backLeft.gridPoint.z;
				float xFraction = 1f - (frontRight.gridPoint.x - gridPoint.x) / cellWidth;
				float zFraction = 1f - (frontLeft.gridPoint.z - gridPoint.z) / cellDepth;
				float leftHeight = frontLeft.height * zFraction + backLeft.height * (1f - zFraction);
				float rightHeight = frontRight.height * zFraction + backRight.height * (1f - zFraction);
				globalPoint.y = rightHeight * xFraction + leftHeight * (1f - xFraction);
				result = true;
			}
		}
		return result;
	}

	private void CalculateCachedPlatform()
	{
		this.cacheID = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		if (this.open)
		{
			int i = 0;
			int count = this.unit.serverModel.platformGridPoints.Count;
			while (i < count)
			{
				Vec2 gridPoint = this.GlobalToGrid((Vec2)this.unit.serverModel.platformGridPoints[i].openPoint.position);
				// Rounding to 0.1 lets nearly aligned points share rows and columns; 1.234 becomes
				// 1.2.
				this.platformCache[i].gridPoint.x = Mathf.Round(gridPoint.x * 10f) / 10f;
				this.platformCache[i].gridPoint.z = Mathf.Round(gridPoint.z * 10f) / 10f;
				this.platformCache[i].height = this.unit.serverModel.platformGridPoints[i].openPoint.position.y;
				i++;
			}
		}
		else
		{
			int j = 0;
			int count = this.unit.serverModel.platformGridPoints.Count;
			while (j < count)
			{
				Vec2 gridPoint = this.GlobalToGrid((Vec2)this.unit.serverModel.platformGridPoints[j].closedPoint.position);
				this.platformCache[j].gridPoint.x = Mathf.Round(gridPoint.x * 10f) / 10f;
				this.platformCache[j].gridPoint.z = Mathf.Round(gridPoint.z * 10f) / 10f;
				this.platformCache[j].height = this.unit.serverModel.platformGridPoints[j].closedPoint.position.y;
				j++;
			}
		}
	}

	/// <summary>
	/// Moves a world XZ point into the transport's frame by subtracting its position and undoing
	/// its yaw.
	/// </summary>
	private Vec2 GlobalToGrid(Vec2 gPoint)
	{
		return Vec2.Rotate(gPoint - (Vec2)this.unit.ServerPosition, -this.unit.ServerYaw.degrees);
	}

	/// <summary>
	/// Struct entries are written in place through array indexing in CalculateCachedPlatform.
	/// </summary>
	private struct PlatformCachePoint
	{
		internal Vec2 gridPoint;
		internal float height;
	}
}
