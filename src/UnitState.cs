using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The state of one unit that the server writes each tick and the client reads: a plain record
/// of values, copied between the server's state buffers.
/// </summary>
public class UnitState
{
	public enum Stance
	{
		Standing,
		Stand = Standing,
		Lying
	}

	public enum Behaviour
	{
		Idle,
		Defensive,
		Offensive
	}

	/// <summary>
	/// 1 and 2 are the sink states that the wheels reach, mild to severe. Standing is the state
	/// that still lets a unit move, and Warning marks ground that would sink it.
	/// </summary>
	public enum SinkState
	{
		Warning = -1,
		None = 0,
		Standing = None,
		Immerse = 1,
		Sink = 2
	}

	/// <summary>
	/// Values below None are the not yet deployed states, so a structure counts as deployed from
	/// None on.
	/// </summary>
	public enum StructureState
	{
		NonDeployed = -1,
		None = 0,
		Intact = 1,
		Restored = 2,
		Destroyed = 3
	}

	public enum SpecialDeathState
	{
		None,
		InstaKill,
		Sunk
	}

	public enum OutlineHighlightState
	{
		None,
		Coop,
		Debug
	}

	public enum CrewState
	{
		None,
		DriverSeat,
		DriverStand,
		PassengerSeat,
		PassengerStand,
		Gunner,
		GunnerIdle,
		GunnerIdleStanding,
		GunLoader,
		GunCrewLeft,
		GunCrewRight,
		GlaisLoader,
		GlaisSelfProtected,
		SelfProtection,
		Officer,
		OfficerHide
	}

	public enum WarshipWeaponType
	{
		None,
		Flak,
		Torpedo,
		NavalDeployer
	}

	public enum WarshipWeaponState
	{
		Idle,
		Shooting,
		Reloading
	}

	/// <summary>
	/// Where the unit stands: kept as a value, so lastServerState holds the previous step's copy.
	/// </summary>
	public struct TransformState
	{
		internal Vector3 position;
		internal Angle yaw;
		internal Quaternion tilt;
	}

	public class GunnerState
	{
		internal Angle turretDir;
		internal float nextShotTime;
		internal float shotProgress;
		internal float reloadProgress;
		internal float actionCounter;
		internal bool isFiring;
		internal bool isReloading;
		internal bool requiresAdditionalAction;
		internal bool isCommandValid;
		internal bool isReadyToShoot;
	}

	/// <summary>
	/// One seat of a crew manager; unit is the seated unit's index, or -1 when the seat is empty.
	/// </summary>
	public class CrewManagerState
	{
		internal int unit = -1;
		internal SeatType seatType;
		internal bool visible;
	}

	public class ModuleState
	{
		internal int maxNumber;
		internal int currentNumber;
		internal bool isTorpedoLauncher;
	}

	internal const int crewSeatCount = 30;
	internal const int squadSize = 3;
	internal const int playerCount = 8;

	internal PlayerId player;
	internal float hp = 1f;
	internal float protectionHp = 1f;
	internal bool isDead;
	internal bool isIntactDead;
	internal bool isWalkingDead;
	internal bool diedFromExplosion;
	internal bool diedFromFire;
	internal SpecialDeathState specialDeath;
	internal TransformState serverState = new TransformState { tilt = Quaternion.identity };
	internal TransformState lastServerState = new TransformState { tilt = Quaternion.identity };
	internal UnitResources resources = new UnitResources();
	internal UnitDriverState currentDriverState = new UnitDriverState();
	internal GunnerState[] gunners = new GunnerState[0];
	internal int primaryGunnerIndex;
	internal int nextPrimaryGunnerIndex = -1;
	internal CrewManagerState[] crewState = NewCrewState();
	internal int storedCrewMember;
	internal ModuleState[] moduleState = NewModuleState();
	internal int[] squadMembers = new int[squadSize] { -1, -1, -1 };
	internal int ownerUnit = -1;
	// Index of the carrier an aircraft belongs to, or -1.
	internal int carrierUnit = -1;
	// Loads carried as cargo, such as heavy guns.
	internal List<ResourceAmount> cargos = new List<ResourceAmount>();
	internal ServerUnit masterUnit;
	internal ServerUnit slaveUnit;
	internal ServerUnit incomingTowingUnit;
	internal SkirmishSupportUnit incomingSkirmishSupportUnit;
	internal UnitGroup unitGroup;
	internal BuildingGroup buildingGroup;
	internal int targetUnit = -1;
	internal int focusTarget = -1;
	internal ControlGroupID controlGroupID;

