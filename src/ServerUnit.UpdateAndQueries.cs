/*
 * Runs a unit's share of each authoritative server frame in two phases and answers the many state
 * and type queries that the rest of the simulation asks of a unit. PreServerUpdate handles death
 * countdowns, drops links to helper units that no longer target this unit, then updates drivers
 * and gunners. It ends with PrepareCollisions, and PostServerUpdate begins with ProcessCollisions
 * before running the server model, the death and surrender checks and the subsystem managers.
 * Trailer and tractor links are kept two-sided through SetTrailer and SetTractor, and DestroyUnit
 * tears down every link before removing the unit from the global index.
 */
using System.Collections.Generic;
using Lockstep;
using KiteExternal;
using UnityEngine;
using System;
using System.IO;
using UnityEngine.Assertions;
using System.Runtime.CompilerServices;
using KiteRPC;

public partial class ServerUnit
{
	/// <summary>
	/// First phase of a frame: saves the previous server state before anything below can change it,
	/// then returns early for units that are destroyed or dead so that they never reach the driver,
	/// gunner and behaviour updates.
	/// </summary>
	private void PreServerUpdate()
	{
		state.lastServerState = state.serverState;
		
		// While dieDelayCounter is positive, OnDie is called again each frame. Otherwise
		// dieCounter counts down toward removal, except for structures and infinite wrecks, whose
		// counter is never decremented here.
		if (dieDelayCounter > 0)
		{
			OnDie();
		}
		else if (dieCounter > 0 && !IsInfiniteDead())
		{
			dieCounter--;

			// This fires only when the counter lands exactly on 10, so a counter that starts at 10
			// or below never sends the fade-out event.
			if (dieCounter == Mathf.RoundToInt(10.0f))
			{
				AddEvent(new OnUnitFadeOutPermanently());
			}

			if (dieCounter == 0)
			{
				// Returning stops a destroyed unit from running any further logic this frame.
				DestroyUnit();
				return;
			}
		}

		// There is no return after EraseSelf, so the rest of the update still runs in this frame.
		if (currentCommand != null &&
			currentCommand.commandType == UnitCommandType.EraseSelf)
		{
			EraseSelf();
		}

		// Only free-moving, non-infantry units that are not carried by an owner and are still
		// functional can trample; aircraft in flight, zeppelins and stationary units are excluded.
		if (!IsAirborneAircraft() &&
			!IsZeppelin() &&
			!IsStationary() &&
			GetUnitType() != UnitType.Infantry &&
			!HasOwner() &&
			!IsFunctionallyDead())
		{
			ServerUpdateTrample();
		}

		// If the parent repair unit is gone, the return trip can never finish, so it is treated as
		// already arrived and the frame ends here.
		if (currentCommand != null &&
			currentCommand.commandType == UnitCommandType.ReturnToParentRepairUnit &&
			parentSupplyUnit == null)
		{
			OnReachTarget();
			return;
		}

		// The repair manager link is kept only while that unit is alive, still has a stored crew
		// member and is still commanding on this unit; state.isUnderRepair then mirrors the
		// result.
		if (repairManager != null)
		{
			if (repairManager.state.hp == 0.0f ||
				repairManager.state.storedCrewMember == 0 ||
				repairManager.currentCommand == null ||
				repairManager.currentCommand.targetUnit != this)
			{
				repairManager = null;
			}
		}

		state.isUnderRepair = repairManager != null;

		// The repairer, reinforcer, ammo loader and fuel loader links follow one rule: each is
		// cleared as soon as the helper's current command no longer targets this unit.
		// ClearEngineer clears the same links directly.
		if (repairerUnit != null)
		{
			if (repairerUnit.currentCommand == null ||
				repairerUnit.currentCommand.targetUnit != this)
			{
				repairerUnit = null;
			}
		}

		if (reinforcerUnit != null)
		{
			if (reinforcerUnit.currentCommand == null ||
				reinforcerUnit.currentCommand.targetUnit != this)
			{
				reinforcerUnit = null;
			}
		}

		if (ammoLoaderUnit != null)
		{
			if (ammoLoaderUnit.currentCommand == null ||
				ammoLoaderUnit.currentCommand.targetUnit != this)
			{
				ammoLoaderUnit = null;
			}
		}

		if (fuelLoaderUnit != null)
		{
			if (fuelLoaderUnit.currentCommand == null ||
				fuelLoaderUnit.currentCommand.targetUnit != this)
			{
				fuelLoaderUnit = null;
			}
		}

        // For warships, a dead focus target is dropped and the state stores its unit index, or -1
        // when there is none.
        if (IsWarship())
        {
            if (focusTarget != null &&
                focusTarget.state.isDead)
            {
                focusTarget = null;
            }

            state.focusTarget = (focusTarget != null ? focusTarget.unitIdx : -1);
        }

		// Dead units give up owner-managed positioning. A walking dead unit keeps driving until
		// its duration runs out; for example, 0.25 with a frame time of 0.1 leaves 0.15, then
		// 0.05, then -0.05, so OnDie runs on the third frame. Intact dead units never reach OnDie
		// here.
		if (isDead)
		{
			ownerManagedServerPosition = false;

			if (isWalkingDead)
			{
				walkingDeadDuration -= GameLogic.serverFrameTime;
				if (walkingDeadDuration <= 0.0f && !state.isIntactDead)
				{
					OnDie();
				}
				else if (currentDriver != null)
				{
					currentDriver.ServerUpdate();
				}
			}
			return;
		}

		// Drivers still update for inactive units, but gunners and all behaviour updates below are
		// skipped for them.
		CheckBreakdown();

		profileServerUpdateDrivers.Begin();
		ServerUpdateDrivers();
		profileServerUpdateDrivers.End();

		if (!isActive)
			return;

		profileServerUpdateGunners.Begin();
		ServerUpdateGunners();
		profileServerUpdateGunners.End();
				
		ServerUpdateSelfProtection();
		UpdateSelfPreservation();
		UpdateBanzaiCharge();
		UpdateSelfDestrucion();
		UpdateUnloadUnitsCountdown();

		// Collision data prepared here is consumed by ProcessCollisions at the start of
		// PostServerUpdate.
		PrepareCollisions();
	}

