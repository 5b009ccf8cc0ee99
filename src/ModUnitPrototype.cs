/*
 * A ScriptableObject asset that describes one unit: its classification (type, subtype, auxType),
 * combat and logistics numbers (hp, armor per facing, crew, ammo, fuel, supply), and a nested
 * Feedback block of presentation data such as models, animators, effects, sounds and suspension
 * tuning. Most fields carry ConditionalHide attributes that name type, subtype, auxType or gunners
 * as strings, so renaming one of those fields means editing each attribute that names it. The
 * crew-type fields point at other ModUnitPrototype assets, so prototypes can reference one
 * another. The predicate methods at the end hold no state and read only type or subtype.
 */
using System;
using UnityEngine;

public class ModUnitPrototype : ScriptableObject
{
	/// <summary>
	/// Serializable so Unity stores it inline inside the owning prototype asset rather than as a
	/// separate asset; the outer class holds it in the feedback field.
	/// </summary>
	[Serializable]
	public class Feedback
	{
		/// <summary>
		/// Hidden from the Inspector, so its value is not set by hand there; it is a separate field
		/// from the outer type and nothing in this class keeps the two equal.
		/// </summary>
		[HideInInspector]
		public UnitType unitType;

		[Header("Design!")]
		public string localizedName;

		/// <summary>
		/// The fields marked NonModdable are model, resetTransforms and animatorController; the
		/// other art fields here carry no such mark.
		/// </summary>
		[Header("Art!")]
		[NonModdable]
		public GameObject model;

		[NonModdable]
		public bool resetTransforms;

		[NonModdable]
		public RuntimeAnimatorController animatorController;

		public Avatar avatar;

		public RuntimeAnimatorController crewAnimatorController;

		public float[] wheelRadii;

		/// <summary>
		/// Fields with the same field name and ReferenceValue form a group, such as every
		/// watercraft prefab and offset keyed on auxType with 4; changing a group's condition means
		/// editing each attribute in it.
		/// </summary>
		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float towingHookLift;

		[ConditionalHide("auxType", true, ReferenceValue = 16, ReferenceMode = ConditionMode.BitwiseOr)]
		public float positionLift;

		[ConditionalHide("auxType", true, ReferenceValue = 16, ReferenceMode = ConditionMode.BitwiseOr)]
		public float bodyTilt;