	internal Stance stance;
	internal Stance baseStance;
	internal Behaviour behaviour;
	internal SinkState sinkState;
	internal StructureState structureState;
	internal OutlineHighlightState outlineHighlightState;
	internal bool isKneeling;
	internal bool isHiding;
	internal bool isFortified;
	internal bool isFortifiedBunker;
	internal float fortifiedState;
	internal float fortifiedBunkerState;
	// A unit stands deployed, its guns ready, unless it is towed.
	internal bool deployed = true;
	internal bool hatchOpened;
	internal bool camouflage;
	// A hidden reserve cave's cover is shown.
	internal bool caveCover;
	internal bool elite;
	internal bool armor;
	internal bool armor2;
	internal bool banzaiChargeEnabled;
	internal bool noAutoCast;
	internal bool isDumb;
	internal bool isInvulnerable;
	internal bool isImmuneToCritical;
	internal bool isCriticalDamaged;
	internal bool isNeutralTarget;
	internal bool isNonusableByAI;
	internal bool isPrisoner;
	internal bool isSurrendered;
	internal bool isSuffering;
	internal bool isOutOfCombat = true;
	internal bool isShooting;
	internal bool isInStealth;
	internal bool isExternal;
	internal bool isUnderRepair;
	internal bool isUsingSelfProtection;
	internal bool isReturningFromSelfProtection;
	internal bool isReturningToCarrier;
	internal bool isCargoUnloaded;
	internal bool blockedAutoUnload;
	internal bool canStoreUnits;
	internal bool towSlave;
	internal bool engineDamaged;
	internal bool gunDamaged;
	internal bool trackDamaged;
	internal float repairKitUsingCountdown;
	internal float smokeAffectionTimer;
	internal float snowLayerStrength;
	internal float timeToIceBreak;
	internal float UnloadUnitsCountdown = -1f;
	internal float activationDelay;
	internal Vector3 lastHitPosition;
	internal Vector3 lastHitDirection;

	internal bool isBusy;
	internal float busyProgress;
	internal float totalBusyTime;

	internal UnitCommandType currentCommandType;
	internal CommandFlags currentCommandFlags;
	internal CommandFlags2 currentCommandFlags2;
	internal Vector3 currentCommandTargetPoint;
	internal float currentCommandRepeatProgress;
	internal bool isCurrentCommandAPCRAttack;
	internal bool isCurrentCommandImprovedHEAttack;
	internal bool isCurrentCommandImprovedFirePower2Attack;
	internal bool isCurrentCommandActiveSegment;
	internal Vector3 movementGroupTargetPoint;
	internal CommandFlags movementGroupCommandFlags;
	internal Vector3 patrolPosition;
	internal float patrolDir;

	internal TeamIdFlag canBeSeenByTeams;
	internal TeamIdFlag heardByTeams;
	internal TeamIdFlag canBeHeardForFeedbackByTeams;
	internal TeamIdFlag detectedByTeams;
	internal TeamIdFlag identifiedByTeams;

	/// <summary>
	/// -1 while the flag belongs to nobody.
	/// </summary>
	internal float captureState;
	internal float fromCaptureState = -1f;
	internal float[] factoryCooldownCurrentTimeByPlayer = new float[playerCount];
	internal float[] factoryCooldownFullTimeByPlayer = new float[playerCount];
	internal ServerUnit.BuyingOrder[] preparedOrderByPlayer = new ServerUnit.BuyingOrder[playerCount];

	internal bool useNavalTarget;
	internal Vector3 navalTargetPos;
	internal Vector3 navalTargetDir;
	internal Vector3 navalAttackPos;
	internal int navalFightersOnMission;
	internal int navalBombersOnMission;
	internal int navalTorpedoBombersOnMission;
	internal WarshipWeaponType lastWarshipWeapon;
	internal WarshipWeaponState warshipWeaponState;

	private static readonly System.Reflection.FieldInfo[] fields = typeof(UnitState).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

	private static CrewManagerState[] NewCrewState()
	{
		var seats = new CrewManagerState[crewSeatCount];
		for (int i = 0; i < seats.Length; i++)
		{
			seats[i] = new CrewManagerState();
		}
		return seats;
	}

	private static ModuleState[] NewModuleState()
	{
		var modules = new ModuleState[ModuleManager.maxModuleState];
		for (int i = 0; i < modules.Length; i++)
		{
			modules[i] = new ModuleState();
		}
		return modules;
	}

	/// <summary>
	/// Copies every value into dest. The nested records (resources, driver state, gunners, seats
	/// and modules) are copied into dest's own objects, so the two states share none of them;
	/// units, groups and buying orders stay shared references.
	/// </summary>
	internal void CopyTo(UnitState dest)
	{
		foreach (var field in fields)
		{
			object value = field.GetValue(this);
			if (value is UnitResources resourcesValue)
			{
				resourcesValue.CopyTo(dest.resources);
			}
			else if (value is UnitDriverState driverState)
			{
				driverState.CopyTo(dest.currentDriverState);
			}
			else if (value is Array source && !(value is ServerUnit.BuyingOrder[]))
			{
				Array target = field.GetValue(dest) as Array;
				if (target == null || target.Length != source.Length)
				{
					target = Array.CreateInstance(source.GetType().GetElementType(), source.Length);
					field.SetValue(dest, target);
				}
				for (int i = 0; i < source.Length; i++)
				{
					object item = source.GetValue(i);
					target.SetValue(item == null || item.GetType().IsValueType ? item : CopyRecord(item, target.GetValue(i)), i);
				}
			}
			else if (value is ServerUnit.BuyingOrder[] orders)
			{
				dest.preparedOrderByPlayer = (ServerUnit.BuyingOrder[])orders.Clone();
			}
			else
			{
				field.SetValue(dest, value);
			}
		}
	}

	private static object CopyRecord(object source, object target)
	{
		if (target == null || target.GetType() != source.GetType())
		{
			target = Activator.CreateInstance(source.GetType());
		}
		foreach (var field in source.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
		{
			field.SetValue(target, field.GetValue(source));
		}
		return target;
	}
}