	/// <summary>
	/// Second phase of a frame. Dead units only process collisions and run their model when they
	/// are still-animated walking dead, buildings that request a dead update, or infinite wrecks;
	/// warships also keep their module manager running. Live units run the model before hp is
	/// checked, so damage applied by the model can kill the unit in the same frame.
	/// </summary>
	private void PostServerUpdate()
	{
		if (!isActive)
			return;

		if (isDead)
		{
			ProcessCollisions();

			if (isWalkingDead)
			{
				if (walkingDeadDuration > 0.0f || state.isIntactDead)
				{
					profileServerUpdateModel.Begin();
					serverModel.ServerUpdate();
					serverModel.PostServerUpdate();
					profileServerUpdateModel.End();
				}
			}
			else if (IsBuilding() && (serverModel as BuildingServerModel).RequiresDeadUpdate())
            {
				profileServerUpdateModel.Begin();
				serverModel.ServerUpdate();
				serverModel.PostServerUpdate();
				profileServerUpdateModel.End();
			}
			else if (IsInfiniteWreck())
			{
				profileServerUpdateModel.Begin();
				serverModel.ServerUpdate();
				serverModel.PostServerUpdate();
				profileServerUpdateModel.End();
            }

            if (IsWarship())
            {
                moduleManager.ServerUpdate();
            }

			return;
		}

		ProcessCollisions();

		profileServerUpdateModel.Begin();
		serverModel.ServerUpdate();
		serverModel.PostServerUpdate();
		profileServerUpdateModel.End();

		// A unit at zero hp dies unless it is protected from damage. Surrender is applied only
		// while dieCounter is zero.
		if (state.hp == 0.0f &&
			!IsProtectedFromDamage())
		{
			OnDie();
		}

		if (dieCounter == 0 &&
			state.isSurrendered &&
			!IsProtectedFromDamage())
		{
			OnSurrender();
		}

		// The tractor drives its trailer's update, and detaches the trailer once it is dead or
		// sinking.
		if (HasSlaveUnit())
		{
			state.slaveUnit.ServerUpdate();

			if (state.slaveUnit.isDead ||
				state.slaveUnit.IsSinking())
			{
				SetTrailer(null);
			}
		}
		
		damageSystem.ServerUpdate();
		crewManager.ServerUpdate();
		cargoManager.ServerUpdate();
		moduleManager.ServerUpdate();

		UpdateSurrendering();
		UpdateUnitAI();
		UpdateFactory();
		UpdateNavalUnit();
		
		// Zeppelins use their own capture logic; every other unit goes through UpdateCapture.
		if (IsZeppelin())
		{
			UpdateZeppelinCapture();
		}
		else
		{
			UpdateCapture();
		}

		UpdateRepairKitUsage();
		UpdatDisableGunnersTimer();
		UpdateHiddenReserveCave();
		UpdateOutlineHighlightState();
		UpdateLaySeaMine();

		// Without an owner, the position can no longer be owner-managed.
		if (!HasOwner())
		{
			ownerManagedServerPosition = false;
		}

		if (state.isBusy)
		{
			UpdateBusyProgress();
		}

		if (state.isReturningToCarrier)
		{
			UpdateReturnToCarrier();
		}
	}

	/// <summary>
	/// Every assignment, including null from ChangePrimaryDriver, is reported to currentDriverState
	/// so the replicated state follows the selection.
	/// </summary>
	internal DriverBase currentDriver
	{
		get
		{
			return _currentDriver;
		}
		set
		{
			_currentDriver = value;
			state.currentDriverState.OnDriverSelected(_currentDriver);
		}
	}

    /// <summary>
    /// The setter reads value.serverWeapon, so it must not be given null, unlike nextPrimaryGunner,
    /// which maps null to -1.
    /// </summary>
    internal Gunner primaryGunner
    {
		get
		{
			return _primaryGunner;
		}
		set
        {
			_primaryGunner = value;
			state.primaryGunnerIndex = value.serverWeapon.weaponId;
		}
	}
	
	private Gunner nextPrimaryGunner
	{
		get
		{
			return _nextPrimaryGunner;
		}
		set
		{
			_nextPrimaryGunner = value;
			state.nextPrimaryGunnerIndex = value != null ? value.serverWeapon.weaponId : -1;
		}
	}

	/// <summary>
	/// Units that are not holding position get at least 100 units of hostile range, compared
	/// squared: with maxHostileGunnerRangeSqr at 2500 (range 50), the result is 10000 unless
	/// IsHoldMove is true.
	/// </summary>
	internal float GetMaxHostileGunnerRangeSqr()
	{
		return IsHoldMove() ? maxHostileGunnerRangeSqr : Mathf.Max(maxHostileGunnerRangeSqr, Utils.Sqr(100.0f));
	}

	internal float GetMaxFriendlyGunnerRangeSqr()
	{
		return maxFriendlyGunnerRangeSqr;
	}

