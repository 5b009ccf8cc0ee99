/*
 * Drives the client-side look and sound of a vehicle unit. At start it walks the model hierarchy
 * once and sorts children by naming rules into wheels, tracks, telescopic arms, crew seats,
 * lights, effect points and propellers. Each frame, ClientUpdate mirrors the unit's server state
 * onto that rig: it turns steering and wheels, scrolls track textures, swaps wreck, damage and
 * attachment meshes when state flags change, plays animations, and runs engine sound and
 * terrain-dependent movement effects. Snow and mud values go into a shared material property
 * block, which is flushed to every renderer only when a step flags it. Death makes the kinematic
 * rigidbody physical, may drop the turret, and spawns die and wreck effects, while sinking is
 * polled every fifth frame. Effect instances are created lazily and released together on hide,
 * sink and destroy.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using TowingConnection = TowingMode;

public class VehicleFeedback : UnitFeedbackBase
{
	/// <summary>
	/// Per-track scroll state. It is a struct, so UpdateChain takes it by ref; without ref the
	/// displacement and last position written there would be lost between frames.
	/// </summary>
	private struct Chain
	{
		internal Transform transform;

		internal Material material;

		internal Vector3 lastPosition;

		/// <summary>
		/// Accumulated texture U offset. It only grows or shrinks with the track's forward travel
		/// and is never wrapped.
		/// </summary>
		internal float displacement;
	}

	/// <summary>
	/// One animated wheel. Index 0 marks a steered front wheel; any other index is the number
	/// parsed from the wheel's name and is used to look up its radius in the prototype's
	/// wheelRadii.
	/// </summary>
	private class ClientWheel
	{
		internal int index;

		internal Transform transform;

		/// <summary>
		/// World position from the previous turn calculation. GetClientWheelTurnInRadians measures
		/// travel against it and then overwrites it.
		/// </summary>
		internal Vector3 lastPosition;

		/// <summary>
		/// Total spin angle, built up frame by frame from travelled distance divided by radius.
		/// </summary>
		internal Kite.Angle rotation;

		internal ClientWheel(Transform transform, int index)
		{
			this.index = index;
			this.transform = transform;
			lastPosition = transform.position;
		}
	}

	/// <summary>
	/// One piston arm, built from a cylinder and a piston transform whose names carry the same
	/// number. ProcessHierarchy fills it and UpdateTelescopes aims it every frame.
	/// </summary>
	private class Telescope
	{
		internal int idx;

		internal Transform cylinder;

		internal Transform piston;

		/// <summary>
		/// True when a "_y" part was found. The piston then slides along its own axis, and only the
		/// cylinder is re-aimed.
		/// </summary>
		internal bool linear;

		/// <summary>
		/// Stays at this default when InitializeTelescopes does not compute it. Only the linear
		/// branch of UpdateTelescopes reads it.
		/// </summary>
		internal float armLength = 2.5f;

		internal Telescope(int idx)
		{
			this.idx = idx;
		}
	}

	/// <summary>
	/// A spinning propeller mesh with optional "_blend" and "_wreck" variants. UpdatePropellers
	/// switches between these variants by speed and damage.
	/// </summary>
	private class Propeller
	{
		internal Transform propeller;

		internal Transform propeller_blend;

		internal Transform propeller_wreck;

		internal Renderer renderer;

		internal Renderer renderer_blend;

		internal Renderer renderer_wreck;

		internal float speed;

		internal float direction = 1f;

		/// <summary>
		/// GetComponentsInChildren also returns the propeller transform itself, and the last
		/// descendant whose name matches wins for each variant. A root name containing "2" spins
		/// the opposite way.
		/// </summary>
		internal Propeller(Transform tra)
		{
			propeller = tra;
			Transform[] componentsInChildren = propeller.gameObject.transform.GetComponentsInChildren<Transform>();
			foreach (Transform child in componentsInChildren)
			{
				if (child.name.Contains("_blend"))
				{
					propeller_blend = child;
				}
				if (child.name.Contains("_wreck"))
				{
					propeller_wreck = child;
				}
			}
			if (tra.name.Contains("2"))
			{
				direction = -1f;
			}
			renderer = propeller.GetComponent<Renderer>();
			if (propeller_blend != null)
			{
				renderer_blend = propeller_blend.GetComponent<Renderer>();
			}
			if (propeller_wreck != null)
			{
				renderer_wreck = propeller_wreck.GetComponent<Renderer>();
			}
		}
	}

	/// <summary>
	/// Serialized prefab table. Its properties choose a prefab by current weather and by the
	/// prototype's effect size, so unitPrototype must be assigned before any getter is read;
	/// ClientStart does this.
	/// </summary>
	[Serializable]
	public class VehicleEffectPrefabs
	{
		[Serializable]
		public class WeatherDependentEffects
		{
			public string chainEffectGroupName;

			public string chainBackEffectGroupName;

			public string chainBackStartEffectGroupName;

			public WeatherAndSizeDependentEffects small;

			public WeatherAndSizeDependentEffects medium;

			public WeatherAndSizeDependentEffects large;
		}

		[Serializable]
		public class SizeDependentEffects
		{
			public GameObject snowfall;

			public GameObject snowfallOnImpact;

			[SerializeField]
			private DieEffects dieEffects;

			[SerializeField]
			private DieEffects flamethrowerDieEffects;

			public GameObject wreck;

			/// <summary>
			/// The flamethrower set replaces the normal die effects wholesale, rather than adding
			/// to them.
			/// </summary>
			public DieEffects GetDieEffects(bool hasFlamethrower)
			{
				return hasFlamethrower ? flamethrowerDieEffects : dieEffects;
			}
		}

		[Serializable]
		public class DieEffects
		{
			public GameObject walkingDie;

			public GameObject dieExplosion;

			public GameObject dieTurret;
		}

		[Serializable]
		public class WeatherAndSizeDependentEffects
		{
			public GameObject exhaust;

			public GameObject exhaustStart;
		}

		/// <summary>
		/// Not serialized; ClientStart copies the unit's prototype here. Every size- or
		/// flag-dependent getter below dereferences it.
		/// </summary>
		internal UnitPrototype unitPrototype;

		public WeatherDependentEffects normal;

		public WeatherDependentEffects rainy;

		public WeatherDependentEffects snowy;

		public SizeDependentEffects small;

		public SizeDependentEffects medium;

		public SizeDependentEffects large;

		public GameObject[] idleEffects;

		public GameObject[] cyclicEffects;

		public GameObject sinkInWater;

		public GameObject engineDamaged;

		public GameObject lightSmoke;

		public GameObject mediumSmoke;

		public GameObject blackSmoke;

		public GameObject ram;

		/// <summary>
		/// Snow is checked before rain, so when both weather flags are set the snowy set wins.
		/// </summary>
		private WeatherDependentEffects currentWeatherDependentEffects
		{
			get
			{
				if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow)
				{
					return snowy;
				}
				if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.rainyEffectsNeeded)
				{
					return rainy;
				}
				return normal;
			}
		}

		/// <summary>
		/// Small and Large map to their own sets. Every other effect size, including any value
		/// added later, falls back to medium.
		/// </summary>
		private SizeDependentEffects currentSizeDependentEffects
		{
			get
			{
				return unitPrototype.feedback.effectSize switch
				{
					UnitEffectSize.Small => small,
					UnitEffectSize.Large => large,
					_ => medium,
				};
			}
		}

		/// <summary>
		/// Combines the weather set with the size bucket. For example, rain plus Large gives
		/// rainy.large.exhaust.
		/// </summary>
		public GameObject exhaust
		{
			get
			{
				WeatherDependentEffects weatherDependentEffects = currentWeatherDependentEffects;
				return unitPrototype.feedback.effectSize switch
				{
					UnitEffectSize.Small => weatherDependentEffects.small.exhaust,
					UnitEffectSize.Large => weatherDependentEffects.large.exhaust,
					_ => weatherDependentEffects.medium.exhaust,
				};
			}
		}

		public GameObject exhaustStart
		{
			get
			{
				WeatherDependentEffects weatherDependentEffects = currentWeatherDependentEffects;
				return unitPrototype.feedback.effectSize switch
				{
					UnitEffectSize.Small => weatherDependentEffects.small.exhaustStart,
					UnitEffectSize.Large => weatherDependentEffects.large.exhaustStart,
					_ => weatherDependentEffects.medium.exhaustStart,
				};
			}
		}

		/// <summary>
		/// The three chain group names are keys looked up in TerrainEffectTable together with the
		/// terrain type under each effect point.
		/// </summary>
		public string chainEffectGroupName => currentWeatherDependentEffects.chainEffectGroupName;

		public string chainBackEffectGroupName => currentWeatherDependentEffects.chainBackEffectGroupName;

		public string chainBackStartEffectGroupName => currentWeatherDependentEffects.chainBackStartEffectGroupName;

		/// <summary>
		/// Each of these getters returns null when the prototype's matching enable flag is off,
		/// instead of reading the size table.
		/// </summary>
		public GameObject snowfall
		{
			get
			{
				if (!unitPrototype.feedback.snowfallEffectsEnabled)
				{
					return null;
				}
				return currentSizeDependentEffects.snowfall;
			}
		}

		public GameObject snowfallOnImpact
		{
			get
			{
				if (!unitPrototype.feedback.snowfallEffectsEnabled)
				{
					return null;
				}
				return currentSizeDependentEffects.snowfallOnImpact;
			}
		}

		/// <summary>
		/// The death getters pick the flamethrower or normal die set through GetDieEffects each
		/// time they are read.
		/// </summary>
		public GameObject walkingDie
		{
			get
			{
				if (!unitPrototype.feedback.walkingDieEffectEnabled)
				{
					return null;
				}
				return currentSizeDependentEffects.GetDieEffects(unitPrototype.HasFlamethrower()).walkingDie;
			}
		}

		public GameObject dieExplosion
		{
			get
			{
				if (!unitPrototype.feedback.dieExplosionEffectEnabled)
				{
					return null;
				}
				return currentSizeDependentEffects.GetDieEffects(unitPrototype.HasFlamethrower()).dieExplosion;
			}
		}

		public GameObject dieTurret
		{
			get
			{
				if (!unitPrototype.feedback.dieTurretEffectEnabled)
				{
					return null;
				}
				return currentSizeDependentEffects.GetDieEffects(unitPrototype.HasFlamethrower()).dieTurret;
			}
		}

		public GameObject wreck
		{
			get
			{
				if (!unitPrototype.feedback.wreckEffectEnabled)
				{
					return null;
				}
				return currentSizeDependentEffects.wreck;
			}
		}
	}

	/// <summary>
	/// PlayAnim plays clips by the enum member's name, so these names must match clip names on the
	/// model's Animation component.
	/// </summary>
	private enum VehicleAnimation
	{
		Default = 0,
		Stop = 1,
		Move = 2,
		OpenHatch = 3,
		CloseHatch = 4,
		DeployOpen = 5,
		DeployClose = 6
	}

	/// <summary>
	/// Smoke level chosen from hp in UpdateHpEffects. Each level owns one effect field.
	/// </summary>
	private enum SmokeState
	{
		None = 0,
		Light = 1,
		Medium = 2,
		Black = 3
	}

	private Animation vehicleAnimation;

	private Decal2 soundFeedbackDecal;

	/// <summary>
	/// Current opacity of the hearing decal. It ramps up to maxSoundFeedbackAlpha while the vehicle
	/// is heard and decays back to zero afterwards.
	/// </summary>
	private float soundFeedbackAlpha;

	private const float maxSoundFeedbackAlpha = 0.8f;

	/// <summary>
	/// These mud values can be set in the inspector, but UpdateMud overwrites them every frame when
	/// mud weather is on.
	/// </summary>
	[Range(0f, 1f)]
	public float mudWetness = 1f;

	[Range(0f, 1f)]
	public float mudShallowDeepColorFactor = 0.5f;

	[Range(0f, 1f)]
	public float mudLayerStrength = 0f;

	public float pitchVariation = 0.15f;

	/// <summary>
	/// Random per-vehicle pitch offset, drawn once in ClientStart from the range ±pitchVariation.
	/// </summary>
	protected float pitchVersion;

	public float delayVariation = 0.25f;

	/// <summary>
	/// Random per-vehicle engine start delay. It is copied into delay at start and again each time
	/// the engine stops.
	/// </summary>
	protected float delayVersion;

	/// <summary>
	/// Counts down while throttle is positive and the engine is off. The engine starts when it
	/// reaches zero.
	/// </summary>
	protected float delay;

	/// <summary>
	/// Propeller speeds above this value switch to the blur mesh in UpdatePropellers.
	/// </summary>
	public float propellerMinSpeed = 5f;

	public float propellerSpeedScale = 5f;

	public float propellerMinSpeedScale = 0.1f;

	public float propellerBlendSpeedScale = 0.25f;

	public float propellerAcceleration = 5f;

	public float propellerDeceleration = 5f;

	/// <summary>
	/// Holds the deploy state seen on the previous UpdateDeploy call. Starting at true means an
	/// undeployed unit gets the DeployClose animation and part toggle on the first call.
	/// </summary>
	private bool deployed = true;

	/// <summary>
	/// Stays at MaxValue until CreateWreckEffect rolls a delay. Until then UpdateSinking's
	/// countdown cannot reach zero.
	/// </summary>
	private float sinkSpotDelay = float.MaxValue;

	private Vector2 sinkSpotDelayRange = new Vector2(0f, 0.7f);

	/// <summary>
	/// Chance that an owned unit with a wreck fire gets a sink spot effect when it starts sinking.
	/// </summary>
	private float sinkSpotEffectProbability = 0.7f;

	public AudioClip hatchOpenSound;

	public AudioClip hatchCloseSound;

	private AudioSource audioSource;

	/// <summary>
	/// Last clip that PlayAnim actually started. OnActivated replays it.
	/// </summary>
	private VehicleAnimation currentAnimation;

	internal Transform hatch;

	private Chain chainL;

	private Chain chainR;

	/// <summary>
	/// Smoothed steering angle. UpdateSteering writes it; UpdateWheels reads it for the steering
	/// rigs and the front wheel yaw.
	/// </summary>
	protected Kite.Angle steering = Kite.Angle.Zero;

	private List<ClientWheel> clientWheels = new List<ClientWheel>();

	/// <summary>
	/// Wheels whose name contains "_sync". They all share one averaged spin, and that spin drives
	/// the half-turn sound and effect cycle.
	/// </summary>
	private List<ClientWheel> clientSyncWheels = new List<ClientWheel>();

	private List<Telescope> telescopes = new List<Telescope>();

	private List<Transform> steeringRig = new List<Transform>();

	private List<Transform> inverseSteeringRig = new List<Transform>();

	/// <summary>
	/// The four flags below are snapshots of unit state. ClientUpdate compares them with live state
	/// to decide when wreck and attachment renderers need refreshing.
	/// </summary>
	private bool trackDamaged;

	private bool engineDamaged;

	protected bool gunDamaged;

	private bool hatchOpened;

	private bool moveStarted;

	/// <summary>
	/// Parts with "grounded" in the name. UpdateRoots counter-rotates them while the unit is
	/// deployed.
	/// </summary>
	private List<Transform> rootedParts = new List<Transform>();

	private List<GameObject> deployedOnlyParts = new List<GameObject>();

	private List<GameObject> mobileOnlyParts = new List<GameObject>();

	/// <summary>
	/// True only for a dead unit that is neither walking dead nor a warship.
	/// </summary>
	protected bool isDead;

	/// <summary>
	/// Set once the turret has been dropped. A non-null value blocks a second drop and makes
	/// CreateDieEffect use the turret variant.
	/// </summary>
	protected GameObject offTurret;

	protected Rigidbody turretPhysics;

	/// <summary>
	/// Set once a wreck effect has been handled, including the insta-kill case where none is
	/// spawned. It keeps CreateWreckEffect from running twice.
	/// </summary>
	protected bool wreckOnFire;

	/// <summary>
	/// Set only when CreateWreckEffect(GameObject) ran. It is a precondition for the sink spot
	/// effect.
	/// </summary>
	private bool wreckFireEffectAdded;

	private bool shouldAddSinkSpotEffect;

	private RescueTowingRodFeedback _rescueTowingRod;

	private List<GameObject> droppedParts = new List<GameObject>();

	private bool armor;

	private bool elite;

	private bool camouflage;

	private bool caveCover;

	/// <summary>
	/// Shared by every vehicle. OnDie adds a wreck's colliders, and BeforeDestroy removes them.
	/// </summary>
	internal static List<Collider> wreckColliders = new List<Collider>();

	/// <summary>
	/// ClientStart first points these at the vehicle's own transform; ProcessHierarchy then
	/// replaces them when it finds matching children.
	/// </summary>
	internal Transform body;

	internal Transform trackPosL;

	internal Transform trackPosR;

	internal Transform enginePos;

	internal Transform gunPos;

	private bool hasSteeredWheel;

	public RuntimeAnimatorController defaultCrewAnimController;

	internal Transform towingHook;

	internal Transform towingRod;

	/// <summary>
	/// Both fortification models are set to null once ruined. They are then reparented to the temp
	/// store so they outlive the vehicle.
	/// </summary>
	private GameObject fortifiedInstance;

	private GameObject fortifiedBunkerInstance;

	/// <summary>
	/// Same magnitude as the 1.5 depth that UpdateFortify applies when the fortification state is
	/// zero.
	/// </summary>
	private const float fortifiedMinPos = 1.5f;

	private List<MeshRenderer> fortifiedRenders = new List<MeshRenderer>();

	private List<MeshRenderer> fortifiedBunkerRenders = new List<MeshRenderer>();

	private List<Propeller> propellers = new List<Propeller>();

	public VehicleEffectPrefabs vehicleEffectPrefabs = new VehicleEffectPrefabs();

	public Material explosionScorchDecalMaterial;

	public GameObject rescueTowingRodPrefab;

	/// <summary>
	/// Exhaust effects run while the vehicle moves visibly. They are stopped and cleared as soon as
	/// it stops.
	/// </summary>
	protected List<Effect> exhaustEffects = new List<Effect>();

	private List<Effect> exhaustStartEffects = new List<Effect>();

	private List<Transform> exhaustStartTransforms = new List<Transform>();

	private List<Effect> idleEffectInstances = new List<Effect>();

	private List<Transform> idleEffectTransforms = new List<Transform>();

	private List<Effect> cyclicEffectInstances = new List<Effect>();

	private List<Transform> cyclicEffectTransforms = new List<Transform>();

	/// <summary>
	/// Front and back movement effects line up by index with their transform lists.
	/// UpdateMovementEffectPositioning moves them between the lists when the vehicle reverses.
	/// </summary>
	private List<Effect> frontMovementEffects = new List<Effect>();

	private List<Effect> backMovementEffects = new List<Effect>();

	/// <summary>
	/// Short start bursts at the trailing track points. They are recreated only after all previous
	/// bursts have died.
	/// </summary>
	private List<Effect> chainBackStartEffects = new List<Effect>();

	private List<Transform> frontMovementEffectTransforms = new List<Transform>();

	private List<Transform> backMovementEffectTransforms = new List<Transform>();

	private Effect tankSinkInWaterEffect;

	private Effect engineStatus;

	private SmokeState smokeState;

	private Effect lightSmoke;

	private Effect mediumSmoke;

	private Effect blackSmoke;

	private Effect wreckEffect;

	private Effect sinkSpotEffect;

	private Effect walkingDieEffect;

	private Effect dieEffect;

	private Transform dieEffectAttachTransform;

	/// <summary>
	/// Shared by all vehicles. SetLightsIn writes it, and each vehicle's own toggle time staggers
	/// when it takes effect.
	/// </summary>
	public static bool vehicleLightsOn;

	/// <summary>
	/// Per-vehicle time at which the shared light switch applies to this vehicle.
	/// </summary>
	private float vehicleLightToggleTime;

	private bool vehicleLightOn;

	private List<Light> headLights = new List<Light>();

	private List<Light> tailLights = new List<Light>();

	private List<Effect> targetEffects = new List<Effect>();

	private List<Transform> drivers = new List<Transform>();

	private List<GameObject> gunners = new List<GameObject>();

	private List<GameObject> passengers = new List<GameObject>();

	private Unit officer;

	protected AudioSource engineSound;

	protected PooledSoundLoop engineSoundContainer;

	protected PooledSoundLoop tracksSoundContainer;

	protected List<AudioSource> cycleSounds = new List<AudioSource>();

	/// <summary>
	/// Normalised values kept from the last heard UpdateEngineSound call. IsMoving and the track
	/// sound and effect thresholds read them.
	/// </summary>
	protected float acceleration;

	protected float speedScale;

	protected float linearSpeedScale;

	/// <summary>
	/// Target throttle. throttleFeedback chases it and lies roughly between -0.5 (engine off) and
	/// 1.2 (start-up burst).
	/// </summary>
	protected float throttle;

	protected float throttleFeedback;

	protected bool engineOn;

	protected float engineBaseVolume;

	protected float tracksBaseVolume;

	protected const float throttleChangePerSec = 0.5f;

	protected const float soundFadePerSec = 1f;

	/// <summary>
	/// Added in ClientStart for units that are not naval modules. It stays kinematic while alive,
	/// and OnDie may make it dynamic.
	/// </summary>
	protected Rigidbody kinematicRigidbody;

	/// <summary>
	/// Only the first left and first right rear wheel each get a track mark.
	/// </summary>
	private bool leftWheelMarkAdded;

	private bool rightWheelMarkAdded;

	private const int movementEffectsUpdateRate = 1;

	private const int sinkingUpdateRate = 5;

	private bool reverse;

	/// <summary>
	/// Set when the driving direction flips or new movement effects are created. The next
	/// positioning pass then re-attaches them.
	/// </summary>
	private bool movementEffectTransformSwapNeeded;

	/// <summary>
	/// Same factor as the literal 3 that multiplies wheel and track travel when all wheels are in
	/// water.
	/// </summary>
	private const float wheelsInWaterTurnScale = 3f;

	private bool allWheelsInWater;

	private bool lastAllWheelsInWater;

	/// <summary>
	/// Counts half-turns of the sync wheels. Cyclic effects play on even counts.
	/// </summary>
	private int turnCounter;

	private int cycleIndex;

	protected bool sinking;

	private bool bogged;

	private bool sinkingTurret;

	private bool sinkingWreck;

	/// <summary>
	/// The half-turn accumulator starts above zero, so the first half-turn event fires after less
	/// travel than the later ones.
	/// </summary>
	private float turnAccumulator = 2.670354f;

	private Kite.Angle rootDirection = Kite.Angle.Zero;

	private Kite.Angle rootOffset = Kite.Angle.Zero;

	/// <summary>
	/// Negative speeds and a zero axis mean not rolled yet. UpdateWreck rolls each one once when
	/// the kinematic wreck starts sinking.
	/// </summary>
	private float sinkSpeed = -1f;

	private float sinkRotateSpeed = -1f;

	private Vector3 sinkRotateAxis = Vector3.zero;

	/// <summary>
	/// NaN never equals any value, so the first UpdateFortify call always sees a change and applies
	/// the initial state.
	/// </summary>
	private float lastProtectionHp = float.NaN;

	private float lastfortifiedBunkerState = float.NaN;

	private float lastfortifiedState = float.NaN;

	/// <summary>
	/// A zero vector means no crack position recorded yet. The first move past the distance
	/// threshold only records a position.
	/// </summary>
	private Vector3 lastIceCrackPosition = Vector3.zero;

	private static Profiler.Section profileClientUpdate = new Profiler.Section("VehicleFeedback.ClientUpdate", Profiler.Frame.Client);

	/// <summary>
	/// Created on first access, and only when the prototype has a rescue rod. If the hierarchy scan
	/// found no "hook_rod", it searches body, so the getter needs ClientStart to have run.
	/// </summary>
	internal RescueTowingRodFeedback rescueTowingRod
	{
		get
		{
			if (_rescueTowingRod == null && unit.prototype.HasRescueTowingRod())
			{
				if (towingRod == null)
				{
					towingRod = Utils.FindChildRecursive(body, "hook_rod");
				}
				_rescueTowingRod = new RescueTowingRodFeedback(rescueTowingRodPrefab, towingRod, towingHook);
			}
			return _rescueTowingRod;
		}
	}

	/// <summary>
	/// The base call comes first because fortification placement reads modelInstance.
	/// </summary>
	internal override void InitModel()
	{
		base.InitModel();
		InitFortification();
	}

	/// <summary>
	/// For each optional fortification model: instantiate it at the model position plus the
	/// prototype offset, parent it, put the root and every mesh on the Units layer, hide the
	/// "_Ruin" meshes and deactivate it until UpdateFortify raises it.
	/// </summary>
	private void InitFortification()
	{
		if ((bool)unit.prototype.feedback.fortifiedModel)
		{
			fortifiedInstance = Instantiate(unit.prototype.feedback.fortifiedModel);
			fortifiedInstance.transform.position = modelInstance.transform.position + unit.prototype.feedback.fortifiedOffset;
			fortifiedInstance.transform.rotation = modelInstance.transform.rotation;
			fortifiedInstance.transform.parent = modelInstance.transform;
			fortifiedInstance.layer = LayerMask.NameToLayer("Units");
			fortifiedRenders = fortifiedInstance.GetComponentsInChildren<MeshRenderer>(includeInactive: true).ToList();
			foreach (MeshRenderer fortifiedRender in fortifiedRenders)
			{
				fortifiedRender.gameObject.layer = LayerMask.NameToLayer("Units");
				if (fortifiedRender.name.Contains("_Ruin"))
				{
					fortifiedRender.enabled = false;
				}
			}
			fortifiedInstance.SetActive(value: false);
		}
		if ((bool)unit.prototype.feedback.fortifiedBunkerModel)
		{
			fortifiedBunkerInstance = Instantiate(unit.prototype.feedback.fortifiedBunkerModel);
			fortifiedBunkerInstance.transform.position = modelInstance.transform.position + unit.prototype.feedback.fortifiedOffset;
			fortifiedBunkerInstance.transform.rotation = modelInstance.transform.rotation;
			fortifiedBunkerInstance.transform.parent = modelInstance.transform;
			fortifiedBunkerInstance.layer = LayerMask.NameToLayer("Units");
			fortifiedBunkerRenders = fortifiedBunkerInstance.GetComponentsInChildren<MeshRenderer>(includeInactive: true).ToList();
			foreach (MeshRenderer fortifiedBunkerRender in fortifiedBunkerRenders)
			{
				fortifiedBunkerRender.gameObject.layer = LayerMask.NameToLayer("Units");
				if (fortifiedBunkerRender.name.Contains("_Ruin"))
				{
					fortifiedBunkerRender.enabled = false;
				}
			}
			fortifiedBunkerInstance.SetActive(value: false);
		}
	}

	/// <summary>
	/// Order matters here. The prefab table needs its prototype before any effect getter runs, and
	/// the default anchor transforms must be set before ProcessHierarchy may overwrite them.
	/// Telescopes are measured only after the hierarchy scan has filled them.
	/// </summary>
	internal override void ClientStart()
	{
		base.ClientStart();
		vehicleEffectPrefabs.unitPrototype = unit.prototype;
		vehicleAnimation = modelInstance.GetComponent<Animation>();
		if ((bool)vehicleAnimation)
		{
			vehicleAnimation.cullingType = AnimationCullingType.AlwaysAnimate;
		}
		PlayAnim(VehicleAnimation.Default);
		trackPosL = this.transform;
		trackPosR = this.transform;
		enginePos = this.transform;
		gunPos = this.transform;
		bool badWheelRadii = false;
		ProcessHierarchy(modelInstance.transform, MonoBehaviourSingleton<Mission>.instance, ref badWheelRadii);
		// The counts must match because reversing pairs front effects with back transforms by
		// index.
		if (frontMovementEffectTransforms.Count != backMovementEffectTransforms.Count)
		{
			Debug.LogError("Movement effect transform points are note correct on this unit: " + unit.name);
		}
		if ((bool)unit.prototype.feedback.crewAnimatorController)
		{
			unit.crewAnimatorController = unit.prototype.feedback.crewAnimatorController;
		}
		else
		{
			unit.crewAnimatorController = defaultCrewAnimController;
		}
		// Naval modules lose all colliders. Every other unit gets a kinematic rigidbody, which
		// OnDie can later hand to physics.
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel && unit.IsModule())
		{
			Collider[] componentsInChildren = this.gameObject.GetComponentsInChildren<Collider>();
			// Iterates backwards over an array fetched beforehand, so Destroy calls do not change
			// what is visited.
			for (int index = componentsInChildren.Length - 1; index >= 0; index--)
			{
				Object.Destroy(componentsInChildren[index]);
			}
		}
		else
		{
			kinematicRigidbody = this.gameObject.AddComponent<Rigidbody>();
			kinematicRigidbody.isKinematic = true;
		}
		// These calls bring renderers, the hatch and deploy parts in line with the unit's state
		// before the first frame.
		UpdateWreckAndAttachments();
		UpdateHatch();
		UpdateDeploy();
		InitializeTelescopes();
		if ((bool)unit.prototype.feedback.engineSound)
		{
			// Engine audio comes from an "EngineSound" child of the unit. It may carry an
			// AudioSource, a PooledSoundLoop or both; when the pooled loop exists, its base volume
			// replaces the AudioSource volume.
			Transform engineSoundTransform = unit.transform.Find("EngineSound");
			if ((bool)engineSoundTransform && (bool)unit.prototype.feedback.engineSound)
			{
				engineSound = engineSoundTransform.gameObject.GetComponent<AudioSource>();
				if ((bool)engineSound)
				{
					engineSound.clip = unit.prototype.feedback.engineSound;
					engineSound.loop = true;
					engineSound.Stop();
					engineSound.enabled = false;
					engineBaseVolume = engineSound.volume;
					// Makes four clones of the engine source and reads the first four cyclic
					// clips, so a non-empty clip array is expected to hold at least four entries.
					if (unit.prototype.feedback.cyclicEngineSounds != null && unit.prototype.feedback.cyclicEngineSounds.Length > 0)
					{
						for (int i = 0; i < 4; i++)
						{
							GameObject cycleSoundObject = Object.Instantiate<GameObject>(engineSound.gameObject);
							cycleSounds.Add(cycleSoundObject.GetComponent<AudioSource>());
						}
						for (int j = 0; j < 4; j++)
						{
							cycleSounds[j].clip = unit.prototype.feedback.cyclicEngineSounds[j];
							cycleSounds[j].transform.parent = engineSoundTransform;
							cycleSounds[j].transform.localPosition = Vector3.zero;
							cycleSounds[j].transform.localRotation = Quaternion.identity;
							cycleSounds[j].loop = false;
						}
					}
				}
				engineSoundContainer = engineSoundTransform.gameObject.GetComponent<PooledSoundLoop>();
				if ((bool)engineSoundContainer)
				{
					engineSoundContainer.InitializePooledLoop(unit.prototype.feedback.engineSound);
					engineBaseVolume = engineSoundContainer.GetBaseVolume();
				}
			}
		}
		// Only chain-type track marks get a tracks sound loop. An optional override replaces the
		// prototype container before the loop is initialised.
		if (unit.prototype.feedback.trackMarkType2 == TrackMark.TrackMarkType.Chain)
		{
			tracksSoundContainer = this.gameObject.GetComponent<PooledSoundLoop>();
			if ((bool)tracksSoundContainer)
			{
				if ((bool)unit.prototype.feedback.trackSoundOverride)
				{
					tracksSoundContainer.prototypeContainer = unit.prototype.feedback.trackSoundOverride;
				}
				tracksSoundContainer.InitializePooledLoop();
				tracksBaseVolume = tracksSoundContainer.GetBaseVolume();
			}
		}
		// Gives each vehicle a random pitch offset within ±0.15 by default and a start delay of 0
		// to 0.25 s, so several vehicles do not sound identical.
		pitchVersion = Random.Range(0f - pitchVariation, pitchVariation);
		delayVersion = Random.Range(0f, delayVariation);
		delay = delayVersion;
		audioSource = this.gameObject.GetComponent<AudioSource>();
	}

	/// <summary>
	/// Depth-first scan of the model that classifies each child by name. One child can match
	/// several rules, but those in the else-if chain claim at most one role. Recursion stops at any
	/// nested Unit, so crew already seated inside are not picked up.
	/// </summary>
	private void ProcessHierarchy(Transform hierarchy, Mission mission, ref bool badWheelRadii)
	{
		if ((bool)hierarchy.gameObject.GetComponent<Unit>())
		{
			return;
		}
		int i = 0;
		int childCount = hierarchy.childCount;
		for (; i < childCount; i++)
		{
			Transform child = hierarchy.GetChild(i);
			if (mission.vehicleLights && unit.IsGroundVehicle() && child.name.Contains("light"))
			{
				GameObject lightObject = null;
				// "_f" is tested first, so a name containing both markers gets a head light.
				if (child.name.Contains("_f"))
				{
					lightObject = Object.Instantiate<GameObject>(MonoBehaviourSingletonEditMode<WeatherControl>.Instance.vehicleHeadLightPrefab);
					Light headLight = lightObject.GetComponent<Light>();
					headLight.gameObject.SetActive(false);
					headLights.Add(headLight);
				}
				else if (child.name.Contains("_b"))
				{
					lightObject = Object.Instantiate<GameObject>(MonoBehaviourSingletonEditMode<WeatherControl>.Instance.vehicleTailLightPrefab);
					Light tailLight = lightObject.GetComponent<Light>();
					tailLight.gameObject.SetActive(false);
					tailLights.Add(tailLight);
				}
				if (lightObject != null)
				{
					lightObject.transform.position = child.position;
					// Combines the anchor's rotation with the prefab's own authored rotation,
					// rather than replacing it.
					lightObject.transform.rotation = child.rotation * lightObject.transform.rotation;
					lightObject.transform.parent = child;
				}
			}
			if (child.name == "body")
			{
				body = child;
				// Deep mud and snow trace marks go only on ground vehicles, never on aircraft,
				// watercraft or modules, and only when the weather and trace material exist.
				if (unit.prototype.type != UnitType.Aircraft && !unit.IsWatercraft() && !unit.IsModule())
				{
					if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableMud && (bool)MonoBehaviourSingleton<TrackMarkManager>.instance.materials.deepMudTrace)
					{
						GameObject mudTrace = new GameObject("Mud Trace");
						mudTrace.transform.parent = body;
						mudTrace.transform.position = TerrainManager.AlignToGround(body.position);
						mudTrace.transform.localRotation = Quaternion.identity;
						AddTrackMark(mudTrace.transform, TrackMark.TrackMarkType.Mud);
					}
					if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && (bool)MonoBehaviourSingleton<TrackMarkManager>.instance.materials.deepSnowTrace)
					{
						GameObject snowTrace = new GameObject("Snow Trace");
						snowTrace.transform.parent = body;
						snowTrace.transform.position = TerrainManager.AlignToGround(body.position);
						snowTrace.transform.localRotation = Quaternion.identity;
						AddTrackMark(snowTrace.transform, TrackMark.TrackMarkType.Snow);
					}
				}
			}
			if (child.name.Contains("gun") && child.name.Contains("vertical") && !child.name.Contains("wreck") && !child.name.Contains("elite") && !child.name.Contains("camo"))
			{
				gunPos = child;
			}
			// A "front" wheel gets index 0 and counts as steered. Other wheels take the first
			// number in their name; for example "wheel_r_03" gives 3. A wheel with no digits keeps
			// index 1.
			if (child.name.Contains("wheel_") && !child.name.Contains("wreck"))
			{
				int wheelIndex = (child.name.Contains("front") ? 0 : 1);
				if (wheelIndex == 0)
				{
					hasSteeredWheel = true;
				}
				if (wheelIndex == 1)
				{
					if (unit.prototype.feedback.trackMarkType2 == TrackMark.TrackMarkType.Wheel || unit.prototype.feedback.trackMarkType2 == TrackMark.TrackMarkType.DoubleWheel)
					{
						if (child.name.Contains("_l") && !leftWheelMarkAdded)
						{
							AddTrackMark(child, unit.prototype.feedback.trackMarkType2);
							leftWheelMarkAdded = true;
						}
						else if (child.name.Contains("_r") && !rightWheelMarkAdded)
						{
							AddTrackMark(child, unit.prototype.feedback.trackMarkType2);
							rightWheelMarkAdded = true;
						}
					}
					string wheelDigits = Regex.Match(child.name, "\\d+").Value;
					int parsedWheelIndex;
					if (int.TryParse(wheelDigits, out parsedWheelIndex))
					{
						wheelIndex = parsedWheelIndex;
					}
				}
				if (child.name.Contains("_sync"))
				{
					clientSyncWheels.Add(new ClientWheel(child, wheelIndex));
				}
				else
				{
					clientWheels.Add(new ClientWheel(child, wheelIndex));
				}
			}
			// Parts sharing a number form one telescope; for example "telescope2" and
			// "telescope2_axis" both go to idx 2. An "axis" name, in any case, marks the piston,
			// and any other name marks the cylinder.
			if (child.name.StartsWith("telescope") && !child.name.Contains("wreck"))
			{
				int idx = 0;
				string telescopeDigits = Regex.Match(child.name, "\\d+").Value;
				int parsedIdx;
				if (int.TryParse(telescopeDigits, out parsedIdx))
				{
					idx = parsedIdx;
				}
				Telescope telescope = telescopes.Find((Telescope t) => t.idx == idx);
				if (telescope == null)
				{
					telescope = new Telescope(idx);
					telescopes.Add(telescope);
				}
				if (child.name.IndexOf("axis", 0, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					telescope.piston = child;
				}
				else
				{
					telescope.cylinder = child;
				}
				if (child.name.Contains("_y"))
				{
					telescope.linear = true;
				}
			}
			if (child.name.Contains("steering"))
			{
				if (child.name.StartsWith("neg"))
				{
					inverseSteeringRig.Add(child);
				}
				else
				{
					steeringRig.Add(child);
				}
			}
			if (child.name.Contains("grounded"))
			{
				rootedParts.Add(child);
			}
			if (child.name == "hook")
			{
				towingHook = child;
			}
			if (child.name == "hook_rod")
			{
				towingRod = child;
			}
			// Renderer.material gives this renderer its own material copy, so scrolling the
			// texture offset affects only this track.
			if (child.name == "chain_l")
			{
				Renderer leftChainRenderer = child.gameObject.GetComponent<Renderer>();
				chainL.transform = child;
				chainL.material = leftChainRenderer.material;
				AddTrackMark(child, TrackMark.TrackMarkType.Chain);
				trackPosL = child;
			}
			if (child.name == "chain_r")
			{
				Renderer rightChainRenderer = child.gameObject.GetComponent<Renderer>();
				chainR.transform = child;
				chainR.material = rightChainRenderer.material;
				AddTrackMark(child, TrackMark.TrackMarkType.Chain);
				trackPosR = child;
			}
			if (child.name == "manhole")
			{
				hatch = child;
			}
			else if (child.name == "engine")
			{
				enginePos = child;
			}
			else if (child.name.Contains("exhaust"))
			{
				exhaustStartTransforms.Add(child);
			}
			else if (child.name == "chain_l_f" || child.name == "chain_r_f")
			{
				frontMovementEffectTransforms.Add(child);
			}
			else if (child.name == "chain_l_b" || child.name == "chain_r_b")
			{
				backMovementEffectTransforms.Add(child);
			}
			else if (child.name.StartsWith("driver"))
			{
				drivers.Add(child);
			}
			else if (child.name.StartsWith("gunner"))
			{
				// A bare "gunner" is seat 1. Otherwise the two characters after "gunner_" give the
				// seat number; for example "gunner_03" fills index 2, and the list is padded with
				// nulls up to it.
				int gunnerNumber = -1;
				if (child.name == "gunner")
				{
					gunnerNumber = 1;
				}
				else if (!int.TryParse(child.name.Substring("gunner_".Length, 2), out gunnerNumber))
				{
					gunnerNumber = -1;
				}
				if (gunnerNumber > 0)
				{
					int gunnerIndex = gunnerNumber - 1;
					for (int j = gunners.Count; j <= gunnerIndex; j++)
					{
						gunners.Add(null);
					}
					gunners[gunnerIndex] = child.gameObject;
				}
				else
				{
					Debug.LogError("Invalid gunner point name: " + child.name + " in " + unit.name);
				}
			}
			else if (child.name.StartsWith("passenger"))
			{
				// Same scheme as gunners: "passenger_01" fills index 0, and any gaps stay null.
				if (int.TryParse(child.name.Substring("passenger_".Length, 2), out var passengerNumber))
				{
					int passengerIndex = passengerNumber - 1;
					for (int k = passengers.Count; k <= passengerIndex; k++)
					{
						passengers.Add(null);
					}
					passengers[passengerIndex] = child.gameObject;
				}
				else
				{
					Debug.LogError("Invalid passenger point name: " + child.name + " in " + unit.name);
				}
			}
			else if (child.name.Contains("deployHide"))
			{
				// Parts marked deployHide start hidden. UpdateDeploy shows them only while the
				// unit is not deployed.
				mobileOnlyParts.Add(child.gameObject);
				child.gameObject.SetActive(false);
			}
			else if (child.name.Contains("deployUnhide"))
			{
				deployedOnlyParts.Add(child.gameObject);
			}
			else if (child.name.StartsWith("idle_effect_"))
			{
				// Numbered from 1 in the name, stored from 0. UpdateIdleEffects pairs this list
				// with idleEffects by index.
				if (int.TryParse(child.name.Substring("idle_effect_".Length, 2), out var idleIndex))
				{
					idleIndex--;
					for (int l = idleEffectTransforms.Count; l <= idleIndex; l++)
					{
						idleEffectTransforms.Add(null);
					}
					idleEffectTransforms[idleIndex] = child;
				}
			}
			else if (child.name.StartsWith("cyclic_effect_") && int.TryParse(child.name.Substring("cyclic_effect_".Length, 2), out var cyclicIndex))
			{
				cyclicIndex--;
				for (int m = cyclicEffectTransforms.Count; m <= cyclicIndex; m++)
				{
					cyclicEffectTransforms.Add(null);
				}
				cyclicEffectTransforms[cyclicIndex] = child;
			}
			if (child.name.Contains("propeller_") && !child.name.Contains("_blend") && !child.name.Contains("_wreck"))
			{
				Propeller propeller = new Propeller(child);
				propellers.Add(propeller);
				if ((bool)propeller.renderer_blend)
				{
					// The blur mesh is removed from the outline renderers, so the selection
					// outline follows only the solid blade mesh.
					outlineRenderers.Remove(propeller.renderer_blend);
				}
			}
			ProcessHierarchy(child, mission, ref badWheelRadii);
		}
		// Runs at each recursion level. The final order is ascending idx no matter where the parts
		// sit in the hierarchy.
		if (telescopes.Count > 1)
		{
			telescopes.Sort((Telescope tt1, Telescope tt2) => tt1.idx.CompareTo(tt2.idx));
		}
	}

	internal override void ClientUpdate()
	{
		profileClientUpdate.Begin();
		base.ClientUpdate();
		// A hidden model must not keep a dynamic body falling under physics, so it is frozen
		// again.
		if (!modelInstance.activeSelf && (bool)kinematicRigidbody && !kinematicRigidbody.isKinematic)
		{
			kinematicRigidbody.isKinematic = true;
		}
		if (isVisibleByVisibilitySystem)
		{
			// Steering runs whenever the unit is visible, but wheel spin and track scrolling also
			// need camera visibility and movement.
			if (hasSteeredWheel || steeringRig.Count > 0 || inverseSteeringRig.Count > 0)
			{
				UpdateSteering();
			}
			if (isVisibleByCamera && unit.state.currentDriverState.isMoving)
			{
				UpdateWheels();
				UpdateChain(ref chainL);
				UpdateChain(ref chainR);
			}
			UpdateRoots();
			UpdateTelescopes();
			UpdateHpEffects();
			if (!unit.IsWarship())
			{
				// A change in damage or death flags calls for the full wreck refresh. Otherwise a
				// change in only cosmetic flags calls for the cheaper attachment refresh.
				if (trackDamaged != unit.state.trackDamaged || engineDamaged != unit.state.engineDamaged || gunDamaged != unit.state.gunDamaged || isDead != unit.isDead)
				{
					UpdateWreckAndAttachments();
				}
				else if (elite != unit.state.elite || armor != (unit.state.armor || unit.state.armor2) || camouflage != unit.state.camouflage || caveCover != unit.state.caveCover || allWheelsInWater != lastAllWheelsInWater)
				{
					UpdateAttachments(isDead, gunDamaged);
				}
			}
		}
		if (!unit.IsWarship())
		{
			if (unit.isDead)
			{
				UpdateWreck();
			}
			else
			{
				UpdateFortify();
				UpdateHatch();
				UpdateDeploy();
			}
		}
		UpdateAnimation();
		// Adding the unit index staggers the sinking check. For example, unitIdx 3 runs on frames
		// 2, 7, 12 and so on, so not every unit checks on the same frame.
		if ((Time.frameCount + unit.serverUnit.unitIdx) % 5 == 0)
		{
			UpdateSinking();
		}
		UpdateIdleEffects();
		if ((Time.frameCount + unit.serverUnit.unitIdx) % 1 == 0)
		{
			UpdateMovementEffects();
		}
		if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow)
		{
			UpdateSnow();
		}
		if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableMud)
		{
			UpdateMud();
		}
		UpdatePropellers();
		// Snow and mud only write into the property block and set this flag, so renderers are
		// updated once per frame at most.
		if (needsToUpdateMaterialProperties)
		{
			UpdateMaterialPropertyBlockVehicle();
		}
		if (MonoBehaviourSingleton<Mission>.instance.vehicleLights)
		{
			UpdateLights();
		}
		if (unit.state.currentDriverState.isMoving)
		{
			UpdateTrample();
		}
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.enableIce)
		{
			UpdateIceCrack();
		}
		// The hatch source is switched on only for one-shot sounds and off again once they finish.
		if (audioSource != null && !audioSource.isPlaying)
		{
			audioSource.enabled = false;
		}
		profileClientUpdate.End();
	}

	/// <summary>
	/// Checks that a clip with the enum's name exists before playing. Missing clips are ignored and
	/// leave currentAnimation unchanged.
	/// </summary>
	private void PlayAnim(VehicleAnimation anim)
	{
		if (!vehicleAnimation)
		{
			return;
		}
		string animName = anim.ToString();
		foreach (AnimationState state in vehicleAnimation)
		{
			if (state.name == animName)
			{
				vehicleAnimation.Play(anim.ToString());
				currentAnimation = anim;
				break;
			}
		}
	}

	protected void UpdateAnimation()
	{
		// Counts as moving only with a valid driver state, motion, no track damage, and either no
		// fuel need (prototype fuel 0) or fuel left in the tank or supply. The Move or Stop clip
		// plays only on a change.
		bool moving = unit.state.currentDriverState.IsValid() && unit.state.currentDriverState.isMoving && (unit.prototype.fuel == 0 || unit.state.resources.fuel > 0f || unit.state.resources.supply.fuel > 0f) && !unit.state.trackDamaged;
		if (moveStarted != moving)
		{
			if (moving)
			{
				PlayAnim(VehicleAnimation.Move);
			}
			else
			{
				PlayAnim(VehicleAnimation.Stop);
			}
		}
		moveStarted = moving;
	}

	/// <summary>
	/// Maps hp to a smoke level: below 0.25 black, below 0.5 medium, below 0.75 light, otherwise
	/// none, and none when dead. For example, hp 0.4 gives Medium. The blackSmoke prefab gates the
	/// whole feature.
	/// </summary>
	protected void UpdateHpEffects(bool forced = false)
	{
		if (!(vehicleEffectPrefabs.blackSmoke == null) && !sinking)
		{
			SmokeState smokeState = ((!isDead) ? ((unit.state.hp < 0.25f) ? SmokeState.Black : ((unit.state.hp < 0.5f) ? SmokeState.Medium : ((!(unit.state.hp < 0.75f)) ? SmokeState.None : SmokeState.Light))) : SmokeState.None);
			// On a change, the old level's effect is stopped before the new one is created. forced
			// re-runs this after ReleaseAllEffects has nulled the fields.
			if (this.smokeState != smokeState || forced)
			{
				if (this.smokeState == SmokeState.Light || smokeState == SmokeState.None)
				{
					Effect.DetachAndStop(lightSmoke);
					lightSmoke = null;
				}
				if (smokeState == SmokeState.Light && lightSmoke == null)
				{
					lightSmoke = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.lightSmoke, enginePos, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true);
				}
				if (this.smokeState == SmokeState.Medium || smokeState == SmokeState.None)
				{
					Effect.DetachAndStop(mediumSmoke);
					mediumSmoke = null;
				}
				if (smokeState == SmokeState.Medium && mediumSmoke == null)
				{
					mediumSmoke = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.mediumSmoke, enginePos, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true);
				}
				if (this.smokeState == SmokeState.Black || smokeState == SmokeState.None)
				{
					Effect.DetachAndStop(blackSmoke);
					blackSmoke = null;
				}
				if (smokeState == SmokeState.Black && blackSmoke == null)
				{
					blackSmoke = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.blackSmoke, enginePos, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true);
				}
				this.smokeState = smokeState;
			}
		}
	}

	/// <summary>
	/// Turns the driver state into normalised speed and acceleration, feeds the engine sound, then
	/// switches track, exhaust, snow, foam and start-burst effects from the cached scales. Skipped
	/// entirely while sinking.
	/// </summary>
	protected virtual void UpdateMovementEffects()
	{
		if (sinking)
		{
			return;
		}
		float speed = 0f;
		float linearSpeed = 0f;
		float acc = 0f;
		float throttlePerSec = 0.5f;
		if (unit.state.currentDriverState.IsValid())
		{
			if (!unit.isDead && !unit.IsAbandoned())
			{
				float turning = Mathf.Abs(unit.state.currentDriverState.turningAcceleration);
				acc = unit.state.currentDriverState.acceleration / unit.state.currentDriverState.maxAcceleration;
				speed = unit.state.currentDriverState.compositeSpeed / unit.state.currentDriverState.maxMoveSpeed;
				linearSpeed = unit.state.currentDriverState.movementSpeed / unit.state.currentDriverState.maxMoveSpeed;
				bool wasReverse = reverse;
				reverse = unit.state.currentDriverState.reverseProcessed;
				if (reverse != wasReverse)
				{
					movementEffectTransformSwapNeeded = true;
				}
				if (reverse)
				{
					acc *= -1f;
				}
				// Turning on the spot at low throttle still revs the engine, because acceleration
				// is treated as full.
				if (throttle < 0.1f && turning > 0f)
				{
					acc = 1f;
				}
			}
			// An acceleration ratio above 5 in magnitude is treated as a spike, and the previous
			// value is kept.
			if (Mathf.Abs(acc) > 5f)
			{
				acc = acceleration;
			}
			// A rescue-towed unit skips the engine update, so the speed scales read below keep
			// their last values. A unit without any engine audio also returns early, leaving them
			// unchanged.
			bool engineStarted = !unit.IsBeingRescueTowed() && UpdateEngineSound(speed, linearSpeed, acc, throttlePerSec);
			// Track sound and front track effects need linear speed above a quarter of maximum.
			// Track volume is clamped to at least 10%.
			if (isVisibleByVisibilitySystem && linearSpeedScale > 0.25f)
			{
				if ((bool)tracksSoundContainer)
				{
					tracksSoundContainer.UpdatePooledLoop(this.transform, playRequested: true, tracksBaseVolume * Mathf.Clamp(linearSpeedScale, 0.1f, 1f), 1f + pitchVersion, true);
				}
				TurnOnFrontMovementEffects();
			}
			else
			{
				if ((bool)tracksSoundContainer)
				{
					tracksSoundContainer.UpdatePooledLoop(this.transform, playRequested: false, 0f, 0f, false);
				}
				TurnOffFrontMovementEffects();
			}
			if (isVisibleByVisibilitySystem && IsMoving())
			{
				if (exhaustEffects.Count == 0)
				{
					for (int i = 0; i < exhaustStartTransforms.Count; i++)
					{
						exhaustEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.exhaust, exhaustStartTransforms[i], detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true));
					}
				}
				TurnOnBackMovementEffects();
			}
			else
			{
				TurnOffBackMovementEffects();
				Effect.DetachAndStop(exhaustEffects);
				exhaustEffects.Clear();
			}
			if (isVisibleByVisibilitySystem)
			{
				// Snowfall spawns ahead of the body in the driving direction. For example,
				// unitSize 8 gives an offset of 1.2.
				Vector3 position = (reverse ? Vector3.back : Vector3.forward) * 0.15f * unit.prototype.unitSize;
				UpdateSnowfallEffect(vehicleEffectPrefabs.snowfall, body, position);
				UpdateWaterFoamEffects();
			}
			// engineStarted is true only on the frame of the start-up kick, which triggers exhaust
			// and track start bursts once.
			if (isVisibleByVisibilitySystem && engineStarted)
			{
				Effect.RemoveDeadEffects(exhaustStartEffects);
				if (exhaustStartEffects.Count == 0)
				{
					int j = 0;
					int count = exhaustStartTransforms.Count;
					while (j < count)
					{
						exhaustStartEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(vehicleEffectPrefabs.exhaustStart, exhaustStartTransforms[j], detachOnParentDestroy: true, destroyOnDetach: true, destroyWhenCameraIsFarAway: false, pooled: true));
						j++;
					}
				}
				Effect.RemoveDeadEffects(chainBackStartEffects);
				if (chainBackStartEffects.Count == 0)
				{
					string groupName = vehicleEffectPrefabs.chainBackStartEffectGroupName;
					// Going forward, bursts go to the back points. In reverse, they go to the
					// front points with their direction flipped.
					if (!reverse)
					{
						for (int k = 0; k < backMovementEffectTransforms.Count; k++)
						{
							SurfaceTypes.TerrainType terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(backMovementEffectTransforms[k].position).terrain;
							GameObject effectPrefab = TerrainEffectTable.instance.GetEffectPrefab(groupName, terrainType);
							if ((bool)effectPrefab)
							{
								chainBackStartEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(effectPrefab, backMovementEffectTransforms[k], detachOnParentDestroy: true, destroyOnDetach: true, destroyWhenCameraIsFarAway: false, pooled: true));
							}
						}
					}
					else
					{
						for (int l = 0; l < frontMovementEffectTransforms.Count; l++)
						{
							SurfaceTypes.TerrainType terrainType2 = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(frontMovementEffectTransforms[l].position).terrain;
							GameObject effectPrefab2 = TerrainEffectTable.instance.GetEffectPrefab(groupName, terrainType2);
							if ((bool)effectPrefab2)
							{
								Effect effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(effectPrefab2, frontMovementEffectTransforms[l], detachOnParentDestroy: true, destroyOnDetach: true, destroyWhenCameraIsFarAway: false, pooled: true);
								effect.SetReverseDirection();
								chainBackStartEffects.Add(effect);
							}
						}
					}
				}
			}
			if (isVisibleByVisibilitySystem)
			{
				UpdateMovementEffectPositioning();
			}
		}
	}

	private bool IsHeard()
	{
		return isVisibleByVisibilitySystem || SoundApparent();
	}

	/// <summary>
	/// Drives throttle and the smoothed throttleFeedback, starts and stops the engine, and sets
	/// pitch and volume. It returns true only on the frame of a start-up kick. When the vehicle is
	/// not heard, feedback decays at 1 per second and the cached scales drop to zero.
	/// </summary>
	protected bool UpdateEngineSound(float newSpeed, float newLinearSpeed, float newAcc, float throttlePerSec)
	{
		if (!engineSound && !engineSoundContainer)
		{
			return false;
		}
		bool result = false;
		bool heard = true;
		if (IsHeard())
		{
			// Start-up kick: acceleration jumping from near zero to above 0.5 jumps throttle to
			// 1.2 and makes feedback move four times faster.
			if (acceleration < 0.05f && newAcc > 0.5f)
			{
				throttle = 1.2f;
				throttlePerSec *= 4f;
				result = true;
			}
			else if (throttle > 1f && throttleFeedback < 1.2f)
			{
				throttle = 1.2f;
				throttlePerSec *= 4f;
			}
			else
			{
				// Cruising throttle is capped at 0.5. For example, speed 0.6 and acceleration 0.2
				// give max(0.3, 0.2) = 0.3.
				throttle = Mathf.Clamp(Mathf.Max(newSpeed * 0.5f, newAcc), 0f, 0.5f);
			}
			acceleration = newAcc;
			speedScale = newSpeed;
			linearSpeedScale = newLinearSpeed;
			float throttleDelta = throttle - throttleFeedback;
			// Moves feedback toward throttle by at most rate × dt without overshooting. An idle
			// throttle lets it fall toward -0.5.
			if (throttle > 0.05f)
			{
				throttleFeedback += Mathf.Sign(throttleDelta) * Mathf.Min(throttlePerSec * Time.deltaTime, Mathf.Abs(throttleDelta));
			}
			else if (throttleFeedback > -0.5f)
			{
				throttleFeedback -= throttlePerSec * Time.deltaTime;
			}
		}
		else
		{
			heard = false;
			if (throttleFeedback > -0.5f)
			{
				throttleFeedback -= 1f * Time.deltaTime;
			}
			acceleration = 0f;
			speedScale = 0f;
			linearSpeedScale = 0f;
		}
		if (throttleFeedback > 0f && !engineOn)
		{
			if (delay > 0f)
			{
				delay -= Time.deltaTime;
			}
			if (delay <= 0f)
			{
				if ((bool)engineSound)
				{
					engineSound.enabled = true;
					engineSound.Play();
				}
				engineOn = true;
			}
		}
		if (throttleFeedback > -0.5f)
		{
			// For example, feedback 0.5 gives pitch 1.0 plus the vehicle offset. Volume is 0.3 +
			// 0.7f clamped to 0.1–1, so feedback 1 gives full base volume and -0.5 gives 10%.
			float pitch = 0.75f + 0.5f * throttleFeedback + pitchVersion;
			float volume = engineBaseVolume * Mathf.Clamp(0.3f + throttleFeedback * 0.7f, 0.1f, 1f);
			if ((bool)engineSound)
			{
				// AudioSource pitch changes only while heard, but its volume still follows
				// feedback.
				if (heard)
				{
					engineSound.pitch = pitch;
				}
				engineSound.volume = volume;
			}
			else if ((bool)engineSoundContainer)
			{
				engineSoundContainer.UpdatePooledLoop(this.transform, engineOn, volume, pitch, heard);
			}
		}
		else if (engineOn)
		{
			if ((bool)engineSound)
			{
				engineSound.Stop();
				engineSound.enabled = false;
			}
			else if ((bool)engineSoundContainer)
			{
				engineSoundContainer.UpdatePooledLoop(this.transform, playRequested: false, 0f, 0f, false);
			}
			engineOn = false;
			delay = delayVersion;
		}
		return result;
	}

	/// <summary>
	/// The first call creates one effect per front point from the terrain there, falling back to
	/// the group default. Later calls re-check the terrain under each live effect: no prefab stops
	/// it, the same prefab resumes it, and a different prefab replaces it on the same parent with
	/// the same direction.
	/// </summary>
	private void TurnOnFrontMovementEffects()
	{
		string chainEffectGroupName = vehicleEffectPrefabs.chainEffectGroupName;
		if (frontMovementEffects.Count == 0)
		{
			for (int i = 0; i < frontMovementEffectTransforms.Count; i++)
			{
				SurfaceTypes.TerrainType terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(frontMovementEffectTransforms[i].position).terrain;
				GameObject effectPrefab = TerrainEffectTable.instance.GetEffectPrefab(chainEffectGroupName, terrainType);
				if (!effectPrefab)
				{
					effectPrefab = TerrainEffectTable.instance.GetDefaultEffectPrefab(chainEffectGroupName);
				}
				if (!effectPrefab)
				{
					Debug.LogError("Effect group: " + chainEffectGroupName + " has no default effect set.");
				}
				frontMovementEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(effectPrefab, frontMovementEffectTransforms[i], detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true));
			}
			// New effects sit on their default points, so the positioning pass is asked to
			// re-attach them in case the vehicle is reversing.
			movementEffectTransformSwapNeeded = true;
			return;
		}
		for (int j = 0; j < frontMovementEffects.Count; j++)
		{
			SurfaceTypes.TerrainType terrainType2 = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(frontMovementEffects[j].transform.position).terrain;
			GameObject effectPrefab2 = TerrainEffectTable.instance.GetEffectPrefab(chainEffectGroupName, terrainType2);
			if (effectPrefab2 == null)
			{
				frontMovementEffects[j].StopEffect();
			}
			else if (frontMovementEffects[j].prototype == effectPrefab2)
			{
				if (!frontMovementEffects[j].on)
				{
					frontMovementEffects[j].PlayEffect();
				}
			}
			else
			{
				Transform parent = frontMovementEffects[j].transform.parent;
				bool isReversed = frontMovementEffects[j].isReversed;
				Effect.DetachAndStop(frontMovementEffects[j]);
				frontMovementEffects[j] = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(effectPrefab2, parent, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true);
				if (isReversed)
				{
					frontMovementEffects[j].SetReverseDirection();
				}
			}
		}
	}

	private void TurnOffFrontMovementEffects()
	{
		Effect.DetachAndStop(frontMovementEffects);
		frontMovementEffects.Clear();
	}

	/// <summary>
	/// Mirror of the front version for the trailing points and the chainBack group.
	/// </summary>
	private void TurnOnBackMovementEffects()
	{
		string chainBackEffectGroupName = vehicleEffectPrefabs.chainBackEffectGroupName;
		if (backMovementEffects.Count == 0)
		{
			for (int i = 0; i < backMovementEffectTransforms.Count; i++)
			{
				SurfaceTypes.TerrainType terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(backMovementEffectTransforms[i].position).terrain;
				GameObject effectPrefab = TerrainEffectTable.instance.GetEffectPrefab(chainBackEffectGroupName, terrainType);
				if (!effectPrefab)
				{
					effectPrefab = TerrainEffectTable.instance.GetDefaultEffectPrefab(chainBackEffectGroupName);
				}
				if (!effectPrefab)
				{
					Debug.LogError("Effect group: " + chainBackEffectGroupName + " has no default effect set.");
				}
				backMovementEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(effectPrefab, backMovementEffectTransforms[i], detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true));
			}
			movementEffectTransformSwapNeeded = true;
			return;
		}
		for (int j = 0; j < backMovementEffects.Count; j++)
		{
			SurfaceTypes.TerrainType terrainType2 = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(backMovementEffects[j].transform.position).terrain;
			GameObject effectPrefab2 = TerrainEffectTable.instance.GetEffectPrefab(chainBackEffectGroupName, terrainType2);
			if (effectPrefab2 == null)
			{
				backMovementEffects[j].StopEffect();
			}
			else if (backMovementEffects[j].prototype == effectPrefab2)
			{
				if (!backMovementEffects[j].on)
				{
					backMovementEffects[j].PlayEffect();
				}
			}
			else
			{
				Transform parent = backMovementEffects[j].transform.parent;
				bool isReversed = backMovementEffects[j].isReversed;
				Effect.DetachAndStop(backMovementEffects[j]);
				backMovementEffects[j] = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(effectPrefab2, parent, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true);
				if (isReversed)
				{
					backMovementEffects[j].SetReverseDirection();
				}
			}
		}
	}

	private void TurnOffBackMovementEffects()
	{
		Effect.DetachAndStop(backMovementEffects);
		backMovementEffects.Clear();
	}

	/// <summary>
	/// In reverse, front effects move to back points and back effects to front points, each flipped
	/// to face backwards; going forward they return and un-flip. Min guards against lists of
	/// different length. Every frame, all effects are then snapped to water or ground.
	/// </summary>
	private void UpdateMovementEffectPositioning()
	{
		if (movementEffectTransformSwapNeeded)
		{
			if (reverse)
			{
				for (int i = 0; i < Mathf.Min(frontMovementEffects.Count, backMovementEffectTransforms.Count); i++)
				{
					if ((bool)frontMovementEffects[i])
					{
						frontMovementEffects[i].Attach(backMovementEffectTransforms[i]);
						if (!frontMovementEffects[i].isReversed)
						{
							frontMovementEffects[i].SetReverseDirection();
						}
					}
				}
				for (int j = 0; j < Mathf.Min(backMovementEffects.Count, frontMovementEffectTransforms.Count); j++)
				{
					if ((bool)backMovementEffects[j])
					{
						backMovementEffects[j].Attach(frontMovementEffectTransforms[j]);
						if (!backMovementEffects[j].isReversed)
						{
							backMovementEffects[j].SetReverseDirection();
						}
					}
				}
			}
			else
			{
				for (int k = 0; k < Mathf.Min(frontMovementEffects.Count, frontMovementEffectTransforms.Count); k++)
				{
					if ((bool)frontMovementEffects[k])
					{
						frontMovementEffects[k].Attach(frontMovementEffectTransforms[k]);
						if (frontMovementEffects[k].isReversed)
						{
							frontMovementEffects[k].SetReverseDirection();
						}
					}
				}
				for (int l = 0; l < Mathf.Min(backMovementEffects.Count, backMovementEffectTransforms.Count); l++)
				{
					if ((bool)backMovementEffects[l])
					{
						backMovementEffects[l].Attach(backMovementEffectTransforms[l]);
						if (backMovementEffects[l].isReversed)
						{
							backMovementEffects[l].SetReverseDirection();
						}
					}
				}
			}
			movementEffectTransformSwapNeeded = false;
		}
		for (int m = 0; m < frontMovementEffects.Count; m++)
		{
			AlignEffectToSurface(frontMovementEffects[m]);
		}
		for (int n = 0; n < backMovementEffects.Count; n++)
		{
			AlignEffectToSurface(backMovementEffects[n]);
		}
		for (int effectIndex = 0; effectIndex < chainBackStartEffects.Count; effectIndex++)
		{
			AlignEffectToSurface(chainBackStartEffects[effectIndex]);
		}
	}

	/// <summary>
	/// Idle effects are created once, pairing prefab i with point i up to the shorter list. After
	/// that they are only replayed or stopped, not released, when visibility or death changes.
	/// </summary>
	private void UpdateIdleEffects()
	{
		if (isVisibleByVisibilitySystem && !isDead)
		{
			if (idleEffectInstances.Count == 0)
			{
				for (int i = 0; i < Mathf.Min(vehicleEffectPrefabs.idleEffects.Length, idleEffectTransforms.Count); i++)
				{
					idleEffectInstances.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.idleEffects[i], idleEffectTransforms[i], detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true));
				}
			}
			else
			{
				for (int j = 0; j < idleEffectInstances.Count; j++)
				{
					if ((bool)idleEffectInstances[j] && !idleEffectInstances[j].on)
					{
						idleEffectInstances[j].PlayEffect();
					}
				}
			}
		}
		else
		{
			for (int k = 0; k < idleEffectInstances.Count; k++)
			{
				if ((bool)idleEffectInstances[k])
				{
					idleEffectInstances[k].StopEffect();
				}
			}
		}
	}

	private void DetachIdleEffects()
	{
		for (int i = 0; i < idleEffectInstances.Count; i++)
		{
			if ((bool)idleEffectInstances[i])
			{
				Effect.DetachAndStop(idleEffectInstances[i]);
			}
		}
	}

	/// <summary>
	/// Uses the anchor's position, not the effect's own, so repeated snapping does not drift. Fresh
	/// water snaps to the water plane, ocean includes waves, and mud or snow snaps to the ground.
	/// Other terrain leaves the effect where its anchor puts it.
	/// </summary>
	private void AlignEffectToSurface(Effect effect)
	{
		if (!effect)
		{
			return;
		}
		Vector3 position = effect.transform.parent.position;
		SurfaceTypes.TerrainType terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(position).terrain;
		switch (terrain)
		{
		case SurfaceTypes.TerrainType.InfantryOnlyFord:
		case SurfaceTypes.TerrainType.Swamp:
		case SurfaceTypes.TerrainType.SwampWithLightVegetation:
		case SurfaceTypes.TerrainType.FordWithLightVegetation:
		case SurfaceTypes.TerrainType.SailableFord:
		case SurfaceTypes.TerrainType.SailableDeepWater:
		case SurfaceTypes.TerrainType.Ford:
		case SurfaceTypes.TerrainType.Riverbed:
			effect.transform.position = TerrainManager.AlignToWater(position);
			break;
		case SurfaceTypes.TerrainType.OceanFord:
		case SurfaceTypes.TerrainType.OceanDeepWater:
		case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
		case SurfaceTypes.TerrainType.SailableOceanFord:
		case SurfaceTypes.TerrainType.SailableOceanDeepWater:
			effect.transform.position = TerrainManager.AlignToWaterWithWaves(position);
			break;
		case SurfaceTypes.TerrainType.Mud:
		case SurfaceTypes.TerrainType.Snow:
		case SurfaceTypes.TerrainType.ShallowMud:
			effect.transform.position = TerrainManager.AlignToGround(position);
			break;
		}
	}

	/// <summary>
	/// Hiding drops every effect and pooled sound, so they are recreated lazily when the unit is
	/// shown again.
	/// </summary>
	protected override void HideUnit()
	{
		base.HideUnit();
		ReleaseAllEffects();
		ReleasePooledSounds();
		for (int i = 0; i < fortifiedRenders.Count; i++)
		{
			fortifiedRenders[i].enabled = false;
		}
		for (int j = 0; j < fortifiedBunkerRenders.Count; j++)
		{
			fortifiedBunkerRenders[j].enabled = false;
		}
	}

	/// <summary>
	/// Forced so smoke matching current hp is recreated after HideUnit cleared it.
	/// </summary>
	protected override void ShowUnit(bool forceFade)
	{
		base.ShowUnit(forceFade);
		UpdateHpEffects(forced: true);
		UpdateWreckAndAttachments();
	}

	/// <summary>
	/// Uses the normalised values cached by the last heard UpdateEngineSound call.
	/// </summary>
	protected override bool IsMoving()
	{
		return acceleration > 0.1f || speedScale > 0.35f;
	}

	/// <summary>
	/// Scrolls the track texture by how far the track moved along the vehicle's forward axis, times
	/// chainUVScale. For example, 0.5 forward with scale 2 adds 1.0. Stationary cargo keeps
	/// tracking position but does not scroll.
	/// </summary>
	private void UpdateChain(ref Chain chain)
	{
		if (!(chain.material == null))
		{
			Vector3 position = chain.transform.position;
			if (!unit.IsStationaryCargo())
			{
				float offset = (Quaternion.Inverse(unit.transform.rotation) * (position - chain.lastPosition)).z * unit.prototype.feedback.chainUVScale;
				if (allWheelsInWater)
				{
					offset *= 3f;
				}
				chain.displacement += offset;
			}
			chain.material.SetTextureOffset("_MainTex", Vector2.right * chain.displacement);
			chain.lastPosition = position;
		}
	}

	/// <summary>
	/// The target angle comes from the towing rod's heading while towed, otherwise from turning
	/// speed clamped to ±π radians and negated, with the sign flipped in reverse. It is clamped to
	/// steeringLimit degrees and limited to 180° per second; for example, 0 toward 30 at dt 0.05
	/// reaches 9°.
	/// </summary>
	protected void UpdateSteering()
	{
		Kite.Angle previousSteering = steering;
		if (!unit.state.currentDriverState.IsValid())
		{
			return;
		}
		if (unit.IsStationaryCargo())
		{
			steering = Kite.Angle.Zero;
			return;
		}
		if ((bool)towingRod && ((unit.prototype.towingMode != TowingConnection.Misc) || unit.HasMasterUnit()))
		{
			Kite.Vec2 from = (Kite.Vec2)(base.transform.rotation * new Vector3(0f, 0f, 1f));
			Kite.Vec2 to = (Kite.Vec2)(towingRod.transform.rotation * new Vector3(0f, 0f, 1f));
			steering = Kite.Angle.AngleBetween(to, from);
		}
		else
		{
			float direction = (unit.state.currentDriverState.reverseProcessed ? (-1) : 1);
			steering = Kite.Angle.FromRadian((0f - Mathf.Clamp(unit.state.currentDriverState.turningSpeed, -3.14159274f, 3.14159274f)) * direction);
		}
		steering.degrees = Mathf.Clamp(steering.degrees, 0f - unit.prototype.feedback.steeringLimit, unit.prototype.feedback.steeringLimit);
		steering = Kite.Angle.MoveTowards(previousSteering, steering, 180f * Time.deltaTime);
	}

	/// <summary>
	/// Poses the steering rigs, spins each normal wheel, then gives all sync wheels one averaged
	/// spin. Half-turns of that spin trigger cyclic engine sounds and, on every second one, cyclic
	/// effects.
	/// </summary>
	private void UpdateWheels()
	{
		lastAllWheelsInWater = allWheelsInWater;
		allWheelsInWater = (unit.serverUnit.serverModel as VehicleServerModel).allWheelsInWater;
		Quaternion steeringRotation = Quaternion.identity;
		Quaternion inverseSteeringRotation = Quaternion.identity;
		int steeringCount = steeringRig.Count;
		int inverseSteeringCount = inverseSteeringRig.Count;
		if (steeringCount > 0)
		{
			steeringRotation = Quaternion.AngleAxis(steering.degrees, Vector3.up);
		}
		if (inverseSteeringCount > 0)
		{
			inverseSteeringRotation = Quaternion.AngleAxis(0f - steering.degrees, Vector3.up);
		}
		for (int i = 0; i < steeringCount; i++)
		{
			steeringRig[i].localRotation = steeringRotation;
		}
		for (int j = 0; j < inverseSteeringCount; j++)
		{
			inverseSteeringRig[j].localRotation = inverseSteeringRotation;
		}
		int k = 0;
		int count = clientWheels.Count;
		while (k < count)
		{
			UpdateWheel(clientWheels[k], Kite.Angle.FromDegrees(steering.degrees));
			k++;
		}
		if (clientSyncWheels.Count <= 0)
		{
			return;
		}
		// Each sync wheel's travel is measured once, and all of them show the mean. For example,
		// 0.2 and 0.4 radians give 0.3.
		float averageTurn = 0f;
		int l = 0;
		int count2 = clientSyncWheels.Count;
		while (l < count2)
		{
			averageTurn += GetClientWheelTurnInRadians(clientSyncWheels[l]);
			l++;
		}
		averageTurn /= (float)clientSyncWheels.Count;
		clientSyncWheels[0].rotation += Kite.Angle.FromRadian(averageTurn);
		Quaternion syncRotation = Quaternion.AngleAxis(clientSyncWheels[0].rotation.degrees, Vector3.right);
		int m = 0;
		int count3 = clientSyncWheels.Count;
		while (m < count3)
		{
			clientSyncWheels[m].transform.localRotation = syncRotation;
			m++;
		}
		// The loop takes away whole multiples of π but counts one event at most per frame. For
		// example, 3.0 + 0.5 leaves about 0.36 and one event.
		turnAccumulator += averageTurn;
		bool halfTurnCompleted = false;
		while (turnAccumulator > (float)Math.PI)
		{
			turnAccumulator -= (float)Math.PI;
			halfTurnCompleted = true;
		}
		if (!halfTurnCompleted)
		{
			return;
		}
		turnCounter++;
		if (cycleSounds.Count > 0 && IsHeard())
		{
			// Rotates through the four cloned sources, so a new click does not cut off the
			// previous one.
			cycleIndex = (cycleIndex + 1) % cycleSounds.Count;
			cycleSounds[cycleIndex].pitch = 0.75f + 0.5f * throttleFeedback + Random.Range(-0.05f, 0.05f);
			cycleSounds[cycleIndex].volume = engineBaseVolume * Mathf.Clamp(0.3f + throttleFeedback * 0.7f, 0.1f, 1f);
			cycleSounds[cycleIndex].enabled = true;
			cycleSounds[cycleIndex].Play();
		}
		if (vehicleEffectPrefabs.cyclicEffects.Length <= 0 || turnCounter % 2 != 0)
		{
			return;
		}
		if (cyclicEffectInstances.Count == 0)
		{
			for (int n = 0; n < Mathf.Min(vehicleEffectPrefabs.cyclicEffects.Length, cyclicEffectTransforms.Count); n++)
			{
				cyclicEffectInstances.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.cyclicEffects[n], cyclicEffectTransforms[n], detachOnParentDestroy: false, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true));
			}
		}
		int effectIndex = 0;
		int count4 = cyclicEffectInstances.Count;
		while (effectIndex < count4)
		{
			if ((bool)cyclicEffectInstances[effectIndex])
			{
				cyclicEffectInstances[effectIndex].PlayEffect();
			}
			effectIndex++;
		}
	}

	private void DetachCyclicEffects()
	{
		for (int i = 0; i < cyclicEffectInstances.Count; i++)
		{
			if ((bool)cyclicEffectInstances[i])
			{
				Effect.DetachAndStop(cyclicEffectInstances[i]);
			}
		}
	}

	/// <summary>
	/// Gives turn = forward travel in the vehicle frame ÷ wheel radius. For example, 0.6 travel on
	/// radius 0.4 gives 1.5 radians, tripled when all wheels are in water. It also records the
	/// position, so it must run once per wheel per frame.
	/// </summary>
	private float GetClientWheelTurnInRadians(ClientWheel wheel)
	{
		if (unit.IsStationaryCargo())
		{
			return 0f;
		}
		Vector3 position = wheel.transform.position;
		Vector3 localOffset = Quaternion.Inverse(unit.transform.rotation) * (position - wheel.lastPosition);
		float distance = localOffset.z;
		// An index beyond the radii array uses radius 1. A radius of zero or less logs and returns
		// no turn.
		float radius = ((wheel.index >= unit.prototype.feedback.wheelRadii.Length) ? 1f : unit.prototype.feedback.wheelRadii[wheel.index]);
		if (allWheelsInWater)
		{
			distance *= 3f;
		}
		wheel.lastPosition = position;
		if (radius <= 0f)
		{
			Debug.LogError(unit.prototype.name + " has invalid wheel radius " + radius + " at index " + wheel.index);
			return 0f;
		}
		return distance / radius;
	}

	/// <summary>
	/// The steered wheel gets the steering yaw combined with its spin. Other wheels only spin about
	/// local X.
	/// </summary>
	private void UpdateWheel(ClientWheel wheel, Kite.Angle steering)
	{
		wheel.rotation += Kite.Angle.FromRadian(GetClientWheelTurnInRadians(wheel));
		if (wheel.index == 0)
		{
			wheel.transform.localRotation = Quaternion.Euler(wheel.rotation.degrees, steering.degrees, 0f);
		}
		else
		{
			wheel.transform.localRotation = Quaternion.AngleAxis(wheel.rotation.degrees, Vector3.right);
		}
	}

	/// <summary>
	/// For each linear telescope with both parts and parents, works in the vehicle's Z-Y plane. Arm
	/// length = distance from the cylinder point to the piston axis ÷ sin of the angle between the
	/// two axes; for example, 1 and 30° give 2. When that distance is 0.05 or less, the straight
	/// offset length is used.
	/// </summary>
	private void InitializeTelescopes()
	{
		for (int i = 0; i < telescopes.Count; i++)
		{
			Telescope telescope = telescopes[i];
			if (!(telescope.cylinder == null) && !(telescope.piston == null) && !(telescope.cylinder.parent == null) && !(telescope.piston.parent == null) && telescope.linear)
			{
				Vector3 pistonLocal = this.transform.InverseTransformPoint(telescope.piston.position);
				Vector3 cylinderLocal = this.transform.InverseTransformPoint(telescope.cylinder.position);
				Vector3 pistonDirection = this.transform.InverseTransformDirection(telescope.piston.rotation * Vector3.back);
				Vector3 cylinderDirection = this.transform.InverseTransformDirection(telescope.cylinder.rotation * Vector3.up);
				Kite.Vec2 pistonPoint = new Kite.Vec2(pistonLocal.z, pistonLocal.y);
				Kite.Vec2 cylinderPoint = new Kite.Vec2(cylinderLocal.z, cylinderLocal.y);
				Kite.Vec2 pistonAxis = new Kite.Vec2(pistonDirection.z, pistonDirection.y).normalized;
				Kite.Vec2 cylinderAxis = new Kite.Vec2(cylinderDirection.z, cylinderDirection.y).normalized;
				Kite.Vec2 offset = cylinderPoint - pistonPoint;
				float projection = Kite.Vec2.Dot(pistonAxis, offset);
				Kite.Vec2 closestPoint = pistonPoint + projection * pistonAxis;
				float distance = (cylinderPoint - closestPoint).magnitude;
				if (distance > 0.05f)
				{
					Kite.Angle angle = Kite.Angle.AngleBetween(cylinderAxis, pistonAxis);
					telescope.armLength = distance / Kite.Angle.Sin(angle);
				}
				else
				{
					telescope.armLength = offset.magnitude;
				}
			}
		}
	}

	/// <summary>
	/// A linear arm finds the foot of the perpendicular from the cylinder to the piston axis, then
	/// a point along the axis at √(arm² − d²) from it; for example, arm 2.5 and d 1.5 give 2. The
	/// cylinder is aimed from that point. A non-linear arm aims both parts along the same line in
	/// their own parents' frames.
	/// </summary>
	private void UpdateTelescopes()
	{
		for (int i = 0; i < telescopes.Count; i++)
		{
			Telescope telescope = telescopes[i];
			if (!(telescope.cylinder == null) && !(telescope.piston == null) && !(telescope.cylinder.parent == null) && !(telescope.piston.parent == null))
			{
				Vector3 pistonPosition = telescope.piston.position;
				Vector3 direction = telescope.cylinder.position - pistonPosition;
				if (telescope.linear)
				{
					Vector3 cylinderPosition = telescope.cylinder.position;
					Vector3 axis = telescope.piston.rotation * Vector3.forward;
					float projection = Vector3.Dot(axis, direction);
					Vector3 foot = pistonPosition + projection * axis;
					float sqrDistance = (cylinderPosition - foot).sqrMagnitude;
					float extension = Mathf.Sqrt(Utils.Sqr(telescope.armLength) - sqrDistance);
					pistonPosition = foot + axis * extension;
					direction = cylinderPosition - pistonPosition;
				}
				Transform current = telescope.cylinder;
				Kite.Vec2 flatDirection = Kite.Vec2.zero;
				for (int j = 0; j < 2; j++)
				{
					Quaternion inverseParentRotation = Quaternion.Inverse(current.parent.rotation);
					Vector3 localDirection = inverseParentRotation * direction;
					flatDirection.x = localDirection.z;
					flatDirection.z = localDirection.y;
					Kite.Angle angle = Kite.Angle.AngleBetween(Kite.Vec2.forward, flatDirection);
					current.localRotation = Quaternion.AngleAxis(angle.degrees, Vector3.left);
					current = telescope.piston;
					if (telescope.linear)
					{
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// While deployed, grounded parts turn by the difference between the yaw recorded at deploy and
	/// the current yaw, so they keep facing one world direction. For example, deployed at 90° and
	/// turned to 120° gives a local -30°. While mobile, the recorded yaw follows the body.
	/// </summary>
	private void UpdateRoots()
	{
		if (rootedParts.Count != 0)
		{
			Kite.Angle b = Kite.Angle.FromDegrees(base.transform.rotation.eulerAngles.y);
			if (unit.state.deployed)
			{
				rootOffset = rootDirection - b;
				int i = 0;
				int count = rootedParts.Count;
				while (i < count)
				{
					rootedParts[i].localRotation = Quaternion.AngleAxis(rootOffset.degrees, Vector3.up);
					i++;
				}
			}
			else
			{
				rootDirection = b + rootOffset;
			}
		}
	}

	/// <summary>
	/// Outside play mode, keeps wreck, hatch and deploy visuals matching state while editing.
	/// </summary>
	internal override void EditorUpdate()
	{
		base.EditorUpdate();
		if (!Application.isPlaying)
		{
			UpdateWreckAndAttachments();
			UpdateHatch();
			UpdateDeploy();
		}
	}

	/// <summary>
	/// Only the first server turret can drop, and only when the prototype allows it and the wreck
	/// is not sinking.
	/// </summary>
	private Kite.ServerTransform GetTurret()
	{
		VehicleServerModel vehicleServerModel = unit.serverUnit.serverModel as VehicleServerModel;
		if (vehicleServerModel == null || vehicleServerModel.turrets.Count <= 0 || vehicleServerModel.turrets[0] == null || !unit.prototype.feedback.dropTurret || sinking)
		{
			return null;
		}
		return vehicleServerModel.turrets[0];
	}

	/// <summary>
	/// Intact deaths skip everything here. With physics detail on, a random explosion point lies
	/// within ±unitSize/4 forward and ±unitSize/8 sideways; for example, size 8 gives ±2 and ±1. A
	/// physical wreck then turns dynamic with the driver's velocity plus an upward-biased impulse,
	/// and the turret drops half the time.
	/// </summary>
	internal override void OnDie(OnDieEvent ev)
	{
		base.OnDie(ev);
		if (unit.state.isIntactDead)
		{
			return;
		}
		// Set before any turret drop; DropTurret may redirect it to the turret, which is why the
		// die effect is created afterwards.
		dieEffectAttachTransform = body;
		if (GraphicsSettings.physicsDetail > 0)
		{
			float radius = 10f;
			float power = Random.Range(20f, 25f);
			float forwardSpread = unit.prototype.unitSize * 0.25f;
			float sideSpread = forwardSpread * 0.5f;
			Vector3 explosionOffset = base.transform.forward * Random.Range(0f - forwardSpread, forwardSpread) + base.transform.right * Random.Range(0f - sideSpread, sideSpread);
			Vector3 explosionPosition = base.transform.position + explosionOffset;
			if (unit.prototype.feedback.physicalWreck && (bool)kinematicRigidbody && !sinking)
			{
				Rigidbody wreckBody = kinematicRigidbody;
				wreckBody.isKinematic = false;
				wreckBody.velocity = Vector3.zero;
				// Armor wrecks get mass 50 and other vehicles 10, against the same impulse, so
				// armor is thrown less.
				wreckBody.mass = ((unit.GetUnitType() != UnitType.Armor) ? 10 : 50);
				wreckBody.drag = 0f;
				wreckBody.angularDrag = 0f;
				if (unit.state.currentDriverState.IsValid())
				{
					wreckBody.velocity = unit.state.currentDriverState.velocity;
				}
				wreckBody.AddExplosionForce(power, explosionPosition, radius, 5f, ForceMode.Impulse);
			}
			if (!offTurret && Random.Range(0f, 1f) < 0.5f)
			{
				DropTurret(explosionOffset, power, radius);
			}
			Effect.DetachAndStop(engineStatus);
			engineStatus = null;
			Utils.AddExplosionForce(explosionPosition, radius, power);
		}
		if (isVisibleByVisibilitySystem)
		{
			CreateDieEffect(dieEffectAttachTransform);
			CreateWreckEffect();
		}
		// Registers every wreck collider globally and makes it ignore existing dead infantry
		// bodies.
		Collider[] componentsInChildren = this.gameObject.GetComponentsInChildren<Collider>();
		foreach (Collider collider in componentsInChildren)
		{
			if (!(collider == null))
			{
				wreckColliders.Add(collider);
				foreach (Collider item in InfantryFeedback.deadBodyColliders)
				{
					if ((bool)item)
					{
						Physics.IgnoreCollision(collider, item);
					}
				}
			}
		}
	}

	/// <summary>
	/// The walking-dead path stops the engine damage effect and, when visible, plays the walking
	/// die and wreck effects. It skips intact deaths.
	/// </summary>
	internal override void OnWalkingDie()
	{
		base.OnWalkingDie();
		if (!unit.state.isIntactDead)
		{
			float radius = 5f;
			float power = Random.Range(30f, 60f);
			Vector3 position = new Vector3(Random.Range(0f, 6f) - 3f, 0f, Random.Range(0f, 6f) - 3f);
			if (!offTurret && Random.Range(0f, 1f) < 0f)
			{
				DropTurret(position, power, radius);
			}
			Effect.DetachAndStop(engineStatus);
			engineStatus = null;
			if (isVisibleByVisibilitySystem)
			{
				CreateWalkingDieEffect(body);
				CreateWreckEffect();
			}
		}
	}

	internal override void OnImpact(Vector3 impactDir, float damage)
	{
		// A snow puff on hit requires snow weather and a snow layer above 0.2.
		if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && unit.state.snowLayerStrength > 0.2f)
		{
			MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.snowfallOnImpact, body, detachOnParentDestroy: true, destroyOnDetach: true);
		}
		base.OnImpact(impactDir, damage);
	}

	internal override void OnRam(Unit targetUnit)
	{
		base.OnRam(targetUnit);
		// The effect sits midway between the body and the rammed unit in x and z. In y it sits at
		// the body height plus half the target's height.
		MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.ram, (body.position + targetUnit.ServerPosition + Vector3.up * body.position.y) * 0.5f, Quaternion.identity, detachOnParentDestroy: true, destroyOnDetach: true);
	}

	/// <summary>
	/// Moves the part under the game's temp store so it outlives the vehicle's hierarchy.
	/// BeforeDestroy destroys everything tracked here.
	/// </summary>
	protected void DropPart(GameObject go)
	{
		go.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
		droppedParts.Add(go);
	}

	/// <summary>
	/// Detaches a server-driven part, tells the server transform the client dropped it, and
	/// switches the vehicle to its wreck meshes.
	/// </summary>
	protected GameObject DropPart(Kite.ServerTransform st)
	{
		GameObject gameObject = st.transform.gameObject;
		DropPart(gameObject);
		st.DropClient();
		UpdateWrecks(wreck: true, track: false, engine: false, gun: false);
		return gameObject;
	}

	/// <summary>
	/// The turret takes its crew with it: gunners are blown off at double power. It then gets its
	/// own rigidbody and impulse, and becomes the die effect anchor, so CreateDieEffect picks the
	/// turret variant.
	/// </summary>
	internal void DropTurret(Vector3 explosionOffset, float power, float radius)
	{
		Kite.ServerTransform turret = GetTurret();
		if (turret != null)
		{
			Vector3 position = base.transform.position;
			offTurret = DropPart(turret);
			if ((bool)offTurret)
			{
				ExplodeGunners(offTurret, position + explosionOffset, 2f * power, radius);
				turretPhysics = offTurret.AddComponent<Rigidbody>();
				turretPhysics.velocity = Vector3.zero;
				turretPhysics.mass = 10f;
				turretPhysics.angularDrag = 1f;
				turretPhysics.AddExplosionForce(power, position + explosionOffset, radius, 5f, ForceMode.Impulse);
				dieEffectAttachTransform = turretPhysics.gameObject.transform;
			}
		}
	}

	/// <summary>
	/// Every direct child of any "gunner" point is dropped. Children that are units also get their
	/// infantry explode-from-vehicle reaction.
	/// </summary>
	private void ExplodeGunners(GameObject turretGameObject, Vector3 explosionPosition, float power, float radius)
	{
		Transform[] componentsInChildren = turretGameObject.transform.GetComponentsInChildren<Transform>();
		foreach (Transform gunnerPoint in componentsInChildren)
		{
			if (!gunnerPoint.name.StartsWith("gunner"))
			{
				continue;
			}
			foreach (Transform crewTransform in gunnerPoint)
			{
				DropPart(crewTransform.gameObject);
				Unit crewUnit = crewTransform.gameObject.GetComponent<Unit>();
				if (crewUnit != null)
				{
					InfantryFeedback infantryFeedback = (InfantryFeedback)crewUnit.feedback;
					infantryFeedback.ExplodeFromVehicle(this, explosionPosition, power, radius);
				}
			}
		}
	}

	internal void CreateWreckEffect()
	{
		if (wreckOnFire || sinking)
		{
			return;
		}
		// Random.Range with ints excludes 100, so values 31–99, a 69% chance, mark an insta-killed
		// wreck as burning without spawning an effect.
		if (unit.state.specialDeath == UnitState.SpecialDeathState.InstaKill && Random.Range(0, 100) > 30)
		{
			wreckOnFire = true;
		}
		else
		{
			CreateWreckEffect(vehicleEffectPrefabs.wreck);
		}
	}

	/// <summary>
	/// Sets the wreck flags and rolls the sink spot delay even when the effect is disabled. The
	/// first "wreck_effect" child wins with a random yaw. Otherwise the effect attaches to the last
	/// "body_wreck" found, a warship module's own transform, or the rigidbody.
	/// </summary>
	internal void CreateWreckEffect(GameObject proto)
	{
		wreckOnFire = true;
		wreckFireEffectAdded = true;
		sinkSpotDelay = Random.Range(sinkSpotDelayRange.x, sinkSpotDelayRange.y);
		if (!unit.prototype.feedback.wreckEffectEnabled)
		{
			return;
		}
		Transform attachTransform = (unit.IsWarshipModule() ? base.transform : null);
		Transform[] componentsInChildren = modelInstance.transform.GetComponentsInChildren<Transform>();
		foreach (Transform child in componentsInChildren)
		{
			if (child.name.Contains("wreck_effect"))
			{
				wreckEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(proto, child.position, Quaternion.AngleAxis(Random.Range(-180f, 180f), Vector3.up), detachOnParentDestroy: true, destroyOnDetach: true);
				wreckEffect.Attach(child);
				return;
			}
			if (child.name.Contains("body_wreck"))
			{
				attachTransform = child;
			}
		}
		if ((bool)attachTransform || (bool)kinematicRigidbody)
		{
			wreckEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(proto, (!attachTransform) ? kinematicRigidbody.gameObject.transform : attachTransform, detachOnParentDestroy: true);
		}
	}

	private void CreateWalkingDieEffect(Transform attach)
	{
		walkingDieEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(vehicleEffectPrefabs.walkingDie, attach, detachOnParentDestroy: true);
	}

	/// <summary>
	/// The dropped-turret variant replaces the normal explosion. A scorch decal of 5.6 × the
	/// prototype's decal scale is added only on dry ground.
	/// </summary>
	private void CreateDieEffect(Transform attach)
	{
		if ((bool)offTurret)
		{
			dieEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(vehicleEffectPrefabs.dieTurret, attach, detachOnParentDestroy: true);
		}
		else
		{
			dieEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(vehicleEffectPrefabs.dieExplosion, attach, detachOnParentDestroy: true);
		}
		if (!(explosionScorchDecalMaterial == null) && dieEffect != null && !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsWater(unit.ServerPosition))
		{
			float rotationDegree = Random.Range(-180f, 180f);
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(explosionScorchDecalMaterial, unit.ServerPosition, rotationDegree, 5.6f * unit.prototype.feedback.explosionDecalScale);
		}
	}

	/// <summary>
	/// Stops effects and sounds, destroys dropped parts, and removes this vehicle's colliders from
	/// the shared wreck list and its hearing decal.
	/// </summary>
	internal override void BeforeDestroy()
	{
		base.BeforeDestroy();
		StopAllEffects();
		ReleasePooledSounds();
		for (int i = 0; i < targetEffects.Count; i++)
		{
			Effect.DetachAndStop(targetEffects[i]);
		}
		for (int j = 0; j < droppedParts.Count; j++)
		{
			Object.Destroy(droppedParts[j]);
		}
		droppedParts.Clear();
		fortifiedBunkerInstance = null;
		fortifiedInstance = null;
		Collider[] componentsInChildren = this.gameObject.GetComponentsInChildren<Collider>();
		foreach (Collider collider in componentsInChildren)
		{
			wreckColliders.Remove(collider);
		}
		if (soundFeedbackDecal != null)
		{
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(soundFeedbackDecal);
		}
	}

	/// <summary>
	/// Detaches and stops every effect but keeps the references. Overrides must call base to keep
	/// this coverage.
	/// </summary>
	protected virtual void StopAllEffects()
	{
		Effect.DetachAndStop(exhaustEffects);
		Effect.DetachAndStop(frontMovementEffects);
		Effect.DetachAndStop(backMovementEffects);
		Effect.DetachAndStop(snowfallEffect);
		Effect.DetachAndStop(lightSmoke);
		Effect.DetachAndStop(mediumSmoke);
		Effect.DetachAndStop(blackSmoke);
		Effect.DetachAndStop(engineStatus);
		Effect.DetachAndStop(wreckEffect);
		Effect.DetachAndStop(walkingDieEffect);
		Effect.DetachAndStop(dieEffect);
		Effect.DetachAndStop(tankSinkInWaterEffect);
		Effect.DetachAndStop(exhaustStartEffects);
		DetachIdleEffects();
		DetachCyclicEffects();
	}

	/// <summary>
	/// Also clears every reference, so the lazy creators build fresh effects next time.
	/// </summary>
	protected virtual void ReleaseAllEffects()
	{
		StopAllEffects();
		exhaustEffects.Clear();
		frontMovementEffects.Clear();
		backMovementEffects.Clear();
		snowfallEffect = null;
		lightSmoke = null;
		mediumSmoke = null;
		blackSmoke = null;
		engineStatus = null;
		wreckEffect = null;
		walkingDieEffect = null;
		dieEffect = null;
		tankSinkInWaterEffect = null;
		exhaustStartEffects.Clear();
		idleEffectInstances.Clear();
		cyclicEffectInstances.Clear();
	}

	protected void ReleasePooledSounds()
	{
		if (engineSoundContainer != null)
		{
			engineSoundContainer.RevokeSound();
		}
		if (tracksSoundContainer != null)
		{
			tracksSoundContainer.RevokeSound();
		}
	}

	/// <summary>
	/// Runs every fifth frame. Land vehicles, and water vehicles only once dead, sink on a Sink
	/// surface when the water is more than the margin above the body (2, or 0 for modules). Bogging
	/// applies to land vehicles on other surfaces with negative sink level, measured against the
	/// ground height.
	/// </summary>
	private void UpdateSinking()
	{
		bool wasSinking = sinking;
		SurfaceTypes.SurfaceType surfaceInfo = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(body.position);
		bool isWaterVehicle = unit.IsWaterVehicle();
		float depthMargin = (unit.IsModule() ? 0f : 2f);
		sinking = (!isWaterVehicle || unit.isDead) && surfaceInfo.sinkMode == UnitState.SinkState.Sink && TerrainManager.GetWaterHeight(body.position) + depthMargin > body.position.y;
		bogged = !isWaterVehicle && surfaceInfo.sinkMode != UnitState.SinkState.Sink && surfaceInfo.vehicleSinkLevel < 0f && TerrainManager.GetHeight(body.position) + depthMargin > body.position.y;
		// On the first sinking check, all effects and sounds are released. An owned unit with a
		// wreck fire rolls for a sink spot, and an unowned unit gets a sink-in-water splash.
		if (sinking && !wasSinking)
		{
			ReleaseAllEffects();
			ReleasePooledSounds();
			if (wreckFireEffectAdded && unit.HasOwner() && Random.Range(0f, 1f) < sinkSpotEffectProbability)
			{
				shouldAddSinkSpotEffect = true;
			}
			if (!unit.HasOwner())
			{
				Vector3 position = TerrainManager.AlignToSurface(unit.ServerPosition, surfaceInfo.terrain);
				Quaternion rot = Quaternion.AngleAxis(Random.Range(-180f, 180f), Vector3.up);
				tankSinkInWaterEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.sinkInWater, position, rot, detachOnParentDestroy: true, destroyOnDetach: true);
			}
		}
		if (shouldAddSinkSpotEffect)
		{
			// The countdown is per call, not per second. For example, a delay of 0.35 needs 7
			// calls, about 35 frames.
			sinkSpotDelay -= 0.05f;
			if (sinkSpotDelay <= 0f)
			{
				PlaySinkingSpotEffect();
			}
		}
		// A dropped turret sinks once the water surface is more than 1.5 above it: its die effects
		// stop, its collisions go off and heavy drag slows its fall.
		if (!sinkingTurret && (bool)turretPhysics)
		{
			SurfaceTypes.SurfaceType surfaceInfo2 = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(offTurret.transform.position);
			if (surfaceInfo2.sinkMode == UnitState.SinkState.Sink && TerrainManager.GetWaterHeight(offTurret.transform.position) + 1.5f > offTurret.transform.position.y)
			{
				Effect.DetachAndStop(walkingDieEffect);
				Effect.DetachAndStop(dieEffect);
				walkingDieEffect = null;
				dieEffect = null;
				UnitFeedbackBase.DisableCollisions(offTurret);
				turretPhysics.drag = Random.Range(10f, 25f);
				turretPhysics.angularDrag = 0.9f;
				sinkingTurret = true;
			}
		}
		if ((bool)tankSinkInWaterEffect)
		{
			if (!tankSinkInWaterEffect.IsAlive())
			{
				tankSinkInWaterEffect = null;
				return;
			}
			// Keeps the splash on the water surface until the effect dies, then drops the
			// reference.
			tankSinkInWaterEffect.transform.position = TerrainManager.AlignToSurface(unit.ServerPosition, surfaceInfo.terrain);
		}
	}

	private void PlaySinkingSpotEffect()
	{
		// Created once. It needs the owner prototype's prefab and is only reached for owned units.
		if (!sinkSpotEffect && (bool)unit.ownerUnit.prototype.feedback.watercraftSinkSpotEffectPrefab)
		{
			sinkSpotEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.ownerUnit.prototype.feedback.watercraftSinkSpotEffectPrefab, unit.transform, detachOnParentDestroy: true, destroyOnDetach: false);
		}
	}

	/// <summary>
	/// Snapshots the damage flags that ClientUpdate compares against, then refreshes wreck and
	/// attachment renderers. The engine damage effect is toggled whenever its playing state
	/// disagrees with the engine damage flag.
	/// </summary>
	protected virtual void UpdateWreckAndAttachments()
	{
		bool engineEffectPlaying = (bool)engineStatus && engineStatus.IsPlaying();
		trackDamaged = unit.state.trackDamaged;
		engineDamaged = unit.state.engineDamaged;
		gunDamaged = unit.state.gunDamaged;
		isDead = unit.isDead && !unit.isWalkingDead && !unit.IsWarship();
		UpdateWrecks(isDead, trackDamaged, engineDamaged, gunDamaged);
		UpdateAttachments(isDead, gunDamaged);
		if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Watercraft))
		{
			HideUnnecessaryElements();
		}
		if ((bool)vehicleEffectPrefabs.engineDamaged && (bool)enginePos && engineEffectPlaying != engineDamaged)
		{
			if (engineDamaged && isVisibleByVisibilitySystem && !isDead)
			{
				if (!engineStatus)
				{
					engineStatus = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.engineDamaged, enginePos, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: true, destroyIfIsOnScreen: false, pooled: true);
				}
			}
			else
			{
				Effect.DetachAndStop(engineStatus);
				engineStatus = null;
			}
		}
	}

	private void HideUnnecessaryElements()
	{
		foreach (Renderer renderer in renderers)
		{
			if ((bool)renderer && renderer.name.Contains("shipEffect_"))
			{
				renderer.enabled = false;
			}
		}
	}

	/// <summary>
	/// A "_wreck" mesh shows exactly when its category is wrecked, and its intact twin shows
	/// otherwise. For example, with tracks damaged "chain_l_wreck" shows and "chain_l" hides.
	/// Pontoons also need all wheels in water, and everything hides when the unit is not visible.
	/// </summary>
	private void UpdateWrecks(bool wreck, bool track = false, bool engine = false, bool gun = false)
	{
		foreach (Renderer current in renderers)
		{
			if (!(current == null))
			{
				bool isWreckPart = current.name.Contains("_wreck");
				bool isTrackPart = current.name.Contains("chain") || current.name.Contains("wheels");
				bool isEnginePart = current.name.Contains("engine");
				bool isGunPart = current.name.Contains("gun_01") && !current.name.Contains("turret");
				bool isPontoon = current.name.StartsWith("pontoon", StringComparison.OrdinalIgnoreCase);
				if (isPontoon)
				{
					current.enabled = isWreckPart == wreck && allWheelsInWater && isVisibleByVisibilitySystem;
				}
				else
				{
					current.enabled = isWreckPart == (wreck || (isTrackPart && track) || (isEnginePart && engine) || (isGunPart && gun)) && isVisibleByVisibilitySystem;
				}
			}
		}
		// Fortifications ruin when the vehicle wrecks or its protection hp reaches zero.
		UpdateFortificationIntegrity(wreck || unit.state.protectionHp <= 0f);
	}

	/// <summary>
	/// Shows "_Ruin" meshes exactly when wrecked. On wreck, each model is handed to the temp store
	/// and forgotten, so this happens once.
	/// </summary>
	private void UpdateFortificationIntegrity(bool wreck)
	{
		if ((bool)fortifiedBunkerInstance)
		{
			for (int i = 0; i < fortifiedBunkerRenders.Count; i++)
			{
				MeshRenderer bunkerRender = fortifiedBunkerRenders[i];
				bool isRuin = bunkerRender.name.Contains("_Ruin");
				bunkerRender.enabled = isRuin == wreck && isVisibleByVisibilitySystem;
			}
			if (wreck)
			{
				fortifiedBunkerInstance.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
				fortifiedBunkerInstance = null;
			}
		}
		if ((bool)fortifiedInstance)
		{
			for (int j = 0; j < fortifiedRenders.Count; j++)
			{
				MeshRenderer fortifiedRender = fortifiedRenders[j];
				bool isRuin2 = fortifiedRender.name.Contains("_Ruin");
				fortifiedRender.enabled = isRuin2 == wreck && isVisibleByVisibilitySystem;
			}
			if (wreck)
			{
				fortifiedInstance.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
				fortifiedInstance = null;
			}
		}
	}

	/// <summary>
	/// Caches the cosmetic flags for change detection, then toggles tagged meshes. The first
	/// matching tag wins in the order armor, elite, camo, cave cover, pontoon, and elite gun pieces
	/// also hide when the gun is damaged. Carriers are skipped after caching.
	/// </summary>
	protected virtual void UpdateAttachments(bool wreck, bool gun)
	{
		armor = unit.state.armor || unit.state.armor2;
		elite = unit.state.elite;
		camouflage = unit.state.camouflage;
		caveCover = unit.state.caveCover;
		if (unit.IsCarrier())
		{
			return;
		}
		foreach (Renderer renderer in renderers)
		{
			if ((bool)renderer)
			{
				bool isArmor = renderer.name.Contains("armor");
				bool isElite = renderer.name.Contains("elite");
				bool isCamo = renderer.name.Contains("camo");
				bool isGun = renderer.name.Contains("gun_01") && !renderer.name.Contains("turret");
				bool isCaveCover = renderer.name.Contains("cave_cover");
				bool isPontoon = renderer.name.StartsWith("pontoon", StringComparison.OrdinalIgnoreCase) && !renderer.name.Contains("_wreck");
				if (isArmor)
				{
					renderer.enabled = armor && !wreck;
				}
				else if (isElite)
				{
					if (isGun)
					{
						renderer.enabled = elite && !wreck && !gun;
					}
					else
					{
						renderer.enabled = elite && !wreck;
					}
				}
				else if (isCamo)
				{
					renderer.enabled = camouflage && !wreck;
				}
				else if (isCaveCover)
				{
					renderer.enabled = caveCover && !wreck;
				}
				else if (isPontoon)
				{
					renderer.enabled = allWheelsInWater && !wreck;
				}
			}
		}
	}

	/// <summary>
	/// A sinking wreck loses collisions and gets heavy drag, and a bogged wreck freezes. A
	/// kinematic sinking wreck is lowered by 0.5–0.8 per second and tilted 10–20° per second about
	/// a random horizontal axis. A physical wreck's speed is capped at 10.
	/// </summary>
	private void UpdateWreck()
	{
		if ((bool)kinematicRigidbody)
		{
			if (!sinkingWreck && sinking)
			{
				sinkingWreck = true;
				UnitFeedbackBase.DisableCollisions(this.gameObject);
				kinematicRigidbody.drag = Random.Range(10f, 25f);
				kinematicRigidbody.angularDrag = 0.9f;
			}
			if (bogged)
			{
				kinematicRigidbody.isKinematic = true;
			}
			if (!bogged && sinking && kinematicRigidbody.isKinematic)
			{
				if (sinkSpeed < 0f)
				{
					sinkSpeed = Random.Range(0.5f, 0.8f);
				}
				if (sinkRotateSpeed < 0f)
				{
					sinkRotateSpeed = Random.Range(10f, 20f);
				}
				if (sinkRotateAxis == Vector3.zero)
				{
					sinkRotateAxis = new Vector3(Random.Range(0f, 1f), 0f, Random.Range(0f, 1f)).normalized;
				}
				this.transform.position += Vector3.down * sinkSpeed * Time.deltaTime;
				this.transform.Rotate(sinkRotateAxis, sinkRotateSpeed * Time.deltaTime);
			}
			if (unit.prototype.feedback.physicalWreck)
			{
				Vector3 velocity = kinematicRigidbody.velocity;
				if (velocity.magnitude > 10f)
				{
					kinematicRigidbody.velocity = kinematicRigidbody.velocity.normalized * 10f;
				}
			}
		}
	}

	/// <summary>
	/// Each fortification model is active while its state is positive, and its height runs from 1.5
	/// below the offset at state 0 to the offset at state 1. For example, state 0.4 gives -0.9.
	/// </summary>
	private void UpdateFortify()
	{
		if (unit.state.protectionHp != lastProtectionHp)
		{
			if (unit.state.protectionHp <= 0f)
			{
				UpdateFortificationIntegrity(wreck: true);
			}
			lastProtectionHp = unit.state.protectionHp;
		}
		if ((bool)fortifiedBunkerInstance && unit.state.fortifiedBunkerState != lastfortifiedBunkerState)
		{
			if (unit.state.fortifiedBunkerState > 0f)
			{
				if (!fortifiedBunkerInstance.activeSelf)
				{
					fortifiedBunkerInstance.SetActive(value: true);
				}
			}
			else if (fortifiedBunkerInstance.activeSelf)
			{
				fortifiedBunkerInstance.SetActive(value: false);
			}
			Vector3 fortifiedOffset = unit.prototype.feedback.fortifiedOffset;
			fortifiedOffset.y += -1.5f + 1.5f * unit.state.fortifiedBunkerState;
			fortifiedBunkerInstance.transform.localPosition = fortifiedOffset;
			lastfortifiedBunkerState = unit.state.fortifiedBunkerState;
		}
		if ((bool)fortifiedInstance && unit.state.fortifiedState != lastfortifiedState)
		{
			if (unit.state.fortifiedState > 0f)
			{
				if (!fortifiedInstance.activeSelf)
				{
					fortifiedInstance.SetActive(value: true);
				}
			}
			else if (fortifiedInstance.activeSelf)
			{
				fortifiedInstance.SetActive(value: false);
			}
			Vector3 fortifiedOffset2 = unit.prototype.feedback.fortifiedOffset;
			fortifiedOffset2.y += -1.5f + 1.5f * unit.state.fortifiedState;
			fortifiedInstance.transform.localPosition = fortifiedOffset2;
			lastfortifiedState = unit.state.fortifiedState;
		}
	}

	/// <summary>
	/// Reacts only when the hatch opens. Closing is driven from outside through CloseHatch.
	/// </summary>
	private void UpdateHatch()
	{
		if (unit.state.hatchOpened && !hatchOpened)
		{
			PlayAnim(VehicleAnimation.OpenHatch);
			if ((bool)audioSource && (bool)hatchOpenSound)
			{
				audioSource.enabled = true;
				audioSource.PlayOneShot(hatchOpenSound);
			}
		}
		hatchOpened = unit.state.hatchOpened;
	}

	internal override void CloseHatch()
	{
		PlayAnim(VehicleAnimation.CloseHatch);
		if ((bool)audioSource && (bool)hatchCloseSound)
		{
			audioSource.enabled = true;
			audioSource.PlayOneShot(hatchCloseSound);
		}
	}

	protected override Vector3 GetUnitSpaceCenter()
	{
		return body.localPosition;
	}

	/// <summary>
	/// Seats the officer 1.2 below the hatch along its up axis, parented to it at 0.78 scale, so
	/// hatch must have been found in the hierarchy.
	/// </summary>
	internal override void UpdateOfficer(Unit crewMember, OnUpdateOfficer.Option updateOption)
	{
		if ((bool)crewMember)
		{
			crewMember.feedback.SetCrewStateInitialized(updateOption != OnUpdateOfficer.Option.RevealFromInit);
			crewMember.feedback.SetCrewMemberAnimatorController(unit.crewAnimatorController);
			crewMember.crewState = ((updateOption != OnUpdateOfficer.Option.Hide) ? UnitState.CrewState.Officer : UnitState.CrewState.OfficerHide);
			officer = crewMember;
			officer.transform.position = hatch.position - 1.2f * hatch.transform.up;
			officer.transform.rotation = hatch.transform.rotation;
			officer.transform.parent = hatch;
			float scale = 0.78f;
			officer.transform.localScale = new Vector3(scale, scale, scale);
		}
	}

	/// <summary>
	/// Acts only when the deploy state changes: it plays the matching clip and toggles the
	/// deploy-only and mobile-only parts using the previous value.
	/// </summary>
	private void UpdateDeploy()
	{
		if (deployed != unit.state.deployed)
		{
			if (deployed)
			{
				PlayAnim(VehicleAnimation.DeployClose);
			}
			else
			{
				PlayAnim(VehicleAnimation.DeployOpen);
			}
			for (int i = 0; i < deployedOnlyParts.Count; i++)
			{
				deployedOnlyParts[i].SetActive(!deployed);
			}
			for (int j = 0; j < mobileOnlyParts.Count; j++)
			{
				mobileOnlyParts[j].SetActive(deployed);
			}
		}
		deployed = unit.state.deployed;
	}

	/// <summary>
	/// Crew share one seat pose: snapped to the anchor, parented to it and scaled to 0.78.
	/// </summary>
	private void SetCrewMemberParent(Unit crewMember, Transform transform)
	{
		float scale = 0.78f;
		crewMember.transform.position = transform.position;
		crewMember.transform.rotation = transform.rotation;
		crewMember.transform.parent = transform;
		crewMember.transform.localScale = new Vector3(scale, scale, scale);
	}

	/// <summary>
	/// Seats visible crew in crew-list order. Drivers and passengers take the next free anchor.
	/// When cargo shares space and rides behind, passengers start past the cargo; for example, 2
	/// cargo units of size 3 start at seat 6.
	/// </summary>
	internal override void UpdateStoredUnits()
	{
		int passengerIndex = 0;
		int driverIndex = 0;
		int gunnerIndex = 0;
		if (unit.prototype.cargoAndPassangersShareSpace && !unit.prototype.cargoRidesInFront)
		{
			passengerIndex += unit.serverUnit.cargoManager.units.Count * unit.prototype.cargoSize;
		}
		int i = 0;
		for (int crewCount = unit.state.crewState.Length; i < crewCount; i++)
		{
			UnitState.CrewManagerState crewManagerState = unit.state.crewState[i];
			if (!crewManagerState.visible || !MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(crewManagerState.unit, out var crewMember))
			{
				continue;
			}
			crewMember.feedback.SetCrewMemberAnimatorController(unit.crewAnimatorController);
			switch (crewManagerState.seatType)
			{
			case SeatType.Passenger:
				SetCrewMemberParent(crewMember, passengers[passengerIndex].transform);
				crewMember.crewState = ((!unit.prototype.standingPassengers) ? UnitState.CrewState.PassengerSeat : UnitState.CrewState.PassengerStand);
				passengerIndex++;
				break;
			case SeatType.Driver:
				SetCrewMemberParent(crewMember, drivers[driverIndex]);
				crewMember.crewState = ((!unit.prototype.standingDriver) ? UnitState.CrewState.DriverSeat : UnitState.CrewState.DriverStand);
				driverIndex++;
				break;
			case SeatType.PrimaryGunner:
			case SeatType.Gunner:
			{
				int j = gunnerIndex;
				int count = gunners.Count;
				// This moves gunnerIndex forward past the run of empty gunner slots that starts at
				// the current index.
				for (; j < count && gunners[j] == null; j++)
				{
					if (gunners[j] == null)
					{
						gunnerIndex++;
					}
				}
				if (gunnerIndex >= gunners.Count)
				{
					break;
				}
				SetCrewMemberParent(crewMember, gunners[gunnerIndex].transform);
				ClientWeapon clientWeapon = null;
				// Walks the weapons, subtracting each one's operator count from the seat index;
				// the last weapon reached before the count goes negative is this seat's weapon.
				// For example, seat 1 with two single-operator weapons ends on weapon 1.
				int remainingSeats = gunnerIndex;
				for (int weaponIndex = 0; weaponIndex < unit.GetWeaponCount(); weaponIndex++)
				{
					if (remainingSeats < 0)
					{
						break;
					}
					ClientWeapon weapon = unit.GetWeapon(weaponIndex);
					if (weapon != null)
					{
						if (weapon.gunnerInfo.operatorCount == 0 && gunners[weaponIndex] == null)
						{
							remainingSeats--;
						}
						else
						{
							remainingSeats -= weapon.gunnerInfo.operatorCount;
						}
						if (remainingSeats < weapon.gunnerInfo.operatorCount)
						{
							clientWeapon = weapon;
						}
					}
				}
				// A heavy gun overrides every other gunner pose. Towed and mounted artillery pose
				// by position in the crew list: 0 gunner, 1 loader, then even left and odd right.
				if (unit.serverUnit.prototype.heavyGunType != 0)
				{
					crewMember.crewState = ((!crewMember.state.isUsingSelfProtection) ? UnitState.CrewState.GlaisLoader : UnitState.CrewState.GlaisSelfProtected);
				}
				else if (unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.TowedAntiTank || Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.MountedArtillery))
				{
					if (crewMember.state.isUsingSelfProtection)
					{
						crewMember.crewState = UnitState.CrewState.SelfProtection;
					}
					else if (i == 0)
					{
						crewMember.crewState = UnitState.CrewState.Gunner;
					}
					else if (i == 1)
					{
						crewMember.crewState = UnitState.CrewState.GunLoader;
					}
					else if (i % 2 == 0)
					{
						crewMember.crewState = UnitState.CrewState.GunCrewLeft;
					}
					else
					{
						crewMember.crewState = UnitState.CrewState.GunCrewRight;
					}
				}
				else if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.DiggedHole))
				{
					crewMember.crewState = UnitState.CrewState.SelfProtection;
					crewMember.state.isUsingSelfProtection = true;
				}
				else if (clientWeapon != null)
				{
					crewMember.crewState = ((!clientWeapon.gunnerInfo.standingPosition) ? UnitState.CrewState.GunnerIdle : UnitState.CrewState.GunnerIdleStanding);
				}
				else
				{
					crewMember.crewState = UnitState.CrewState.Gunner;
				}
				gunnerIndex++;
				break;
			}
			case SeatType.Commander:
				break;
			}
		}
	}

	/// <summary>
	/// Snow is hidden while a wreck effect burns.
	/// </summary>
	protected void UpdateSnow()
	{
		float snowFade = unit.state.snowLayerStrength;
		if ((bool)wreckEffect && wreckEffect.IsPlaying())
		{
			snowFade = 0f;
		}
		properties.SetFloat("_SnowFade", snowFade);
		needsToUpdateMaterialProperties = true;
	}

	/// <summary>
	/// Deep mud raises the layer toward its deep maximum and shifts the colour toward deep. Shallow
	/// mud moves the layer toward its shallow maximum from either side. Water washes the layer off
	/// and wets it. Other ground dries it and, while moving, sheds it. An empty layer resets colour
	/// and wetness.
	/// </summary>
	protected void UpdateMud()
	{
		float previousStrength = mudLayerStrength;
		float previousWetness = mudWetness;
		SurfaceTypes.TerrainType terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(this.transform.position).terrain;
		float mudIncreaseSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudIncreaseSpeed;
		float mudDecreaseSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudDecreaseSpeed;
		float mudWashOffSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudWashOffSpeed;
		float mudDryingSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudDryingSpeed;
		float mudWetteningSpeedInMud = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudWetteningSpeedInMud;
		float mudWetteningSpeedInWater = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudWetteningSpeedInWater;
		float mudColorFactorChangeSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudColorFactorChangeSpeed;
		if (terrain == SurfaceTypes.TerrainType.Mud)
		{
			if (mudLayerStrength < MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthDeep)
			{
				mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthDeep, mudIncreaseSpeed * Time.deltaTime);
			}
			mudWetness = Mathf.MoveTowards(mudWetness, 1f, mudWetteningSpeedInMud * Time.deltaTime);
			mudShallowDeepColorFactor = Mathf.MoveTowards(mudShallowDeepColorFactor, 1f, mudColorFactorChangeSpeed * Time.deltaTime);
		}
		else if (terrain == SurfaceTypes.TerrainType.ShallowMud)
		{
			if (mudLayerStrength < MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow)
			{
				mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow, mudIncreaseSpeed * Time.deltaTime);
			}
			else if (mudLayerStrength > MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow)
			{
				mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow, mudDecreaseSpeed * Time.deltaTime);
			}
			mudWetness = Mathf.MoveTowards(mudWetness, 1f, mudWetteningSpeedInMud * Time.deltaTime);
			mudShallowDeepColorFactor = Mathf.MoveTowards(mudShallowDeepColorFactor, 0f, mudColorFactorChangeSpeed * Time.deltaTime);
		}
		else if (TerrainTypeHelper.IsWater(terrain))
		{
			if (mudLayerStrength > 0f)
			{
				mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, 0f, mudWashOffSpeed * Time.deltaTime);
				mudWetness = Mathf.MoveTowards(mudWetness, 1f, mudWetteningSpeedInWater * Time.deltaTime);
			}
		}
		else if (mudLayerStrength > 0f)
		{
			if (unit.state.currentDriverState.IsValid() && unit.state.currentDriverState.isMoving)
			{
				mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, 0f, mudDecreaseSpeed * Time.deltaTime);
			}
			mudWetness = Mathf.MoveTowards(mudWetness, 0f, mudDryingSpeed * Time.deltaTime);
		}
		if (Mathf.Approximately(mudLayerStrength, 0f))
		{
			mudShallowDeepColorFactor = 0.5f;
			mudWetness = 1f;
		}
		// Any non-zero layer re-uploads every frame, because the body's world-to-local matrix
		// changes as the vehicle moves.
		if (mudLayerStrength != previousStrength || mudLayerStrength != 0f || mudWetness != previousWetness)
		{
			Vector3 localPosition = body.localPosition;
			// Moves body to the unit origin for a moment, so the matrix is measured from there,
			// then restores it.
			body.position = this.transform.position;
			properties.SetMatrix("_WorldToLocal", body.transform.worldToLocalMatrix);
			body.localPosition = localPosition;
			Color color = Color.Lerp(MonoBehaviourSingletonEditMode<WeatherControl>.Instance.shallowMudColor, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.deepMudColor, mudShallowDeepColorFactor);
			properties.SetFloat("_MudLayerStrength", mudLayerStrength);
			// Curves wetness as (w − 1)³ + 1. For example, 0.5 becomes 0.875, so the surface looks
			// wet for longer as it dries.
			properties.SetFloat("_MudWetness", Mathf.Pow(mudWetness - 1f, 3f) + 1f);
			properties.SetFloat("_MudLayerScale", unit.prototype.feedback.sinkScale);
			properties.SetColor("_MudColor", color);
			needsToUpdateMaterialProperties = true;
		}
	}

	protected void UpdateMaterialPropertyBlockVehicle()
	{
		foreach (Renderer renderer in renderers)
		{
			if ((bool)renderer)
			{
				renderer.SetPropertyBlock(properties);
			}
		}
		needsToUpdateMaterialProperties = false;
	}

	/// <summary>
	/// Left empty so that only UpdateMaterialPropertyBlockVehicle writes the property block.
	/// </summary>
	protected override void UpdateMaterialPropertyBlock()
	{
	}

	protected override void UpdateMaterialPropertyBlockPaused()
	{
		UpdateMaterialPropertyBlockVehicle();
	}

	/// <summary>
	/// When the shared switch turns on, this vehicle lights up after its own toggle time. When it
	/// turns off, the lights stay on until that time. Stealthed, abandoned, dead or unseen vehicles
	/// stay dark.
	/// </summary>
	protected void UpdateLights()
	{
		if ((vehicleLightsOn && vehicleLightToggleTime < Time.time) || (!vehicleLightsOn && vehicleLightToggleTime > Time.time))
		{
			if (isVisibleByVisibilitySystem && !isDead && !unit.IsInStealth() && !unit.IsAbandoned())
			{
				SetLights(on: true);
			}
			else
			{
				SetLights(on: false);
			}
		}
		else
		{
			SetLights(on: false);
		}
	}

	/// <summary>
	/// Touches the light objects only when the state changes.
	/// </summary>
	protected void SetLights(bool on)
	{
		if (vehicleLightOn != on)
		{
			vehicleLightOn = on;
			using (List<Light>.Enumerator enumerator = headLights.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					enumerator.Current.gameObject.SetActive(on);
				}
			}
			using List<Light>.Enumerator enumerator2 = tailLights.GetEnumerator();
			while (enumerator2.MoveNext())
			{
				enumerator2.Current.gameObject.SetActive(on);
			}
		}
	}

	public void SetLightsIn(bool on, float duration)
	{
		vehicleLightsOn = on;
		// Each vehicle picks a random moment within the duration, so a group switches its lights
		// over time. The flag itself is global.
		vehicleLightToggleTime = Random.Range(Time.time, Time.time + duration);
	}

	/// <summary>
	/// Heard but unseen requires being alive, moving, having a wheel or track voice, not being
	/// visible, and the server allowing the local player to hear it.
	/// </summary>
	internal bool SoundApparent()
	{
		if (unit.state.isDead)
		{
			return false;
		}
		bool makesNoise = unit.state.currentDriverState.velocity.sqrMagnitude > 0f && ((unit.prototype.feedback.voiceCategory & VoiceCategory.Wheels) != 0 || (unit.prototype.feedback.voiceCategory & VoiceCategory.Tracks) != 0);
		return !isVisibleByVisibilitySystem && makesNoise && unit.serverUnit.CanBeHeardForFeedback(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
	}

	internal override void OnActivated()
	{
		PlayAnim(currentAnimation);
	}

	internal override void OnDeactivated()
	{
		MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(soundFeedbackDecal);
	}

	protected override void UpdateUI()
	{
		base.UpdateUI();
		UpdateSoundObject();
	}

	/// <summary>
	/// Shows a sound decal over enemy vehicles that are heard but unseen. It fades in at 1 per
	/// second to 0.8, and fades out at 3 per second once seen or 0.4 per second otherwise; for
	/// example, 0.8 to zero while still unseen takes 2 s. It uses unscaled time, and the local
	/// player's own units never get one.
	/// </summary>
	private void UpdateSoundObject()
	{
		if (unit.IsWatercraft())
		{
			return;
		}
		if (soundFeedbackDecal != null)
		{
			soundFeedbackDecal.enabled = GameplaySettings.hearingFeedbacksEnabled && MetaGameSingleton<InGameUI>.instance.canvas.enabled && !MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode;
		}
		if (MonoBehaviourSingleton<GameLogic>.instance.localPlayer == unit.state.player)
		{
			if (soundFeedbackDecal != null)
			{
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(soundFeedbackDecal);
				soundFeedbackDecal = null;
				soundFeedbackAlpha = 0f;
			}
			return;
		}
		bool soundApparent = SoundApparent();
		if (soundApparent)
		{
			needsToUpdateTransforms = true;
		}
		if (!soundApparent)
		{
			if (soundFeedbackDecal != null)
			{
				if (soundFeedbackAlpha > 0f)
				{
					if (isVisibleByVisibilitySystem)
					{
						soundFeedbackAlpha -= 3f * Time.unscaledDeltaTime;
					}
					else
					{
						soundFeedbackAlpha -= 0.4f * Time.unscaledDeltaTime;
					}
					if (soundFeedbackAlpha < 0f)
					{
						soundFeedbackAlpha = 0f;
					}
					soundFeedbackDecal.opacity = soundFeedbackAlpha;
					soundFeedbackDecal.desaturation = soundFeedbackAlpha / maxSoundFeedbackAlpha;
					soundFeedbackDecal.position = unit.transform.position;
					soundFeedbackDecal.rotation = Kite.Angle.FromDegrees(MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
				}
				else
				{
					MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(soundFeedbackDecal);
					soundFeedbackDecal = null;
				}
			}
		}
		else
		{
			if (soundFeedbackDecal == null)
			{
				if ((unit.prototype.feedback.voiceCategory & VoiceCategory.Tracks) != 0)
				{
					soundFeedbackDecal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(MetaGameSingleton<InGameUI>.instance.tankSoundMaterial, base.transform.position, Kite.Angle.Zero, 2.5f, hangAround: false, 120f, temporal: false, isEnemyDecal: true);
				}
				else
				{
					soundFeedbackDecal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(MetaGameSingleton<InGameUI>.instance.truckSoundMaterial, base.transform.position, Kite.Angle.Zero, 2.5f, hangAround: false, 120f, temporal: false, isEnemyDecal: true);
				}
			}
			soundFeedbackDecal.position = unit.transform.position;
			soundFeedbackDecal.rotation = Kite.Angle.FromDegrees(MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
			if (soundFeedbackAlpha < maxSoundFeedbackAlpha)
			{
				soundFeedbackAlpha += 1f * Time.unscaledDeltaTime;
				if (soundFeedbackAlpha > maxSoundFeedbackAlpha)
				{
					soundFeedbackAlpha = maxSoundFeedbackAlpha;
				}
				soundFeedbackDecal.opacity = soundFeedbackAlpha;
				soundFeedbackDecal.desaturation = 1f;
			}
		}
	}

	/// <summary>
	/// Tracked so BeforeDestroy can stop effects whose owner never removed them.
	/// </summary>
	internal Effect AddTargetEffect(GameObject effectPrototype, Transform attachPoint)
	{
		Effect effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(effectPrototype, attachPoint, detachOnParentDestroy: true, destroyOnDetach: false, destroyWhenCameraIsFarAway: false);
		targetEffects.Add(effect);
		return effect;
	}

	internal void RemoveTargetEffect(Effect effect)
	{
		if ((bool)effect)
		{
			targetEffects.Remove(effect);
			Effect.DetachAndStop(effect);
		}
	}

	private void UpdateTrample()
	{
		// Flattens grass in a circle of 0.65 × the prototype's trample radius around the server
		// position.
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.TrampleGrasses(unit.ServerPosition, unit.ServerRotation * Vector3.forward, unit.prototype.trampleRadius * 0.65f, 0.9f, impact: false);
	}

	/// <summary>
	/// Only armor and vehicles crack ice, once per 4 units of travel (squared distance 16). Crack
	/// size = (0.5·s + 0.5) × unitSize × 2 for armor or 1.5 otherwise, where s = 1 −
	/// timeToIceBreak/5. For example, armor size 6 at time 2.5 gives 9.
	/// </summary>
	private void UpdateIceCrack()
	{
		if (unit.GetUnitType() != UnitType.Armor && unit.GetUnitType() != UnitType.Vehicle)
		{
			return;
		}
		Vector3 offset = base.transform.position - lastIceCrackPosition;
		if (offset.sqrMagnitude > 16f)
		{
			if (lastIceCrackPosition != Vector3.zero)
			{
				bool onIce = false;
				foreach (Ice ice in MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ices)
				{
					Vector3 position = base.transform.position;
					position.y = ice.transform.position.y;
					if (ice.IsPositionOnIce(position))
					{
						onIce = true;
						break;
					}
				}
				if (onIce)
				{
					// A sinking unit uses strength 0, which gives the smallest crack.
					float crackStrength = ((unit.state.sinkState != UnitState.SinkState.Sink) ? (1f - unit.state.timeToIceBreak / 5f) : 0f);
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.AddIceCrack(base.transform.position, (0.5f * crackStrength + 0.5f) * unit.prototype.unitSize * ((unit.GetUnitType() != UnitType.Armor) ? 1.5f : 2f));
				}
			}
			lastIceCrackPosition = base.transform.position;
		}
	}

	/// <summary>
	/// Maps throttle feedback from -0.5..1.2 onto 0..1. For example, 0.35 gives 0.5; an engine at
	/// -0.5 or below gives 0.
	/// </summary>
	private void UpdatePropellers()
	{
		float referenceSpeed = 0f;
		if (throttleFeedback > -0.5f)
		{
			referenceSpeed = Mathf.InverseLerp(-0.5f, 1.2f, throttleFeedback);
		}
		UpdatePropellers(referenceSpeed, false);
	}

	/// <summary>
	/// Speed rises at the acceleration rate and falls faster for later propellers (factor 1 +
	/// 0.7·i). Slow or wrecked propellers show the solid mesh spinning at speed in degrees per
	/// second, or only the wreck mesh scaled by propellerMinSpeedScale. Fast ones show the blur
	/// mesh spinning at a quarter rate. Each propeller is expected to have a "_blend" renderer.
	/// </summary>
	protected void UpdatePropellers(float referenceSpeed, bool wreck)
	{
		referenceSpeed *= propellerSpeedScale;
		int i = 0;
		int count = propellers.Count;
		while (i < count)
		{
			Propeller propeller = propellers[i];
			if (referenceSpeed > propeller.speed)
			{
				propeller.speed = Mathf.MoveTowards(propeller.speed, referenceSpeed, propellerAcceleration * Time.deltaTime);
			}
			else
			{
				propeller.speed = Mathf.MoveTowards(propeller.speed, referenceSpeed, propellerDeceleration * (1f + (float)i * 0.7f) * Time.deltaTime);
			}
			if (!isVisibleByVisibilitySystem)
			{
				propeller.renderer_blend.enabled = false;
				propeller.renderer.enabled = false;
			}
			else if (propeller.speed <= propellerMinSpeed || wreck)
			{
				propeller.renderer_blend.enabled = false;
				propeller.renderer.enabled = !(propeller.renderer_wreck != null && propeller.renderer_wreck.enabled);
				if (propeller.speed > 0f)
				{
					if ((bool)propeller.renderer_wreck && propeller.renderer_wreck.enabled)
					{
						Kite.Angle angle = Kite.Angle.FromDegrees(Time.deltaTime * propeller.speed * propeller.direction * propellerMinSpeedScale);
						propeller.propeller.localRotation *= Quaternion.AngleAxis(angle.degrees, Vector3.forward);
					}
					else
					{
						Kite.Angle angle2 = Kite.Angle.FromDegrees(Time.deltaTime * propeller.speed * propeller.direction);
						propeller.propeller.localRotation *= Quaternion.AngleAxis(angle2.degrees, Vector3.forward);
					}
				}
			}
			else
			{
				propeller.renderer_blend.enabled = true;
				propeller.renderer.enabled = false;
				Kite.Angle angle3 = Kite.Angle.FromDegrees(Time.deltaTime * propeller.speed * propeller.direction * propellerBlendSpeedScale);
				propeller.propeller.localRotation *= Quaternion.AngleAxis(angle3.degrees, Vector3.forward);
			}
			i++;
		}
	}
}
