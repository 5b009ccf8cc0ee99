/*
 * Holds the server-side state of one game unit and the queries and start-up steps built on it.
 * Most predicates derive from the prototype's flags, the live UnitState, and the optional
 * ownerUnit link. Position reads climb the owner chain when a unit has no transforms of its own.
 * The unit's slot in GameLogic's unit grid is kept current by UpdateGridCell whenever position,
 * owner or activity changes. Start-up runs ServerPrepare, then the cloned model's ServerStart,
 * then ServerComplete. Each tick calls PreServerUpdate in ServerUpdate, and calls PostServerUpdate
 * either there or in PostPhysicsUpdate, depending on IsAquaticObject.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

public partial class ServerUnit
{
	private Queue<UnitCommand> commandQueue = new Queue<UnitCommand>();

	[KiteSerializer.Transient]
	internal UnitState[] serverUnitStates = new UnitState[3];

	internal UnitCommand currentCommand { get; private set; }

	private UnitCommand interruption;

	private UnitCommand storedCommandBeforeBreakdown;

	internal MovementGroup movementGroup;

	internal int lastActionFrame;

	private int dieCounter;

	private int dieDelayCounter;

	private float walkingDeadDuration;

	internal bool disableWalkingDead;

	internal bool scoreGranted;

	internal List<ServerUnit> ownedEngineerUnits = new List<ServerUnit>();

	internal List<ServerUnit> ownedReinforceEngineerUnits = new List<ServerUnit>();

	internal List<ServerUnit> ownedFuelLoaderUnits = new List<ServerUnit>();

	internal List<ServerUnit> ownedAmmoLoaderUnits = new List<ServerUnit>();

	internal List<ServerUnit> ownedFuelSupplyUnits = new List<ServerUnit>();

	internal List<ServerUnit> ownedAmmoSupplyUnits = new List<ServerUnit>();

	/// <summary>
	/// Sized to engineerSlotCount. currentEngineerSlotIdx starts at -1, outside the valid range
	/// 0..2.
	/// </summary>
	internal ServerUnit[] usedEngineerSlots = new ServerUnit[3];

	internal int currentEngineerSlotIdx = -1;

	internal bool completelyCrewed = true;

	internal int selfProtectionDelay = -1;

	internal int gunnerPositionIdx = -1;

	/// <summary>
	/// Starting at float.MinValue keeps IsInFire false until the first fire damage. MinValue + 1f
	/// still rounds to MinValue, far below any serverTime.
	/// </summary>
	internal float lastTimeFireAreaCreated = float.MinValue;

	internal float lastTimeDamagedByFire = float.MinValue;

	internal UnitPrototype prototype;

	internal UnitState state;

	internal Unit clientUnit;

	internal bool isDestroyed;

	internal bool isSkillsReceived;

	internal bool ownerManagedServerPosition;

	internal ulong locationMask;

	internal int unitIdx;

	internal List<WeaponHandler> weaponHandlers = new List<WeaponHandler>();

	public string name;

	internal float prestigeTimer;

	internal float tempDisableGunnersTimer;

	internal bool hiddenReseveCaveUnloadAll;

	internal bool hiddenReseveCaveEnemyDetected;

	internal float hiddenReserveTimer;

	internal float laySeaMineTimer;

	internal float laySeaMineCounter;

	private ServerUnit.IslandDetector islandDetector;

	private PropInteractionClass interactionClass;

	internal ServerUnit parentSupplyUnit;

	internal ServerUnit repairerUnit;

	internal ServerUnit reinforcerUnit;

	internal ServerUnit ammoLoaderUnit;

	internal ServerUnit fuelLoaderUnit;

	internal ServerUnit ammoSupplierUnit;

	internal ServerUnit fuelSupplierUnit;

	internal ServerUnit healerUnit;

	internal ServerUnit repairManager;

	internal ServerUnit medicineHealerUnit;

	internal const int engineerSlotCount = 3;

	internal bool isBrokenDown;

	internal int surrenderCountdown;

	internal float selfDestructionCountdown;

	internal float repairKitUsageDelay;

	internal float smokeGrenadeUsageCooldown;

	internal ServerUnit unitToFaceAgainst;

	private float heavyMGDeployedIdleTime;

	private bool isBanzaiChargeStarted;

	internal float factoryCooldownCurrentTime;

	internal float factoryCooldownFullTime;

	internal Buyable buyable;

	internal int factorySplineIdx;

	internal Queue<PlayerId> buyingPlayers = new Queue<PlayerId>();

	internal List<ServerUnit.BuyingOrder> buyingOrders = new List<ServerUnit.BuyingOrder>();

	internal Dictionary<ServerUnit, ServerUnit.DeliveryInfo> unitDeliveries = new Dictionary<ServerUnit, ServerUnit.DeliveryInfo>();

	/// <summary>
	/// -1 means the unit is in no grid cell. UpdateGridCell removes it from a cell only when this
	/// is &gt;= 0, and adds it to a new cell only under the same test.
	/// </summary>
	private int unitGridCell = -1;

	private const float IsInFireDuration = 1f;

	internal int defaultPrimaryGunnerIndex = -1;

	private int commandLockerGunner = -1;

	private int lastInteractionID = -1;

	internal ServerUnit carrier;

	private ServerUnit.UnitCollisionData currentCollision = default(ServerUnit.UnitCollisionData);

	private ServerUnit.UnitCollisionBrake collisionBrake = default(ServerUnit.UnitCollisionBrake);

	internal ServerUnit.HeavyGunnerAIState heavyGunnerAIState;

	internal ServerUnit focusTarget;

	internal bool isMine2Unit;

	internal ServerModel serverModel;

	internal DamageSystem damageSystem;

	internal CrewManager crewManager;

	internal CargoManager cargoManager;

	internal ModuleManager moduleManager;

	internal AircraftType aircraftType;

	private ServerUnit navalTargetUnit;

	private Vector3 navalTargetOffset;

	private Action<ServerUnit> unloadCountdownFinishedCallback;

	private ServerUnit _ownerUnit;

	internal BuildingGroup ownBuildingGroup;

	private ServerUnit.SightPoint[] sightPoints;

	internal bool isActive;

	private bool initialized;

	private DriverBase[] drivers;

	private DriverBase _currentDriver;

	internal Gunner[] gunners;

	private Gunner _primaryGunner;

	private Gunner _nextPrimaryGunner;

	/// <summary>
	/// Filled in InitGunners with the largest squared operation range among prototype gunners,
	/// split by IsFriendlyGunner. Squared values allow comparison against squared distances without
	/// a square root.
	/// </summary>
	private float maxFriendlyGunnerRangeSqr;

	private float maxHostileGunnerRangeSqr;

	internal UnitProximitySystem.UnitProximity proximity;

	private bool combatZoneValidated;

	private bool combatZoneValid;

	private const float strikeRange = 70f;

	internal Vec2 lastTerrainEffectPos;

	private bool brokenIce;

	private const float waitCheckIdleTimeout = 1.5f;

	private const float waitCheckWaitTimeout = 3f;

	private float nextWaitCheck;

	private bool _waitForGroup;

	private bool _waitForConvoy;

	private int unloadCounter;

	internal bool deployingInProgress;

	private const int collisionBrakeCountdown = 5;

	private const int collisionBrakeActivationThreshold = 20;

	public UnitPrototype Prototype
	{
		get
		{
			return prototype;
		}
	}

	public UnitState State
	{
		get
		{
			return state;
		}
	}

	internal bool IsInFire
	{
		get
		{
			// True for one time unit after the last fire damage. For example, damage at serverTime
			// 10.0 makes this true until just before 11.0.
			return GameLogic.serverTime < lastTimeDamagedByFire + 1f;
		}
	}

	public CrewManager CrewManager
	{
		get
		{
			return crewManager;
		}
	}

	internal ServerUnit ownerUnit
	{
		get
		{
			return _ownerUnit;
		}
		set
		{
			_ownerUnit = value;
			// The state stores the owner's unitIdx rather than the reference, with -1 when there
			// is no owner.
			state.ownerUnit = (_ownerUnit != null) ? _ownerUnit.unitIdx : (-1);
		}
	}

	internal bool HasOwner()
	{
		return ownerUnit != null;
	}

	internal bool HasSightRestrictingOwner()
	{
		// A trench owner does not count as restricting sight; any other owner does.
		return ownerUnit != null && !(ownerUnit.GetUnitType() == UnitType.Trench);
	}

	internal bool IsLockedChild()
	{
		// IsCargo is false for an owned unit only when it is a module or infantry. After excluding
		// modules, this is true only for owned infantry whose owner is not a building.
		return ownerUnit != null && !ownerUnit.IsBuilding() && !IsCargo() && !IsModule();
	}

	internal bool HasOwnTransforms()
	{
		// A locked child takes its position from its owner. The exceptions are during
		// self-protection, while returning from it, or when ownerManagedServerPosition is set.
		return !IsLockedChild() || state.isUsingSelfProtection || state.isReturningFromSelfProtection || ownerManagedServerPosition;
	}

	internal bool HasOwnUnitGridRecord()
	{
		// Locked children get no grid cell of their own; UpdateGridCell drops them to -1 through
		// this test.
		return !IsLockedChild();
	}

	internal bool IsInBuilding()
	{
		return ownerUnit != null && ownerUnit.IsBuilding();
	}

	internal bool IsInAircraft()
	{
		return ownerUnit != null && ownerUnit.IsAirborneAircraft();
	}

	internal bool IsInCarrier()
	{
		return ownerUnit != null && ownerUnit.IsCarrier();
	}

	internal bool IsCargo()
	{
		// Owned infantry counts as crew, not cargo; any other owned non-module unit is cargo.
		return ownerUnit != null && !IsModule() && !prototype.type.Equals(UnitType.Infantry);
	}

	internal bool IsInternalModule()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.Module);
	}

	internal bool IsTargetableModule()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.TargetableModule);
	}

	internal bool IsModule()
	{
		return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Module | AuxiliaryType.TargetableModule);
	}

	internal bool IsOperatingModule()
	{
		return IsModule() && HasOwner();
	}

	public bool IsWatercraft()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.Watercraft);
	}

	public bool IsWarship()
	{
		// Excludes the zero-valued watercraftType and the Light type, so only heavier watercraft
		// count as warships.
		return prototype.auxType.HasFlag(AuxiliaryType.Watercraft) && prototype.watercraftType != 0 && !prototype.watercraftType.Equals(WatercraftType.Light);
	}

	public bool IsAquaticObject()
	{
		return IsWarship() || prototype.auxType.HasFlag(AuxiliaryType.AquaticObject);
	}

	public bool IsWarshipModule()
	{
		return ownerUnit != null && ownerUnit.IsWarship();
	}

	/// <summary>
	/// Both watercraft and trains carry units; IsInCarrier and IsGroupNeutralContainer build on
	/// this.
	/// </summary>
	internal bool IsCarrier()
	{
		return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Watercraft | AuxiliaryType.Train);
	}

	internal bool IsInWater()
	{
		// Precondition: serverModel must be a VehicleServerModel, or the cast throws
		// InvalidCastException.
		return ((VehicleServerModel)serverModel).allWheelsInWater;
	}

	internal bool IsAttackingWithSatchelCharge()
	{
		return state.currentCommandType == UnitCommandType.AttackUnitWithSatchelCharge || state.currentCommandType == UnitCommandType.AttackGroundWithSatchelCharge;
	}

	internal bool IsNeutralWatercraft()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.Watercraft) && prototype.watercraftType == WatercraftType.Standard;
	}

	internal bool IsTrain()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.Train);
	}

	internal bool IsGroupNeutralContainer()
	{
		return IsCarrier() || Utils.HasAnyFlag(prototype.subtype, Subtype.Airplane);
	}

	internal bool IsPassive()
	{
		// A unit under a parachute driver, or one carried as cargo, is treated as passive.
		return (currentDriver != null && currentDriver.prototype.type == DriverType.ParachuteDriver) || IsCargo();
	}

	internal bool IsNeutralCapturable()
	{
		// ServerComplete sets captureState to 1 for supply depots outside multiplayer, so those
		// depots never count here.
		return IsCaptureable() && state.captureState < 1f;
	}

	internal bool IsInfiniteWreck()
	{
		return (IsModule() || IsWarship()) && prototype.feedback.infiniteWreck;
	}

	internal bool IsInLocation(string locationName)
	{
		Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
		return location != null && location.IsInLocation(this);
	}

	/// <summary>
	/// Checks run in order. Buildings and obstacles always take hits. Ground vehicles ignore hits
	/// only once dead. Airborne naval aircraft always take hits. Other airborne aircraft take hits
	/// only when IncludeAircraft is passed. Any unit not matched above ignores hits.
	/// </summary>
	internal bool IgnoreHits(HitFlags flags = HitFlags.Default)
	{
		if (IsBuilding() || IsObstacle())
		{
			return false;
		}
		if (IsGroundVehicle())
		{
			return isDead;
		}
		if (IsAirborneNavalAircraft())
		{
			return false;
		}
		if (IsAirborneAircraft() && flags.HasFlag(HitFlags.IncludeAircraft))
		{
			return false;
		}
		return true;
	}

	internal TeamId team
	{
		get
		{
			// Resolved from the player on every read, so a change in team membership takes effect
			// without any cached value to refresh.
			return MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(state.player);
		}
	}

	public UnitGroup unitGroup
	{
		get
		{
			return state.unitGroup;
		}
	}

	internal BuildingGroup buildingGroup
	{
		get
		{
			return state.buildingGroup;
		}
	}

	/// <summary>
	/// Walks the modules, skipping null entries, and resets command and reload on each primary
	/// gunner whose weapon is ManualFlak. Busyness is reset first unless the caller passes false.
	/// </summary>
	internal void ResetManualFlak(bool resetBusyness = true)
	{
		if (resetBusyness)
		{
			ResetBusiness();
		}
		foreach (ServerUnit module in moduleManager.modules)
		{
			if (!(module == null))
			{
				Gunner primaryGunner = module.primaryGunner;
				if (primaryGunner != null && primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak)
				{
					primaryGunner.ResetCommandAndReload();
				}
			}
		}
	}

	internal bool isDead
	{
		get
		{
			return state.isDead;
		}
	}

	internal bool IsDeadOrDestroyed
	{
		get
		{
			return state.isDead || isDestroyed;
		}
	}

	internal bool isWalkingDead
	{
		get
		{
			return state.isWalkingDead;
		}
	}

	internal bool IsAtBuildingWindow()
	{
		// A unit is at a window when the building's model assigns it a crew index of 0 or higher.
		return IsInBuilding() && ((BuildingServerModel)ownerUnit.serverModel).GetCrewIndex(this) >= 0;
	}

	/// <summary>
	/// Seeds the lookup with this unit's own position and yaw, which the building model may
	/// overwrite. When it returns false, point and heading keep the caller's values.
	/// </summary>
	internal bool GetBuildingWindowInfo(ref Vector3 point, ref Vec2 heading)
	{
		if (!IsInBuilding())
		{
			return false;
		}
		Vector3 position = ServerPosition;
		Angle yaw = ServerYaw;
		if (!((BuildingServerModel)ownerUnit.serverModel).GetWindowInfo(this, ref position, ref yaw))
		{
			return false;
		}
		point = position;
		heading = yaw.ToDir();
		return true;
	}

	/// <summary>
	/// Changing the owner can change HasOwnUnitGridRecord, so the grid cell is recomputed.
	/// Assigning ownerUnit directly skips this step.
	/// </summary>
	internal void SetOwnerUnit(ServerUnit owner)
	{
		ownerUnit = owner;
		UpdateGridCell();
	}

	internal bool HasMasterUnit()
	{
		return state.masterUnit != null;
	}

	internal bool HasSlaveUnit()
	{
		return state.slaveUnit != null;
	}

	internal bool IsBeingTowedOrRescueTowed()
	{
		return IsBeingTowed() || IsBeingRescueTowed();
	}

	internal bool IsBeingTowed()
	{
		// Regular towing and rescue towing both require a master unit; the prototype's towingMode
		// decides which one applies.
		return !prototype.towingMode.Equals(TowingMode.Rescue) && HasMasterUnit();
	}

	internal bool IsActivelyTowed()
	{
		if (currentDriver == null)
		{
			return false;
		}
		return currentDriver.IsActivelyTowed();
	}

	internal bool IsBeingRescueTowed()
	{
		return prototype.towingMode.Equals(TowingMode.Rescue) && HasMasterUnit();
	}

	internal bool CanBeTowedOrRescueTowed()
	{
		return CanBeRescueTowed() || CanBeTowed();
	}

	internal bool CanTow()
	{
		// A tractor must not be rescue-only or cascade-towed, and must not itself be towed. It
		// also needs to be a default tractor, a rescue vehicle, or have the Hook skill for its
		// subtype.
		return !prototype.towingMode.Equals(TowingMode.Rescue) && !HasMasterUnit() && !prototype.towingMode.Equals(TowingMode.Cascade) && (prototype.defaultTractor || prototype.auxType.HasFlag(AuxiliaryType.RescueVehicle) || MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.Hook, prototype.subtype));
	}

	internal bool CanBeTowed()
	{
		// Any mode other than Normal qualifies, including Rescue and Cascade.
		return !prototype.towingMode.Equals(TowingMode.Normal);
	}

	internal bool CanRescueTow()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.RescueVehicle) && state.currentDriverState.IsValid();
	}

	internal bool NeedsRescueTowing()
	{
		// Rescue is needed when the unit is immersed, has damaged tracks, is out of fuel, or is
		// abandoned.
		return state.sinkState == UnitState.SinkState.Immerse || state.trackDamaged || state.resources.IsOutOfFuel(0f) || IsAbandoned();
	}

	internal bool CanBeRescueTowed()
	{
		// Already being rescue-towed counts as eligible. Otherwise the unit needs rescue mode, an
		// actual need, a valid driver, a rescue towing rod, and no slave unit of its own.
		return IsBeingRescueTowed() || (prototype.towingMode.Equals(TowingMode.Rescue) && NeedsRescueTowing() && state.currentDriverState.IsValid() && prototype.HasRescueTowingRod() && !HasSlaveUnit());
	}

	internal static bool CheckRescueTowingPotential(ServerUnit tractor, ServerUnit trailer)
	{
		return tractor.CanRescueTow() && trailer.CanBeRescueTowed();
	}

	internal static bool CheckRescueTowing(ServerUnit tractor, ServerUnit trailer)
	{
		Unit.UnitAlignment unitAlignment = trailer.GetUnitAlignment(tractor.state.player);
		// Stricter than CheckRescueTowingPotential. Neither side may already be linked, and the
		// trailer must be own or neutral from the tractor's player's view.
		return tractor.CanRescueTow() && !tractor.HasSlaveUnit() && trailer.NeedsRescueTowing() && !trailer.HasSlaveUnit() && !trailer.HasMasterUnit() && (unitAlignment == Unit.UnitAlignment.Own || unitAlignment == Unit.UnitAlignment.Neutral);
	}

	internal bool IsMasterUpdater()
	{
		// Towed units, cargo and operating modules are updated through another unit, so only free
		// units drive their own update.
		return !HasMasterUnit() && !IsCargo() && !IsOperatingModule();
	}

	public bool IsAlive()
	{
		return state.hp > 0f;
	}

	internal bool IsFunctionallyDead()
	{
		// A walking-dead unit is marked dead but keeps functioning, so it is excluded here.
		return state.isDead && !state.isWalkingDead;
	}

	internal bool IsHugeUnit()
	{
		return prototype.hugeUnitRadius > 0f;
	}

	internal bool IsStructurallyDead()
	{
		// Infinite wrecks, meaning modules or warships with that feedback flag, stay structurally
		// present after death.
		return state.isDead && !state.isWalkingDead && !IsInfiniteWreck();
	}

	internal bool IsSinking()
	{
		return state.sinkState.Equals(UnitState.SinkState.Sink);
	}

	internal bool IsProtectedFromDamage()
	{
		return false;
	}

	internal void SinkKill()
	{
		// Guarded by hp > 0, so repeated calls after the first do nothing.
		if (state.hp > 0f)
		{
			bool isEnemyDestroyed = !MonoBehaviourSingleton<GameLogic>.instance.IsAlly(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, state.player);
			// Each living crew member is reported dead with no killer before the unit itself.
			// OnOnUnitDiedEvent is raised only when the unit's player is not an ally of the local
			// player.
			foreach (ServerUnit crewUnit in crewManager.units)
			{
				if (crewUnit != null && crewUnit.state.hp > 0f)
				{
					MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(null, crewUnit);
					if (isEnemyDestroyed)
					{
						MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitDiedEvent(null, crewUnit));
					}
				}
			}
			// hp is zeroed and the death is marked as Sunk before the unit's own death is
			// reported.
			state.hp = 0f;
			state.specialDeath = UnitState.SpecialDeathState.Sunk;
			MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(null, this);
			if (isEnemyDestroyed)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitDiedEvent(null, this));
			}
			if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.UnitDrown))
			{
				MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.UnitDrown, this);
			}
		}
	}

	private void UpdateGridCell()
	{
		// The cell is -1 when the unit is inactive, destroyed, a locked child, functionally dead,
		// or huge. Otherwise it is the cell of the stored server position.
		int newCell = ((!isActive || isDestroyed || !HasOwnUnitGridRecord() || IsFunctionallyDead() || IsHugeUnit()) ? (-1) : MonoBehaviourSingleton<GameLogic>.instance.unitGrid.Vec2ToCell((Vec2)state.serverState.position));
		if (unitGridCell != newCell)
		{
			// The old cell is left before the new one is joined. When the cell is unchanged, the
			// grid is not touched.
			if (unitGridCell >= 0)
			{
				MonoBehaviourSingleton<GameLogic>.instance.unitGrid.RemoveFromCell(this, unitGridCell);
			}
			unitGridCell = newCell;
			if (unitGridCell >= 0)
			{
				MonoBehaviourSingleton<GameLogic>.instance.unitGrid.AddToCell(this, unitGridCell);
			}
		}
	}

	public Vector3 ServerPosition
	{
		get
		{
			// Locked children read their owner's position, recursing up the chain until an owner
			// has its own transforms. The setter still writes this unit's stored position.
			if (HasOwnTransforms())
			{
				return state.serverState.position;
			}
			return ownerUnit.ServerPosition;
		}
		set
		{
			state.serverState.position = value;
			UpdateGridCell();
		}
	}

	public Angle ServerYaw
	{
		get
		{
			return state.serverState.yaw;
		}
		set
		{
			state.serverState.yaw = value;
		}
	}

	public Quaternion ServerTilt
	{
		get
		{
			return state.serverState.tilt;
		}
		set
		{
			state.serverState.tilt = value;
		}
	}

	public Quaternion ServerRotation
	{
		get
		{
			// Under Unity's quaternion product, the yaw rotation about up is applied first and the
			// tilt second.
			return ServerTilt * Quaternion.AngleAxis(ServerYaw.degrees, Vector3.up);
		}
	}

	internal void SetActive(bool active)
	{
		// Managers are forwarded on every call, even when isActive does not change.
		if (crewManager != null)
		{
			crewManager.SetActive(active);
		}
		if (cargoManager != null)
		{
			cargoManager.SetActive(active);
		}
		if (moduleManager != null)
		{
			moduleManager.SetActive(active);
		}
		if (active != isActive)
		{
			if (active)
			{
				MonoBehaviourSingleton<GameLogic>.instance.OnServerUnitActivated(this);
			}
			else
			{
				MonoBehaviourSingleton<GameLogic>.instance.OnServerUnitDeactivated(this);
			}
			// isActive must be assigned before UpdateGridCell, which reads it to decide between a
			// real cell and -1.
			isActive = active;
			AddEvent(new OnSetActiveEvent(active));
			UpdateGridCell();
		}
	}

	internal void ServerStart(Vector3 position, float yaw)
	{
		// ServerPrepare clones the model that serverModel.ServerStart then initialises;
		// ServerComplete needs that started model for sight points and the managers.
		ServerPrepare(position, yaw);
		serverModel.ServerStart(this);
		ServerComplete();
	}

	internal void ServerStartComposite(GameObject host)
	{
		// Position and yaw come from the host object's transform; the composite model is built
		// from the host before it starts.
		ServerPrepare(host.transform.position, host.transform.eulerAngles.y);
		serverModel.InitCompositeServerModel(host);
		serverModel.ServerStart(this);
		ServerComplete();
	}

	internal void ServerPrepare(Vector3 position, float yaw)
	{
		// Owned units keep their stored position, since reads go through the owner anyway.
		if (!HasOwner())
		{
			state.serverState.position = position;
			state.serverState.yaw.degrees = yaw;
		}
		state.serverState.tilt = Quaternion.identity;
		// Previous and current server state start out identical.
		state.lastServerState = state.serverState;
		state.stance = state.baseStance;
		// Each unit works on a clone rather than the prototype's shared model instance.
		// InitGunners reads this clone for turret pivots, so the clone must come first.
		serverModel = prototype.serverModel.Clone();
		if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(state.player))
		{
			state.behaviour = UnitState.Behaviour.Offensive;
		}
		InitGunners();
		InitDrivers();
		if (!prototype.factoryType.Equals(FactoryType.None))
		{
			InitFactory();
		}
		disableWalkingDead = prototype.feedback.disableWalkingDead;
		if (prototype.auxType == AuxiliaryType.DeployedHeavyGun)
		{
			state.resources.heavyGun = prototype.heavyGunType;
		}
		// All three squad member slots start at -1.
		for (int i = 0; i < 3; i++)
		{
			state.squadMembers[i] = -1;
		}
	}

	internal void ServerComplete()
	{
		// Buildings and supply depots get one sight point per model sight point. When the model
		// has none, sightPoints stays unassigned. Other units get a single default sight point.
		if (IsBuilding() || IsSupplyDepot())
		{
			BuildingServerModel buildingServerModel = (BuildingServerModel)serverModel;
			int count = buildingServerModel.sightPoints.Count;
			if (count > 0)
			{
				sightPoints = new SightPoint[count];
				for (int i = 0; i < count; i++)
				{
					sightPoints[i] = new SightPoint();
					sightPoints[i].pos = buildingServerModel.sightPoints[i].position;
				}
			}
		}
		else
		{
			sightPoints = new SightPoint[1];
			sightPoints[0] = new SightPoint();
		}
		state.resources.prototype = prototype;
		// Only infantry, vehicles and armor get an interaction class; other types keep the
		// default.
		if (prototype.type == UnitType.Infantry)
		{
			interactionClass = PropInteractionClass.Infantry;
		}
		else if (prototype.type == UnitType.Vehicle)
		{
			interactionClass = PropInteractionClass.LightVehicle;
		}
		else if (prototype.type == UnitType.Armor)
		{
			interactionClass = PropInteractionClass.HeavyVehicle;
		}
		// The managers are created after the model has started, and each receives this unit. The
		// initial Stop command runs only once all of them exist.
		damageSystem = new DamageSystem();
		damageSystem.ServerStart(this);
		crewManager = new CrewManager();
		crewManager.ServerStart(this);
		cargoManager = new CargoManager();
		cargoManager.ServerStart(this);
		moduleManager = new ModuleManager();
		moduleManager.ServerStart(this);
		ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
		if (IsBuilding())
		{
			ownBuildingGroup = new BuildingGroup();
			ownBuildingGroup.ServerStart(this);
			MonoBehaviourSingleton<GameLogic>.instance.buildingGroups.Add(ownBuildingGroup);
		}
		// Outside multiplayer, supply depots start fully captured.
		if (!Multiplayer.instance.IsMultiplayerGame && IsSupplyDepot())
		{
			state.captureState = 1f;
		}
		if (prototype.type == UnitType.TNT && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.TNTPlaced))
		{
			MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.TNTPlaced, this);
		}
		if (state.player == PlayerId.Player1 && IsInfantry() && MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
		{
			state.isImmuneToCritical = true;
		}
		isMine2Unit = prototype.type == UnitType.Mine && GameLogic.IsAlternativeProjectileSystemEnabled();
		if (prototype.subtype == Subtype.MedicalTruck)
		{
			MonoBehaviourSingleton<SkillSystem>.instance.EquipMedicalTruckWithNurses(this);
		}
		// Set last, after every manager and command is in place.
		initialized = true;
	}

	/// <summary>
	/// Gunners are laid out as high-priority infantry gunners, then prototype gunners, then extra
	/// gunners. For example, infantry with 2 high-priority, 3 prototype and 1 extra gunner uses
	/// slots 0–1, 2–4 and 5. Engineers get neither list, and armor gets only the extra armor list.
	/// </summary>
	internal void InitGunners()
	{
		commandLockerGunner = -1;
		int prototypeGunnerCount = prototype.gunners.Length;
		int highPriorityGunnerCount = 0;
		int extraGunnerCount = 0;
		if (prototype.type == UnitType.Infantry && prototype.subtype != Subtype.Engineer)
		{
			highPriorityGunnerCount = DamageSystemPrototype.instance.highPriorityInfantryGunners.Length;
			extraGunnerCount = DamageSystemPrototype.instance.extraInfantryGunners.Length;
		}
		else if (prototype.type == UnitType.Armor)
		{
			extraGunnerCount = DamageSystemPrototype.instance.extraArmorGunners.Length;
		}
		gunners = new Gunner[prototypeGunnerCount + highPriorityGunnerCount + extraGunnerCount];
		state.gunners = new UnitState.GunnerState[prototypeGunnerCount + highPriorityGunnerCount + extraGunnerCount];
		VehicleServerModel vehicleModel = serverModel as VehicleServerModel;
		int slotOffset = 0;
		if (prototype.type == UnitType.Infantry)
		{
			for (int i = 0; i < highPriorityGunnerCount; i++)
			{
				InitGunner(DamageSystemPrototype.instance.highPriorityInfantryGunners[i], i);
			}
			slotOffset += highPriorityGunnerCount;
		}
		for (int j = slotOffset; j < prototypeGunnerCount + slotOffset; j++)
		{
			Kite.ServerTransform pivot = null;
			// Turret pivots are picked by absolute slot j; for non-infantry slotOffset is 0 here,
			// so j equals the prototype gunner index.
			if (vehicleModel != null && j < vehicleModel.turrets.Count)
			{
				pivot = vehicleModel.turrets[j];
			}
			InitGunner(prototype.gunners[j - slotOffset], j, pivot);
		}
		slotOffset += prototypeGunnerCount;
		if (extraGunnerCount > 0)
		{
			for (int k = slotOffset; k < extraGunnerCount + slotOffset; k++)
			{
				// Only infantry other than engineers, and armor, reach this loop; the type picks
				// which extra list to read.
				GunnerInfo gunnerInfo = ((prototype.type == UnitType.Infantry) ? DamageSystemPrototype.instance.extraInfantryGunners[k - slotOffset] : DamageSystemPrototype.instance.extraArmorGunners[k - slotOffset]);
				InitGunner(gunnerInfo, k);
			}
		}
		// Range maxima cover only prototype gunners, which sit right after the high-priority
		// slots.
		for (int l = highPriorityGunnerCount; l < highPriorityGunnerCount + prototypeGunnerCount; l++)
		{
			float maxOperationRangeSqr = gunners[l].GetMaxOperationRangeSqr();
			if (gunners[l].IsFriendlyGunner())
			{
				maxFriendlyGunnerRangeSqr = Mathf.Max(maxFriendlyGunnerRangeSqr, maxOperationRangeSqr);
			}
			else
			{
				maxHostileGunnerRangeSqr = Mathf.Max(maxHostileGunnerRangeSqr, maxOperationRangeSqr);
			}
		}
		// The first prototype gunner that is autocast or a manual primary gun, and not
		// secondary-only, becomes primary. If none match, defaultPrimaryGunnerIndex stays -1.
		for (int m = highPriorityGunnerCount; m < highPriorityGunnerCount + prototypeGunnerCount; m++)
		{
			if ((gunners[m].weaponInfo.autocastByPlayer || gunners[m].weaponInfo.manualPrimaryGun) && !gunners[m].gunnerInfo.secondaryOnly)
			{
				defaultPrimaryGunnerIndex = m;
				primaryGunner = gunners[defaultPrimaryGunnerIndex];
				break;
			}
		}
	}

	private void InitGunner(GunnerInfo prototype, int weaponID, Kite.ServerTransform pivot = null)
	{
		// The gunner and its GunnerState share the same index.
		state.gunners[weaponID] = new UnitState.GunnerState();
		gunners[weaponID] = new Gunner();
		gunners[weaponID].ServerStart(prototype, this, pivot, weaponID);
	}

	internal void InitDrivers()
	{
		int prototypeDriverCount = prototype.drivers.Length;
		int extraDriverCount = 0;
		DriverInfo[] extraDrivers = null;
		if (prototype.type == UnitType.Infantry)
		{
			extraDrivers = DamageSystemPrototype.instance.extraInfantryDrivers;
			extraDriverCount = extraDrivers.Length;
		}
		// Prototype drivers come first, followed by the extra infantry drivers.
		drivers = new DriverBase[prototypeDriverCount + extraDriverCount];
		for (int i = 0; i < prototypeDriverCount; i++)
		{
			InitDriver(i, prototype.drivers[i]);
		}
		if (extraDriverCount > 0)
		{
			for (int j = 0; j < extraDriverCount; j++)
			{
				InitDriver(j + prototypeDriverCount, extraDrivers[j]);
			}
		}
		// Only the first prototype driver becomes current and is activated here. Without prototype
		// drivers, currentDriver is not assigned.
		if (prototypeDriverCount > 0)
		{
			currentDriver = drivers[0];
			currentDriver.OnBecomeActive();
		}
		// Proximity is created last, once the drivers exist.
		proximity = new UnitProximitySystem.UnitProximity(this);
	}

	private void InitDriver(int idx, DriverInfo proto)
	{
		// Each driver type gets its own path, post-processor and locomotion supplements before
		// ServerStart.
		switch (proto.Properties.type)
		{
		case DriverType.PathDriver:
			drivers[idx] = new PathDriver2();
			if (IsGroundVehicle())
			{
				drivers[idx].AddSupplements(new AStarPath(this), new NullPostProcessor(), new LocomotorBase());
			}
			else
			{
				drivers[idx].AddSupplements(new AStarPath(this), new NullPostProcessor(), new LocomotorBase());
			}
			break;
		case DriverType.CrewDriver:
			drivers[idx] = new CrewDriver();
			drivers[idx].AddDefaultSupplements();
			break;
		case DriverType.BuildingDriver:
			drivers[idx] = new BuildingDriver();
			drivers[idx].AddDefaultSupplements();
			break;
		case DriverType.ParachuteDriver:
			drivers[idx] = new ParachuteDriver();
			drivers[idx].AddDefaultSupplements();
			break;
		case DriverType.AircraftDriver:
			drivers[idx] = new AircraftDriver();
			drivers[idx].AddSupplements(new AirPath(), new LocalAvoidance(), new AircraftLocomotion());
			break;
		case DriverType.NavalAircraftDriver:
			drivers[idx] = new AircraftDriver();
			drivers[idx].AddSupplements(new AirPath(), new LocalAvoidance(), new NavalAircraftLocomotion());
			break;
		case DriverType.NavalDriver:
			drivers[idx] = new NavalDriver();
			drivers[idx].AddSupplements(new AirPath(), new NavalPostProcessor2(), new PhysicalLocomotion());
			break;
		}
		drivers[idx].ServerStart(this, proto);
	}

	internal void ServerUpdate()
	{
		PreServerUpdate();
		// Aquatic objects run PostServerUpdate in PostPhysicsUpdate instead, so they run it once
		// per tick after physics rather than here.
		if (!IsAquaticObject())
		{
			PostServerUpdate();
		}
	}

	public override string ToString()
	{
		return name;
	}

	private void EndNavalMission(ServerUnit ownerCarrier, bool queue)
	{
		// Does nothing once a return is already under way. The move targets the carrier's current
		// position and heading, and OnLandOnCarrier fires on completion.
		if (!state.isReturningToCarrier)
		{
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPoint);
			unitCommand.targetPoint = ownerCarrier.ServerPosition;
			unitCommand.direction = ownerCarrier.ServerYaw.degrees;
			unitCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
			unitCommand.CompletionDelegate += OnLandOnCarrier;
			if (queue)
			{
				// A queued return does not set isReturningToCarrier, so a later call can still
				// issue another return command.
				QueueCommand(unitCommand);
			}
			else
			{
				ExecuteCommand(unitCommand, true);
				state.isReturningToCarrier = true;
			}
		}
	}

	internal void PostPhysicsUpdate()
	{
		if (IsAquaticObject())
		{
			PostServerUpdate();
		}
	}
}