	/// <summary>
	/// The new player is pushed to the crew and to any trailer so that the whole group changes side
	/// together.
	/// </summary>
	internal void SetPlayer(PlayerId player)
	{
		state.player = player;
		crewManager.SetPlayer(player);

		if (player == PlayerId.PLAYER0 && IsInfantry() && GameLogic.instance.autotestEnabled)
		{
			state.isImmuneToCritical = true;
		}

		if (HasSlaveUnit())
		{
			state.slaveUnit.SetPlayer(player);
		}
	}

	public UnitType GetUnitType()
	{
		return prototype.type;
	}

	/// <summary>
	/// Suffering, surrendered or imprisoned units count as neutral; IsNeutralTarget also treats
	/// abandoned units, bridges and obstacles as neutral targets.
	/// </summary>
	internal bool IsNeutral()
	{
		return state.isSuffering || state.isSurrendered || state.isPrisoner;
	}

	internal bool IsNeutralTarget()
	{
		return IsNeutral() || IsAbandoned() || IsBridgeOrObstacle();
	}

    /// <summary>
    /// The target must be alive, non-neutral and targetable, and must be seen or heard by the
    /// spotter's player; after that it counts as hostile only if it is an enemy, unless
    /// ignoreAlignment is set.
    /// </summary>
    internal static bool CheckHostileConditions(ServerUnit spotter, ServerUnit target, bool ignoreAlignment = false)
    {
		if (target.isDead || target.IsNeutral() || !target.IsTargetable())
		{
			return false;
		}
		if (!target.IsVisible(spotter.state.player) && !target.IsHeard(spotter.state.player))
        {
			return false;
        }

		return ignoreAlignment || target.GetUnitAlignment(spotter.state.player) == Unit.UnitAlignment.Enemy;
	}
	
	/// <summary>
	/// Autonomous units and trains are never abandoned. Buildings, ground vehicles and hidden
	/// reserve caves are abandoned when no active crew is left; every other unit is not.
	/// </summary>
	internal bool IsAbandoned()
	{
		if (Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Autonomous | AuxiliaryType.Train))
		{
			return false;
		}

		if ((IsBuilding() || IsGroundVehicle() || IsHiddenReserveCave()) && crewManager.GetActiveCrewNumber() == 0)
		{
			return true;
		}