		[ConditionalHide("type", true, ReferenceValue = 1, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject weaponModel;

		[ConditionalHide("type", true, ReferenceValue = 1, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject closedWeaponModel;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject fortifiedModel;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject fortifiedBunkerModel;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public Vector3 fortifiedOffset;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool disableWalkingDead;

		[ConditionalHide("type", true, ReferenceValue = 336, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject wreckEffect;

		[ConditionalHide("type", true, ReferenceValue = 336, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject wreckEffectWinter;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool infiniteWreck;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftExhaustEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftExhaustIdleEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftBackFoamEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftBackSplashEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftFrontSplashEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftLeftSplashEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftRightSplashEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftMiddleIdleEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftLeftIdleEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject watercraftRightIdleEffectPrefab;

		[ConditionalHide("type", true, ReferenceValue = 3080, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject building01Effect;

		[ConditionalHide("type", true, ReferenceValue = 3080, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject building02Effect;

		[ConditionalHide("type", true, ReferenceValue = 3080, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject building03Effect;

		[ConditionalHide("type", true, ReferenceValue = 3080, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject building04Effect;

		[ConditionalHide("type", true, ReferenceValue = 3080, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject buildingSmoke01Effect;

		[ConditionalHide("type", true, ReferenceValue = 3080, ReferenceMode = ConditionMode.BitwiseOr)]
		public GameObject buildingSmoke02Effect;

		public int voicePack;

		[BitMask(typeof(VoiceCategory))]
		public VoiceCategory voiceCategory;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public AudioClip engineSound;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public AudioClip[] cyclicEngineSounds;

		/// <summary>
		/// The only Feedback field keyed on subtype rather than type or auxType.
		/// </summary>
		[ConditionalHide("subtype", true, ReferenceValue = 570425344, ReferenceMode = ConditionMode.BitwiseOr)]
		public FlagSystemPrototype flags;

		public int driverAnimationVersion = 1;

		/// <summary>
		/// These initializers apply only when a new asset is created; assets already saved keep
		/// their stored values, so changing a default here does not retune existing units.
		/// </summary>
		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionOscillationPeriod = 1f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionDampingFactor = 0.25f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionLever = 4f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionAngleLimit = 3f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionRotationScale = 1f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionImpactImpulseScale = 1f;

		/// <summary>
		/// Unity stores values by field name, so renaming this or any other serialized field drops
		/// the values saved in existing assets.
		/// </summary>
		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float suspensionWeapomImpulseScale = 1f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float waveEffectScale = 1f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float chainUVScale = 0.09f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float trackWidth = 0.3f;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public TrackMark.TrackMarkType trackMarkType2 = TrackMark.TrackMarkType.Chain;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public float steeringLimit = 30f;

		[ConditionalHide("type", true, ReferenceValue = 35, ReferenceMode = ConditionMode.BitwiseOr)]
		public float sinkScale = 1f;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool dropTurret = true;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool physicalWreck = true;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public UnitEffectSize effectSize = UnitEffectSize.Medium;

		[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool snowfallEffectsEnabled = true;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool walkingDieEffectEnabled = true;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool dieExplosionEffectEnabled = true;

		[ConditionalHide("type", true, ReferenceValue = 38, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool dieTurretEffectEnabled = true;

		[ConditionalHide("type", true, ReferenceValue = 374, ReferenceMode = ConditionMode.BitwiseOr)]
		public bool wreckEffectEnabled = true;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public float watercraftFrontSplashDetectionOffset = -0.5f;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public float watercraftBackSplashDetectionOffset = -0.5f;

		[ConditionalHide("auxType", true, ReferenceValue = 4, ReferenceMode = ConditionMode.BitwiseOr)]
		public float watercraftBackFoamEffectOffset = -4f;

		public float explosionDecalScale = 2f;

		[ConditionalHide("type", true, ReferenceValue = 1, ReferenceMode = ConditionMode.BitwiseOr)]
		public Country country = Country.COUNT;
	}

	[HideInInspector]
	public string originalName;

    /// <summary>
    /// Read by IsBuilding, IsBridge, IsObstacle, IsBridgeOrObstacle and IsInfantry, and named by
    /// many ConditionalHide attributes in both classes.
    /// </summary>
    public UnitType type;

	public Subtype subtype;

	/// <summary>
	/// The same BitMask attribute form is used on voiceCategory, each time with the field's own
	/// enum type.
	/// </summary>
	[BitMask(typeof(AuxiliaryType))]
	public AuxiliaryType auxType;

	[Header("Code!")]
	public GameObject unitSkeleton;

	[HideInInspector]
	public bool isUsedOnlyForModding;

	/// <summary>
	/// Unlike most conditions here, no ReferenceMode is given, so the attribute's default
	/// comparison mode applies.
	/// </summary>
	[ConditionalHide("type", true, ReferenceValue = 1)]
	public GameObject ragdollPrefab;

	public DetectionType detectionType = DetectionType.Vehicle;

	[Header("Design!")]
	public int hp;

    /// <summary>
    /// Nothing in this class clamps the four armor values or checks them against one another; any
    /// int is stored as entered.
    /// </summary>
    [Tooltip("Chance to block incomming damage")]
	public int frontArmor;

	[Tooltip("Chance to block incomming damage")]
	public int sideArmor;

	[Tooltip("Chance to block incomming damage")]
	public int backArmor;

	[Tooltip("Chance to block incomming damage")]
	public int topArmor;

	[Header("Design!")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public int protectionHp = 10;

	/// <summary>
	/// Defaults to 0.8, and repairCostFactor to 1; neither is range-checked here.
	/// </summary>
	[Header("Design!")]
	[ConditionalHide("type", true, ReferenceValue = 1024)]
	public float restoredHp = 0.8f;

	[Header("Design!")]
	[ConditionalHide("type", true, ReferenceValue = 1024)]
	public float repairCostFactor = 1f;

	[Tooltip("Increase chance to incomming hit")]
    [ConditionalHide("type", true, ReferenceValues = new int[] { 1024, 8, 0x80 }, Inverse = true)]
	public float size;

	[Tooltip("Examples: GE_88mm_Flak36, GE_Flakvierling38")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public bool UseTurretDirForDamageCalculation;

	[Tooltip("Weakness")]
    [ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public int engine;

	[Tooltip("Weakness")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public int track;

    [Tooltip("Max visual range")]
    [ConditionalHide("type", true, ReferenceValue = 1152, ReferenceMode = ConditionMode.BitwiseOr, Inverse = true)]
	public float sight;

    [Tooltip("Camouflage-able (only for vehicles)")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public bool camouflageAble;

	[Tooltip("Can be elite (only for vehicles)")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public bool canBeElite;

	[Tooltip("Default crew number")]
	[ConditionalHide("type", true, ReferenceValue = 174, ReferenceMode = ConditionMode.BitwiseOr)]
	public int crewNumber;

	/// <summary>
	/// Defaults to 1; nothing here checks that it stays at or below crewNumber.
	/// </summary>
	[Tooltip("Crew number required for moving the unit")]
	[ConditionalHide("type", true, ReferenceValue = 174, ReferenceMode = ConditionMode.BitwiseOr)]
	public int driverCrew = 1;

	public bool standingDriver;

	public bool standingPassengers;

	[Tooltip("Max passengers")]
	[ConditionalHide("type", true, ReferenceValue = 174, ReferenceMode = ConditionMode.BitwiseOr)]
	public int passengerNumber;

	/// <summary>
	/// An asset reference to another prototype, so editing that asset changes every unit that uses
	/// it as crew.
	/// </summary>
	[Tooltip("Operator crew type")]
	[ConditionalHide("type", true, ReferenceValue = 174, ReferenceMode = ConditionMode.BitwiseOr)]
	public ModUnitPrototype crewType;

	[Tooltip("Max extra passenger number with TravelOnVehicles skill")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public int extraPassengerNumber;

	[Tooltip("Passengers have their server positions correctly synced to their seats")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public bool serverPassengers;

	[ConditionalHide("type", true, ReferenceValue = 174, ReferenceMode = ConditionMode.BitwiseOr)]
	public CrewProtection crewProtection;

	[Tooltip("Engineer crew type - only for repair units")]
	[ConditionalHide("subtype", true, ReferenceValue = 16777216)]
	public ModUnitPrototype engineerCrewType;

	[Tooltip("Ammo loader crew type - only for supply units")]
	[ConditionalHide("subtype", true, ReferenceValue = 33554432)]
	public ModUnitPrototype ammoLoaderCrewType;

	[Tooltip("Fuel loader crew type - only for supply units")]
	[ConditionalHide("subtype", true, ReferenceValue = 33554432)]
    public ModUnitPrototype fuelLoaderCrewType;

	[ConditionalHide("type", true, ReferenceValue = 2, ReferenceMode = ConditionMode.BitwiseOr)]
	public float hugeUnitRadius;

	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public TowingMode towingMode;

	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public TowingClass towingClass;

	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public bool defaultTractor;

	[ConditionalHide("type", true, ReferenceValue = 1160, ReferenceMode = ConditionMode.BitwiseOr)]
	public bool largeStructure;

	[Tooltip("Factory")]
	[ConditionalHide("type", true, ReferenceValue = 8, ReferenceMode = ConditionMode.BitwiseOr)]
    public FactoryType factoryType;

	[ConditionalHide("auxType", true, ReferenceValue = 12, ReferenceMode = ConditionMode.BitwiseOr)]
	public float cargoUnloadDiversion = 35f;

	[ConditionalHide("auxType", true, ReferenceValue = 12, ReferenceMode = ConditionMode.BitwiseOr)]
	public float cargoUnloadDistance = 15f;

    /// <summary>
    /// Defaults 7 and 15; the minimum is not checked against avoidMaxRange.
    /// </summary>
    [ConditionalHide("type", true, ReferenceValue = 1160, ReferenceMode = ConditionMode.BitwiseOr, Inverse = true)]
    public float avoidMinRange = 7f;

	[ConditionalHide("type", true, ReferenceValue = 1160, ReferenceMode = ConditionMode.BitwiseOr, Inverse = true)]
	public float avoidMaxRange = 15f;

	[ConditionalHide("type", true, ReferenceValue = 1160, ReferenceMode = ConditionMode.BitwiseOr, Inverse = true)]
	public float unitSize = 1f;

	[ConditionalHide("type", true, ReferenceValue = 2083, ReferenceMode = ConditionMode.BitwiseOr)]
	public float trampleRadius = 1f;

	[ConditionalHide("type", true, ReferenceValue = 3208, ReferenceMode = ConditionMode.BitwiseOr)]
	public VisualObstructionMode obstructionMode = VisualObstructionMode.HeightMapAndLineOfSight;

	[Tooltip("AP ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoAP;

	[Tooltip("HE ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoHE;

	[Tooltip("SMG ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoBullet;

	[Tooltip("Aircraft ammunition")]
	[ConditionalHide(new string[] { "gunners", "type" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 0, 4 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
	public int ammoBomb;

	[Tooltip("Aircraft ammunition")]
	[ConditionalHide(new string[] { "gunners", "type" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 0, 4 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
	public int ammoAPBomb;

    [Tooltip("Maximum fuel capacity")]
	[ConditionalHide("type", true, ReferenceValue = 34, ReferenceMode = ConditionMode.BitwiseOr)]
	public int fuel;

	/// <summary>
	/// Internal fields are not serialized by Unity, so this and serverModel are empty after each
	/// load and must be filled at run time.
	/// </summary>
	internal string prototypeName;

	[Tooltip("Supply capacity - only for supply units")]
	[ConditionalHide("subtype", true, ReferenceValue = 0x3000000, ReferenceMode = ConditionMode.BitwiseOr)]
    public Supply supply;

	[Tooltip("Multiplayer")]
	[ConditionalHide("subtype", true, ReferenceValue = 536870912, ReferenceMode = ConditionMode.BitwiseOr)]
	public int prestigeAmount;

	public SecondaryAttackTableType secondaryAttackTableType;

	/// <summary>
	/// The minimum and maximum delays are stored separately; nothing here checks that dieDelayMin
	/// does not exceed dieDelayMax.
	/// </summary>
	[ConditionalHide("type", true, ReferenceValue = 16, ReferenceMode = ConditionMode.BitwiseOr)]
	public float dieDelayMin;

	[ConditionalHide("type", true, ReferenceValue = 16, ReferenceMode = ConditionMode.BitwiseOr)]
	public float dieDelayMax;

	[ConditionalHide("type", true, ReferenceValue = 16, ReferenceMode = ConditionMode.BitwiseOr)]
	public ProjectilePrototype dieAreaEffect;

	/// <summary>
	/// Also named by several ConditionalHide attributes, so its name must match those strings.
	/// </summary>
	public ModGunnerInfo[] gunners;

	public DriverInfo[] drivers;

	public Feedback feedback;

	internal ServerModel serverModel;

	/// <summary>
	/// True for two values, Building and Trench; every other type, Bridge and Obstacle included,
	/// yields false.
	/// </summary>
	public bool IsBuilding()
	{
		return type == UnitType.Building || type == UnitType.Trench;
	}

	public bool IsBridge()
	{
		return type == UnitType.Bridge;
	}

	public bool IsObstacle()
	{
		return type == UnitType.Obstacle;
	}

	/// <summary>
	/// Gives the same result as IsBridge() || IsObstacle().
	/// </summary>
	public bool IsBridgeOrObstacle()
	{
		return type == UnitType.Bridge || type == UnitType.Obstacle;
	}

	public bool IsInfantry()
	{
		return type == UnitType.Infantry;
	}

	/// <summary>
	/// Exact equality against four subtype members; any other value yields false.
	/// </summary>
	public bool IsCombatVehicle()
	{
		return subtype == Subtype.HeavyTank || subtype == Subtype.MediumTank || subtype == Subtype.LightTank || subtype == Subtype.SPAntiTank;
	}

	/// <summary>
	/// Like IsCombatVehicle, an exact match against four subtype members; the two lists share no
	/// member, so no subtype satisfies both.
	/// </summary>
	public bool IsSupportVehicle()
	{
		return subtype == Subtype.Supply || subtype == Subtype.Repair || subtype == Subtype.ReconCar || subtype == Subtype.Transporter;
	}
}
