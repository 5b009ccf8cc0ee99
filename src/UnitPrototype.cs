/*
 * Defines a ScriptableObject asset holding the fixed data for one kind of unit: combat values,
 * armor, crew and passenger counts, ammunition, cargo and unloading distances, aerial and naval
 * settings, physics bodies and, in the nested Feedback object, models, effects, sounds and
 * suspension tuning. Almost every field carries a ConditionalHide attribute keyed on type,
 * subtype, auxType, watercraftType or gunners, so which fields the inspector shows depends on
 * those selector fields. The only logic is a set of predicates that compare type or subtype
 * against fixed enum members, several built on one another, plus a scan of the gunners' weapons
 * for flame ammunition. The nested serializable classes describe module slots, deployment ramps,
 * animated and control parts, and carrier runway data.
 */
using UnityEngine;
using Kite.Physics2D;
using System;
using System.Collections.Generic;

/// <summary>
/// Each prototype is a ScriptableObject asset, so its public fields and serializable nested objects
/// are saved with the asset. Field initializers in this class only supply values for a newly
/// created or reset asset; values already stored in an asset take their place on load.
/// </summary>
public class UnitPrototype : ScriptableObject
{
    /// <summary>
    /// Header only adds a label to the inspector and has no effect at run time; the groups it
    /// starts run until the next Header.
    /// </summary>
    [Header("Code!")]
    public UnityEngine.GameObject unitSkeleton;

    /// <summary>
    /// HideInInspector only removes the field from the editor view; Unity still serializes it, so a
    /// value set from code persists in the asset.
    /// </summary>
    [HideInInspector]
    public bool isUsedOnlyForModding;

    [HideInInspector]
    public string originalName;
    public UnitType type;
    public Subtype subtype;

    /// <summary>
    /// The BitMask attribute lets auxType be edited as a set of flags. Later ConditionalHide
    /// attributes test it in BitwiseOr mode against values such as 4, 12, 32768 and 524288, so one
    /// asset can satisfy several of those conditions at once.
    /// </summary>
    [BitMask(typeof(AuxiliaryType))]
    public AuxiliaryType auxType;

    /// <summary>
    /// Shown depending on auxType compared in BitwiseOr mode with 4; the collision and carrier
    /// fields below are in turn keyed on this value.
    /// </summary>
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public WatercraftType watercraftType;

    [Tooltip("The unit's strength compared to the units of the same type.")]
    public RelativePower relativePower;

    /// <summary>
    /// This condition gives only a reference value and no mode, unlike most of the type conditions
    /// below that set BitwiseOr explicitly.
    /// </summary>
    [ConditionalHide("type", true, ReferenceValue = 1)]
    public GameObject ragdollPrefab;

    [Tooltip("The type of the heavy machine gun.")]
    public HeavyGunType heavyGunType;

    [Header("Design!")]
    public int hp;

    [ConditionalHide("type", true, ReferenceValue = 8)]
    public bool isVulnerableToFire;

    /// <summary>
    /// Starts at 10 on a new asset, unlike hp, which has no initializer and starts at 0.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public int protectionHp = 10;

    /// <summary>
    /// Nothing in this class clamps the four armor values; any int, negative or above 100, is
    /// stored exactly as entered.
    /// </summary>
    [Tooltip("Chance to block incomming damage")]
    public int frontArmor;

    [Tooltip("Chance to block incomming damage")]
    public int sideArmor;

    [Tooltip("Chance to block incomming damage")]
    public int backArmor;

    [Tooltip("Chance to block incomming damage")]
    public int topArmor;

    /// <summary>
    /// restoredHp defaults to 0.8 and repairCostFactor to 1; both are floats while hp is an int,
    /// and this class does no conversion between them.
    /// </summary>
    [ConditionalHide("type", true, ReferenceValue = 1024)]
    public float restoredHp = 0.8f;

    [ConditionalHide("type", true, ReferenceValue = 1024)]
    public float repairCostFactor = 1f;