		return false;
	}

	internal bool CanCrewUseSelfProtection()
	{
		var auxType = prototype.auxType;
		var spType = prototype.subtype;
		if (spType == Subtype.TowedAntiTank ||
			spType == Subtype.TowedArtillery ||
			auxType == AuxiliaryType.DiggedHole ||
			auxType == AuxiliaryType.DeployedHeavyGun)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Units carried by an owner are never healed this way; only injured or suffering units
	/// qualify.
	/// </summary>
	internal bool NeedsMedicineHealing()
	{
		if (ownerUnit != null)
		{
			return false;
		}
		
		var healthStatus = GetHealthStatus();
		if (healthStatus == HealthStatus.Injured || healthStatus == HealthStatus.Suffering)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// A target is refused if another medicine healer already holds it or if any healerUnit is set.
	/// A healer moving under an attack-move command only helps suffering targets.
	/// </summary>
	internal static bool CheckMedicineHealing(ServerUnit healerUnit, ServerUnit targetUnit)
	{
		if (!targetUnit.NeedsMedicineHealing())
		{
			return false;
		}

		var isAlreadyHealled =
			(targetUnit.medicineHealerUnit != null && targetUnit.medicineHealerUnit != healerUnit) ||
			targetUnit.healerUnit != null;
		if (isAlreadyHealled)
		{
			return false;
		}

		if (healerUnit.movementGroup != null && healerUnit.movementGroup.IsAttackMoveCommand() && targetUnit.GetHealthStatus() != HealthStatus.Suffering)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// The order matters: death is checked before suffering, and any hp below 1.0 counts as
	/// injured, so only hp of 1.0 or more is healthy.
	/// </summary>
	internal HealthStatus GetHealthStatus()
	{
		if (state.hp <= 0.0f || state.isDead || isDestroyed)
		{
			return HealthStatus.Dead;
		}

		if (state.isSuffering)
		{
			return HealthStatus.Suffering;
		}

		if (state.hp < 1.0f)
		{
			return HealthStatus.Injured;
		}

		return HealthStatus.Healthy;
	}

	/// <summary>
	/// A trench's crew count is its gunner count capped at 30, so 42 gunners give 30. Anything
	/// else, including a trench without a building model, uses prototype.crewNumber.
	/// </summary>
	internal int GetCrewNumber()
	{
		if (GetUnitType() == UnitType.Trench)
		{
			BuildingServerModel trenchModel = serverModel as BuildingServerModel;

			if (trenchModel != null)
			{
				return Mathf.Min(trenchModel.gunners.Count, 30);
			}
		}

		return prototype.crewNumber;
	}

	/// <summary>
	/// Spawns prototype.crewNumber crew units directly, without GetCrewNumber's trench cap, at the
	/// unit's position and rotation for its player, and loads each one into the crew manager.
	/// </summary>
	internal void CreateDefaultCrew()
	{
		UnitPrototype crewType = prototype.crewType;
		if (!crewType)
			return;

		for (int i = 0; i < prototype.crewNumber; i++)
		{
			var unit = GameLogic.instance.CreateUnit(crewType, ServerPosition, ServerRotation, state.player);
			crewManager.AddUnit(unit);
			AddEvent(new OnLoadUnit(unit));
			SkillSystem.instance.UnitCreated(unit);
		}
	}
		
	/// <summary>
	/// Repeat calls do nothing once isDestroyed is set. With includeTrailers set, the whole trailer
	/// chain is destroyed recursively; otherwise the trailer is only detached. The unit also
	/// detaches from its own tractor and releases any engineer slot it holds before its drivers and
	/// managers are shut down and it leaves unitsByIndex.
	/// </summary>
	internal void DestroyUnit(bool includeTrailers = false)
	{
		if (isDestroyed)
			return;

		if (state.slaveUnit != null)
		{
			if (includeTrailers)
			{
				state.slaveUnit.DestroyUnit(includeTrailers);
				state.slaveUnit = null;
			}
			else
			{
				SetTrailer(null);
			}
		}
		if (state.masterUnit != null)
			state.masterUnit.SetTrailer(null);
		
		if(ownBuildingGroup != null)
        {
			GameLogic.instance.buildingGroups.Remove(ownBuildingGroup);
		}
        
		if (prototype.subtype == Subtype.Engineer && currentCommand != null && currentCommand.targetUnit != null)
		{
			currentCommand.targetUnit.ClearEngineer(this);
		}

		for (int i = 0; i < drivers.Length; ++i)
        {
			if (drivers[i] != null)
            {
				drivers[i].OnDestroy();
			}
        }

		crewManager.OnDestroyUnits();
		cargoManager.OnDestroyUnits();
		moduleManager.OnDestroyUnits();

		isDestroyed = true;
		UpdateGridCell();

		AddEvent(new OnDestroyUnitEvent());

		GameLogic.instance.unitsByIndex.Remove(unitIdx);
	}

	/// <summary>
	/// Each list is walked backwards so that RemoveAt never shifts an entry that has not been
	/// visited yet; null entries are removed as well, so every list ends empty.
	/// </summary>
	private void DestroyOwnedEngineers()
	{
		for (int i = ownedEngineerUnits.Count - 1; i >= 0; i--)
		{
			var ownedEngineerUnit = ownedEngineerUnits[i];
			if (ownedEngineerUnit != null)
			{
				ownedEngineerUnit.DestroyUnit();
			}
			ownedEngineerUnits.RemoveAt(i);
		}

		for (int i = ownedReinforceEngineerUnits.Count - 1; i >= 0; i--)
		{
			var ownedReinforceEngineerUnit = ownedReinforceEngineerUnits[i];
			if (ownedReinforceEngineerUnit != null)
			{
				ownedReinforceEngineerUnit.DestroyUnit();
			}
			ownedReinforceEngineerUnits.RemoveAt(i);
		}

		for (int i = ownedAmmoLoaderUnits.Count - 1; i >= 0; i--)
		{
			var ownedAmmoLoaderUnit = ownedAmmoLoaderUnits[i];
			if (ownedAmmoLoaderUnit != null)
			{
				ownedAmmoLoaderUnit.DestroyUnit();
			}
			ownedAmmoLoaderUnits.RemoveAt(i);
		}

		for (int i = ownedAmmoSupplyUnits.Count - 1; i >= 0; i--)
		{
			var ownedAmmoSupplyUnit = ownedAmmoSupplyUnits[i];
			if (ownedAmmoSupplyUnit != null)
			{
				ownedAmmoSupplyUnit.DestroyUnit();
			}
			ownedAmmoSupplyUnits.RemoveAt(i);
		}

		for (int i = ownedFuelLoaderUnits.Count - 1; i >= 0; i--)
		{
			var ownedFuelLoaderUnit = ownedFuelLoaderUnits[i];
			if (ownedFuelLoaderUnit != null)
			{
				ownedFuelLoaderUnit.DestroyUnit();
			}
			ownedFuelLoaderUnits.RemoveAt(i);
		}

		for (int i = ownedFuelSupplyUnits.Count - 1; i >= 0; i--)
		{
			var ownedFuelSupplyUnit = ownedFuelSupplyUnits[i];
			if (ownedFuelSupplyUnit != null)
			{
				ownedFuelSupplyUnit.DestroyUnit();
			}
			ownedFuelSupplyUnits.RemoveAt(i);
		}
	}

	/// <summary>
	/// The loop is bounded by the model's engineer transform count, so usedEngineerSlots must have
	/// at least that many entries; any helper link held by this engineer is cleared too.
	/// </summary>
	internal void ClearEngineer(ServerUnit engineerUnit)
	{
		for (int i = 0, e = serverModel.engineerTransforms.Count; i < e; ++i)
		{
			if (usedEngineerSlots[i] == engineerUnit)
			{
				usedEngineerSlots[i] = null;
			}
		}

		if (repairerUnit == engineerUnit)
		{
			repairerUnit = null;
		}

		if (reinforcerUnit == engineerUnit)
		{
			reinforcerUnit = null;
		}

		if (fuelLoaderUnit == engineerUnit)
		{
			fuelLoaderUnit = null;
		}

		if (ammoLoaderUnit == engineerUnit)
		{
			ammoLoaderUnit = null;
		}
	}

	/// <summary>
	/// Inside a building, the reported stance is always standing, whatever the stored stance is.
	/// </summary>
	internal UnitState.Stance GetStance()
	{
		return IsInBuilding() ? UnitState.Stance.Standing : state.stance;
	}

	/// <summary>
	/// Mortars always kneel and units carried by an owner never do. Other units kneel only while
	/// standing on one of the listed vegetation, ruin or field terrain types.
	/// </summary>
	internal bool IsKneeling()
	{
		if (prototype.subtype == Subtype.Mortar)
		{
			return true;
		}

		if (HasOwner())
		{
			return false;
		}

		if (state.stance != UnitState.Stance.Standing)
		{
			return false;
		}

		SurfaceTypes.TerrainType terrainType = TerrainManager.Instance.GetTerrainType(ServerPosition);
		if (terrainType == SurfaceTypes.TerrainType.DenseVegetation ||
			terrainType == SurfaceTypes.TerrainType.LightVegetation ||
			terrainType == SurfaceTypes.TerrainType.WheatField ||
			terrainType == SurfaceTypes.TerrainType.DenseRuin ||
			terrainType == SurfaceTypes.TerrainType.MudWithLightVegetation ||
			terrainType == SurfaceTypes.TerrainType.ShallowMudWithLightVegetation ||
			terrainType == SurfaceTypes.TerrainType.SwampWithLightVegetation ||
			terrainType == SurfaceTypes.TerrainType.FordWithLightVegetation)
		{
			return true;
		}
		
		return false;
	}
	
	internal Player GetPlayer()
	{
		return GameLogic.instance.GetPlayer(state.player);
	}

	/// <summary>
	/// With armor2, a percentage bonus is added and then truncated: hp 150 with extraShield2HP 33
	/// gives 150 + (int)49.5 = 199.
	/// </summary>
	internal int GetFullHP()
	{
		return
			state.armor2
				? prototype.hp + (int)((float)prototype.hp
									   * (SkillSystemPrototype.instance.skillParams.extraShield2HP * 0.01f))
				: prototype.hp;
	}

	/// <summary>
	/// Lying infantry present a smaller target by the prototype's lying-size modifier.
	/// </summary>
	internal float GetSize()
	{
		float size = prototype.size;

		if (prototype.type == UnitType.Infantry && GetStance() == UnitState.Stance.Lying)
		{
			size -= DamageSystemPrototype.instance.infantryLyingSizeModifier;
		}

		return size;
	}

	/// <summary>
	/// Only the first sight point is moved, in place. Aircraft in flight look from their patrol
	/// position at the driver's move height (2 without a driver), while buildings and supply depots
	/// keep their stored point.
	/// </summary>
	internal SightPoint[] GetSightPoints()
	{
		if (IsAirborneAircraft())
		{
			float height = 2.0f;
			if (currentDriver != null)
			{
				height = currentDriver.prototype.moveHeight;
			}
			sightPoints[0].pos = state.patrolPosition + new Vector3(0.0f, height, 0.0f);
		}
		else if (!IsBuilding() && !IsSupplyDepot())
		{
			sightPoints[0].pos = ServerPosition + new Vector3(0.0f, 2.0f, 0.0f);
		}
		
		return sightPoints;
	}

	/// <summary>
	/// A range of -1 marks each cached visibility result as stale.
	/// </summary>
	internal void InvalidateVisCache()
	{
		if (sightPoints == null)
		{
			return;
		}

		for (int i = 0, e = sightPoints.Length; i < e; i++)
		{
			sightPoints[i].visCache.range = -1;
		}
	}

	internal bool HasActiveBinoculars()
	{
		return state.resources.binoculars && currentDriver != null && currentDriver.binocularsTimer <= 0;
	}

	/// <summary>
	/// The checks run in order, and the first match wins. Missing sight points, smoke, functional
	/// death, a restricting owner or abandonment give 0. Capture progress above 1 gives the fixed
	/// capture sight. Aircraft see only during an active patrol segment, and neutral infantry get
	/// the suffer sight. Otherwise weather scales the larger of prototype and crew sight: 40 and 50
	/// at 0.8 give 40.
	/// </summary>
	internal float GetSightRange(bool strictAircraft = true)
	{
		if (sightPoints == null)
		{
			return 0.0f;
		}

		if (state.smokeAffectionTimer > 0.0f)
		{
			return 0.0f;
		}
		
		if (IsFunctionallyDead() || HasSightRestrictingOwner())
		{
			return 0.0f;
		}

		float weatherMultiplier = WeatherControl.Instance.currentWeatherSetup.sightRangeMultiplier;
		
		if (state.captureState > 1.0f)
		{
			return DamageSystemPrototype.instance.captureSight * weatherMultiplier;
		}

		if (IsAbandoned())
		{
			return 0.0f;
		}

		if (strictAircraft && IsAirborneAircraft())
		{
			return (currentCommand == null || !currentCommand.IncludesPatrolActiveSegment() ? 0.0f : prototype.sight * weatherMultiplier);
		}

		if (prototype.type == UnitType.Infantry && IsNeutral())
		{
			return DamageSystemPrototype.instance.sufferSight * weatherMultiplier;
		}

		if (HasActiveBinoculars())
		{
			return (prototype.sight + SkillSystemPrototype.instance.skillParams.binocularsExtraRange) * weatherMultiplier;
		}

		return Mathf.Max(prototype.sight, crewManager.GetSight()) * weatherMultiplier;
	}

    /// <summary>
    /// Asking for the current type does nothing. Otherwise the old driver is deactivated and the
    /// first driver of the requested type is activated; if none matches, currentDriver stays null.
    /// </summary>
    public void ChangePrimaryDriver(DriverType type)
    {
        if (currentDriver != null && currentDriver.prototype.type == type)
            return;

        if (currentDriver != null && currentDriver.prototype.type != type)
        {
            currentDriver.OnBecomeInactive();
        }

        currentDriver = null;
        for (int i = 0, e = drivers.Length; i < e; ++i)
        {
            if (drivers[i].prototype.type == type)
            {
                currentDriver = drivers[i];
                currentDriver.OnBecomeActive();

                break;
            }
        }
    }

	internal void ServerUpdateDrivers()
	{
		if (currentDriver != null)
		{
			currentDriver.ServerUpdate();
		}
	}

	public bool IsInfantry()
	{
		return prototype.IsInfantry();
	}

	public bool IsArtillery()
	{
		return prototype.subtype == Subtype.TowedArtillery || prototype.subtype == Subtype.SPArtillery;
	}

	public bool IsGroundVehicle()
	{
		return prototype.IsGroundVehicle();
	}

	public bool IsWaterVehicle()
	{
		return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Watercraft | AuxiliaryType.Amphibious);
	}

	public bool IsStationaryVehicle()
	{
		return prototype.subtype == Subtype.SandbagInstallation;
	}

	public bool IsBuilding()
	{
		return prototype.IsBuilding();
	}

	public bool IsBridge()
	{
		return prototype.IsBridge();
	}

	public bool IsObstacle()
	{
		return prototype.IsObstacle();
	}

	public bool IsBridgeOrObstacle()
	{
		return prototype.IsBridgeOrObstacle();
	}

	public bool IsSupplyDepot()
	{
		return prototype.subtype == Subtype.Supply && drivers.Length == 0;
	}

	public bool IsInfantrySupplyDepot()
	{
		return Utils.HasFlag(prototype.auxType, AuxiliaryType.InfantrySupply);
	}

	public bool IsZeppelin()
	{
		return GetUnitType() == UnitType.ClassicZeppelin;
	}

	public bool IsCaptureLocked()
	{
		return Utils.HasFlag(prototype.auxType, AuxiliaryType.CaptureLocked);
	}

	public bool IsCaptureable()
	{
		if (IsCaptureLocked())
		{
			return false;
		}

		return prototype.subtype == Subtype.Captureable || IsZeppelin() || IsSupplyDepot();
	}

	/// <summary>
	/// The equality makes zeppelins operational only in Classic games and every other unit
	/// operational only outside Classic games.
	/// </summary>
	public bool IsOperationalInCurrentGameMode()
	{
		return IsZeppelin() == (Multiplayer.instance.lobbySettings.gameType == GameType.Classic);
	}

	public bool IsCaptureableInCurrentGameMode()
	{
		return IsCaptureable() && IsOperationalInCurrentGameMode();
	}

	public bool IsDestroyableObject()
	{
		return Utils.HasFlag(prototype.auxType, AuxiliaryType.DestroyableObject);
	}

	public bool IsHiddenReserveCave()
	{
		return Utils.HasFlag(prototype.auxType, AuxiliaryType.HiddenReserveCave);
	}

	/// <summary>
	/// Sandbag installations, driverless supply units, parked units and dug holes never move.
	/// </summary>
	public bool IsStationary()
	{
		return prototype.subtype == Subtype.SandbagInstallation
			||  (prototype.subtype == Subtype.Supply && prototype.drivers.Length == 0)
			|| Utils.HasFlag(prototype.auxType, AuxiliaryType.ParkedUnit)
			|| prototype.auxType == AuxiliaryType.DiggedHole;
	}

	public bool IsSlider()
	{
		return currentDriver != null && currentDriver.prototype != null && currentDriver.prototype.locomotion == LocomotionType.Slide;
	}

	public bool IsStationaryOrAbandoned()
	{
		return IsStationary() || (IsAbandoned() && prototype.drivers.Length == 0);
	}

	/// <summary>
	/// A bridge whose model is not a BridgeServerModel is treated as neither repairable nor a
	/// pontoon, and gives no repair target.
	/// </summary>
	public bool IsRepairableBridge()
	{
		if (!IsBridge())
		{
			return false;
		}

		BridgeServerModel bridgeModel = serverModel as BridgeServerModel;
		if (bridgeModel == null)
		{
			return false;
		}

		return bridgeModel.IsRepairableBridge();
	}

	public bool IsDeployablePontoon()
	{
		if (!IsBridge())
		{
			return false;
		}

		BridgeServerModel bridgeModel = serverModel as BridgeServerModel;
		if (bridgeModel == null)
		{
			return false;
		}

		return bridgeModel.IsDeployablePontoon();
	}

	public bool IsDemolishableObstacle()
	{
		// Is obstacle.
		if (!IsObstacle())
		{
			return false;
		}

		// Is not destroyed.
		return state.hp > 0.0f;
	}

	public bool IsIdleAPC()
	{
		return prototype.subtype == Subtype.Transporter && state.UnloadUnitsCountdown <= 0.0f;
	}

	public ServerUnit GetBridgeRepairTarget(Vector3 from)
	{
		if (!IsBridge())
		{
			return null;
		}

		var bridgeModel = serverModel as BridgeServerModel;
		if (bridgeModel == null)
		{
			return null;
		}

		return bridgeModel.GetBridgeRepairTarget(from);
    }

    public bool IsStructure()
    {
        return IsBuilding() || IsBridgeOrObstacle();
    }

	/// <summary>
	/// Units for which this is true never have dieCounter decremented in PreServerUpdate, so they
	/// are never removed by the death countdown.
	/// </summary>
	public bool IsInfiniteDead()
	{
		return IsStructure() || prototype.feedback.infiniteWreck;
    }

    public bool IsExplosive()
    {
        return GetUnitType() == UnitType.Mine || GetUnitType() == UnitType.TNT;
    }

    public bool IsStaticExplosive()
    {
        return IsExplosive() && !Utils.HasFlag(prototype.auxType, AuxiliaryType.AquaticObject);
    }

    public bool IsAircraft()
    {
        return GetUnitType() == UnitType.Aircraft;
    }

    public bool IsAirborneAircraft()
    {
        return GetUnitType() == UnitType.Aircraft && !Utils.HasFlag(prototype.auxType, AuxiliaryType.ParkedUnit);
    }

    /// <summary>
    /// Relies on the enum order: every navy plane type at or after the torpedo bomber counts as
    /// naval.
    /// </summary>
    public bool IsAirborneNavalAircraft()
    {
        return IsAirborneAircraft() && (int)aircraftType >= (int)NavyPlaneType.NAVY_PLANE_TORPEDOBOMBER;
    }

    public bool IsProtectedByOwner()
    {
        ServerUnit owner = ownerUnit;
        return owner != null && owner.IsGroundVehicle() && owner.state.isImmuneToCritical;
    }

	/// <summary>
	/// A carried unit is untargetable inside cargo, neutral watercraft or flying aircraft, unless
	/// it is a targetable module, and capture-locked units never are. The second check excludes
	/// further types and roles.
	/// </summary>
	public bool IsTargetable()
	{
		if (ownerUnit != null && !IsTargetableModule() && (ownerUnit.IsCargo() || ownerUnit.IsNeutralWatercraft()|| ownerUnit.IsAirborneAircraft())
			||Utils.HasFlag(prototype.auxType, AuxiliaryType.CaptureLocked))
		{
            return false;
		}

        return GetUnitType() != UnitType.Trench && GetUnitType() != UnitType.Smoke && GetUnitType() != UnitType.Dummy && prototype.auxType != AuxiliaryType.DiggedHole &&
               prototype.subtype != Subtype.Engineer && !IsCaptureable() && !IsPassive() && !IsInternalModule() && !IsTrain() && !IsNeutralWatercraft() && !IsProtectedByOwner();
	}

	internal bool IsStanceChanging()
	{
		return interruption != null && interruption.IsStanceChanging();
	}

	/// <summary>
	/// Only infantry accept stance or weapon-change commands, and mortars can never lie down.
	/// </summary>
	internal bool CanAcceptStance(UnitCommandType commandType)
	{
		if (commandType == UnitCommandType.SetLay && prototype.subtype == Subtype.Mortar)
        {
			return false;
		}

		return (commandType == UnitCommandType.SetStand ||
				commandType == UnitCommandType.SetLay ||
				commandType == UnitCommandType.ChangeWeapon)
				&& GetUnitType() == UnitType.Infantry;
	}

	/// <summary>
	/// Units of a non-computer player always hold their movement; computer units hold only with
	/// defensive behaviour.
	/// </summary>
	internal bool IsHoldMove()
	{
		return !GameLogic.instance.IsComputer(state.player) || state.behaviour == UnitState.Behaviour.Defensive;
	}
    internal static bool CheckTowingOrRescueTowingPotential(ServerUnit tractor, ServerUnit trailer)
    {
		return CheckTowingPotential(tractor, trailer) || CheckRescueTowingPotential(tractor, trailer);
	}

	internal static bool CheckTowingOrRescueTowing(ServerUnit tractor, ServerUnit trailer)
	{
		return CheckTowing(tractor, trailer) || CheckRescueTowing(tractor, trailer);
	}

	/// <summary>
	/// Looks only at towing modes and driver validity, and ignores existing links, towing class and
	/// alignment; CheckTowing checks those but not driver validity.
	/// </summary>
	internal static bool CheckTowingPotential(ServerUnit tractor, ServerUnit trailer)
    {
        if (  (tractor.prototype.towingMode == TowingMode.Lead || tractor.prototype.towingMode == TowingMode.Cascade)
			&& (trailer.prototype.towingMode != TowingMode.Lead)
			&& tractor.currentDriver != null && tractor.currentDriver.towingValid
            && trailer.currentDriver != null && trailer.currentDriver.towingValid)
        {
			return true;
        }

        return false;
	}

	internal static bool CheckTowing(ServerUnit tractor, ServerUnit trailer)
	{
		var targetUnitAlignment = trailer.GetUnitAlignment(tractor.state.player);

		return (tractor.prototype.towingMode == TowingMode.Lead || tractor.prototype.towingMode == TowingMode.Cascade)
			&& !tractor.HasSlaveUnit()
			&& trailer.prototype.towingMode != TowingMode.Lead
			&& !trailer.HasMasterUnit()
			&& tractor.prototype.towingClass >= trailer.prototype.towingClass
			&& (targetUnitAlignment == Unit.UnitAlignment.Own || targetUnitAlignment == Unit.UnitAlignment.Neutral);
	}
	
	/// <summary>
	/// The event is raised before the links change. A non-null trailer is linked both ways, and
	/// null detaches the current trailer from both sides.
	/// </summary>
	internal void SetTrailer(ServerUnit trailer)
	{
		AddEvent(new OnSetTrailerEvent(trailer));

		if (trailer != null)
		{
			state.slaveUnit = trailer;
			trailer.SetTractor(this);
		}
		else if (HasSlaveUnit())
		{
			state.slaveUnit.SetTractor(null);
			state.slaveUnit = null;
		}
	}
	
	/// <summary>
	/// An attached trailer is marked undeployed and a released one redeployed, unless it is dead or
	/// sinking; the driver is reset in every case.
	/// </summary>
	internal void SetTractor(ServerUnit tractor)
	{
		AddEvent(new OnSetTractorEvent(tractor));

		if (tractor != null)
		{
			state.masterUnit = tractor;
			SetDeployed(false);
		}
		else if (HasMasterUnit())
		{
			SetDeployed(true);
			state.masterUnit = null;
		}

		if (currentDriver != null)
		{
			currentDriver.Reset();
		}
	}

	private void SetDeployed(bool deployed)
	{
		if (isDead || IsSinking())
		{
			return;
		}

		state.deployed = deployed;
	}

	/// <summary>
	/// Any earlier finish callback is replaced, and passing none clears it.
	/// </summary>
	public void SetUnloadCountdown(float time, Action<ServerUnit> finishCallback = null)
	{
		state.UnloadUnitsCountdown = time;
		unloadCountdownFinishedCallback = finishCallback;
	}

	/// <summary>
	/// Fields are written in a fixed order, so any change here alters every unit's checksum and
	/// must be made identically on all peers.
	/// </summary>
	internal void AddToChecksum(CrcCalculator crc)
	{		
		crc.Write(unitIdx);
		crc.Write(ServerPosition.x);
		crc.Write(ServerPosition.y);
		crc.Write(ServerPosition.z);
		crc.Write(ServerYaw.degrees);
		crc.Write(state.hp);
	}

	/// <summary>
	/// The G9 format prints enough digits to round-trip a float, so logs from different machines
	/// can be compared exactly.
	/// </summary>
	internal void ConsistencyLog(TextWriter tw)
	{
		tw.WriteLine("Unit " + unitIdx + " pos " + ServerPosition.ToString("G9") + " rot " + ServerYaw.degrees.ToString("G9") + 
								   " hp " + (state.hp).ToString("G9") + " " + prototype.prototypeName + " " + state.currentCommandType);
		if (currentDriver != null)
		{
            currentDriver.ConsistencyLog(tw);
		}
	}

	public float GetMaxRange()
    {
		return (primaryGunner != null) ? primaryGunner.GetMaxRange() : 0.0f;
	}

	/// <summary>
	/// Returns a fraction of the maximum range: 0.5 for medkits, 0.8 for the listed support roles
	/// and 0.9 otherwise, so a max range of 100 gives 90 for a normal weapon.
	/// </summary>
	public float GetFightingRange()
	{
		if (primaryGunner == null)
		{
			return 0.0f;
		}

		if (primaryGunner.weaponInfo.gunnerType == GunnerType.Medkit)
		{
			return primaryGunner.GetMaxRange() * 0.5f;
		}

		if (primaryGunner.weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.FuelSupplyManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.RepairManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.AmmoSelfSupply ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.Demolisher ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.MedicineHealManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.ReinforceManager)
		{
			return primaryGunner.GetMaxRange() * 0.8f;
		}

		return primaryGunner.GetMaxRange() * 0.9f;
	}

	public float GetMinRange()
    {
		return (primaryGunner != null) ? primaryGunner.GetMinRange() : 0.0f;
	}

	/// <summary>
	/// Places the minimum fighting range 10% into the weapon's span: min 20 and max 120 give 30.
	/// </summary>
	public float GetMinFightingRange()
    {
		return (primaryGunner != null) ? primaryGunner.GetMinRange() + (primaryGunner.GetMaxRange() - primaryGunner.GetMinRange()) * 0.1f : 0.0f;
	}

	/// <summary>
	/// Approach ranges are capped by a fraction of sight, so approach 80 with sight 100 gives 60
	/// here and 85 in GetApproachFightingRange.
	/// </summary>
	public float GetApproachMinRange()
	{
		return Mathf.Min((primaryGunner != null) ? primaryGunner.GetApproachMinRange() : 0.0f, GetSightRange() * 0.6f);
	}
	
	public float GetApproachFightingRange()
	{
		return Mathf.Min((primaryGunner != null) ? primaryGunner.GetApproachFightingRange() : 0.0f, GetSightRange() * 0.85f);
	}

	public float GetTargetingRange()
	{
		return (primaryGunner != null) ? primaryGunner.GetTargetingRange() : 0.0f;
	}

	/// <summary>
	/// Returns false only for infantry when neither the new gunner nor the current primary gunner
	/// is one of the listed special kinds; every other case returns true. primaryGunner must be
	/// set.
	/// </summary>
	private bool IsInstantWeaponChange(Gunner g)
	{
		if (GetUnitType() == UnitType.Infantry 
			&& g.weaponInfo.gunnerType != GunnerType.Grenade && primaryGunner.weaponInfo.gunnerType != GunnerType.Grenade
			&& g.weaponInfo.gunnerType != GunnerType.Medkit && primaryGunner.weaponInfo.gunnerType != GunnerType.Medkit
			&& g.weaponInfo.gunnerType != GunnerType.MineKit && primaryGunner.weaponInfo.gunnerType != GunnerType.MineKit
			&& g.weaponInfo.gunnerType != GunnerType.MineDetector && primaryGunner.weaponInfo.gunnerType != GunnerType.MineDetector
			&& g.weaponInfo.gunnerType != GunnerType.AmmoSelfSupply && primaryGunner.weaponInfo.gunnerType != GunnerType.AmmoSelfSupply
			&& g.weaponInfo.gunnerType != GunnerType.TNTKit && primaryGunner.weaponInfo.gunnerType != GunnerType.TNTKit
			&& g.weaponInfo.gunnerType != GunnerType.SatchelCharge && primaryGunner.weaponInfo.gunnerType != GunnerType.SatchelCharge
			&& g.weaponInfo.gunnerType != GunnerType.BanzaiCharge && primaryGunner.weaponInfo.gunnerType != GunnerType.BanzaiCharge
			&& g.weaponInfo.gunnerType != GunnerType.HeavyGun && primaryGunner.weaponInfo.gunnerType != GunnerType.HeavyGun
		)
		{
			return false;
		}

		return true;
	}
}
