/*
 * Holds the helper types and per-unit logic for purchase orders and deliveries, a cached island
 * check, cargo unloading along the master/slave unit chain, area and line hit tests, busy-progress
 * timers and naval collisions. Cargo unloading counts pending unloads in unloadCounter, and
 * callbacks count them back down until a DeployCargo command can complete. Collisions run in two
 * steps: AddCollision keeps the strongest contact and any brake conditions in currentCollision and
 * collisionBrake, and ProcessCollisions turns them into an event or a stop and then resets the
 * stored contact. UpdateBusyProgress moves state.busyProgress toward its end according to which
 * activity the unit is busy with.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Kite;
using Library;

using Unity.MasterServer.API;

using UnityEngine;

using BanzaiCharge = DamageSystemPrototype.BanzaiCharge;
using BodyType = Kite.Physics2D.Body.BodyType;
using UnitEffectorType = DamageSystemPrototype.UnitEffectorType;

public partial class ServerUnit
{
	/// <summary>
	/// A player's factory purchase. It starts unprocessed, and groupToAddAfterUnload is set later,
	/// because no constructor assigns it.
	/// </summary>
	internal class BuyingOrder
	{
		internal PlayerId playerId;
		internal List<MultiplayerPrototype.FactoryItem> items;
		internal bool isProcessed;

		internal UnitGroup groupToAddAfterUnload;

		/// <summary>
		/// Code outside this class can only use the two-argument constructor, so every order made
		/// there has a player and an item list.
		/// </summary>
		private BuyingOrder()
		{
		}

		internal BuyingOrder(PlayerId playerId, List<MultiplayerPrototype.FactoryItem> items)
		{
			this.playerId = playerId;
			this.items = items;
			isProcessed = false;
		}
	}

	/// <summary>
	/// One delivered batch of units, with its price, reason and order time.
	/// </summary>
	internal class DeliveredUnitInfo
	{
		internal List<ServerUnit> units;
		internal UnitGroup groupToAddAfterUnload;

		public int Price { get; set; }
		public string Reason { get; set; }
		public float OrderTime { get; set; }
		/// <summary>
		/// This reads groupToAddAfterUnload, which neither constructor sets, so that field must be
		/// assigned before this property is read.
		/// </summary>
		public Player OrderingPlayer => groupToAddAfterUnload.GetPlayer();

		internal DeliveredUnitInfo(ServerUnit unit)
		{
			units = new List<ServerUnit>();
			units.Add(unit);
		}

		/// <summary>
		/// Stores the caller's list reference, so later changes the caller makes to that list also
		/// show up here.
		/// </summary>
		internal DeliveredUnitInfo(List<ServerUnit> units)
		{
			this.units = units;
		}

		public override string ToString()
		{
			List<string> toReturn = new List<string>();
			// Takes one representative unit for each distinct prototype, so each kind produces a
			// single entry. For example, two units of prototype "X"/"A" with Price 100 give "X - A
			// (2) 100$".
			foreach(ServerUnit unit in units.GroupBy(u => u.prototype).Select(g => g.First()))
			{
				string unitName = string.Format("{0} - {1}", unit.prototype.prototypeName, unit.prototype.subtype);
				// The count matches on prototypeName, not on the whole prototype.
				int unitCount = units.Count(u => u.prototype.prototypeName == unit.prototype.prototypeName);

				// Price is the price of the whole batch, and it is repeated in every entry.
				string unitString = unitCount > 0 ? string.Format("{0} ({1}) {2}$", unitName, unitCount, Price) : string.Format("{0} {1}$", unitName, Price);

				toReturn.Add(unitString);
            }

            return string.Join(", ", toReturn.ToArray());
        }
    }

	/// <summary>
	/// Groups the deliveries for one player.
	/// </summary>
	internal class DeliveryInfo
	{
		internal PlayerId playerId;
		internal List<DeliveredUnitInfo> deliveries = new List<DeliveredUnitInfo>();

		public bool HasDeliveryForPlayer( Player player )
		{
			// Deliveries that have no group are ignored.
			return deliveries.Count( del => del.groupToAddAfterUnload != null && del.groupToAddAfterUnload.GetPlayer() == player ) > 0;
		}
	}

	/// <summary>
	/// Finds out by pathfinding whether the unit is cut off from a target within a radius, and
	/// keeps the last result so it can be reused.
	/// </summary>
	internal class IslandDetector
	{
		enum IslandDetectionResult
		{
			None = 0,
			OnIsland = 1,
			NotOnIsland = 2
		}

		IslandDetectionResult lastResult;
		float lastCheckLimitRadius;
		ServerUnit unit;

		public IslandDetector(ServerUnit unit)
		{
			this.unit = unit;
		}

		public bool CheckIsOnIsland(Vec2 toPosition, float limitRadius, BlockMap.EBlockFlag overrideMask = BlockMap.EBlockFlag.None)
		{
			// A stored result is reused only when the requested radius does not exceed
			// lastCheckLimitRadius. The target position is not compared, so a new target can still
			// get the old answer.
			bool useLastResult = lastResult != IslandDetectionResult.None && lastCheckLimitRadius >= limitRadius;

			if (!useLastResult)
			{
				var path = new Path();
				var movementFlags = Path.GetMovementFlags(unit, overrideMask);

				// The path is searched from toPosition to the unit's own position, using the
				// unit's size and its movement flags.
				path.FindPath(toPosition, (Vec2)unit.ServerPosition, unit.prototype.unitSize, -1f, movementFlags, Path.PathOptions.None, limitRadius);

				// A path result of zero counts as reachable. Any other result marks the unit as on
				// an island.
				lastResult = path.result == 0 ? IslandDetectionResult.NotOnIsland : IslandDetectionResult.OnIsland;
			}

			if (lastResult == IslandDetectionResult.OnIsland)
				Debug.Log("ISLAND DETECTED: " + unit.name);

			return lastResult == IslandDetectionResult.OnIsland;
		}
	}

	/// <summary>
	/// Creates the detector on first use, so its cached result lasts for the lifetime of this unit.
	/// </summary>
	public bool CheckIsOnIsland(Vec2 toPosition, float limitRadius, BlockMap.EBlockFlag overrideMask = BlockMap.EBlockFlag.None)
	{
		if (islandDetector == null)
			islandDetector = new IslandDetector(this);

		return islandDetector.CheckIsOnIsland(toPosition, limitRadius, overrideMask);
	}

	/// <summary>
	/// Walks the slave chain starting from this unit's first slave and asks each slave to prepare
	/// an unload. Each request raises unloadCounter by one, and OpenDone and then UnloadDone
	/// continue the work as callbacks.
	/// </summary>
	private void UnloadAllCargo()
	{
		var slaveUnit = state.slaveUnit;

		while (slaveUnit != null)
		{
			slaveUnit.cargoManager.PrepareUnload(OpenDone);
			unloadCounter++;

			slaveUnit = slaveUnit.state.slaveUnit;
		}

		// The whole chain is flagged as unloaded as soon as the requests are issued, not when
		// UnloadDone runs.
		SetCargoUnloaded(true);
	}

	/// <summary>
	/// Applies the flag recursively, so every unit down the slave chain gets the same value.
	/// </summary>
	private void SetCargoUnloaded(bool unloaded)
	{
		state.isCargoUnloaded = unloaded;

		if (state.slaveUnit != null)
			state.slaveUnit.SetCargoUnloaded(unloaded);
	}

	/// <summary>
	/// Units whose model has a ramp load at the ramp, and all others load at their own position.
	/// </summary>
	internal Vector3 GetLoadPosition()
	{
		var pos = ServerPosition;

		if (serverModel.ramp != null)
			pos = serverModel.ramp.ramp.position;

		return pos;
	}

	/// <summary>
	/// Once a unit has opened, this starts the actual unload on that same unit.
	/// </summary>
	private void OpenDone(ServerUnit su, UnitCommand uc)
	{
		su.cargoManager.UnloadCargo(UnloadDone);
	}

	private void UnloadDone(ServerUnit su, UnitCommand uc)
	{
		unloadCounter--;

		// The DeployCargo command completes only after every pending unload has reported back. For
		// example, three slaves raise the counter to 3, and the third UnloadDone brings it to 0.
		if (unloadCounter <= 0 && currentCommand != null && currentCommand.commandType == UnitCommandType.DeployCargo)
		{
			CompleteCommand();
		}	
	}

	/// <summary>
	/// Goes to the last slave first, then destroys the units back toward the master, ending with
	/// the top of the chain. The master reference is read before each unit is destroyed, because
	/// destroying it would lose the link.
	/// </summary>
	private void EraseSelf()
	{
		var su = this;

		while (su.HasSlaveUnit())
			su = su.state.slaveUnit;

		while (su != null)
		{
			var slave = su;

			su = su.state.masterUnit;

			slave.DestroyUnit();
		}
    }

	internal void AreaInteract(int id, InteractionInfo info)
	{
		// No interactions with dead units.
		if (state.hp <= 0 || info.interactionClass != PropInteractionClass.Impact)
			return;

		// lastInteractionID is shared with IntersectLine, so one interaction id affects this unit
		// at most once across both kinds of hit.
		if (id == lastInteractionID)
			return;

		lastInteractionID = id;

		Vector3 pos = info.position;
		float dist = float.MaxValue;

		serverModel.IntersectSphere(info.position, info.radius, out dist);

		if (dist < info.radius)
		{
			// minimumAreaDamage is a percentage of the full damage, and that amount is dealt even
			// at the edge of the radius.
			var minimumDamage = info.damage * 0.01f * DamageSystemPrototype.instance.minimumAreaDamage;

			// Damage falls off linearly between full and minimum damage. For example, with damage
			// 200 and a minimum of 25%, the minimum is 50, and a hit at half the radius deals 50 +
			// 150 × 0.5 = 125, which is cut to an int below.
			var damage = minimumDamage + (info.damage - minimumDamage) * (1f - dist / info.radius);

			damageSystem.TakeDamage(info.attacker, pos, DamageSystem.DamageType.Hit, (int)damage, info.projectileType, info.direction, info.radius, info.specialDamageType);
        }
    }

	internal bool IntersectLine(int id, Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
		if (id == lastInteractionID)
		{
			hitPoint = Vector3.zero;
			return false;
		}

		lastInteractionID = id;

		return serverModel.IntersectLine(p1, p2, out hitPoint);
	}

	/// <summary>
	/// Unlike SetToNonBusy, this keeps totalBusyTime and does not touch deployingInProgress.
	/// </summary>
	public void ResetBusiness()
	{
		state.isBusy = false;
		state.busyProgress = 0;
	}

	public void SetToBusy(float busyProgress = 0, float totalBusyTime = 1)
	{
		state.isBusy = true;
		state.busyProgress = busyProgress;
		state.totalBusyTime = totalBusyTime;
	}

	public void SetToNonBusy()
	{
		state.isBusy = false;
		state.busyProgress = 0;
		state.totalBusyTime = 0;
		deployingInProgress = false;
	}

	/// <summary>
	/// Branches are checked in order and only the first match runs. Each step changes the progress
	/// by frameTime / totalBusyTime. For example, with a total of 2 s and frames of 0.1 s, progress
	/// moves 0.05 per call and needs 20 calls to cover 0 to 1. This method reads currentCommand
	/// without a null check.
	/// </summary>
	private void UpdateBusyProgress()
	{
		if (deployingInProgress || currentCommand.commandType == UnitCommandType.DigIn)
		{
			UpdateDeployingProgress();
		}
		else if (currentCommand.commandType == UnitCommandType.UndeployHeavyGun)
		{
			if (crewManager.units.Count > 0)
			{
				UpdateUndeployHeavyGunBusyProgress();
			}
			else
			{
				// With no crew left the gun cannot be undeployed, so the command is replaced with
				// Stop, which also finalizes the old command.
				SetCurrentCommand(new UnitCommand(UnitCommandType.Stop));
			}
		}
		else if (prototype.type == UnitType.SatchelCharge)
		{
			state.busyProgress -= GameLogic.serverFrameTime / state.totalBusyTime;
		}
		else if (state.warshipWeaponState == UnitState.WarshipWeaponState.Shooting)
		{
			// A warship shot fills progress up to 1. After that it reloads, counting back down
			// from 1 to 0 over the time computed for the next shot.
			state.busyProgress += GameLogic.serverFrameTime / state.totalBusyTime;
			if (state.busyProgress >= 1)
			{
				if (state.lastWarshipWeapon == UnitState.WarshipWeaponType.Flak)
					ResetManualFlak(false);

				SetToBusy(1, CalcTotalBusyTimeForWarshipNextShoot(state.lastWarshipWeapon));
				state.warshipWeaponState = UnitState.WarshipWeaponState.Reloading;
			}
		}
		else if (state.warshipWeaponState == UnitState.WarshipWeaponState.Reloading)
		{
			state.busyProgress -= GameLogic.serverFrameTime / state.totalBusyTime;
			if (state.busyProgress <= 0)
			{
				state.warshipWeaponState = UnitState.WarshipWeaponState.Idle;
			}
		}
		else if (aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT)
		{
			state.busyProgress -= GameLogic.serverFrameTime / state.totalBusyTime;
			if (state.busyProgress <= 0)
			{
				CompleteCommand();
				ResetBusiness();
			}
		}
		else 
		{
			// Any other case is not a busy activity, so the busy flag is cleared.
			ResetBusiness();
		}
	}

	/// <summary>
	/// Gets the reload time from the naval deployer gunner, or from the first module whose weapon
	/// matches the type. The result is the larger of that reload and the shortest time until the
	/// next shot among the weapon handlers, skipping handlers whose exact type is Attacker. For
	/// example, a reload of 4 s with handlers due in 3 s and 6 s gives max(4, 3) = 4 s.
	/// </summary>
	private float CalcTotalBusyTimeForWarshipNextShoot(UnitState.WarshipWeaponType type)
	{
		float reload = 0;

		if (type == UnitState.WarshipWeaponType.NavalDeployer)
		{
			reload = primaryGunner.weaponInfo.reloadTime;
		}
		else
		{
			foreach(ServerUnit module in moduleManager.modules)
			{
				if (module == null || module.primaryGunner == null)
					continue;

				// For torpedoes, only the ammo of the weapon's first projectile is checked.
				if ((type == UnitState.WarshipWeaponType.Torpedo && module.primaryGunner.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo) ||
					(type == UnitState.WarshipWeaponType.Flak && module.primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak))
				{
					reload = module.primaryGunner.ReloadTime;
					break;
				}
			}
		}

		float minProjectileflight = float.MaxValue;
		bool foundProjectile = false;

		foreach(var wh in weaponHandlers)
		{
			if (wh.GetType() == typeof(Attacker))
				continue;

			foundProjectile = true;

			if (wh.nextShotTime - GameLogic.serverTime < minProjectileflight)
				minProjectileflight = wh.nextShotTime - GameLogic.serverTime;
		}

		if (!foundProjectile)
			return reload;

		return Mathf.Max(reload, minProjectileflight);
	}

	private void UpdateDeployingProgress()
	{
		// Progress is the part of the gun's pre-shot time already used. Deploying ends when the
		// remaining fraction reaches 1 or more.
		state.busyProgress = 1 - primaryGunner.serverWeapon.GetRemainingPreShotTimeFraction();
		if(state.busyProgress <= 0)
		{
			deployingInProgress = false;
		}
	}

	private void UpdateUndeployHeavyGunBusyProgress()
	{
		state.busyProgress -= GameLogic.serverFrameTime / state.totalBusyTime;
		if (state.busyProgress < 0)
		{
			ResetBusiness();
			UndeployHeavyGun();
		}
	}

	private void UndeployHeavyGun()
	{
		// The first crewman is taken before the crew is unloaded, and the gun's heavyGun resource
		// is passed to that crewman before this unit is destroyed.
		var crewman = crewManager.units[0];
		crewManager.UnloadAllUnit();

		crewman.state.resources.heavyGun = state.resources.heavyGun;
		DestroyUnit();

		var serverDeployer = TryGetDeployerWeapon();

		if (serverDeployer != null && serverDeployer is ServerHeavyGunDeployer)
		{
			var heavyGunDeployer = (ServerHeavyGunDeployer)serverDeployer;
			heavyGunDeployer.CurrentState = ServerHeavyGunDeployer.State.Undeployed;
        }
    }

	private void SetCurrentCommand(UnitCommand command)
	{
		// The old command's finalize delegate runs before the new command replaces it.
		FinalizeCurrentCommand();

		currentCommand = command;
	}

	private void FinalizeCurrentCommand()
	{
		if (currentCommand != null && currentCommand.FinalizeDelegate != null)
		{
			currentCommand.FinalizeDelegate(this, currentCommand);
			// Clearing the delegate makes it run at most once per command.
			currentCommand.FinalizeDelegate = null;
		}
	}

	private void UpdateReturnToCarrier()
	{
		if (carrier == null || carrier.IsDeadOrDestroyed)
		{
			var pos = Vector3.zero;

			// With no carrier, the unit flies to the map edge along its larger position axis and
			// keeps 0 on the other axis. For example, a unit at (300, -100) heads to (maxX, 0).
			// With no LevelLimits, it heads to the origin.
			if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
			{
				var serverPos = (Vec2) ServerPosition;
				var rect = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limitRect;

				if (Mathf.Abs(serverPos.x) > Mathf.Abs(serverPos.z))
					pos.x = serverPos.x < 0 ? rect.minX : rect.maxX;
				else
					pos.z = serverPos.z < 0 ? rect.minZ : rect.maxZ;
			}

			var flightAwayCommand = new UnitCommand(UnitCommandType.MoveToPoint);
			flightAwayCommand.targetPoint = pos;
			flightAwayCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
			ExecuteCommand(flightAwayCommand);

			var eraseCommand = new UnitCommand(UnitCommandType.EraseSelf);
			eraseCommand.flags = CommandFlags.Internal;
			// The erase is queued behind the fly-away move, so the unit is removed only after that
			// move.
			QueueCommand(eraseCommand);

			state.isReturningToCarrier = false;
		}
		else
		{
			var pos = carrier.ServerPosition;
			var carrierModel = carrier.serverModel as VehicleServerModel;

			if (carrierModel != null && carrierModel.landingStart != null)
				pos = carrierModel.landingStart.position;

			var distToTarget = Vec2.Distance((Vec2)pos, (Vec2)ServerPosition);
            // The target is raised by half the horizontal distance. For example, 400 units from
            // the landing start adds 200 to the height, so the approach descends as the unit
            // closes in.
            pos.y += distToTarget * 0.5f;
            currentCommand.targetPoint = pos;
			currentCommand.direction = carrier.ServerYaw.degrees;
			currentCommand.flags2 |= CommandFlags2.ElevationDefined;
		}		
	}

	/// <summary>
	/// Holds the strongest contact recorded since the last reset. It only counts when the collider
	/// is a warship and the magnitude is positive.
	/// </summary>
	private struct UnitCollisionData
	{
		internal ServerUnit collider;
		internal Vec2 position;

		internal float longitudinal;
		internal float transversal;

		internal float magnitude;

		internal void Reset()
		{
			collider = null;
			longitudinal = 0;
			transversal = 0;
			magnitude = 0;
		}

		internal bool IsValid()
		{
			return collider != null && magnitude > 0f && collider.IsWarship();
		}
	}

	/// <summary>
	/// Counts frames in which a contact pushed against the unit's intended motion. CheckFreeFrame
	/// allows one registration per frame. Update fires once the count exceeds
	/// collisionBrakeActivationThreshold, and it drops the count when more than 5 frames have
	/// passed since the last registration.
	/// </summary>
	private struct UnitCollisionBrake
	{
		int lastFrameId;
		int brakeCounter;

		internal bool CheckFreeFrame(int frameId)
		{
			return lastFrameId < frameId;
		}

		internal void RegisterBrakeCondition(int frameId)
		{
			lastFrameId = frameId;
			brakeCounter++;
		}

		internal bool Update(int frameId)
		{
			if (brakeCounter == 0)
				return false;

			if (brakeCounter > collisionBrakeActivationThreshold)
			{
				brakeCounter = 0;
				return true;
			}

			if (frameId - lastFrameId > 5)
				brakeCounter = 0;

			return false;
		}
	}

	internal void PrepareCollisions()
	{
		
	}

	internal void AddCollision(ServerUnit collider, Vec2 point, Vec2 impact)
	{
		if (collider == null)
			return;

		// Splits the impact into a part along the hull (forward) and a part across it (right).
		var forward = ServerYaw.ToDir();
		var right = Vec2.Perpendicular(forward, 1.0f);

		var longitudinal = Vec2.Dot(impact, forward);
		var transversal = Vec2.Dot(impact, right);

		if (Mathf.Abs(longitudinal) > DamageSystemPrototype.instance.navalParams.collisionBrakeThreshold
			&& collisionBrake.CheckFreeFrame(GameLogic.instance.frameCount)
			&& currentDriver != null
			&& currentCommand != null
			&& currentCommand.IsMovementType())
		{
			var targetVelocity = currentDriver.currentState.locomotionProxy.targetVelocity;

			// A negative dot product means the impact pushes against the driver's target velocity.
			// Only that case counts toward braking.
			var brake = Vec2.Dot(impact, targetVelocity);

			if (brake < 0)
			{
				collisionBrake.RegisterBrakeCondition(GameLogic.instance.frameCount);
			}
		}

		// This is the squared length of the impact, so it is compared with a squared threshold.
		float magnitude = Utils.Sqr(longitudinal) + Utils.Sqr(transversal);

		if (magnitude > DamageSystemPrototype.instance.navalParams.collisionImpactSqrThreshold)
		{
			// Above the threshold, longitudinal and transversal are replaced by their scaled
			// absolute values. The values stored below are therefore scaled in that case and raw
			// otherwise. Damage applies only when the collider is an enemy, and it is attributed
			// to the collider.
			longitudinal = Mathf.Abs(longitudinal) * DamageSystemPrototype.instance.navalParams.collisionLongitudalFactor;
			transversal = Mathf.Abs(transversal) * DamageSystemPrototype.instance.navalParams.collisionTransversalFactor;

			if (collider.GetUnitAlignment(state.player) == Unit.UnitAlignment.Enemy)
				damageSystem.TakeDamage(collider, collider.ServerPosition, DamageSystem.DamageType.Hit, (longitudinal + transversal), ProjectileType.HE, DamageSystem.AttackerDirection.Top, 0.0f, SpecialDamageType.TrueDamage);
		}

		HandleMineCollision(collider);

        // Mine handling applies to every unit, but only warships record the strongest contact.
        if (!IsWarship())
			return;
		
		if (magnitude > currentCollision.magnitude)
		{
			currentCollision.magnitude = magnitude;
			currentCollision.collider = collider;
			currentCollision.position = point;
			
			currentCollision.longitudinal = longitudinal;
			currentCollision.transversal = transversal;
		}
	}

	internal void ProcessCollisions()
	{
		if (!IsWarship())
			return;

		if (currentCollision.IsValid())
		{
			var onUnitCollisionEvent = new OnUnitCollisionEvent();
			onUnitCollisionEvent.colliderUnit = currentCollision.collider;
			onUnitCollisionEvent.position = currentCollision.position;

			AddEvent(onUnitCollisionEvent);
		}

		// A sustained brake condition stops the unit only while it is executing a movement
		// command.
		if (collisionBrake.Update(GameLogic.instance.frameCount) && currentDriver != null && currentCommand != null && currentCommand.IsMovementType())
		{
			InternalStopCommand();
		}

		// Resetting here makes each processing step see only the contacts added since the previous
		// one.
		currentCollision.Reset();
	}

	internal static bool SkipCollision(ServerUnit u1, ServerUnit u2, BodyType bodyType1, BodyType bodyType2)
	{
		// Ghost bodies pass through mines. Every other pair involving a ghost body is
		// not skipped here.
		if (bodyType1 == BodyType.Ghost)
			return u2 != null && u2.prototype.type == UnitType.Mine;

		if (bodyType2 == BodyType.Ghost)
			return u1 != null && u1.prototype.type == UnitType.Mine;

		return false;
	}

	[Flags]
	internal enum HitFlags
	{
		Default = 0,
		IncludeAircraft = 1 << 0
	}

	/// <summary>
	/// An explosive unit that is still alive is set to 0 hp when an enemy touches it.
	/// </summary>
	private void HandleMineCollision(ServerUnit trigger)
	{
		if (IsExplosive() && !isDead && trigger.GetUnitAlignment(state.player) == Unit.UnitAlignment.Enemy)
		{
			state.hp = 0;
		}
	}

	[Flags]
	public enum CommandResult
	{
		Fail = 0,
		Processed = 1,
		Success = 2
	}

	internal bool CanAttackMoveWithBanzaiCharge()
	{
		return currentCommand != null && currentCommand.commandType == UnitCommandType.AttackMoveWithBanzaiCharge;
	}

	internal List<ServerUnit> GetUnitsInPrimaryGunRange(Unit.UnitAlignment alignment = Unit.UnitAlignment.None)
	{
		// Returns a new empty list when there is no primary gunner, so callers never get null.
		if (primaryGunner == null)
			return new List<ServerUnit>();

		return GetUnitsInRange(primaryGunner.weaponInfo.maxRange, alignment);
	}

	/// <summary>
	/// Filters proximity units only, skipping dead or suffering ones. Alignment None means no
	/// filter. Distance is the full 3D distance and must be strictly less than range.
	/// </summary>
	internal List<ServerUnit> GetUnitsInRange(float range, Unit.UnitAlignment alignment = Unit.UnitAlignment.None)
	{
		List<ServerUnit> unitsInRange = new List<ServerUnit>();

		List<ServerUnit> proximityUnits = proximity.proximityUnits;
		foreach (ServerUnit unit in proximityUnits.Where(pu => !pu.IsDeadOrDestroyed && !pu.state.isSuffering))
		{
			if (alignment != Unit.UnitAlignment.None && GetUnitAlignment(unit.GetPlayer().ident) != alignment)
			{
				continue;						// filtered by alignment
			}

			if (Vector3.Distance(ServerPosition, unit.ServerPosition) < range)
			{
				unitsInRange.Add(unit);		// within range
			}
		}

		return unitsInRange;
	}

	/// <summary>
	/// laySeaMineCounter is the number of mines still to lay. Between mines, the timer waits 60
	/// calls, and the first mine is laid right away when the timer is 0. Nothing is laid while the
	/// mine resource is 0, and this method does not reduce that resource.
	/// </summary>
	private void UpdateLaySeaMine()
	{
		if (laySeaMineCounter == 0 || state.resources.mine == 0)
			return;

		if (laySeaMineTimer > 0)
		{
			laySeaMineTimer--;
		}
		else
		{
			laySeaMineTimer = 60;
			laySeaMineCounter--;
			LaySeaMine();
		}
	}

	private void LaySeaMine()
	{
		// The mine is placed 50 units behind the unit along its rotation and 3 units up.
		var mineSpawnPosition = ServerPosition - ServerRotation * Vector3.forward * 50f + Vector3.up * 3f;

		var seaMine = GameLogic.instance.CreateUnit(DamageSystemPrototype.instance.seaMinePrototype, mineSpawnPosition, default(Quaternion), state.player);

		GameLogic.instance.AddEvent(new OnOnUnitCreatedEvent(seaMine));
	}

	/// <summary>
	/// Puts the index into the first of three slots marked -1. If all three slots are full, the
	/// call does nothing.
	/// </summary>
	internal void AddSquadMember(int unitIdx)
    {
		for(int i = 0; i < 3; ++i)
        {
			if(state.squadMembers[i] == -1)
            {
				state.squadMembers[i] = unitIdx;
				break;
            }
        }
    }

	private static string routeInString = "_RouteIn";
	private static string routeOutString = "_RouteOut";
	private static string routeTurnString = "_RouteTurn";

	/// <summary>
	/// A position along with its own visibility cache.
	/// </summary>
	internal class SightPoint
	{
		internal Vector3 pos;
		internal VisibilitySystem.UnitVisCache visCache = new VisibilitySystem.UnitVisCache();
	}

	internal enum HeavyGunnerAIState
	{
		None,

		PreparingForGroupMove,	// heavy gunner is undeploying and preparing for group move (triple click)
		SeekingEnemy,			// heavy gunner is deploying back and seeking for a new enemy
	}

	/// <summary>
	/// Shared profiler sections for timing the server update stages.
	/// </summary>
	static Profiler.Section profileServerUpdateDrivers = new Profiler.Section("ServerUnit.ServerUpdateDrivers", Profiler.Frame.Server);
	static Profiler.Section profileServerUpdateGunners = new Profiler.Section("ServerUnit.ServerUpdateGunners", Profiler.Frame.Server);
	static Profiler.Section profileServerUpdateModel = new Profiler.Section("ServerModel.ServerUpdate", Profiler.Frame.Server);

	/// <summary>
	/// The methods are stored once as static delegates, so every command can reuse the same
	/// delegate instances.
	/// </summary>
	static readonly UnitCommand.UnitCommandDelegate aircraftCommandDelegate = AirraftCommandDelegate;
	static readonly UnitCommand.UnitCommandDelegate aircraftActionDelegate = AircraftActionDelegate;
}