    /// <summary>
    /// Unlike the single-value conditions, this one lists three type values (1024, 8 and 128) and
    /// sets Inverse, so its visibility depends on the whole list rather than on one value.
    /// </summary>
    [ConditionalHide("type", true, ReferenceValues = new int[] { 1024, 8, 128 }, Inverse = true), Tooltip("Increase chance to incomming hit")]
    public float size;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34), Tooltip("Examples: GE_88mm_Flak36, GE_Flakvierling38")]
    public bool UseTurretDirForDamageCalculation;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34), Tooltip("Weakness")]
    public int engine;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34), Tooltip("Weakness")]
    public int track;

    /// <summary>
    /// Also uses Inverse, with BitwiseOr against 1152, so sight follows the opposite rule from
    /// fields that match that value directly.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1152, Inverse = true), Tooltip("Max visual range")]
    public float sight;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 35), Tooltip("Camouflage-able")]
    public bool camouflageAble;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34), Tooltip("Can be elite (only for vehicles)")]
    public bool canBeElite;

    /// <summary>
    /// crewNumber, passengerNumber and driverCrew (further down, default 1) are independent ints
    /// here; no code in this class keeps driverCrew within crewNumber or checks any of them for
    /// negatives.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174), Tooltip("Default crew number")]
    public int crewNumber;

    public bool standingDriver;

    public bool standingPassengers;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174), Tooltip("Max passengers")]
    public int passengerNumber;

    /// <summary>
    /// Holds a reference to another prototype asset, so prototypes form a graph; nothing here stops
    /// a prototype from naming itself or forming a cycle through crewType.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174), Tooltip("Operator crew type")]
    public UnitPrototype crewType;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34), Tooltip("Max extra passenger number with TravelOnVehicles skill")]
    public int extraPassengerNumber;

    /// <summary>
    /// The specialised crew slots below are keyed on subtype rather than type, each on its own
    /// subtype value.
    /// </summary>
    [ConditionalHide("subtype", true, ReferenceValue = 16777216), Tooltip("Engineer crew type - only for repair units")]
    public UnitPrototype engineerCrewType;

    [ConditionalHide("subtype", true, ReferenceValue = 33554432), Tooltip("Ammo loader crew type - only for supply units")]
    public UnitPrototype ammoLoaderCrewType;

    [ConditionalHide("subtype", true, ReferenceValue = 33554432), Tooltip("Fuel loader crew type - only for supply units")]
    public UnitPrototype fuelLoaderCrewType;

    /// <summary>
    /// Unlike the engineer and loader slots, this one sets BitwiseOr mode explicitly.
    /// </summary>
    [ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1073741824), Tooltip("Nurse crew type - only for medical truck units")]
    public UnitPrototype nurseCrewType;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34), Tooltip("Passengers have their server positions correctly synced to their seats")]
    public bool serverPassengers;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 170)]
    public float entryRange;

    /// <summary>
    /// The cargo fields from here on and in the later unloading group share the same condition,
    /// auxType in BitwiseOr mode with 12.
    /// </summary>
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float cargoUnloadDistanceVariance;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public bool preciseCargoUnload;

    /// <summary>
    /// collisionSize, collisionOffset and collisionMass share one condition listing watercraftType
    /// values 3, 2 and 1 in Or mode; collisionMass starts at 1 while the two vectors start at zero.
    /// </summary>
    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValues = new int[] { 3, 2, 1 })]
    public Kite.Vec2 collisionSize;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValues = new int[] { 3, 2, 1 })]
    public Kite.Vec2 collisionOffset;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValues = new int[] { 3, 2, 1 })]
    public float collisionMass = 1f;

    /// <summary>
    /// hugeUnitRadius and hugeUnitIndex both start at 0 and are shown for the same type condition,
    /// BitwiseOr with 2.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 2)]
    public float hugeUnitRadius;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 2)]
    public int hugeUnitIndex;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 2083)]
    public float trampleRadius = 1f;

    /// <summary>
    /// Starts as HeightMapAndLineOfSight rather than the enum's first member, so a new asset does
    /// not get the zero value.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3208)]
    public VisualObstructionMode obstructionMode = VisualObstructionMode.HeightMapAndLineOfSight;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public float airborneDetectionRadius;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public TowingMode towingMode;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public TowingClass towingClass;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public bool defaultTractor;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160)]
    public bool largeStructure;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 8), Tooltip("Factory")]
    public FactoryType factoryType;

    /// <summary>
    /// These ammunition counts are keyed on the gunners array field rather than on an enum, so
    /// their visibility follows the gunner setup instead of the unit type.
    /// </summary>
    [Tooltip("AP ammunition")]
    [ConditionalHide("gunners", true)]
    public int ammoAP;

    [Tooltip("HE ammunition")]
    [ConditionalHide("gunners", true)]
    public int ammoHE;

    [Tooltip("SMG ammunition")]
    [ConditionalHide("gunners", true)]
    public int ammoBullet;

    [Tooltip("Flamethrower ammunition")]
    [ConditionalHide("gunners", true)]
    public int ammoFlame;

    /// <summary>
    /// ammoBomb and ammoAPBomb combine two conditions, one on gunners and one on type with value 4,
    /// each in Or mode and joined with And.
    /// </summary>
    [Tooltip("Aircraft ammunition")]
    [ConditionalHide(new string[] { "gunners", "type" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 0, 4 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
    public int ammoBomb;

    [Tooltip("Aircraft ammunition")]
    [ConditionalHide(new string[] { "gunners", "type" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 0, 4 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
    public int ammoAPBomb;

    /// <summary>
    /// fuel combines a BitwiseOr test of type against 34 with an Or test of watercraftType against
    /// 0, joined with And.
    /// </summary>
    [ConditionalHide(new string[] { "type", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 34, 0 }, new ConditionMode[] { ConditionMode.BitwiseOr, ConditionMode.Or }), Tooltip("Maximum fuel capacity")]
    public int fuel;

    /// <summary>
    /// torpedo combines three conditions: type against 4, gunners against 0, and watercraftType
    /// against 0 with OrNot, where the first two use And.
    /// </summary>
    [ConditionalHide(new string[] { "type", "gunners", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And, ConditionMode.OrNot }, new int[] { 4, 0, 0 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or, ConditionMode.Or }), Tooltip("Ammunition for torpedo launchers or bombers")]
    public int torpedo;

    /// <summary>
    /// avoidMinRange starts at 7 and avoidMaxRange at 15; nothing in this class keeps the minimum
    /// below the maximum once an asset is edited.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160, Inverse = true)]
    public float avoidMinRange = 7f;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160, Inverse = true)]
    public float avoidMaxRange = 15f;

    /// <summary>
    /// supply is keyed on subtype with BitwiseOr against one combined value, so it is shared by
    /// every subtype whose bits overlap that mask.
    /// </summary>
    [ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1124073472), Tooltip("Supply capacity - only for supply units")]
    public Supply supply;

    [ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 536870912), Tooltip("Multiplayer")]
    public int prestigeAmount;

    public SecondaryAttackTableType secondaryAttackTableType;

    /// <summary>
    /// dieDelayMin and dieDelayMax both start at 0 and have no ordering check, so an asset can
    /// store a minimum above its maximum.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 16)]
    public float dieDelayMin;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 16)]
    public float dieDelayMax;

    /// <summary>
    /// The death area effect is a projectile prototype asset reference and may be left null.
    /// </summary>
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 80)]
    public ProjectilePrototype dieAreaEffect;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160, Inverse = true)]
    public float unitSize = 1f;

    /// <summary>
    /// aimOffset and aimVolume have no ConditionalHide, so they are shown for every unit type, and
    /// both start at zero.
    /// </summary>
    public Vector3 aimOffset = Vector3.zero;

    public Kite.Vec2 aimVolume = Kite.Vec2.zero;

    /// <summary>
    /// The carrier aircraft fields pair a prototype reference with an int count; the counts start
    /// at 0 and are not checked against the references being set.
    /// </summary>
    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public UnitPrototype navalFighter;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalFighterCount;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public UnitPrototype navalBomber;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalBomberCount;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public UnitPrototype navalTorpedoBomber;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalTorpedoBomberCount;

    [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public UnitPrototype.NavalAircraft navalAircraft;

    /// <summary>
    /// physicsProperties and ghostProperties are each built by their own new BodyPrototype(), so a
    /// new asset never has them null and changing one instance leaves the other untouched.
    /// </summary>
    [Header("Physics Properties")]
    [ConditionalHide(new string[] { "watercraftType", "auxType" }, new ConditionMode[] { ConditionMode.AndNot, ConditionMode.Or }, new int[] { 0, 524288 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
    public BodyPrototype physicsProperties = new BodyPrototype();

    [ConditionalHide(new string[] { "watercraftType", "auxType" }, new ConditionMode[] { ConditionMode.AndNot, ConditionMode.Or }, new int[] { 0, 524288 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
    public BodyPrototype ghostProperties = new BodyPrototype();

    /// <summary>
    /// The aquatic values are keyed on auxType bit 524288 and default to density 1000, scaler
    /// 0.0001, gravity 10, drag 0.1 and initial speed 10.
    /// </summary>
    [Header("Aquatic Object")]
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
    public float waterDensity = 1000f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
    public float waterDensityScaler = 0.0001f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
    public float aquaticGravity = 10f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
    public float aquaticDragCoefficient = 0.1f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
    public float aquaticInitialSpeed = 10f;

    /// <summary>
    /// Strike distances default to 35 for approach, 52.5 for both the in and out ranges, and 50 for
    /// exit; patrolDuration defaults to 10.
    /// </summary>
    [Header("Aerial Combat")]
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public float strikeApproachRange = 35f;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public float strikeRangeIn = 52.5f;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public float strikeRangeOut = 52.5f;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public float strikeExitRange = 50f;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
    public float patrolDuration = 10f;

    /// <summary>
    /// No ConditionalHide here, so detectionType is shown for every unit and defaults to Vehicle.
    /// </summary>
    public DetectionType detectionType = DetectionType.Vehicle;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174), Tooltip("Crew number required for moving the unit")]
    public int driverCrew = 1;

    /// <summary>
    /// Casting -1 to the enum sets every bit, so a new asset allows every cargo subtype until bits
    /// are cleared in the BitMask editor.
    /// </summary>
    [BitMask(typeof(Subtype))]
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public Subtype allowedCargoTypes = (Subtype)(-1);

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float cargoUnloadDiversion = 35f;

    /// <summary>
    /// Unloading defaults: cargo at distance 15 with diversion 35, troops between 15 and 25 with
    /// diversion 20; the troop minimum and maximum are not checked against each other.
    /// </summary>
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float cargoUnloadDistance = 15f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float troopUnloadDiversion = 20f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float troopUnloadDistanceMin = 15f;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float troopUnloadDistanceMax = 25f;

    /// <summary>
    /// Default 6 crew slots per cargo unit; cargoAndPassangersShareSpace and cargoRidesInFront both
    /// default to true.
    /// </summary>
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12), Tooltip("Number of crew slots one cargo unit take")]
    public int cargoSize = 6;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public bool cargoAndPassangersShareSpace = true;

    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public bool cargoRidesInFront = true;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174)]
    public CrewProtection crewProtection;

    /// <summary>
    /// Internal and without SerializeField, so Unity does not save it with the asset; it is null
    /// after load until code assigns it.
    /// </summary>
    internal ServerModel serverModel;

    /// <summary>
    /// HasFlamethrower walks this array and the ammunition fields above are keyed on it, so it
    /// needs to be non-null for that method.
    /// </summary>
    public GunnerInfo[] gunners;

    public DriverInfo[] drivers;

    /// <summary>
    /// Internal and not serialized, like serverModel, so it is null after load until code assigns
    /// it.
    /// </summary>
    internal string prototypeName;

    public UnitPrototype.ModuleNode[] moduleMap;

    public UnitPrototype.Feedback feedback;

    /// <summary>
    /// True for exactly two type values, Building and Trench; every other type, including Bridge
    /// and Obstacle, returns false.
    /// </summary>
    public bool IsBuilding()
    {
        UnitType type = this.type;
        return type == UnitType.Building || type == UnitType.Trench;
    }

    public bool IsBridge()
    {
        return this.type == UnitType.Bridge;
    }

    public bool IsObstacle()
    {
        return this.type == UnitType.Obstacle;
    }

    /// <summary>
    /// Returns the same result as IsBridge() || IsObstacle(), written as one comparison on a local
    /// copy of type.
    /// </summary>
    public bool IsBridgeOrObstacle()
    {
        UnitType type = this.type;
        return type == UnitType.Bridge || type == UnitType.Obstacle;
    }

    public bool IsInfantry()
    {
        return this.type == UnitType.Infantry;
    }

    /// <summary>
    /// Only Vehicle and Armor count; Infantry and all other types return false.
    /// </summary>
    public bool IsGroundVehicle()
    {
        UnitType type = this.type;
        return type == UnitType.Vehicle || type == UnitType.Armor;
    }

    /// <summary>
    /// Extends IsCombatVehicle with ReconCar. Example: LightTank returns true from the first check,
    /// ReconCar from the second, and SPArtillery from neither, so it is false.
    /// </summary>
    public bool IsFrontlineVehicle()
    {
        if (this.IsCombatVehicle())
        {
            return true;
        }
        Subtype subtype = this.subtype;
        return subtype == Subtype.ReconCar;
    }

    /// <summary>
    /// Uses equality, so subtype must be exactly one of the four members; a value combining several
    /// subtype bits matches none of them, unlike the HasAnyFlag test in HasCoupling.
    /// </summary>
    public bool IsCombatVehicle()
    {
        Subtype subtype = this.subtype;
        return subtype == Subtype.HeavyTank || subtype == Subtype.MediumTank || subtype == Subtype.LightTank || subtype == Subtype.SPAntiTank;
    }

    /// <summary>
    /// Combat vehicles plus SPArtillery and SPAA; ReconCar is frontline but not reinforcable, since
    /// it is not in this list.
    /// </summary>
    public bool IsReinforcable()
    {
        return this.IsCombatVehicle() || this.subtype == Subtype.SPArtillery || this.subtype == Subtype.SPAA;
    }

    /// <summary>
    /// Exactly four subtypes count as support: Supply, Repair, Transporter and MedicalTruck.
    /// </summary>
    public bool IsSupportVehicle()
    {
        Subtype subtype = this.subtype;
        return subtype == Subtype.Supply || subtype == Subtype.Repair || subtype == Subtype.Transporter || subtype == Subtype.MedicalTruck;
    }

    /// <summary>
    /// Depends only on subtype, not on towingMode or towingClass; AA counts as towed here alongside
    /// the two towed gun subtypes.
    /// </summary>
    public bool IsTowed()
    {
        Subtype subtype = this.subtype;
        return subtype == Subtype.TowedArtillery || subtype == Subtype.TowedAntiTank || subtype == Subtype.AA;
    }

    /// <summary>
    /// The union of frontline vehicles, support vehicles, SPArtillery and SPAA. Example: Supply
    /// passes through IsSupportVehicle, SPAA through the last test, and TowedArtillery fails every
    /// test, so it is false.
    /// </summary>
    public bool HasRescueTowingRod()
    {
        return this.IsFrontlineVehicle() || this.IsSupportVehicle() || this.subtype == Subtype.SPArtillery || this.subtype == Subtype.SPAA;
    }

    /// <summary>
    /// defaultTractor returns true before subtype is examined. Otherwise the combined LightTank,
    /// ReconCar and SPAA value is passed with subtype to Utils.HasAnyFlag, a bit test rather than
    /// the equality used by the other predicates.
    /// </summary>
    public bool HasCoupling()
    {
        if (this.defaultTractor)
        {
            return true;
        }
        return Utils.HasAnyFlag<Subtype>(this.subtype, Subtype.LightTank | Subtype.ReconCar | Subtype.SPAA);
    }

    /// <summary>
    /// Returns at the first projectile with Flame ammunition found on any gunner's weapon; an empty
    /// gunners array, or weapons with no projectiles, give false.
    /// </summary>
    public bool HasFlamethrower()
    {
        // foreach over a null array throws NullReferenceException, so gunners, each gunner's
        // weapon and each weapon's projectiles must all be set before this is called.
        foreach (GunnerInfo gunnerInfo in this.gunners)
        {
            foreach (ProjectilePrototype projectilePrototype in gunnerInfo.weapon.projectiles)
            {
                if (projectilePrototype.ammo == AmmoType.Flame)
                {
                    return true;
                }
            }
        }

        return false;
    }

    [Serializable]
    public class ModuleNode
    {
        public string id;
        public UnitPrototype module;
        /// <summary>
        /// Internal and without SerializeField, so Unity does not save it; the initializer gives an
        /// empty list each time the node is created or loaded.
        /// </summary>
        internal List<int> moduleIndices = new List<int>();
        public bool visibleOnUI = true;
    }

    [Serializable]
    public class DeployParams
    {
        public float deploySpace;
        public Vector3 rampAlignment = Vector3.forward;
        public float defaultRampCorrection;
        public float defaultFallSpeed = 3f;
        public float maxFallSpeed = 40f;
        public float fallAcceleration = 40f;
        public float extendOpenSpeed = 2f;
        public float extendCloseSpeed = 1f;
        public float gateOpenSpeed = 7f;
        public float gateOpenLimit = 90f;
    }

    [Serializable]
    public class AnimPart
    {
        public string nodeName;
        public Vector3 animPivot = UnityEngine.Vector3.right;
        public float animDuration;
        public float endAngle = 90f;
        public float startAngle;
        public float startAngle2;
        public float endAngle2;
        public float forwardDelay;
        public float reverseDelay;
        public float forwardDelay2;
        public float reverseDelay2;
        public Vector3 animPivot2 = UnityEngine.Vector3.zero;
    }

    [Serializable]
    public class ControlPart
    {
        public string nodeName;
        public Vector3 animPivot = UnityEngine.Vector3.right;
        public float controlScale = 1f;
    }

    [Serializable]
    public class NavalAircraft
    {
        [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
        public int takeoffRunwayLength;

        [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
        public int takeoffRunwayOffset;

        [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
        public int landingRunwayLength;

        /// <summary>
        /// The only float in this group and the only one with a non-zero default, 3; the runway
        /// lengths and offset are ints starting at 0.
        /// </summary>
        [ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
        public float takeoffStartingSpeed = 3f;
    }

    [Serializable]
    public class Feedback
    {
        [HideInInspector]
        public UnitType unitType;

        [Header("Design!")]
        public string localizedName;

        [Header("Art!")]
        [NonModdable]
        public GameObject model;

        [NonModdable]
        public bool resetTransforms;

        [NonModdable]
        public RuntimeAnimatorController animatorController;

        public Avatar avatar;

        public RuntimeAnimatorController crewAnimatorController;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public bool anisotropicSuspension;

        /// <summary>
        /// Keyed on subtype with BitwiseOr against 134217728, while flaps and controlSurfaces below
        /// are keyed on type value 4.
        /// </summary>
        [ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 134217728)]
        public UnitPrototype.AnimPart[] runningGear;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public UnitPrototype.AnimPart[] flaps;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public UnitPrototype.ControlPart[] controlSurfaces;

        /// <summary>
        /// Keyed on auxType 32772, a mask that shares its bits with both the 4 used by the
        /// watercraft fields and the 32768 used by the in-water suspension fields.
        /// </summary>
        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32772)]
        public float draftOffset;

        /// <summary>
        /// No condition, so wheelRadii is shown for every unit; it may be null or empty.
        /// </summary>
        public float[] wheelRadii;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float towingHookLift;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 50)]
        public Vector3 satchelChargeAttachmentOffset;

        /// <summary>
        /// positionLift and bodyTilt take a second int array besides the reference values, and
        /// combine type and auxType conditions.
        /// </summary>
        [ConditionalHide(new string[] { "type", "auxType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.Or }, new int[] { 4, 16 }, new int[] { 1, 1 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
        public float positionLift;

        [ConditionalHide(new string[] { "type", "auxType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.Or }, new int[] { 4, 16 }, new int[] { 1, 1 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
        public float bodyTilt;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1)]
        public GameObject weaponModel;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1)]
        public GameObject closedWeaponModel;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public GameObject fortifiedModel;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public GameObject fortifiedBunkerModel;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public Vector3 fortifiedOffset;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public bool disableWalkingDead;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 336)]
        public GameObject wreckEffect;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 336)]
        public GameObject wreckEffectWinter;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public bool infiniteWreck;

        /// <summary>
        /// Holds the DeployParams defined above; its condition combines auxType and watercraftType
        /// and passes three reference values for two conditions.
        /// </summary>
        [ConditionalHide(new string[] { "auxType", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 4, 4, 0 }, new int[] { 1, 2 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or }), Tooltip("Deployment parameters")]
        public UnitPrototype.DeployParams deployParams;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftExhaustEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftExhaustIdleEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftBackFoamEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftLeftFoamEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftRightFoamEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftBackSplashEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftFrontSplashEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftLeftSplashEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftRightSplashEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524292)]
        public GameObject watercraftMiddleIdleEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftLeftIdleEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftRightIdleEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftSinkEffectPrefab;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject watercraftSinkSpotEffectPrefab;

        /// <summary>
        /// The only float in the watercraft effect group; the prefabs around it are GameObject
        /// references that may be left null.
        /// </summary>
        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float watercraftSideFoamEffectOffset;

        /// <summary>
        /// The building effect and smoke fields all share type value 3080 in BitwiseOr mode.
        /// </summary>
        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
        public GameObject building01Effect;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
        public GameObject building02Effect;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
        public GameObject building03Effect;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
        public GameObject building04Effect;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
        public GameObject buildingSmoke01Effect;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
        public GameObject buildingSmoke02Effect;

        /// <summary>
        /// Defaults to Country.NONE rather than the enum's zero member, so a new asset starts with
        /// no country.
        /// </summary>
        [ConditionalHide(new string[] { "type", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.Or }, new int[] { 1, 1, 2, 3 }, new int[] { 1, 3 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
        public Country country = Country.NONE;

        public int voicePack;

        /// <summary>
        /// BitMaskAttribute is the same attribute written as BitMask elsewhere, so voiceCategory is
        /// edited as a set of flags.
        /// </summary>
        [BitMaskAttribute(typeof(VoiceCategory))]
        public VoiceCategory voiceCategory;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public AudioClip engineSound;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public AudioClip[] cyclicEngineSounds;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public GameObject trackSoundOverride;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject collisionEffect;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public GameObject collisionCreakEffect;

        [ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 570425344)]
        public FlagSystemPrototype flags;

        public GameObject createUnitEffect;

        public int driverAnimationVersion = 1;

        /// <summary>
        /// Three parallel suspension sets exist: scalar values keyed on type 34, 2D vectors keyed
        /// on auxType 4, and InWater values keyed on auxType 32768. Each set starts with period 1
        /// and damping 0.25 in every axis.
        /// </summary>
        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionOscillationPeriod = 1f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public Kite.Vec2 suspensionOscillationPeriod2D = new Kite.Vec2(1f, 1f);

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionDampingFactor = 0.25f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public Kite.Vec2 suspensionDampingFactor2D = new Kite.Vec2(0.25f, 0.25f);

        /// <summary>
        /// Lever 4 and angle limit 3, and the rotation, impact and weapon impulse scales at 1, are
        /// repeated by the InWater fields below, so a new asset behaves the same in and out of
        /// water until edited.
        /// </summary>
        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionLever = 4f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionAngleLimit = 3f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionRotationScale = 1f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionImpactImpulseScale = 1f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float suspensionWeapomImpulseScale = 1f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float waveEffectScale = 1f;

        /// <summary>
        /// Sinking defaults: brake 50, tilt speed 6, maximum tilt 30.
        /// </summary>
        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float sinkBrake = 50f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float sinkTiltSpeed = 6f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float sinkMaxTilt = 30f;

        /// <summary>
        /// Defaults for track rendering: chainUVScale 0.09, trackWidth 0.3 and track mark type
        /// Chain.
        /// </summary>
        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float chainUVScale = 0.09f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionOscillationPeriodInWater = 1f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionDampingFactorInWater = 0.25f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionLeverInWater = 4f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionAngleLimitInWater = 3f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionRotationScaleInWater = 1f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionImpactImpulseScaleInWater = 1f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public float suspensionWeapomImpulseScaleInWater = 1f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float trackWidth = 0.3f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public TrackMark.TrackMarkType trackMarkType2 = TrackMark.TrackMarkType.Chain;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
        public Vector3 draftWheelPositionScale = UnityEngine.Vector3.one;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public float steeringLimit = 30f;

        /// <summary>
        /// sinkScale is keyed on type 35 while the sink timing fields below are keyed on auxType 4.
        /// </summary>
        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 35)]
        public float sinkScale = 1f;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 50)]
        public bool canSatchelChargeAttached = true;

        /// <summary>
        /// The death and wreck switches below all default to true, so a new asset has every such
        /// effect on until cleared.
        /// </summary>
        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public bool dropTurret = true;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public bool physicalWreck = true;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public UnitEffectSize effectSize = UnitEffectSize.Medium;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
        public bool snowfallEffectsEnabled = true;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public bool walkingDieEffectEnabled = true;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public bool dieExplosionEffectEnabled = true;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
        public bool dieTurretEffectEnabled = true;

        [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 374)]
        public bool wreckEffectEnabled = true;

        /// <summary>
        /// sinkStartTime 3 and sinkEndTime 8 give a span of 5 by default; nothing here keeps the
        /// end after the start.
        /// </summary>
        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float sinkStartTime = 3f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float sinkEndTime = 8f;

        /// <summary>
        /// Both splash detection offsets default to -0.5 and the back foam offset to -4; negative
        /// values are stored as entered.
        /// </summary>
        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float watercraftFrontSplashDetectionOffset = -0.5f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float watercraftBackSplashDetectionOffset = -0.5f;

        [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
        public float watercraftBackFoamEffectOffset = -4f;

        /// <summary>
        /// No condition, so the decal scale, default 2, applies to every unit type.
        /// </summary>
        public float explosionDecalScale = 2f;
    }
}
