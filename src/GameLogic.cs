/*
 * Runs the game simulation as a fixed 20-frames-per-second server step, either from Update or on a
 * dedicated server thread, and hands each finished frame to the client side through a three-slot
 * ring of unit states and event lists guarded by clientServerUpdateLock. ServerStart builds server
 * units, players, prototype tables, locations, splines and unit groups from the loaded scene
 * before the first step. ServerUpdate then advances players, AI, missions, groups, projectiles,
 * units, physics, visibility, reinforcements and air-support cooldowns in a fixed order. Update
 * drains every published slot in order, pointing client units at that slot's states and
 * dispatching its events, then runs ClientUpdate for the client-side systems. Save and load stop
 * the server thread, capture or restore a GameState snapshot through the serializer rules set up
 * in InitSerializer, and rebuild all client units from server state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Kite;
using Kite.Physics2D;
using KiteExternal;
using KiteSerializer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class GameLogic : MonoBehaviourSingleton<GameLogic>
{
	/// <summary>
	/// Counts down a reinforcement request in server frames; ServerUpdateReinforcements ticks it
	/// once per ServerUpdate and calls CallReinforcements when it expires.
	/// </summary>
	internal class ServerReinforcementCountdown
	{
		internal int countdown;

		internal UnitGroup reinforcementGroup;

		internal TeamId reinforcedTeam;

		internal ServerReinforcementCountdown(UnitGroup group, TeamId team)
		{
			reinforcementGroup = group;
			// The delay is in seconds and becomes server frames: a delay of 30 gives 30 * 20 = 600
			// frames. A delay of zero or less expires on the first Tick.
			countdown = group.reinforcementDelay * GameLogic.serverFPS;
			reinforcedTeam = team;
		}

		/// <summary>
		/// Decrements once per server frame and reports expiry; it returns true on the frame the
		/// count reaches zero and on every later call.
		/// </summary>
		internal bool Tick()
		{
			countdown--;
			return countdown <= 0;
		}
	}

	/// <summary>
	/// Marks an air-support type as on cooldown for one player; while an instance sits in
	/// airSupportCountdowns, HasAirSupportCooldown returns true for that player and type.
	/// </summary>
	internal class AirSupportCountdown
	{
		internal int countdown;

		internal Player callerPlayer;

		internal AircraftType type;

		internal AirSupportCountdown(Player player, AircraftType type, int delay)
		{
			// Seconds become frames, so a delay of 5 keeps the cooldown for 100 server frames.
			countdown = delay * GameLogic.serverFPS;
			callerPlayer = player;
			this.type = type;
		}

		internal bool Tick()
		{
			countdown--;
			return countdown <= 0;
		}
	}

	/// <summary>
	/// Per-slot data in the three-entry serverStates ring: the events raised while a server frame
	/// writes into this slot, dispatched and cleared by Update once the client reads the slot.
	/// </summary>
	private class ServerState
	{
		internal readonly List<ServerEvent> events = new List<ServerEvent>();
	}

	/// <summary>
	/// Snapshot handed to SaveGameSerializer: CalculateGameStateToSave fills it with references to
	/// the live server collections and with scene values, and LoadGame copies them back field by
	/// field.
	/// </summary>
	private class GameState
	{
		internal List<Player> players;

		internal List<ServerUnit> activeServerUnits;

		internal Dictionary<int, ServerUnit> unitsByIndex;

		internal int nextUnitIdx;

		internal Dictionary<string, UnitGroup> unitGroups;

		internal List<BuildingGroup> buildingGroups;

		internal List<ServerProjectile> serverProjectiles;

		internal List<MovementGroup> movementGroups;

		internal UnitProximitySystem proximitySystem;

		internal UnitGrid unitGrid;

		internal StatisticsSystem statisticsSystem;

		internal List<ServerUnit> hugeUnits = new List<ServerUnit>();

		internal List<ServerUnit> airborneUnit = new List<ServerUnit>();

		internal bool isEasyMode;

		internal Mission mission;

		internal MissionHelper missionHelper;

		internal int levelLimits;

		internal float cameraZoom;

		internal float cameraYaw;

		internal Vec2 cameraPosition;

		internal int frameCount;

		/// <summary>
		/// Saved so the four-entry ServerTransform ring resumes at the same position; LoadGame
		/// derives the read index from it.
		/// </summary>
		internal int serverTransform_serverWriteTo;

		/// <summary>
		/// One integrity value per prop, in prop-map order; LoadGame restores them by index.
		/// </summary>
		internal float[] propIntegrities;

		internal Location[] locations;

		internal WeatherControl.State weatherState;

		internal List<TerrainManager.IceTrampleEvent> iceTrampleEvents;

		internal bool vehicleLightsOn;

		internal Kite.Physics2D.World physicsWorld;
	}

	/// <summary>
	/// Tracks an ongoing contact between two client units for sound and effect feedback; longevity
	/// is refreshed on each contact and counted down per client frame by UpdateCollisionFeedbacks.
	/// </summary>
	private class UnitCollision
	{
		internal Unit unit1;

		internal Unit unit2;

		internal float longevity;

		internal Effect creakEffect;
	}

	/// <summary>
	/// One result of IntersectTargets; the unit intersection helpers in this class fill hitPoint
	/// and hitUnit.
	/// </summary>
	public struct IntersectHit
	{
		public Vector3 hitPoint;

		public ServerUnit hitUnit;

		public PropObject propObject;
	}

	/// <summary>
	/// Identity of the player on this machine; GetLocalPlayer and the skirmish AI setup resolve the
	/// local team through it.
	/// </summary>
	public PlayerId localPlayer;

	/// <summary>
	/// Number of non-neutral players counted in ServerStart; reinforcement lists scale their unit
	/// counts with it through GetLimitedCount.
	/// </summary>
	internal int playerCount;

	/// <summary>
	/// Running index behind GetNextGroupUpdateOffset; reset to zero just before the level's unit
	/// groups are registered.
	/// </summary>
	private int groupUpdateOffsetCounter;

	/// <summary>
	/// Extra frames added to the multiplayer start countdown: 90 frames are 4.5 seconds at 20
	/// frames per second.
	/// </summary>
	internal const int additionalCountdownFrames = 90;

	/// <summary>
	/// Set by the first ServerUpdate that gets past the pause, finish and packet checks.
	/// </summary>
	internal bool canStartCountDownProcess;

	internal bool countDownProcessStarted;
	internal bool countDownProecessEnded;

	internal bool isEasyMode;

	/// <summary>
	/// Personnel limit per player; zero or less turns the limit checks off.
	/// </summary>
	internal int unitCountLimit;

	[HideInInspector]
	public bool isCustomMap;

	/// <summary>
	/// Component of the mod's mission type added by InitializeMod. Its ServerStart and ServerUpdate
	/// are found by reflection and invoked with no arguments, so they must take no parameters.
	/// </summary>
	private Component modMission;

	private MethodInfo modMissionServerStart;
	private MethodInfo modMissionServerUpdate;

	[Transient]
	public SkirmishEventManager skirmishEventManager;

	internal UnitProximitySystem proximitySystem;

	internal UnitGrid unitGrid;

	internal GameObject unitStore;

	internal GameObject buildingStore;

	internal GameObject bridgeStore;

	internal GameObject tempStore;

	internal GameObject design;

	/// <summary>
	/// Profiler sections for the client-side frame, timed around each subsystem call in Update and
	/// ClientUpdate.
	/// </summary>
	static Profiler.Section profileSwapUnitStateBuffers = new Profiler.Section("GameLogic.SwapUnitStateBuffers", Profiler.Frame.Client);

	static Profiler.Section profileDispatchEvents = new Profiler.Section("GameLogic.DispatchEvents", Profiler.Frame.Client);

	static Profiler.Section profileClientUpdate = new Profiler.Section("GameLogic.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileUnitFeedbackClientUpdateWhenPaused = new Profiler.Section("UnitFeedbackBase.ClientUpdateWhenPaused", Profiler.Frame.Client);

	static Profiler.Section profileClientUpdateProjectiles = new Profiler.Section("GameLogic.ClientUpdate_Projectiles", Profiler.Frame.Client);

	static Profiler.Section profileClientUpdateUnits = new Profiler.Section("GameLogic.ClientUpdate_Units", Profiler.Frame.Client);

	static Profiler.Section profileUnitClientUpdate = new Profiler.Section("Unit.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileDecalManagerClientUpdate = new Profiler.Section("DecalManager.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileTrackMarkManagerClientUpdate = new Profiler.Section("TrackMarkManager.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileTerrainManagerClientUpdate = new Profiler.Section("TerrainManager.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileVisibilitySystemClientUpdate = new Profiler.Section("VisibilitySystem.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileEffectSystemClientUpdate = new Profiler.Section("EffectSystem.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileWeatherControlClientUpdate = new Profiler.Section("WeatherControl.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileFireManagerClientUpdate = new Profiler.Section("ClientFireManager.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileFlockManagerClientUpdate = new Profiler.Section("FlockManager.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileVoiceSystemClientUpdate = new Profiler.Section("VoiceSystem.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileSoundContainerClientUpdate = new Profiler.Section("SoundContainer.ClientUpdate", Profiler.Frame.Client);

	static Profiler.Section profileSoundPoolClientUpdate = new Profiler.Section("SoundPool.ClientUpdate", Profiler.Frame.Client);

	/// <summary>
	/// Profiler sections for the server-side frame, timed inside ServerUpdate.
	/// </summary>
	static Profiler.Section profileServerUpdate = new Profiler.Section("GameLogic.ServerUpdate", Profiler.Frame.Server);

	static Profiler.Section profileUnitServerUpdate = new Profiler.Section("ServerUnit.ServerUpdate", Profiler.Frame.Server);

	static Profiler.Section profileCalculateChecksum = new Profiler.Section("GameLogic.CalculateChecksum", Profiler.Frame.Server);

	static Profiler.Section profileProximitySystemServerUpdate = new Profiler.Section("ProximitySystem.ServerUpdate", Profiler.Frame.Server);

	static Profiler.Section profileVisibilitySystemServerUpdate = new Profiler.Section("VisibilitySystem.ServerUpdate", Profiler.Frame.Server);

	static Profiler.Section profileLocationServerUpdate = new Profiler.Section("Location.ServerUpdate", Profiler.Frame.Server);

	static Profiler.Section profileMissionServerUpdate = new Profiler.Section("Mission.ServerUpdate", Profiler.Frame.Server);

	internal DebployableUnitBlockHandler deployableUnitBlockHandler = new DebployableUnitBlockHandler();

	/// <summary>
	/// Client units whose GameObject is active; ClientUpdate calls each of them every frame.
	/// </summary>
	internal List<Unit> activeClientUnits = new List<Unit>();

	/// <summary>
	/// Client units the player can currently control; a unit joins when activated and leaves on
	/// deactivation unless its owner is a controllable building.
	/// </summary>
	internal List<Unit> controllableClientUnits = new List<Unit>();

	/// <summary>
	/// Server units updated each frame; destroyed entries are pruned twice per ServerUpdate.
	/// </summary>
	internal List<ServerUnit> activeServerUnits = new List<ServerUnit>();

	/// <summary>
	/// Units with a nonzero hugeUnitRadius; IntersectHugeUnits tests them from this list.
	/// </summary>
	internal List<ServerUnit> hugeUnits = new List<ServerUnit>();

	/// <summary>
	/// Units with an airborneDetectionRadius that are not huge units; OnServerUnitActivated puts a
	/// unit in at most one of the two lists.
	/// </summary>
	internal List<ServerUnit> airborneUnits = new List<ServerUnit>();

	/// <summary>
	/// Every server unit created, active or not, keyed by unitIdx; ServerUpdate copies each one's
	/// state into the write slot.
	/// </summary>
	internal Dictionary<int, ServerUnit> unitsByIndex = new Dictionary<int, ServerUnit>();

	/// <summary>
	/// Client unit for each server unitIdx; Update points every entry at the state slot being read.
	/// </summary>
	internal Dictionary<int, Unit> clientUnitByIndex = new Dictionary<int, Unit>();

	internal HashSet<Unit> selectedClientUnits = new HashSet<Unit>();

	/// <summary>
	/// Next unitIdx to hand out; it starts at 1, so 0 never names a unit.
	/// </summary>
	private int nextUnitIdx = 1;

	public Dictionary<string, UnitGroup> unitGroups = new Dictionary<string, UnitGroup>();

	internal List<BuildingGroup> buildingGroups = new List<BuildingGroup>();

	/// <summary>
	/// Level locations by name; with duplicate names the first one found is kept.
	/// </summary>
	internal Dictionary<string, Location> locations = new Dictionary<string, Location>();

	internal List<Player> players = new List<Player>();

	internal List<ServerProjectile> serverProjectiles = new List<ServerProjectile>();

	internal List<ClientProjectile> clientProjectiles = new List<ClientProjectile>();

	/// <summary>
	/// Named paths from the design object; splines whose name starts with Cave_ go to caves
	/// instead.
	/// </summary>
	internal Dictionary<string, SplineData> splines = new Dictionary<string, SplineData>();

	internal List<Spline> caves = new List<Spline>();

	/// <summary>
	/// Equal to int.MaxValue until ServerStart sets it, so isCountingDown holds until then.
	/// </summary>
	internal int endCountDownFrame = 2147483647;

	/// <summary>
	/// Fixed simulation rate; serverFrameTime below is its reciprocal in seconds.
	/// </summary>
	internal const int serverFPS = 20;

	internal const float serverFrameTime = 0.05f;

	// The length of one server tick in seconds, for the physics springs that integrate per tick.
	internal const float staticTickLengthSeconds = serverFrameTime;

	/// <summary>
	/// Stopwatch ticks per second, cached in ServerStart; all frame scheduling is done in these
	/// ticks.
	/// </summary>
	private long stopwatchFrequency;

	/// <summary>
	/// Stopwatch timestamp at which the next server frame is due; the client reads it under
	/// clientServerUpdateLock to derive clientInterpolation.
	/// </summary>
	private long nextServerUpdateTime;

	/// <summary>
	/// Fraction of a server frame left before the next update is due, 0 when it is due or overdue;
	/// recomputed every Update.
	/// </summary>
	internal float clientInterpolation;

	/// <summary>
	/// Number of completed server frames; advanced at the end of each ServerUpdate and the basis of
	/// every server-time value.
	/// </summary>
	internal int frameCount = 0;

	/// <summary>
	/// CRC of units, projectiles and random state taken at the start of the latest server frame.
	/// </summary>
	private uint currentCheckSum;

	internal bool isGameFinished;

	internal VoiceSystem voiceSystem;

	internal ServerFireManager serverFireManager;

	/// <summary>
	/// initialized guards the one-time ServerStart call in Update; initializedSucceeded is set only
	/// after ServerStart returns, so an exception during start leaves every later Update returning
	/// early.
	/// </summary>
	private bool initialized;

	internal bool initializedSucceeded;

	public DamageSystemPrototype damageSystemPrototype;

	public FeedbackPrototype feedbackPrototype;

	public AIPrototype aiPrototype;

	public MultiplayerPrototype multiplayerPrototype;

	public FlockSystemPrototype flockSystemPrototype;

	public SkirmishOrderPrototype skirmishOrderPrototype;

	public bool alwaysShowBuildingStatus;

	public bool enableIslandDetectorPathfinder;

	[Transient]
	public List<SkirmishAI> skirmishAIs = new List<SkirmishAI>();

	public PathDriver2.PredictionPool predictionPool = new PathDriver2.PredictionPool();

	internal GroupCommandQueue groupCommandQueue = new GroupCommandQueue();

	internal List<MovementGroup> movementGroups = new List<MovementGroup>();

	public SkirmishAI PlayerSkirmishAI { get ; private set; }

	// Speed of the simulation, Default is 1
	internal int gameSpeed = 1;

	/// <summary>
	/// Update frames to skip before ServerStart runs: with the default of 1, the server starts on
	/// the second eligible Update.
	/// </summary>
	internal int startGameDelay = 1;

	private List<ServerReinforcementCountdown> reinforcements = new List<ServerReinforcementCountdown>();

	private List<AirSupportCountdown> airSupportCountdowns = new List<AirSupportCountdown>();

	/// <summary>
	/// True while frameCount is below endCountDownFrame, e.g. for frames 0 to 289 with a 10-second
	/// multiplayer start time.
	/// </summary>
	internal bool isCountingDown
	{
		get { return frameCount < endCountDownFrame; }
	}

	/// <summary>
	/// Simulated seconds: 1200 frames give 60 seconds, whatever the gameSpeed or wall-clock time.
	/// </summary>
	internal float elapsedTime
	{
		get { return frameCount * GameLogic.serverFrameTime; }
	}

	internal static float serverTime
	{
		get { return instance.elapsedTime; }
	}

	internal ServerDebugDraw debugDraw = new ServerDebugDraw();

	/// <summary>
	/// Guards the hand-off between server and client: the ring indices, nextServerUpdateTime and
	/// the publishing in PostServerUpdate change under it on the threaded path.
	/// </summary>
	private readonly object clientServerUpdateLock = new object();

	/// <summary>
	/// Three slots let the server write one frame while the client reads another and a third
	/// finished frame waits; ServerUpdate writes slot (serverWritten + 1) % 3 and Update steps
	/// clientReadFrom toward serverWritten.
	/// </summary>
	private readonly ServerState[] serverStates = {
		new ServerState(),
		new ServerState(),
		new ServerState()
	};

	/// <summary>
	/// Slot the current server frame writes into, or -1 between frames; AddEvent dispatches at once
	/// when it is -1.
	/// </summary>
	private int serverWriteTo = -1;

	/// <summary>
	/// Slot whose unit states and events the client consumed last.
	/// </summary>
	private int clientReadFrom;

	/// <summary>
	/// Slot of the most recently finished server frame, published by PostServerUpdate.
	/// </summary>
	private int serverWritten;

	// Server thread. There can only be one thread that runs the server update, all units and systems are updated in sequence.
	private Thread serverThread;
	/// <summary>
	/// Volatile because the server thread reads both flags while the main thread writes them.
	/// </summary>
	private volatile bool multiThreadedServerUpdateEnabled;
	private volatile bool serverUpdateShutdownThreadFlag;

	/// <summary>
	/// Prototype tables filled in ServerStart; the serializer providers use them to resolve saved
	/// names back to assets.
	/// </summary>
	private Dictionary<string, UnitPrototype> unitPrototypesByName = new Dictionary<string, UnitPrototype>();

	private Dictionary<string, WeaponPrototype> weaponPrototypesByName = new Dictionary<string, WeaponPrototype>();

	/// <summary>
	/// Fallback for saved weapon names: when a name is not in weaponPrototypesByName, the provider
	/// in InitSerializer looks up the mapped name instead.
	/// </summary>
	private static Dictionary<string, string> weaponNameConverter = new Dictionary<string, string>()
	{
		{"47mm_L32_SA35", "47mm_L32_SA35(CharB1)"},
		{"47mm_L43_KPUV_vz_38", "47mm_L43_KPUVvz38(PzJagerI)"},
		{"37mm_L48_UV_vz_38", "37mm_L48_UVvz38(Pz38t)"},
		{"75mm_CHAR_B1", "75mm_ABS_SA35(CharB1)"},
		{"25mm_L77_Panhard_178", "25mm_L77_SA35(Panhard178)"},
		{"QF-2-pounder", "40mm_L52_QF2pdr(ATG)"},
		{"TankMG_Bren", "HalfTrackMG_Bren"},
		{"TankMG_Degtyaryov", "HalfTrackMG_Degtyaryov"},
		{"TankMG_1919Browning", "HalfTrackMG_M1919Browning"},
		{"TankMG_MG42", "HalfTrackMG_MG42"},
		{"40mm_L60_Bofors", "40mm_L50_Bofors_AA"}
	};

	/// <summary>
	/// Reused for every checksum; CalculateChecksum resets it first.
	/// </summary>
	private readonly CrcCalculator crcCalculator = new CrcCalculator();

	internal int randomSeed;

	internal bool autotestEnabled;

	/// <summary>
	/// Golden-ratio conjugate, about 0.618; stepping by it modulo 1 spreads unit groups evenly over
	/// the AI update slots.
	/// </summary>
	private float additiveRecurrenceFactor = (Mathf.Sqrt(5f) - 1f) * 0.5f;

	private Kite.Physics2D.World _physicsWorld;

	private const float MaxColliderRadius = 4; // HACK: Arbitrary hand tuned constant

	/// <summary>
	/// Created on first access; CalculateGameStateToSave reads _physicsWorld directly, so a world
	/// never used is saved as null rather than created.
	/// </summary>
	internal Kite.Physics2D.World physicsWorld
	{
		get
		{
			if (_physicsWorld == null)
				_physicsWorld = new Kite.Physics2D.World();
			return _physicsWorld;
		}
	}

	/// <summary>
	/// Builds the whole server side from the loaded scene. The order matters: unit creation needs
	/// the prototype tables and server models, and the module and crew passes need every level unit
	/// registered first.
	/// </summary>
	private void ServerStart()
	{
		Utils.LogMemoryUsage("GameLogic.ServerStart_Begin");
		CheckAutoTestEnabled();

		if (MultiplayerPrototype.instance != null)
		{
			// Multiplayer start countdown in frames, e.g. 10 seconds give 10 * 20 + 90 = 290;
			// without a multiplayer prototype the countdown is over from the start.
			endCountDownFrame = MultiplayerPrototype.instance.secondsInStartTime * GameLogic.serverFPS + GameLogic.additionalCountdownFrames;
		}
		else
		{
			endCountDownFrame = 0;
		}

		if(Multiplayer.instance.IsMultiplayerGame)
		{
			// Multiplayer games share the lobby seed so every peer's ServerRandom produces the
			// same sequence, which CalculateChecksum covers.
			randomSeed = Multiplayer.instance.lobbySettings.seed;
		}
		else
		{
			if (MetaGameSingleton<DebugMainMenu>.instance && MetaGameSingleton<DebugMainMenu>.instance.useSeed)
			{
				randomSeed = MetaGameSingleton<DebugMainMenu>.instance.seed;
			}
			else
			{
				// The cast to int keeps only the low 32 bits of the tick count; any resulting
				// value serves as a seed.
				randomSeed = (int)DateTime.Now.Ticks;
			}
			Multiplayer.instance.lobbySettings.gameType = GameType.Normal;
		}

		// Starts the four-entry ServerTransform ring with writing one entry ahead of reading;
		// PostServerUpdate advances the write index modulo 4.
		ServerTransform.serverWriteTo = 2;
		ServerTransform.clientReadFrom = 1;

		if (autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.InitDifficulty();
		}

		if (MetaGameSingleton<MetaGame>.instance.currentChallenge == Challenge.Story)
		{
			// Story missions take easy mode from the saved progress of the current mission; other
			// modes leave the field unchanged.
			isEasyMode = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int) MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected;
		}
		InitGraphicsSettings();
		gameObject.AddComponent<StatisticsSystem>();

		Multiplayer.instance.ServerStart();
		VisibilitySystem.Instance.ServerStart();
		TerrainManager.Instance.ServerStart();
		if (Ocean.Instance)
		{
			Ocean.Instance.ServerStart();
		}
		// Created after TerrainManager and Ocean start and before the visibility system's
		// post-terrain step.
		proximitySystem = new UnitProximitySystem();
		unitGrid = new UnitGrid();
		VisibilitySystem.Instance.ServerStartAfterTerrainManager();
		LevelLimits.Instance.ServerStart();

		// Seeded before any system below can draw from ServerRandom.
		ServerRandom.SetSeed(randomSeed);
		CommandQueue.instance.ServerStart();
		SkillSystem.instance.InitDefaultSkills();
		serverFireManager = new ServerFireManager();
		serverFireManager.ServerStart();

		// Each store holds one category of scene units and is created empty when the scene lacks
		// it; OnUnitCreate parents new units under the matching store.
		unitStore = GameObject.Find("UnitStore");
		if (!unitStore)
		{
			unitStore = new GameObject("UnitStore");
		}

		buildingStore = GameObject.Find("BuildingStore");
		if (!buildingStore)
		{
			buildingStore = new GameObject("BuildingStore");
		}

		bridgeStore = GameObject.Find("BridgeStore");
		if (!bridgeStore)
		{
			bridgeStore = new GameObject("BridgeStore");
		}

		tempStore = GameObject.Find("TempStore");
		if (!tempStore)
		{
			tempStore = new GameObject("TempStore");
		}

		CameraControl.instance.ClientStart();
		ClientFireManager.instance.ClientStart();

		Profiler.BeginSample("GameLogic.Start - Init VoiceLibrary");
		VoiceLibrary.instance.PrepareVoiceLibrary();
		voiceSystem = GetComponent<VoiceSystem>();
		voiceSystem.ClientStart();
		Profiler.EndSample();

		FlockManager.instance.ClientStart();
		design = Mission.instance.gameObject;

		Profiler.BeginSample("GameLogic.Start - Add Units");

		// Old skirmish tests create players up to Player4, other games up to Player1;
		// OnCreatePlayer fills every index up to the requested one.
		if (MissionHelper.IsOldSkirmishTest())
		{
			OnCreatePlayer(PlayerId.Player4);
		}
		else
		{
			OnCreatePlayer(PlayerId.Player1);
		}

		VehicleFeedback.vehicleLightsOn = false;

		// Counts the non-neutral players that exist at this point; players added later for level
		// units are not included.
		foreach (Player p in players)
		{
			if (p.control != Player.ControlType.Neutral)
			{
				playerCount++;
			}
		}

		// Make prototype lookup table
		foreach (UnitPrototype unitPrototype in Resources.FindObjectsOfTypeAll<UnitPrototype>())
		{
			// Prototypes flagged for modding only are skipped entirely: they get no lookup entry
			// and no server model.
			if (unitPrototype.isUsedOnlyForModding)
			{
				continue;
			}

			unitPrototype.prototypeName = unitPrototype.name;

			// A duplicate name throws inside Add and is swallowed, so the first prototype with a
			// name keeps the entry while the duplicate still gets a server model below.
			try
			{
				unitPrototypesByName.Add(unitPrototype.name, unitPrototype);
			}
			catch
			{
			}
			// Picks the server model from the skeleton's feedback component; the tests run in
			// order and the first match wins, so a component matching more than one type gets the
			// earlier model.
			UnitFeedbackBase feedback = unitPrototype.unitSkeleton.GetComponent<UnitFeedbackBase>();
			if (feedback is AircraftFeedback)
			{
				unitPrototype.serverModel = new AircraftServerModel();
			}
			else if (feedback is WatercraftFeedback)
			{
				unitPrototype.serverModel = new WatercraftServerModel();
			}
			else if (feedback is BridgeFeedback)
			{
				unitPrototype.serverModel = new BridgeServerModel();
			}
			else if (feedback is VehicleFeedback)
			{
				unitPrototype.serverModel = new VehicleServerModel();
			}
			else if (feedback is BuildingFeedback)
			{
				unitPrototype.serverModel = new BuildingServerModel();
			}
			else if (feedback is InfantryFeedback)
			{
				unitPrototype.serverModel = new InfantryServerModel();
			}
			else if (feedback is ExplosiveFeedback)
			{
				// Explosives split on the AquaticObject flag.
				if (Utils.HasFlag(unitPrototype.auxType, AuxiliaryType.AquaticObject))
				{
					unitPrototype.serverModel = new AquaticObjectServerModel();
				}
				else
				{
					unitPrototype.serverModel = new MinimalServerModel();
				}
			}
			else if (feedback is DummyFeedback)
			{
				unitPrototype.serverModel = new MinimalServerModel();
			}
			else if (feedback is ZeppelinFeedback)
			{
				unitPrototype.serverModel = new MinimalServerModel();
			}
			unitPrototype.serverModel.InitModel(unitPrototype);
		}

		// Make weapon prototype lookup table
		foreach (WeaponPrototype weaponPrototype in Resources.FindObjectsOfTypeAll<WeaponPrototype>())
		{
			// Init runs for every weapon prototype, duplicates included; only the first of a name
			// is registered and later ones are logged.
			weaponPrototype.Init();
			if (weaponPrototypesByName.ContainsKey(weaponPrototype.name))
			{
				Debug.LogErrorFormat("Weapon prototype already exists with name: {0}", weaponPrototype.name);
			}
			else
			{
				weaponPrototypesByName.Add(weaponPrototype.name, weaponPrototype);
			}
		}

		// Collects every level unit from the three stores so the later passes can run over all of
		// them together.
		List<Unit> allUnits = new List<Unit>();

		// Create server state for units initialized on level
		foreach (Unit unit in unitStore.GetComponentsInChildren<Unit>(true))
		{
			// Extends the players list to this unit's owner before its server unit is created.
			OnCreatePlayer(unit.state.player);
			// Units and bridges start from their transform position and yaw; buildings start as
			// composites from their GameObject.
			unit.serverUnit = CreateServerUnitInternal(unit.prototype, unit.name, unit.state, unit.transform.position, unit.transform.eulerAngles.y);
			allUnits.Add(unit);
		}
		foreach (Unit unit in buildingStore.GetComponentsInChildren<Unit>(true))
		{
			OnCreatePlayer(unit.state.player);
			unit.serverUnit = CreateCompositeServerUnitInternal(unit.gameObject, unit.prototype, unit.name, unit.state);
			allUnits.Add(unit);
		}
		foreach (Unit unit in bridgeStore.GetComponentsInChildren<Unit>(true))
		{
			OnCreatePlayer(unit.state.player);
			unit.serverUnit = CreateServerUnitInternal(unit.prototype, unit.name, unit.state, unit.transform.position, unit.transform.eulerAngles.y);
			allUnits.Add(unit);
		}
		// Bridge composites are finished in a second pass, after every bridge has a server unit.
		foreach (Unit unit in bridgeStore.GetComponentsInChildren<Unit>(true))
		{
			if (unit.serverUnit != null && unit.serverUnit.serverModel != null)
				unit.serverUnit.serverModel.PostServerStartComposite(unit.gameObject);
		}

		// Create injected client states
		foreach (Unit unit in allUnits)
		{
			// Infantry placed as a child of another unit starts inactive; the crew pass further
			// down loads it into the parent.
			bool hasOwner = unit.gameObject.transform.parent && unit.gameObject.transform.parent.GetComponent<Unit>();
			if (hasOwner && unit.gameObject.activeSelf && unit.serverUnit.IsInfantry())
			{
				unit.gameObject.SetActive(false);
			}

			// Zeppelins have to be disabled in certain modes
			if (unit.IsZeppelin() && !unit.IsOperationalInCurrentGameMode())
			{
				unit.gameObject.SetActive(false);
			}

			RegisterClientUnitInternal(unit);

			// Units still active after the checks above join both active lists; the isActive test
			// keeps a unit from being added twice.
			if (unit.gameObject.activeSelf && !unit.serverUnit.isActive)
			{
				OnServerUnitActivated(unit.serverUnit);
				OnClientUnitActivated(unit);
				unit.serverUnit.isActive = true;
			}
		}

		// Create modules
		foreach (Unit unit in allUnits)
		{
			// Runs after the registration pass, so every unit already has its client unit and
			// server state.
			if(unit && unit.serverUnit != null && unit.serverUnit.moduleManager != null)
			{
				unit.serverUnit.moduleManager.CreateDefaultModules();
			}
		}

		// Inject crews to vehicles (after starting all client units to get the parent loaded)
		foreach (Unit unit in allUnits)
		{
			// A child unit goes into its parent as crew if it is infantry, as a module if its
			// prototype carries the Module or TargetableModule flag, and as cargo otherwise.
			if (unit.gameObject.transform.parent)
			{
				Unit parentUnit = unit.gameObject.transform.parent.GetComponent<Unit>();
				if (parentUnit)
				{
					if (unit.serverUnit.IsInfantry())
							parentUnit.serverUnit.crewManager.AddUnitAndSendNotification(unit.serverUnit);
					else if (Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.Module | AuxiliaryType.TargetableModule))
						parentUnit.serverUnit.moduleManager.AddModule(unit.serverUnit);
					else
						parentUnit.serverUnit.cargoManager.AddUnit(unit.serverUnit);
				}
			}
		}

		Profiler.EndSample();

		Profiler.BeginSample("GameLogic.Start - Locations and Unit Groups");

		// Locations, splines and groups come from the mission's GameObject; without it they stay
		// empty.
		if (design)
		{
			// Init locations
			int locationIndex = 0;
			foreach (Location location in design.GetComponentsInChildren<Location>())
			{
				if (locations.ContainsKey(location.name))
				{
					Debug.LogWarning("locations.ContainsKey " + location.name);
				}
				else
				{
					locations.Add(location.name, location);
					location.ServerStart();
					// Each active location gets its own bit: the first active one 1, the second 2,
					// the third 4, up to 64 active locations in the ulong mask.
					if (location.activeLocation)
					{
						if (locationIndex >= 64)
						{
							Debug.LogError("Found too many active locations!");
							Debug.Break();
						}
						location.locationMask = 1ul << (locationIndex);
						locationIndex++;
					}
				}
			}

			foreach (Spline spline in design.GetComponentsInChildren<Spline>())
			{
				if (splines.ContainsKey(spline.name))
				{
					Debug.Log("Spline name duplicate: " + spline.name);
				}
				else
				{
					// Ordinal comparison keeps the prefix test independent of culture.
					if (spline.name.StartsWith("Cave_", StringComparison.Ordinal))
					{
						caves.Add(spline);
					}
					else
					{
						splines.Add(spline.name, spline.data);
					}
					// ServerStart runs for caves and paths alike, but not for a spline whose name
					// is a duplicate.
					spline.ServerStart();
				}
			}

			// Reset so GetNextGroupUpdateOffset hands out offsets from zero for this level.
			groupUpdateOffsetCounter = 0;
			foreach (UnitGroup group in unitStore.GetComponentsInChildren<UnitGroup>())
			{
				// Only groups under the unit store are checked for being enabled; building and
				// bridge groups are registered regardless.
				if (!group.enabled)
				{
					Debug.Log("UnitGroup '" + group.gameObject.name + "' is not enabled!");
				}
				else if (unitGroups.ContainsKey(group.name))
				{
					Debug.Log("UnitGroup name duplicate: " + group.name);
				}
				else
				{
					// AddUnitGroup also places the group in an AI update slot.
					AddUnitGroup(group.name, group);
				}
			}

			foreach (UnitGroup group in buildingStore.GetComponentsInChildren<UnitGroup>())
			{
				if (unitGroups.ContainsKey(group.name))
				{
					Debug.Log("UnitGroup name duplicate: " + group.name);
				}
				else
				{
					AddUnitGroup(group.name, group);
				}
			}

			foreach (UnitGroup group in bridgeStore.GetComponentsInChildren<UnitGroup>())
			{
				if (unitGroups.ContainsKey(group.name))
				{
					Debug.Log("UnitGroup name duplicate: " + group.name);
				}
				else
				{
					AddUnitGroup(group.name, group);
				}
			}

			// All groups start before the mission, and reinforcement groups are set up only after
			// the mission's ServerStart.
			foreach (UnitGroup group in unitGroups.Values)
			{
				group.ServerStart();
			}

			// Register missions
			Mission.instance.ServerStart();
			if (autotestEnabled)
			{
				MonoBehaviourSingleton<MissionTest>.instance.ServerStart();
			}

			foreach (UnitGroup group in unitGroups.Values)
			{
				group.ServerStartReinforcementGroup();
			}

			if (modMission != null && modMissionServerStart != null)
			{
				// Invoked with no arguments after the built-in mission has started.
				modMissionServerStart.Invoke(modMission, null);
			}
		}

		Profiler.EndSample();

		foreach (SkirmishAI skirmishAI in skirmishAIs)
		{
			skirmishAI.ServerStart();
		}

		if (MetaGameSingleton<MetaGame>.instance.autoTestState ==
		    AutoTestState.SkirmishTest)
		{
			SkirmishAutoTestManager.OnMultiplayerGameStarted();
		}

		// A zero schedule lies in the past, so the first server frame runs without waiting.
		stopwatchFrequency = Stopwatch.Frequency;
		nextServerUpdateTime = 0L;

		// A game being loaded from a save keeps the server off the thread here; LoadGame switches
		// the thread on once the state is restored.
		if (!MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
			SwitchMultiThreadedUpdate();

		foreach (Unit unit in allUnits)
		{
			// Runs last, after crews and cargo have been injected into their vehicles.
			unit.state.resources.SetInfantryMaxExtraEquipment();
		}

		Utils.LogMemoryUsage("GameLogic.ServerStart_End");
	}

	/// <summary>
	/// Automated mission tests run only when a MissionTest instance exists and the meta game is in
	/// mission-test mode.
	/// </summary>
	private void CheckAutoTestEnabled()
	{
		autotestEnabled = MonoBehaviourSingleton<MissionTest>.instance &&
		                  MetaGameSingleton<MetaGame>.instance.autoTestState ==
		                  AutoTestState.MissionTest;
	}

	/// <summary>
	/// Applies render scale, shadow quality and water shader from the graphics settings. Shadow
	/// detail 0 selects hard shadows and 1 to 3 soft ones; any other value leaves the light's
	/// setting unchanged.
	/// </summary>
	void InitGraphicsSettings()
	{
		MainCamera mainCamera = GameObject.FindObjectOfType<MainCamera>();
		if (mainCamera)
		{
			mainCamera.renderScale = GraphicsSettings.renderScale;
		}

		if (Sunlight.Instance)
		{
			switch (GraphicsSettings.shadowDetail)
			{
				case 0:
					Sunlight.Instance.light.shadows = LightShadows.Hard;
					break;
				case 1:
				case 2:
				case 3:
					Sunlight.Instance.light.shadows = LightShadows.Soft;
					break;
			}
		}
		else
		{
			// Without a Sunlight instance the light is looked up by its GameObject name.
			GameObject sunlight = GameObject.Find("Directional light");
			if (sunlight)
			{
				Light lightComponent = sunlight.GetComponent<Light>();
				if (lightComponent)
				{
					switch (GraphicsSettings.shadowDetail)
					{
						case 0:
							lightComponent.shadows = LightShadows.Hard;
							break;
						case 1:
						case 2:
						case 3:
							lightComponent.shadows = LightShadows.Soft;
							break;
					}
				}
				else
				{
					Debug.LogError("No light component on the Directional light GameObject", sunlight);
				}
			}
			else
			{
				Debug.LogError("No GameObject named Directional light found!");
			}
		}

		Water[] waters = GameObject.FindObjectsOfType<Water>();
		foreach (Water water in waters)
		{
			// Water detail above 0 selects the refracting shader.
			water.material.shader = GraphicsSettings.waterDetail > 0 ? TerrainManager.Instance.waterShader : TerrainManager.Instance.waterShaderNoRefractions;
		}
	}

	internal bool IsMultiThreadedUpdateEnabled()
	{
		return multiThreadedServerUpdateEnabled;
	}

	/// <summary>
	/// Toggles between running ServerUpdate on the dedicated thread and running it from Update;
	/// while the flag is set, Update skips its own server loop and only consumes published frames.
	/// </summary>
	internal void SwitchMultiThreadedUpdate()
	{
		if (multiThreadedServerUpdateEnabled)
		{
			multiThreadedServerUpdateEnabled = false;
			StopServerThread();
		}
		else
		{
			multiThreadedServerUpdateEnabled = true;
			StartServerThread();
		}
	}

	/// <summary>
	/// The profiler mode changes with the server thread stopped, and the thread restarts only if
	/// threaded mode was on.
	/// </summary>
	internal void CycleProfileMode()
	{
		if (multiThreadedServerUpdateEnabled)
		{
			StopServerThread();
		}

		Profiler.CycleProfileMode();
		ProfilerUI.instance.Reset();
		ProfilerUI.instance.enabled = Profiler.Enabled;

		if (multiThreadedServerUpdateEnabled)
		{
			StartServerThread();
		}
	}

	// Update is called once per frame
	void Update ()
	{
		// The server starts once, after startGameDelay eligible frames, and only when a MetaGame
		// exists and has not disabled server start.
		if (!initialized && MetaGameSingleton<MetaGame>.instance && !MetaGameSingleton<MetaGame>.instance.isServerStartDisabled)
		{
			if (startGameDelay > 0)
			{
				startGameDelay--;
				return;
			}
			initialized = true;

			ServerStart();
			initializedSucceeded = true;
		}

		if (!initializedSucceeded)
		{
			return;
		}

		// Frame length in stopwatch ticks shrinks with gameSpeed: at 10,000,000 ticks per second
		// it is 500,000 ticks at speed 1 and 250,000 at speed 2.
		long now = Stopwatch.GetTimestamp();
		long serverFrameTime = stopwatchFrequency / GameLogic.serverFPS / gameSpeed;

        if (!multiThreadedServerUpdateEnabled)
        {
		    // Caps catch-up at a tenth of a second: a schedule further behind is pulled to now
		    // minus 0.1 s, so at speed 1 at most two frames run in this Update.
		    if (nextServerUpdateTime <= now - stopwatchFrequency / 10)
            {
                nextServerUpdateTime = now - stopwatchFrequency / 10;
            }

            // Runs server frames until the schedule passes now; a frame that did not run, such as
            // when paused or waiting for packets, resets the schedule to now, which ends the loop.
            while (now > nextServerUpdateTime)
            {
                bool posted = ServerUpdate();

				Profiler.FrameEnd(Profiler.Frame.Server);
                
				if (posted)
                {
                    PostServerUpdate();
                    nextServerUpdateTime += serverFrameTime;
                }
                else
                {
                    nextServerUpdateTime = now;
                }
            }
        }

	    // Drains published frames one slot at a time so each frame's events are dispatched in
	    // order, even when the server got more than one frame ahead.
	    while (true)
	    {
	        lock (clientServerUpdateLock)
	        {
	            long postLastFramePostTime = nextServerUpdateTime;
	            // Example: with a 500,000-tick frame and the next update 125,000 ticks away, the
	            // interpolation is 0.25.
	            clientInterpolation = postLastFramePostTime <= now
	                ? 0.0f
	                : (postLastFramePostTime - now) / (float)serverFrameTime;

	            // Stops once the client has caught up with the latest finished frame.
	            if (clientReadFrom == serverWritten)
	            {
	                break;
	            }

	            // The state ring has three entries and the transform ring four, hence modulo 3
	            // here and a mask of 3 for the transform index.
	            clientReadFrom = (clientReadFrom + 1) % 3;
		        ServerTransform.clientReadFrom = (ServerTransform.clientReadFrom + 1) & 3;
	        }

			// Runs outside the lock: in threaded mode the server never writes the slot the client
			// reads, because ServerUpdate waits while its write slot equals clientReadFrom.
			profileSwapUnitStateBuffers.Begin();
			foreach (var pair in clientUnitByIndex)
			{
				Unit unit = pair.Value;
				unit.state = unit.serverUnit.serverUnitStates[clientReadFrom];
			}
			profileSwapUnitStateBuffers.End();

			profileDispatchEvents.Begin();
			// Events run on the main thread in the order the server added them, then the list is
			// cleared so the slot can be reused.
			List<ServerEvent> events = serverStates[clientReadFrom].events;
			foreach (ServerEvent ev in events)
			{
				ev.Dispatch();
			}
			events.Clear();
			profileDispatchEvents.End();
	    }

	    ClientUpdate();

		Profiler.FrameEnd(Profiler.Frame.Client);
	}

	/// <summary>
	/// Per-frame client work. While paused only unit feedback, decals and track marks in their
	/// paused variants plus the weather run, and the method returns before the shader time globals
	/// and debug drawing.
	/// </summary>
	private void ClientUpdate()
	{
		profileClientUpdate.Begin();

		// Drops projectiles destroyed or deleted since the last frame before any are updated.
		clientProjectiles.RemoveAll(item => item == null || item.isDestroyed);

		if (MetaGameSingleton<MetaGame>.instance.isPaused)
		{
			for (int i = 0, iMax = activeClientUnits.Count; i < iMax; i++)
			{
				profileUnitFeedbackClientUpdateWhenPaused.Begin();
				activeClientUnits[i].feedback.ClientUpdateWhenPaused();
				profileUnitFeedbackClientUpdateWhenPaused.End();
			}

			profileDecalManagerClientUpdate.Begin();
			DecalManager.Instance.ClientUpdateWhenPaused();
			profileDecalManagerClientUpdate.End();

			profileTrackMarkManagerClientUpdate.Begin();
			TrackMarkManager.instance.ClientUpdateWhenPaused();
			profileTrackMarkManagerClientUpdate.End();

			profileWeatherControlClientUpdate.Begin();
			WeatherControl.Instance.ClientUpdate();
			profileWeatherControlClientUpdate.End();

			profileClientUpdate.End();
			return;
		}
		else
		{
			profileClientUpdateProjectiles.Begin();
			for (int i = 0, iMax = clientProjectiles.Count; i < iMax; i++)
			{
				clientProjectiles[i].ClientUpdate();
			}
			profileClientUpdateProjectiles.End();

			profileClientUpdateUnits.Begin();
			for (int i = 0, iMax = activeClientUnits.Count; i < iMax; i++)
			{
				profileUnitClientUpdate.Begin();
				activeClientUnits[i].ClientUpdate();
				profileUnitClientUpdate.End();
			}
			profileClientUpdateUnits.End();

			profileDecalManagerClientUpdate.Begin();
			DecalManager.Instance.ClientUpdate();
			profileDecalManagerClientUpdate.End();

			profileTrackMarkManagerClientUpdate.Begin();
			TrackMarkManager.instance.ClientUpdate();
			profileTrackMarkManagerClientUpdate.End();

			profileTerrainManagerClientUpdate.Begin();
			TerrainManager.Instance.ClientUpdate();
			profileTerrainManagerClientUpdate.End();

			profileVisibilitySystemClientUpdate.Begin();
			VisibilitySystem.Instance.ClientUpdate();
			profileVisibilitySystemClientUpdate.End();

			profileEffectSystemClientUpdate.Begin();
			EffectSystem.instance.ClientUpdate();
			profileEffectSystemClientUpdate.End();

			profileWeatherControlClientUpdate.Begin();
			WeatherControl.Instance.ClientUpdate();
			profileWeatherControlClientUpdate.End();

			profileFireManagerClientUpdate.Begin();
			ClientFireManager.instance.ClientUpdate();
			profileFireManagerClientUpdate.End();

			profileFlockManagerClientUpdate.Begin();
			FlockManager.instance.ClientUpdate();
			profileFlockManagerClientUpdate.End();

			// Collision feedback fades with client frame time, so it advances only while unpaused.
			UpdateCollisionFeedbacks();

			profileVoiceSystemClientUpdate.Begin();
			voiceSystem.ClientUpdate();
			profileVoiceSystemClientUpdate.End();

			profileSoundContainerClientUpdate.Begin();
			SoundContainer.ClientUpdate();
			profileSoundContainerClientUpdate.End();

		    profileSoundPoolClientUpdate.Begin();
		    SoundPool.instance.ClientUpdate();
		    profileSoundPoolClientUpdate.End();
        }

		// Server time in seconds for shaders, e.g. 200 frames give 10.
		Shader.SetGlobalFloat("_ServerTime", frameCount * GameLogic.serverFrameTime);
		Shader.SetGlobalFloat("_ClientTime", Time.time);

		debugDraw.ClientUpdate();
		profileClientUpdate.End();
	}

	//-------------------------------------------------------------------------
	//                            UNIT FUNCTIONS
	//-------------------------------------------------------------------------

	// Queue an event for the client, or dispatch it immediately outside of a server update
	internal void AddEvent(ServerEvent ev)
	{
		// Inside a frame the event joins the write slot's list and reaches the client only after
		// PostServerUpdate publishes the slot and Update reads it.
		if (serverWriteTo < 0)
		{
			ev.Dispatch();
		}
		else
		{
			serverStates[serverWriteTo].events.Add(ev);
		}
	}

	// Create a unit on the server
	internal ServerUnit CreateUnit(UnitPrototype proto, Vector3 pos, Quaternion rot, PlayerId player)
	{
		// Creates and activates a unit mid-game with default ammo and crew; the unit is named
		// after its prototype, and the OnCreateUnitEvent reaches the client through the event
		// queue.
		ServerUnit serverUnit = CreateServerUnitInternal(proto, proto.prototypeName, new UnitState(), pos, rot.eulerAngles.y);
		// Makes sure the owner exists; after frame 0 a missing player is created through a queued
		// event.
		AuthenticatePlayer(player);
		serverUnit.state.player = player;
		serverUnit.state.resources.SetDefaultAmmo();
		OnServerUnitActivated(serverUnit);
		serverUnit.isActive = true;
		serverUnit.AddEvent(new OnCreateUnitEvent());
		
		serverUnit.CreateDefaultCrew();
		SkillSystem.instance.UnitCreated(serverUnit);
		return serverUnit;
	}

	/// <summary>
	/// Client side of unit creation: instantiates the prototype's skeleton at the server pose,
	/// files it under the store for its kind, binds it to the server unit and to the slot the
	/// client is reading, and activates it only when asked.
	/// </summary>
	internal void OnUnitCreate(ServerUnit serverUnit, bool active)
	{
		UnitPrototype unitPrototype = serverUnit.prototype;

		// Instantiate the object
		GameObject instantiatedObject = Object.Instantiate(unitPrototype.unitSkeleton, serverUnit.ServerPosition, serverUnit.ServerRotation);

		if (unitPrototype.IsBuilding())
		{
			instantiatedObject.transform.parent = buildingStore.transform;
		}
		else if (unitPrototype.IsBridgeOrObstacle())
		{
			instantiatedObject.transform.parent = bridgeStore.transform;
		}
		else
		{
			instantiatedObject.transform.parent = unitStore.transform;
		}

		instantiatedObject.name = serverUnit.name;

		Unit unit = instantiatedObject.GetComponent<Unit>();
		unit.prototype = unitPrototype;
		unit.serverUnit = serverUnit;
		unit.state = serverUnit.serverUnitStates[clientReadFrom];

		// Deactivated before RegisterClientUnitInternal calls ClientStart, so an inactive unit
		// starts inactive.
		if (!active)
		{
			instantiatedObject.SetActive(false);
		}

		RegisterClientUnitInternal(unit);

		if (active)
		{
			OnClientUnitActivated(unit);
		}
	}

	/// <summary>
	/// Checksum of the state at the start of the frame: living units, live projectiles and the
	/// random generator state, in list order, so peers with the same state and the same order get
	/// the same CRC.
	/// </summary>
	private void CalculateChecksum()
	{
		crcCalculator.Reset();
		for (int i = 0; i < activeServerUnits.Count; i++)
		{
			if (!activeServerUnits[i].IsFunctionallyDead())
				activeServerUnits[i].AddToChecksum(crcCalculator);
		}
		for (int i = 0; i < serverProjectiles.Count; i++)
		{
			if (!serverProjectiles[i].isDead)
				serverProjectiles[i].AddToChecksum(crcCalculator);
		}
		ServerRandom.AddToChecksum(crcCalculator);
		currentCheckSum = crcCalculator.Crc;
	}

	internal void ConsistencyLog(ServerUnit unit, string text)
	{
		// Use this to debug game state's de-synchronization
	}

	internal uint GetCurrentCheckSum()
	{
		return currentCheckSum;
	}

	/// <summary>
	/// Server thread loop. An exception in ServerUpdate is logged and the frame is still published.
	/// When a frame ran early, the thread sleeps until it is due and advances the schedule by one
	/// frame; when it ran late or did not run, the schedule restarts one frame from now.
	/// </summary>
	private void ServerThread()
	{
		while (!serverUpdateShutdownThreadFlag)
		{
			bool posted;
			try
			{
				posted = ServerUpdate();
				Profiler.FrameEnd(Profiler.Frame.Server);
			}
			catch (Exception ex)
			{
				Debug.LogError("ServerUpdateThread " + ex);
				posted = true;
			}

			long now = Stopwatch.GetTimestamp();
			long serverFrameTime = stopwatchFrequency / GameLogic.serverFPS / gameSpeed;
			if (posted && now < nextServerUpdateTime)
			{
				// Converts the remaining ticks to milliseconds, e.g. 250,000 ticks at 10,000,000
				// per second are 25 ms.
				Thread.Sleep((int) ((nextServerUpdateTime - now) * 1000L / stopwatchFrequency));

				// Publishing happens under the lock so Update sees the schedule and serverWritten
				// change together.
				lock (clientServerUpdateLock)
				{
					nextServerUpdateTime += serverFrameTime;
					PostServerUpdate();
				}
			}
			else
			{
				lock (clientServerUpdateLock)
				{
					nextServerUpdateTime = now + serverFrameTime;
					if (posted)
					{
						PostServerUpdate();
					}
				}
			}
		}
	}

	private void StartServerThread()
	{
		serverThread = new Thread(ServerThread);
		serverThread.Name = "Server Thread";
		serverThread.Start();
	}

	/// <summary>
	/// Signals the loop, waits for it to finish its current frame, then clears the flag so a later
	/// StartServerThread can run.
	/// </summary>
	private void StopServerThread()
	{
		if (serverThread != null)
		{
			serverUpdateShutdownThreadFlag = true;
			serverThread.Join();
			serverThread = null;
			serverUpdateShutdownThreadFlag = false;
		}
	}

	/// <summary>
	/// Used on quit and destroy: sets the shutdown flag, tries a hard abort, then waits for the
	/// thread.
	/// </summary>
	private void AbortServerThread()
	{
		if (serverThread != null)
		{
			serverUpdateShutdownThreadFlag = true;
			try
			{
				serverThread.Abort();
			}
			catch (PlatformNotSupportedException)
			{
				// This runtime cannot abort a thread: the flag set above ends the thread's loop, and Join waits for it.
			}
			serverThread.Join();
		}
	}

	/// <summary>
	/// Stops the server thread before tearing down effects and UI, and detaches every player's
	/// skirmish AI.
	/// </summary>
	internal void LevelExit()
	{
		StopServerThread();
		EffectSystem.instance.Shutdown();
		ObjectiveUI.instance.LevelExit();
		InGameUI.instance.LevelExit();

		players.ForEach(p => p.SkirmishAI = null);
	}

	private void OnApplicationQuit()
	{
		// Reports the end of a multiplayer session before the server thread is aborted.
		Multiplayer.instance.ReportMultiplayerEnd(AnalyticsMultiplayerFinished.ApplicationQuit);
		AbortServerThread();
		EffectSystem.instance.Shutdown();
	}

	public void OnDestroy()
	{
		AbortServerThread();
		base.OnDestroy();
	}

	/// <summary>
	/// The alternative projectile system is used in multiplayer, in the Addon4 and Addon2 campaign
	/// packs, and in bonus missions.
	/// </summary>
	internal static bool IsAlternativeProjectileSystemEnabled()
	{
		return Multiplayer.instance.IsMultiplayerGame ||
			MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4 ||
			MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon2 ||
			GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission);
	}

	internal static bool IsAlternativeProjectileSystemForGrenadeEnabled()
	{
		return MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4;
	}

	/// <summary>
	/// Runs one server frame into the next ring slot. Returns false without advancing when
	/// quitting, paused, finished after the countdown, waiting for packets or shutting down;
	/// callers publish the slot with PostServerUpdate only when it returns true.
	/// </summary>
	private bool ServerUpdate()
	{
		// A finished game keeps stepping only while the end countdown runs.
		if (MetaGame.isQuittingToTitle || 
		    MetaGameSingleton<MetaGame>.instance.isPaused ||
			isGameFinished && !isCountingDown)
		{
			return false;
		}

		if(!MonoBehaviourSingleton<CommandQueue>.instance.IsEveryPacketReceived())
		{
			// Wait until every packet arrived
			return false;
		}

		if(!canStartCountDownProcess)
		{
			canStartCountDownProcess = true;
		}

		profileServerUpdate.Begin();

		// Example: with serverWritten 2 the frame writes slot 0. In threaded mode it waits in 5 ms
		// steps while the client still reads that slot, so the server stays at most two finished
		// frames ahead.
		serverWriteTo = (serverWritten + 1) % 3;
		if (multiThreadedServerUpdateEnabled)
		{
			while (true)
			{
				if (serverUpdateShutdownThreadFlag)
				{
					return false;
				}
				lock (clientServerUpdateLock)
				{
					if (serverWriteTo != clientReadFrom)
					{
						break;
					}
				}
				Thread.Sleep(5);
			}
		}

		// Every unit, active or not, starts the frame from a copy of its last state in the write
		// slot, leaving the slot the client reads untouched.
		foreach (ServerUnit unit in unitsByIndex.Values)
		{
			unit.state.CopyTo(unit.serverUnitStates[serverWriteTo]);
			unit.state = unit.serverUnitStates[serverWriteTo];
		}

		debugDraw.StartServerFrame();

		profileCalculateChecksum.Begin();
		// Taken before any update, so it describes the state the previous frame ended with.
		CalculateChecksum();
		profileCalculateChecksum.End();

		profileProximitySystemServerUpdate.Begin();
		proximitySystem.ServerUpdate();
		profileProximitySystemServerUpdate.End();

		// Personnel counts are rebuilt before the players update.
		UpdatePlayerUnitCounts();
		for (int i = 0; i < players.Count; i++)
		{
			players[i].ServerUpdate();
		}
		foreach (SkirmishAI skirmishAI in skirmishAIs)
		{
			skirmishAI.ServerUpdate();
		}

		// Update both individual units and unit groups for movement
		ServerUpdateGroupMovements();

		CommandQueue.instance.ServerUpdate();

		profileMissionServerUpdate.Begin();
		if (modMission != null && modMissionServerUpdate != null)
		{
			modMissionServerUpdate.Invoke(modMission, null);
		}
		Mission.instance.ServerUpdate();

		// Prunes units destroyed by commands and mission logic before locations, groups and units
		// run.
		activeServerUnits.RemoveAll(item => item.isDestroyed);
		hugeUnits.RemoveAll(item => item.isDestroyed);
		airborneUnits.RemoveAll(item => item.isDestroyed);
		profileMissionServerUpdate.End();

		if (autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.ServerUpdate();
		}

		// Update locations
		profileLocationServerUpdate.Begin();
		foreach (Location location in locations.Values)
		{
			location.ServerUpdate();
		}
		profileLocationServerUpdate.End();

		foreach (UnitGroup group in unitGroups.Values)
		{
			if(group)
			{
				group.ServerUpdate();
			}
		}

		// Only the groups in this frame's slot run their AI: with 40 slots each group runs once
		// every 40 frames, two seconds at 20 frames per second.
		if (groupUpdateSlotsInitialized)
		{
			var groupUpdateSlot = unitGroupUpdateSlots[frameCount % unitGroupUpdateSlotCount];
			foreach (UnitGroup group in groupUpdateSlot)
			{
				group.ServerUpdateAI();
			}
		}

		foreach (BuildingGroup group in buildingGroups)
		{
			group.ServerUpdate();
		}

		// The count is taken once, so projectiles spawned during this loop first update next
		// frame.
		for (int i = 0, iMax = serverProjectiles.Count; i < iMax; i++)
		{
			serverProjectiles[i].ServerUpdate();
		}
		serverProjectiles.RemoveAll(item => item.isDead);
		serverFireManager.ServerUpdate();

		// Update all units
		for (int i = 0; i < activeServerUnits.Count; i++)
		{
			// The count is re-read on each pass, so units activated during the loop are appended
			// and updated in this same frame; only master updaters run.
			ServerUnit unit = activeServerUnits[i];
			if (!unit.isDestroyed && unit.IsMasterUpdater())
			{
				profileUnitServerUpdate.Begin();
				unit.ServerUpdate();
				profileUnitServerUpdate.End();
			}
		}

		// Update physics on naval levels
		if (TerrainManager.Instance.isNavalLevel)
		{
			// Naval levels step the 2D physics world once per frame after the unit updates, then
			// give each master updater a post-physics pass.
			physicsWorld.UpdateOneFrame(serverFrameTime, GameLogic.instance.frameCount);
			for (int i = 0; i < activeServerUnits.Count; i++)
			{
				ServerUnit unit = activeServerUnits[i];
				if (!unit.isDestroyed && unit.IsMasterUpdater())
				{
					profileUnitServerUpdate.Begin();
					unit.PostPhysicsUpdate();
					profileUnitServerUpdate.End();
				}
			}
		}

		// Pruned again so the group post-updates and visibility do not see units destroyed this
		// frame.
		activeServerUnits.RemoveAll(item => item.isDestroyed);
		hugeUnits.RemoveAll(item => item.isDestroyed);
		airborneUnits.RemoveAll(item => item.isDestroyed);

		// frameCount has not advanced yet, so the same slot's groups that ran ServerUpdateAI get
		// their post pass.
		if (groupUpdateSlotsInitialized)
		{
			var groupUpdateSlot = unitGroupUpdateSlots[frameCount % unitGroupUpdateSlotCount];
			foreach (UnitGroup group in groupUpdateSlot)
			{
				group.PostServerUpdateAI();
			}
		}
		foreach (BuildingGroup group in buildingGroups)
		{
			group.PostServerUpdate();
		}

		Mission.instance.ProcessCommands();

		TerrainManager.Instance.ServerUpdate();
		WeatherControl.Instance.ServerUpdate();

		profileVisibilitySystemServerUpdate.Begin();
		VisibilitySystem.Instance.ServerUpdate();
		profileVisibilitySystemServerUpdate.End();

		// Check reinforcements
		ServerUpdateReinforcements();

		// Check air support countdowns
		ServerUpdateAirSupportCountdowns();

		debugDraw.EndServerFrame();

		// Advanced after everything else, so every system in this frame saw the same frameCount.
		frameCount++;

		profileServerUpdate.End();

		return true;
	}

	/// <summary>
	/// Publishes the finished frame: its slot becomes serverWritten for Update to read, writing
	/// ends, and the transform ring moves on, e.g. from 3 to 0.
	/// </summary>
	private void PostServerUpdate()
	{
		serverWritten = serverWriteTo;
		serverWriteTo = -1;
		++ServerTransform.serverWriteTo;
		ServerTransform.serverWriteTo &= 3; // The array is 4 entry long
	}

	/// <summary>
	/// Indexes players directly, so both ids must be below players.Count.
	/// </summary>
	internal bool IsAlly(PlayerId player, PlayerId otherPlayer)
	{
		return players[(int)player].team == players[(int)otherPlayer].team;
	}

	internal bool IsComputer(PlayerId player)
	{
		// Any control other than Human counts as computer, neutral included.
		return players[(int)player].control != Player.ControlType.Human;
	}

	internal bool IsHuman(PlayerId player)
	{
		return players[(int)player].control == Player.ControlType.Human;
	}

	internal Player GetPlayer(PlayerId player)
	{
		int index = (int) player;
		// Returns null for an id past the end of the list instead of throwing.
		if (index >= players.Count)
		{
			return null;
		}
		return players[index];
	}

	internal Player GetLocalPlayer()
	{
		return GetPlayer(localPlayer);
	}

	internal TeamId GetLocalPlayerTeam()
	{
		return GetLocalPlayer().team;
	}

	internal TeamId GetPlayerTeam(PlayerId player)
	{
		// Falls back to Team1 when the player does not exist.
		Player playerObject = GetPlayer(player);
		if (playerObject)
		{
			return playerObject.team;
		}
		return TeamId.Team1;
	}

	internal List<Player> GetPlayersOfTeam(TeamId teamId)
	{
		return players.Where(p => p.team == teamId).ToList();
	}

	internal SkirmishAI GetSkirmishAIOfTeam(TeamId teamId)
	{
		// Returns the AI of the first player on the team that has one, or null.
		var playersOfTeam = GetPlayersOfTeam(teamId);
		var skirmishAIs = playersOfTeam.Where(p => p.SkirmishAI != null);
		return skirmishAIs.Count() == 0 ? null : skirmishAIs.First().SkirmishAI;
	}
	internal static bool CanControl(ServerUnit unit, PlayerId player)
	{
		// Control means ownership: the unit's current state names the player.
		return unit.state.player == player;
	}

	internal Location GetLocation(string locationName)
	{
		// Logs an error and returns null for an unknown name; the reinforcement code treats null
		// as nothing to do.
		if (locations.ContainsKey(locationName))
		{
			return locations[locationName];
		}
		else
		{
			Debug.LogError("Invalid location name: " + locationName);
			return null;
		}
	}

	internal SplineData GetPath(string pathName)
	{
		if (splines.ContainsKey(pathName))
		{
			return splines[pathName];
		}
		else
		{
			Debug.LogError("Invalid path: " + pathName);
			return null;
		}
	}

	// Shared code between CreateServerUnitInternal and CreateCompositeServerUnitInternal.
	// Can't put this logic directly into ServerUnit constructor, because that could potentially
	// cause the ID to be assigned out-of-order with the other object types (activeServerUnits
	// and unitsByIndex).
	private ServerUnit PrepareServerUnitInternal(UnitPrototype prototype, string name, UnitState state)
	{
		ServerUnit result = new ServerUnit() {
			prototype = prototype,
			name = name,
			state = state,
		};

		// Assign different unit state object based on server write position.
		// This array will always have 3 entries for any running ServerUnit.
		// This prevents accidentally overwriting the state object owned by client.
		result.serverUnitStates[0] = serverWriteTo <= 0 ? result.state : new UnitState();
		// Outside a frame serverWriteTo is -1, so the given state lands in slot 0 and slots 1 and
		// 2 receive fresh states.
		result.serverUnitStates[1] = serverWriteTo == 1 ? result.state : new UnitState();
		result.serverUnitStates[2] = serverWriteTo == 2 ? result.state : new UnitState();

		// Indices are handed out in creation order from nextUnitIdx, and unitsByIndex keeps every
		// unit from then on.
		result.unitIdx = (int) (nextUnitIdx++);
		unitsByIndex[result.unitIdx] = result;

		return result;
	}

	/// <summary>
	/// Units created here start at a position and yaw; composites start from an existing host
	/// GameObject.
	/// </summary>
	private ServerUnit CreateServerUnitInternal(UnitPrototype prototype, string name, UnitState state, Vector3 position, float yaw)
	{
		ServerUnit result = PrepareServerUnitInternal(prototype, name, state);
		result.ServerStart(position, yaw);
		return result;
	}

	private ServerUnit CreateCompositeServerUnitInternal(GameObject host, UnitPrototype prototype, string name, UnitState state)
	{
		ServerUnit result = PrepareServerUnitInternal(prototype, name, state);
		result.ServerStartComposite(host);
		return result;
	}

	private void RegisterClientUnitInternal(Unit unit)
	{
		// Links both directions and indexes by unitIdx before ClientStart runs, so ClientStart can
		// already reach the server unit and the registry.
		unit.serverUnit.clientUnit = unit;
		clientUnitByIndex[(int) unit.serverUnit.unitIdx] = unit;
		unit.ClientStart();
	}

	internal void OnServerUnitActivated(ServerUnit unit)
	{
		// A unit with a hugeUnitRadius joins hugeUnits; otherwise one with an
		// airborneDetectionRadius joins airborneUnits.
		activeServerUnits.Add(unit);

		if (unit.prototype != null)
		{
			if (unit.prototype.hugeUnitRadius > 0.0f)
			{
				hugeUnits.Add(unit);
			}
			else if (unit.prototype.airborneDetectionRadius > 0.0f)
			{
				airborneUnits.Add(unit);
			}
		}
	}

	internal void OnServerUnitDeactivated(ServerUnit unit)
	{
		activeServerUnits.Remove(unit);
		hugeUnits.Remove(unit);
		airborneUnits.Remove(unit);
	}

	internal void OnClientUnitActivated(Unit unit)
	{
		activeClientUnits.Add(unit);

		// A unit not yet marked controllable joins controllableClientUnits; the flag keeps a
		// reactivated unit from being added twice.
		if (!unit.isControllable)
		{
			controllableClientUnits.Add(unit);
			unit.isControllable = true;
		}
	}

	internal void OnClientUnitDeactivated(Unit unit)
	{
		activeClientUnits.Remove(unit);

		// A unit held by a controllable building stays controllable while inactive.
		if (!(unit.HasOwner() && unit.ownerUnit.IsBuilding() && unit.ownerUnit.isControllable))
		{
			controllableClientUnits.Remove(unit);
			unit.isControllable = false;
		}
	}

	internal void AuthenticatePlayer(PlayerId player)
	{
		// On frame 0 players are created directly; later, a player beyond the list is created
		// through a queued OnCreatePlayerEvent, and an existing one needs nothing.
		if (frameCount == 0)
		{
			// Create each player on frame 0
			OnCreatePlayer(player);
		}
		else if ((int) player >= players.Count)
		{
			// Create missing players
			AddEvent(new OnCreatePlayerEvent(player));
		}
	}

	// Create player automatically
	internal void OnCreatePlayer(PlayerId player)
	{
		// Fills every missing index up to the requested one: with one player present, an id of 3
		// adds indices 1, 2 and 3. Index 0 keeps the Player component's defaults; every other new
		// player is a Team2 computer.
		for (int i = players.Count; i <= (int)player; i++)
		{
			Player newPlayer = gameObject.AddComponent<Player>();
			newPlayer.ident = (PlayerId)i;
			if (i != 0)
			{
				newPlayer.team = TeamId.Team2;
				newPlayer.control = Player.ControlType.Computer;
			}
			players.Add(newPlayer);
		}
	}

	internal MovementGroup AddGroupMovement(MovementGroup group)
	{
		movementGroups.Add(group);
		return group;
	}

	internal void ServerUpdateGroupMovements()
	{
		// Runs queued group commands first, then each movement group; a group whose ServerUpdate
		// returns true is finished and removed. Iterating backwards keeps RemoveAt from skipping
		// entries.
		groupCommandQueue.ServerUpdate();

		for (var movementIndex = movementGroups.Count - 1; movementIndex >= 0; movementIndex--)
		{
			if (movementGroups[movementIndex].ServerUpdate())
			{
				movementGroups.RemoveAt(movementIndex);
			}
		}
	}

	internal SkirmishAI GetCreateNormalSkirmishAI(TeamId team, List<UnitGroup> unitGroups)
	{
		// Reuses the team's existing normal AI, adding the groups to it; otherwise creates and
		// registers one. An AI on the local player's team also becomes PlayerSkirmishAI.
		NormalSkirmishAI existing = GetNormalSkirmishAI(team);
		if (existing != null)
		{
			existing.AddUnitGroups(unitGroups);
			return existing;
		}

		SkirmishAI skirmishAI = new NormalSkirmishAI(team, unitGroups);
		skirmishAIs.Add(skirmishAI);

		if (skirmishAI.Team == GetLocalPlayer().team)
		{
			PlayerSkirmishAI = skirmishAI;
		}

		return skirmishAI;
	}

	internal NormalSkirmishAI GetNormalSkirmishAI(TeamId team)
	{
		return GetSkirmishAIOfType(team, GameType.Normal) as NormalSkirmishAI;
	}

	internal SkirmishAI GetCreateClassicSkirmishAI(TeamId team, List<UnitGroup> unitGroups)
	{
		// Same reuse-or-create rule as the normal variant, for the classic AI type.
		ClassicSkirmishAI existing = GetClassicSkirmishAI(team);
		if (existing != null)
		{
			existing.AddUnitGroups(unitGroups);
			return existing;
		}

		SkirmishAI skirmishAI = new ClassicSkirmishAI(team, unitGroups);
		skirmishAIs.Add(skirmishAI);

		if (skirmishAI.Team == GetLocalPlayer().team)
		{
			PlayerSkirmishAI = skirmishAI;
		}

		return skirmishAI;
	}

	internal ClassicSkirmishAI GetClassicSkirmishAI(TeamId team)
	{
		return GetSkirmishAIOfType(team, GameType.Classic) as ClassicSkirmishAI;
	}

	internal SkirmishAI GetSkirmishAIOfType(TeamId team, GameType type)
	{
		return skirmishAIs.Find((s) => s.Team == team && s.GameType == type);
	}

	internal IntersectHit[] IntersectTargets(Vector3 p1, Vector3 p2, ServerUnit[] skipTheseUnits = null, ServerUnit.HitFlags flags = ServerUnit.HitFlags.Default)
	{
		// Collects every hit along the segment from three sources in turn: nearby grid units, huge
		// units, then terrain obstacles. Hits keep that order and are not sorted by distance.
		List<IntersectHit> hits = new List<IntersectHit>();
		IntersectUnits(p1, p2, hits, skipTheseUnits, flags);
		IntersectHugeUnits(p1, p2, hits, skipTheseUnits);
		TerrainManager.Instance.IntersectObstacles(p1, p2, TerrainManager.IntersectOptions.Impact, hits, skipTheseUnits);
		return hits.ToArray();
	}

    private void IntersectUnits(Vector3 p1, Vector3 p2, List<IntersectHit> hits, ServerUnit[] skipTheseUnits, ServerUnit.HitFlags flags)
    {
		// Searches a circle around the segment's midpoint wide enough to reach any collider
		// touching it: a 10-unit segment gives a radius of 5 + 4 = 9.
		Vector3 mid = Vector3.Lerp(p1, p2, 0.5f);
		float range = (p2 - p1).magnitude * 0.5f + MaxColliderRadius;
		List<ServerUnit> units = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround(mid, range);
		foreach (var unit in units)
		{
			// Units that ignore hits for these flags or appear in the skip list are dropped before
			// the exact line test.
			if ((unit.IgnoreHits(flags) || (skipTheseUnits != null && Array.IndexOf(skipTheseUnits, unit) >= 0))) continue;
			Vector3 hitPoint;
			if (unit.serverModel.IntersectLine(p1, p2, out hitPoint))
			{
				hits.Add(new IntersectHit { hitPoint = hitPoint, hitUnit = unit });
			}
		}
    }

	private void IntersectHugeUnits(Vector3 p1, Vector3 p2, List<IntersectHit> hits, ServerUnit[] skipTheseUnits = null)
	{
		// Huge units are tested from their own list and rejected early when their position lies
		// farther than hugeUnitRadius from the line, before the model's exact test.
		var line = new Kite.Segment(p1, p2);
		for (int i = 0, iMax = hugeUnits.Count; i < iMax; i++)
		{
			var unit = hugeUnits[i];
			if (unit.IgnoreHits() || (skipTheseUnits != null && Array.IndexOf(skipTheseUnits, unit) >= 0)) continue;
			if (Mathf.Abs(line.PointLineDistance(unit.ServerPosition)) > unit.prototype.hugeUnitRadius) continue;

			Vector3 hitPoint;
			if (unit.serverModel.IntersectLine(p1, p2, out hitPoint))
			{
				hits.Add(new IntersectHit { hitPoint = hitPoint, hitUnit = unit });
			}
		}
	}

	private static void InitSerializer()
	{
		// Registers the serializer's type rules and reference providers once; an empty
		// TransientTypes list marks the first run. Providers save a prototype, group, location or
		// player as its name or id and resolve it on load through this game's tables.
		if (Helpers.TransientTypes.Count == 0)
		{
			Helpers.TransientTypes.Add(typeof (ProjectilePrototype));
			Helpers.TransientTypes.Add(typeof(Unit));
			Helpers.TransientTypes.Add(typeof(Transform));
			Helpers.TransientTypes.Add(typeof(ClientProjectile));
			Helpers.TransientTypes.Add(typeof(AIGroupDebugUI));
			Helpers.TransientTypes.Add(typeof(Spline));
			Helpers.TransientTypes.Add(typeof(BlockMap));
			Helpers.TransientTypes.Add(typeof(SkirmishAI));
			Helpers.TransientTypes.Add(typeof(SkirmishAIPrototype));
			Helpers.TransientTypes.Add(typeof(DominationAIBehaviour));
			Helpers.TransientTypes.Add(typeof(SkirmishBaseAIBehaviour));
			Helpers.TransientTypes.Add(typeof(TrackedSkirmishEvent));
			
			Helpers.FieldsNonSerialized.Add(typeof(MonoBehaviour));
			Helpers.FieldsNonSerialized.Add(typeof(UnitPrototype));
			Helpers.FieldsNonSerialized.Add(typeof(WeaponPrototype));
			Helpers.FieldsNonSerialized.Add(typeof(DamageSystemPrototype));

			Helpers.AddObjectProvider<UnitPrototype, string>(delegate(UnitPrototype prototype) { return prototype.name; }, delegate(string name)
			{
				UnitPrototype prototype = null;
				if (!instance.unitPrototypesByName.TryGetValue(name, out prototype))
				{
					Debug.LogErrorFormat("InitSerializer::UnitPrototype not found with name  \"{0}\"", name);
				}
				return prototype;
			});

			// Weapon names missing from the table are retried through weaponNameConverter; only a
			// miss on both logs an error and yields null.
			Helpers.AddObjectProvider<WeaponPrototype, string>(delegate(WeaponPrototype prototype) { return prototype.name;
			}, delegate(string name)
			{
				WeaponPrototype prototype = null;
				if (!instance.weaponPrototypesByName.TryGetValue(name, out prototype))
				{
					string converted;
					if (weaponNameConverter.TryGetValue(name, out converted))
					{
						instance.weaponPrototypesByName.TryGetValue(converted, out prototype);
					}
					if (prototype == null)
					{
						Debug.LogErrorFormat("InitSerializer::WeaponPrototype not found with name  \"{0}\"", name);
					}
				}
				return prototype;
			});

			Helpers.AddObjectProvider<UnitGroup, string>(delegate(UnitGroup group) { return group.name; }, delegate (string name)
			{
				if (!instance.unitGroups.ContainsKey(name))
				{
					Debug.LogError("InitSerializer::UNITGROUP not found with name \"" + name + "\"");
					return null;
				}
				return instance.unitGroups[name];
			});

			// Players resolve through CreateOrGetPlayer, so a saved id creates the player where
			// needed.
			Helpers.AddObjectProvider<Player, PlayerId>(delegate(Player player) { return player.ident; }, delegate(PlayerId id)
			{
				return instance.CreateOrGetPlayer(id);
			});

			Helpers.AddObjectProvider<Location, string>(delegate(Location location) { return location.name; }, delegate(string name)
			{
				if (!instance.locations.ContainsKey(name))
				{
					Debug.LogError("InitSerializer::LOCATION not found with name \"" + name + "\"");
					return null;
				}
				return instance.locations[name];
			});

			Helpers.AddSingletonObjectProvider(() => DamageSystemPrototype.instance);
			Helpers.AddSingletonObjectProvider(() => StatisticsSystem.instance);
			Helpers.AddSingletonObjectProvider(() => MissionHelper.instance);

			// Every exported Mission subtype resolves to the single Mission.instance.
			foreach (var mission in typeof(GameLogic).Assembly.GetExportedTypes().Where(c => typeof(Mission).IsAssignableFrom(c)))
				Helpers.AddSingletonObjectProvider(mission, new Func<Mission>(() => Mission.instance));
		}
	}

	private Player CreateOrGetPlayer(PlayerId id)
	{
		// Resolves a saved player id, creating players first wherever AuthenticatePlayer does.
		AuthenticatePlayer(id);
		return instance.players[(int) id];
	}

	internal static string GetSaveGameDirectory()
	{
		return Application.persistentDataPath + "/SaveGames";
	}

	internal static string GetSaveGameFilePath(string fileName)
	{
		// E.g. a file name of quick gives the persistent data path followed by
		// /SaveGames/quick.savegame2.
		return GetSaveGameDirectory() + "/" + fileName + ".savegame2";
	}

	internal void SaveGame(SaveGameSerializer.LoadParam loadParam, bool useAsyncResult = false)
	{
		// Saves with the server thread stopped so the state cannot change mid-capture. With
		// useAsyncResult the bytes collected by SaveGameAsyncRoutine are used and cleared;
		// otherwise the state is captured and serialized here. On failure an error dialog shows
		// and the target is deleted; the thread restarts either way.
		try
		{
			InitSerializer();

			if (multiThreadedServerUpdateEnabled)
			{
				StopServerThread();
			}

			ClientUpdate();

			byte[] bytes;
			if (useAsyncResult)
			{
				bytes = asyncSaveGameResult;
				asyncSaveGameResult = null;
			}
			else
			{
				GameState gameState = CalculateGameStateToSave();
				bytes = SaveGameSerializer.SerializeGameStateWithHeader(gameState, GetSavedGameInfo(gameState));
			}

			loadParam.Save(bytes);
			InGameUI.instance.ShowMessage("GameSaved");
		}
		catch (Exception ex)
		{
			Debug.LogErrorFormat("SaveGame failed. Error:\n{0}", ex);
			InGameUI.instance.ErrorMessageDialog("GameNotSaved");
			loadParam.Delete();
		}


		if (multiThreadedServerUpdateEnabled)
		{
			StartServerThread();
		}
	}

	internal void SaveGame(string fileName)
	{
		// Creates the save directory if missing, then saves synchronously to the derived file
		// path.
		string saveGameDirectory = GetSaveGameDirectory();
		Directory.CreateDirectory(saveGameDirectory);

		string saveGameFilePath = GetSaveGameFilePath(fileName);
		SaveGameSerializer.LoadParamFilename loadParam = new SaveGameSerializer.LoadParamFilename();
		loadParam.filename = saveGameFilePath;
		SaveGame(loadParam);
	}

	internal void StartSaveGameAsyncRoutine()
	{
		// Clears any earlier cancel flag before starting the coroutine.
		isSaveAsyncInterrupted = false;
		StartCoroutine(SaveGameAsyncRoutine());
	}

	SaveGameSerializer.SavedGameInfo GetSavedGameInfo(GameState gameState)
	{
		// Header for the save list: mission, difficulty, UTC date, played time and a screenshot.
		SaveGameSerializer.SavedGameInfo info = new SaveGameSerializer.SavedGameInfo();

		info.mission = MetaGameSingleton<MetaGame>.instance.currentMission.ToString();

		info.difficulty = gameState.isEasyMode ? "Easy" : "Normal";
		info.date = DateTime.UtcNow;


		// Played time is simulated time: 72,000 frames are one hour.
		info.timePlayed = TimeSpan.FromSeconds(GameLogic.serverTime);
		info.version = GameParams.finalVersionText;

		// Thumbnail

		bool wasHUDEnabled = MetaGameSingleton<InGameUI>.instance.canvas.enabled;
		// The HUD is hidden for the 480 by 270 screenshot and shown again only if it was showing
		// before.
		if (wasHUDEnabled)
		{
			MetaGameSingleton<InGameUI>.instance.ShowUI(false);
		}

		Texture2D shot = TakeScreenShot.TakeShotToTexture(480, 270, TextureFormat.RGB24);
		// Only the raw pixel bytes are kept; the texture is destroyed right after.
		info.screenshot = shot.GetRawTextureData();
		Destroy(shot);
		
		if (wasHUDEnabled)
		{
			MetaGameSingleton<InGameUI>.instance.ShowUI(true);
		}

		return info;
	}

	internal void CancelSaveGameAsync()
	{
		// Stops the coroutine's collection loop at its next step and discards any result already
		// collected.
		isSaveAsyncInterrupted = true;
		asyncSaveGameResult = null;
		SaveGameSerializer.Cleanup();
	}

	bool isSaveAsyncInterrupted;
	byte[] asyncSaveGameResult;

	IEnumerator SaveGameAsyncRoutine()
	{
		// Spreads serialization over frames with one CollectSaveData step per frame until done or
		// cancelled. The server thread stays stopped throughout so the collected state stays
		// consistent, and the result is kept only if no cancel arrived.
		InitSerializer();

		if (multiThreadedServerUpdateEnabled)
		{
			StopServerThread();
		}

		ClientUpdate();

		GameState gameState = CalculateGameStateToSave();

		SaveGameSerializer.SaveCollectByteStart(gameState, GetSavedGameInfo(gameState));

		while (SaveGameSerializer.IsSerialising() && !isSaveAsyncInterrupted)
		{
			SaveGameSerializer.CollectSaveData();
			yield return null;
		}

		byte[] buffer = SaveGameSerializer.GetSaveBytes();

		if (!isSaveAsyncInterrupted)
		{
			asyncSaveGameResult = buffer;
		}

		if (multiThreadedServerUpdateEnabled)
		{
			StartServerThread();
		}
	}

	GameState CalculateGameStateToSave()
	{
		// Fills the snapshot with references to the live collections plus scene values: props as
		// an integrity array, locations as an array, and camera, weather and timing fields.
		var state = new GameState
		{
			players = players,
			activeServerUnits = activeServerUnits,
			hugeUnits = hugeUnits,
			airborneUnit = airborneUnits,
			unitsByIndex = unitsByIndex,
			nextUnitIdx = nextUnitIdx,
			unitGroups = unitGroups,
			buildingGroups = buildingGroups,
			serverProjectiles = serverProjectiles,
			movementGroups = movementGroups,
			proximitySystem = proximitySystem,
			unitGrid = unitGrid,
			statisticsSystem = StatisticsSystem.instance,
			isEasyMode = isEasyMode,
			mission = Mission.instance,
			missionHelper = MissionHelper.instance,
			levelLimits = LevelLimits.Instance.currentLimits,
			cameraZoom = CameraControl.instance.zoomFactor,
			cameraYaw = CameraControl.instance.yaw,
			cameraPosition = CameraControl.instance.position,
			frameCount = frameCount,
			serverTransform_serverWriteTo = ServerTransform.serverWriteTo,
			propIntegrities = TerrainManager.Instance.surfaceMap.propMap.props.Select(po => po.integrity).ToArray(),
			locations = locations.Values.ToArray(),
			weatherState = WeatherControl.Instance.state,
			iceTrampleEvents = TerrainManager.Instance.iceTrampleEvents,
			vehicleLightsOn = VehicleFeedback.vehicleLightsOn,
			physicsWorld = _physicsWorld
		};
		return state;
	}






	//-------------------------------------------------------------------------
	//                             LOAD GAME
	//-------------------------------------------------------------------------



	internal IEnumerator LoadGame(SaveGameSerializer.LoadParam loadParam)
	{
		// Coroutine that replaces the running game with a saved one: tears down client objects,
		// drops server references, deserializes, restores server fields, rebuilds client units,
		// objectives and artillery, logs phase timings and finally switches the server thread on.
		// Provider registration comes first so references in the save can resolve.
		InitSerializer();

		var trenchUnits = new List<Unit>();
		long t0 = Stopwatch.GetTimestamp();

		// Trench units are kept aside rather than destroyed so they can be rebound to their
		// restored server units.
		DestroyAllClientUnitsAndProjectiles(trenchUnits);
		DestroyAllClientObjectivesAndMarkers();

		// Help the GC out by preemptively dropping references to non-serialized objects.
		// We do certainly have circular references here, but the major offenders are those
		// that refer back to their container, or have large memory allocations that will
		// be immediately made stale by the re-serialization.
		//
		// The impact on frame time of the loading screen is negligible, as we expect to
		// begin serialization imminently.
		activeServerUnits = null;
		unitsByIndex = null;
		hugeUnits = null;
		airborneUnits = null;
		_physicsWorld = null;

		foreach (var group in unitGroups.Values)
			group.Clear();

		buildingGroups = null;
		serverProjectiles = null;
		movementGroups = null;
		proximitySystem = null;
		unitGrid = null;

		// Yields four frames so deferred Unity object destruction has completed before the forced
		// collection.
		yield return 0;
		yield return 0;
		yield return 0;
		yield return 0;

		// Force the GC to de-allocate dead objects that aren't referenced anywhere anymore
		GC.Collect();
		GC.WaitForPendingFinalizers();

		long t1 = Stopwatch.GetTimestamp();

		// Load the game (this will take a while)
		GameState gameState = loadParam.Load() as GameState;

		GC.Collect();
		GC.WaitForPendingFinalizers();
		long t2 = Stopwatch.GetTimestamp();

		// Set server game state
		activeServerUnits = gameState.activeServerUnits;
		unitsByIndex = gameState.unitsByIndex;
		hugeUnits = gameState.hugeUnits;
		airborneUnits = gameState.airborneUnit;
		_physicsWorld = gameState.physicsWorld;
		nextUnitIdx = gameState.nextUnitIdx;
		unitGroups = gameState.unitGroups;
		buildingGroups = gameState.buildingGroups;
		serverProjectiles = gameState.serverProjectiles;
		movementGroups = gameState.movementGroups;
		// Snapshots without movement groups get an empty list.
		if (movementGroups == null)
		{
			movementGroups = new List<MovementGroup>();
		}
		foreach (var group in movementGroups)
		{
			group.InitAfterLoad();
		}
		proximitySystem = gameState.proximitySystem;
		unitGrid = gameState.unitGrid;
		isEasyMode = gameState.isEasyMode;
		LevelLimits.Instance.currentLimits = gameState.levelLimits;
		LevelLimits.Instance.OnLevelLoaded();
		CameraControl.instance.zoomFactor = gameState.cameraZoom;
		CameraControl.instance.yaw = gameState.cameraYaw;
		CameraControl.instance.position = gameState.cameraPosition;
		CameraControl.instance.ClientUpdate(true);
		frameCount = gameState.frameCount;
		ServerTransform.serverWriteTo = gameState.serverTransform_serverWriteTo;
		// The read index trails the write index by one in the four-entry ring: a saved write index
		// of 0 gives 3, and 2 gives 1.
		ServerTransform.clientReadFrom = (gameState.serverTransform_serverWriteTo + 3) & 3;

		// Restore prop integrity
		List<PropObject> props = TerrainManager.Instance.surfaceMap.propMap.props;
		// Restores by index up to the shorter of the saved and current prop lists. Props without a
		// prototype only take the value; others refresh feedback and collision, and write damage
		// to the level only when the integrity changed.
		for (int i = 0, iMax = Mathf.Min(gameState.propIntegrities.Length, props.Count); i < iMax; ++i)
		{
			bool doWriteDamage = props[i].integrity != gameState.propIntegrities[i];

			props[i].integrity = gameState.propIntegrities[i];
			if (props[i].prototype == null) continue;
			props[i].UpdateDamageFeedback();
			props[i].UpdateCollision();
			if (doWriteDamage)
			{
				props[i].WriteDamageToLevel(TerrainManager.Instance.surfaceMap);
			}
		}

		WeatherControl.Instance.state = gameState.weatherState;
		WeatherControl.Instance.OnLoadGame();

		TerrainManager.Instance.iceTrampleEvents = gameState.iceTrampleEvents;
		TerrainManager.Instance.TrampleIceAfterLoad();

		VehicleFeedback.vehicleLightsOn = gameState.vehicleLightsOn;

		// Refresh all client states based on new server state
		CreateAllClientUnitsAndProjectiles(trenchUnits);
		CreateAllClientObjectivesAndMarkers();

		// Restore artillery selection
		RestorePlayerArtilleryUnits();

		// Init mission helper instance after reload
		Mission.instance.InitAfterLoad();
		MissionHelper.instance.StartLastMissionChatterAfterReload();

		GC.Collect();
		GC.WaitForPendingFinalizers();
		long t3 = Stopwatch.GetTimestamp();

		// Times in milliseconds for the whole load and for its prepare, deserialize and restore
		// phases.
		Debug.Log("Game loaded (total: " + Profiler.Section.FromTickToMs(t3 - t0) + "ms" +
			"  prepare: " + Profiler.Section.FromTickToMs(t1 - t0) + "ms" + 
			"  deserialize: " + Profiler.Section.FromTickToMs(t2 - t1) + "ms" + 
			"  restore: " + Profiler.Section.FromTickToMs(t3 - t2) + "ms" + 
			")");
		
		// ServerStart left the thread off for a loading save, so this toggle starts it.
		SwitchMultiThreadedUpdate();
	}

	/// <summary>
	/// Destroys the client objects of every unit except trenches, which are collected into
	/// trenchUnits, then empties all client lists.
	/// </summary>
	private void DestroyAllClientUnitsAndProjectiles(List<Unit> trenchUnits)
	{
		// Destory and remove current client states
		foreach (Unit unit in clientUnitByIndex.Values)
		{
			if (unit == null) continue;
			if (unit.prototype.type == UnitType.Trench)
			{
				trenchUnits.Add(unit);
			}
			else
			{
				unit.OnDestroyUnit(null);
			}
		}
		clientUnitByIndex.Clear();
		activeClientUnits.Clear();
		controllableClientUnits.Clear();
		selectedClientUnits.Clear();
		foreach (ClientProjectile projectile in clientProjectiles)
		{
			projectile.OnDestroyProjectile(null);
		}
		clientProjectiles.Clear();
	}

	private void CreateAllClientUnitsAndProjectiles(List<Unit> trenchUnits)
	{
		// Rebuilds client state from loaded server units in three passes: top-level units first,
		// then owned units so their owners exist, then feedback refresh. Each unit's state ring
		// restarts with the loaded state in slot 0.
		foreach (ServerUnit serverUnit in unitsByIndex.Values)
		{
			serverUnit.serverUnitStates[0] = serverUnit.state;
			serverUnit.serverUnitStates[1] = new UnitState();
			serverUnit.serverUnitStates[2] = new UnitState();
			if (serverUnit.serverModel != null)
			{
				serverUnit.serverModel.InitAfterLoad();
			}

			if (serverUnit.state.ownerUnit < 0)
			{
				if (serverUnit.prototype.type == UnitType.Trench)
				{
					// We need to Restore trenches differently, as they have no prefab at all
					Unit[] foundTrenchUnits = trenchUnits.Where(u =>
					{
						// A trench is matched to the first kept trench within 1 unit after
						// conversion to Vec2.
						float distance = ((Vec2)(u.transform.position - serverUnit.ServerPosition)).magnitude;
						return distance < 1f;
					}).ToArray();
					if (foundTrenchUnits.Length == 0)
					{
						Debug.LogError("Cannot find trench: " + serverUnit.name);
					}
					else
					{
						Unit clientUnit = foundTrenchUnits[0];
						serverUnit.clientUnit = clientUnit;
						clientUnit.serverUnit = serverUnit;
						clientUnit.state = serverUnit.state;
						clientUnitByIndex.Add((int)serverUnit.unitIdx, clientUnit);

						// Active trenches go straight into the active and controllable lists,
						// since OnUnitCreate is not used for them.
						if (serverUnit.isActive)
						{
							clientUnit.isControllable = true;
							activeClientUnits.Add(clientUnit);
							controllableClientUnits.Add(clientUnit);
						}
					}
				}
				else
				{
					OnUnitCreate(serverUnit, serverUnit.isActive);
				}
			}
		}
		foreach (var pair in unitsByIndex)
		{
			// Restore hierarchy
			ServerUnit serverUnit = pair.Value;
			if (serverUnit.state.ownerUnit >= 0)
			{
				OnUnitCreate(serverUnit, serverUnit.isActive);
			}
		}
		foreach (var pair in unitsByIndex)
		{
			// Update feedback
			ServerUnit serverUnit = pair.Value;
			// Inactive units only refresh crew visibility; active ones refresh stored units,
			// building crew and an officer shown in an open hatch.
			if (!serverUnit.isActive)
			{
				serverUnit.crewManager.SetUpdateVisibility();
				continue;
			}
			serverUnit.clientUnit.feedback.UpdateStoredUnits();
			if (serverUnit.IsBuilding())
			{
				((BuildingServerModel)serverUnit.serverModel).OnCrewChanged();
			}
			if (serverUnit.crewManager.officer != null && serverUnit.state.hatchOpened)
			{
				serverUnit.clientUnit.feedback.UpdateOfficer(serverUnit.crewManager.officer.clientUnit, OnUpdateOfficer.Option.Reveal);
			}
		}
		foreach (ServerProjectile projectile in serverProjectiles)
		{
			projectile.InitProjectilePrototype();

			// Client projectiles are recreated only for projectiles the local player has detected.
			if (projectile.isDetectedByLocalPlayer)
			{
				OnCreateProjectileEvent eve = new OnCreateProjectileEvent(projectile, projectile.serverTransform.position, projectile.serverTransform.rotation);
				ClientProjectile.OnCreateProjectile(eve);
			}
		}
	}

	private void DestroyAllClientObjectivesAndMarkers()
	{
		// Remove objectives and markers
		for (int i = 0, iMax = Mission.instance.objectives.Count; i < iMax; ++i)
		{
			Objective serverObjective = Mission.instance.objectives[i].objective;
			ObjectiveUI.instance.DeleteObjective(serverObjective);
			serverObjective.markerList.Clear();
		}
	}

	private void CreateAllClientObjectivesAndMarkers()
	{
		// Recreates each objective's UI entry, its success or failure state and its markers from
		// the objective data present after loading.
		for (int i = 0, iMax = Mission.instance.objectives.Count; i < iMax; ++i)
		{
			Objective serverObjective = Mission.instance.objectives[i].objective;
			ObjectiveUI.ClientObjective clientObjective = ObjectiveUI.instance.OnCreateObjectiveEvent(serverObjective, serverObjective.text, serverObjective.list);
			if (serverObjective.state == Objective.ObjectiveState.Success)
			{
				ObjectiveUI.instance.SetObjectiveSuccess(serverObjective);
			}
			else if (serverObjective.state == Objective.ObjectiveState.Failed)
			{
				ObjectiveUI.instance.SetObjectiveFailed(serverObjective);
			}
			for (int j = 0, jMax = serverObjective.markerList.Count; j < jMax; ++j)
			{
				clientObjective.OnAddMarkerEvent(serverObjective.markerList[j], serverObjective.markerList[j].position, serverObjective.markerList[j].type, serverObjective.markerList[j].size, serverObjective.markerList[j].mode);
			}
		}
	}

	private void RestorePlayerArtilleryUnits()
	{
		// Resets each player's artillery list in GameInput and re-adds the client unit of every
		// artillery server unit.
		foreach (Player serverPlayer in players)
		{
			GameInput.instance.ResetArtilleryUnits(serverPlayer.ident);
			foreach (ServerUnit serverArtilleryUnit in serverPlayer.artilleryServerUnits)
			{
				GameInput.instance.OnAddArtilleryUnitEvent(serverPlayer.ident, serverArtilleryUnit.clientUnit);
			}
		}
	}

	internal float GetNextGroupUpdateOffset()
	{
		// Spreads group offsets over [0, 1): with 4 groups the calls return 0, 0.25, 0.5 and 0.75.
		return groupUpdateOffsetCounter++ / (float) unitGroups.Count;
	}

	List<UnitGroup>[] unitGroupUpdateSlots;

	const int unitGroupUpdateSlotCount = 40; // About two seconds

	float additiveRecurrenceStep;

	bool groupUpdateSlotsInitialized;

	void InitGroupUpdateSlots()
	{
		// Creates the 40 empty slot lists once, on the first AddUnitGroup.
		if (groupUpdateSlotsInitialized) {return;}
		groupUpdateSlotsInitialized = true;
		unitGroupUpdateSlots = new List<UnitGroup>[unitGroupUpdateSlotCount];
		for (int i = 0; i < unitGroupUpdateSlotCount; i++)
		{
			unitGroupUpdateSlots[i] = new List<UnitGroup>();
		}
	}

	internal void AddUnitGroup(string name, UnitGroup ug)
	{
		// Registers a group by name and assigns it an AI slot; a duplicate name throws from
		// Dictionary.Add, and the callers in ServerStart check ContainsKey first.
		InitGroupUpdateSlots();
		int slotIndex = GetNextAISlotIndex();
		unitGroups.Add(name, ug);
		unitGroupUpdateSlots[slotIndex].Add(ug);
		ug.SetUpdateSlot(slotIndex);
	}

	private int GetNextAISlotIndex()
	{
		// Steps a fraction by the golden-ratio conjugate and scales it to a slot: successive calls
		// give 0.618, 0.236 and 0.854, i.e. slots 25, 9 and 34. The final modulo maps a fraction
		// that rounds up to 40 onto slot 0.
		additiveRecurrenceStep =
			(additiveRecurrenceStep + additiveRecurrenceFactor) % 1f;
		return Mathf.RoundToInt(additiveRecurrenceStep * unitGroupUpdateSlotCount) % unitGroupUpdateSlotCount;
	}

	internal int GetCurrentAIUpdateSlot()
	{
		// Slot whose groups run AI in the current frame, matching the lookup in ServerUpdate.
		return frameCount % unitGroupUpdateSlotCount;
	}

	/// <summary>
	/// A contact keeps full volume for collisionLongevity seconds after the last hit, then fades
	/// over collisionFadeout seconds.
	/// </summary>
	const float collisionLongevity = 1.0f;
	const float collisionFadeout = 1.5f;

	internal float messageDuration = 10f;

	List<UnitCollision> collisionFeedbacks = new List<UnitCollision>();

	private void UpdatePlayerUnitCounts()
	{
		// Recounts personnel for each player every frame. Living infantry on foot or in ordinary
		// vehicles counts one; airborne aircraft and carriers count their occupied regular seats
		// among the first 30 crew slots instead, and infantry inside them is skipped so nobody is
		// counted twice. Other units add nothing.
		for (int i = 0; i < players.Count; i++) {
			players [i].ResetUnitCounts ();
		}

		foreach (ServerUnit serverUnit in unitsByIndex.Values) {
			if (serverUnit.isDestroyed || serverUnit.isDead || !serverUnit.IsAlive ())
				continue;

			int count = 1;

			if (serverUnit.IsAirborneAircraft () || serverUnit.IsCarrier ()) {
				count = 0;
				// Example: a carrier with four regular occupants and two in other seat types
				// counts 4; one with no regular occupants is skipped.
				for (int i = 0; i < 30; i++) {
					if (serverUnit.state.crewState [i].unit >= 0 && serverUnit.state.crewState [i].seatType == SeatType.Regular)
						++count;
				}
			} else if (!serverUnit.IsInfantry () || serverUnit.IsInAircraft () || serverUnit.IsInCarrier ()) {
				continue;
			}

			if (count <= 0) {
				continue;
			}

			Player player = serverUnit.GetPlayer ();

			if (player == null)
				continue;

			player.RegisterUnits (UnitLimitType.Personnel, count);
		}
	}

	internal bool ServerCheckAgainstUnitLimit(PlayerId player, int count)
	{
		// Zero or negative unitCountLimit means no limit; an unknown player fails the check.
		if (unitCountLimit <= 0) // No Limit
			return true;

		Player p = GetPlayer (player);
		if (p == null)
			return false;

		return p.ServerCheckAgainstUnitLimit (count, unitCountLimit);
	}

	internal bool ClientCheckAgainstUnitLimit(PlayerId player, int count)
	{
		if (unitCountLimit <= 0) // No Limit
			return true;

		Player p = GetPlayer (player);
		if (p == null)
			return false;

		return p.ClientCheckAgainstUnitLimit (count, unitCountLimit);
	}

	internal static int GetPreparedItemsUnitCount (UnitState state, PlayerId playerId)
	{
		// Counts the crew an order would add: each item's prototype crewNumber plus its extra crew
		// prototypes. Two items with crewNumber 3 and two extra crew each give 10; no order gives
		// 0.
		int count = 0;

		ServerUnit.BuyingOrder order = state.preparedOrderByPlayer[(int)playerId];
		if (order == null || order.items == null)
			return count;

		for (int i = 0, iMax = order.items.Count; i < iMax; ++i) {
			UnitPrototype preparedPrototype = order.items [i].prototype;

			if (preparedPrototype != null)
				count += preparedPrototype.crewNumber;

			count += order.items [i].crewPrototypes.Length;
		}

		return count;
	}

	internal void RequestReinforcement(UnitGroup reinforcementGroup, TeamId team)
	{
		// Starts the server-side delay and tells the client through an event; the units arrive
		// when the countdown expires in ServerUpdateReinforcements.
		reinforcements.Add(new ServerReinforcementCountdown(reinforcementGroup, team));
		AddEvent(new OnReinforcementRequestEvent(reinforcementGroup, team));
	}

	private void ServerUpdateReinforcements()
	{
		// Backwards so RemoveAt does not skip the next entry.
		for (int i = reinforcements.Count - 1; i >= 0; --i)
		{
			if (reinforcements[i].Tick())
			{
				CallReinforcements(reinforcements[i].reinforcementGroup, reinforcements[i].reinforcedTeam);
				reinforcements.RemoveAt(i);
			}
		}

	}

	// Spawns reinforcements in group reinforcementSource
	internal void SpawnReinforcement(UnitGroup reinforcementSource)
	{
		// Needs a reinforcement type and a multiplayer prototype. For each non-neutral player the
		// general's list is spawned and stored at the player's index, and list entries with no
		// prototype but an aircraft type become air strikes for that type.
		if(reinforcementSource.reinforcement != ReinforcementType.None && multiplayerPrototype)
		{
			ReinforcementType reinforcementType = reinforcementSource.reinforcement;
			GeneralType reinforcementCategory = reinforcementSource.reinforcementCategory;
			if(reinforcementType <= 0)
			{
				return;
			}
			foreach (Player player in players)
			{
				if (player.control != Player.ControlType.Neutral)
				{
					MultiplayerGeneral multiplayerGeneral = multiplayerPrototype.generals[player.safeGeneralIndex];
					MultiplayerUnitList reinforcementUnitList = multiplayerGeneral.GetReinforcement(reinforcementType, reinforcementCategory);
					if (reinforcementUnitList == null)
					{
						continue;
					}
					reinforcementSource.reinforcementLists[(int)player.ident] = SpawnReinforcementForPlayer(player, reinforcementUnitList.units, playerCount);
					foreach (var item in reinforcementUnitList.units)
					{
						int amount = item.GetLimitedCount(playerCount);
						// Air strike entries need a type strictly between 0 and MaxAircraftTypes
						// and a positive count.
						if (item.prototype == null && item.airSupport < AircraftType.MaxAircraftTypes && (int)item.airSupport > 0 && amount > 0)
						{
							reinforcementSource.reinforcementAirStrikes[(int)item.airSupport] = amount;
						}
					}
				}
			}
		}

	}

	// Locates and sets up reinforcements for player
	private List<ServerUnit> SpawnReinforcementForPlayer(Player player, MultiplayerUnitList.UnitListMember[] units, int playerCount)
	{
		// Units spawn at the player's air start location; an unknown location yields null and
		// nothing is spawned.
		string startLocName = player.GetAirStartLocationName();
		Location startLocation = instance.GetLocation(startLocName);

		if (startLocation == null)
		{
			return null;
		}

		List<ServerUnit> spawnedUnits = new List<ServerUnit>();

		foreach (MultiplayerUnitList.UnitListMember item in units)
		{
			if (item.prototype == null)
			{
				continue;
			}

			// Infantry spawns standing, everything else on land or water only; both ask for
			// unoccupied space.
			Mission.CreateUnitFlags flags = item.prototype.IsInfantry() ? Mission.CreateUnitFlags.Standing : Mission.CreateUnitFlags.LandNavalOnly;
			flags |= Mission.CreateUnitFlags.FindNonOccupiedSpace;

			for (int i = 0, count = item.GetLimitedCount(playerCount); i < count; i++)
			{
				ServerUnit clientUnit = Mission.instance.CreateUnit(item.prototype, startLocation, player.ident, spawnedUnits, null, flags);
				spawnedUnits.Add(clientUnit);
				// Each spawned unit marks its footprint so the next spawn finds unoccupied ground;
				// the marks are cleared once all units are placed.
				TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(clientUnit.ServerPosition, clientUnit.prototype.unitSize, BlockMap.EBlockFlag.DebployableUnit);
				foreach (MultiplayerUnitList.UnitData data in item.crew)
				{
					// Crew is created at the vehicle's position and loaded into it, with an
					// OnLoadUnit event for the client.
					for (int j = 0, dataCount = data.GetLimitedCount(playerCount, true); j < dataCount; j++)
					{
						ServerUnit crewMember = Mission.instance.CreateUnit(data.prototype, clientUnit.ServerPosition, player.ident);
						clientUnit.crewManager.AddUnit(crewMember);
						clientUnit.AddEvent(new OnLoadUnit(crewMember));
					}
				}
				if (item.trailer != null)
				{
					ServerUnit trailer = Mission.instance.CreateUnit(item.trailer, clientUnit.ServerPosition, player.ident);
					Mission.instance.InstaHitch(clientUnit, trailer, HitchOptions.TeleportTrailer);
					TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(trailer.ServerPosition, trailer.prototype.unitSize, BlockMap.EBlockFlag.DebployableUnit);
					spawnedUnits.Add(trailer);
				}
			}
		}

		MissionHelper.instance.UnMarkUnitsFromBlockmap(spawnedUnits);
		// The whole batch moves as one formation, attack-moving to the start location and facing
		// its yaw, with the map-edge block flag given as override.
		UnitCommand command = new UnitCommand(UnitCommandType.AttackMoveToPointWithDir);
		command.targetPoint = startLocation.position;
		command.direction = startLocation.transform.rotation.eulerAngles.y;
		command.flags |= UnitGroup.GetCommandFlags(MoveMode.Directional);
		command.flags |= CommandFlags.ForceGroupFormation;
		command.blockOverride = BlockMap.EBlockFlag.MapEdge;

		MovementGroup movementGroup = MovementGroup.CreateMultiplayerGroup(spawnedUnits, command, TerrainManager.Instance.blockMapForGhost);
		movementGroup.InitFormation();
		return spawnedUnits;
	}

	// Actually reinforces a team, the function locates player and calls differently if it is a classic AI
	internal void CallReinforcements(UnitGroup reinforcementSource, TeamId team)
	{
		// Grants air strikes to every player of the team, then hands over units: computer players
		// with a classic AI get them in their AI groups, human players get them at their starting
		// location. Other players receive only the air strikes.
		foreach (Player player in players)
		{
			if (player.team == team)
			{
				for (AircraftType airType = AircraftType.Fighter; airType < AircraftType.MaxAircraftTypes; ++airType)
				{
					int strikes = reinforcementSource.reinforcementAirStrikes[(int)airType];
					if (strikes > 0)
					{
						Mission.instance.AddAirSupport(player.ident, airType, strikes, strikes);
					}
				}
				int playerId = ((int)player.ident);
				ClassicSkirmishAI classicSkirmishAI = GetClassicSkirmishAI(team);
				if (classicSkirmishAI != null && player.control == Player.ControlType.Computer)
				{
					UnitGroup mainGroup = classicSkirmishAI.GetMainGroupToReinforce(player);
					if (mainGroup != null && reinforcementSource.reinforcementLists[playerId] != null)
					{
						List<ServerUnit> mainList = reinforcementSource.reinforcementLists[playerId];
						// Repair and supply units go to a separate support group when the AI
						// provides one; otherwise every unit joins the main group.
						List<ServerUnit> supportList = mainList.Where(u => u.Prototype.subtype == Subtype.Repair || u.Prototype.subtype == Subtype.Supply).ToList();
						UnitGroup supportGroup = supportList.Count > 0 ? classicSkirmishAI.GetSupportGroupToReinforce(player) : null;
						var normalsList = reinforcementSource.reinforcementLists[playerId].Except(supportList).ToList();
						if (supportGroup != null)
						{
							CallReinforcementForGroup(normalsList, mainGroup);
							CallReinforcementForGroup(supportList, supportGroup);
						}
						else
						{
							CallReinforcementForGroup(reinforcementSource.reinforcementLists[playerId], mainGroup);
						}
						string debuglog = "<SkirmishTest> ----------------- Calling reinforcement for group: " + mainGroup.name + " player: " + player.ident;
						Debug.Log(debuglog);
					}
				}
				else if(player.control == Player.ControlType.Human)
				{
					CallReinforcementForPlayer(reinforcementSource.reinforcementLists[playerId], player);
				}
			}
		}
	}

	internal void CallReinforcementForPlayer(List<ServerUnit> units, Player player)
	{
		if (units == null) return;

		// Player index 0 uses L_p1_Starter, index 1 uses L_p2_Starter, and so on.
		string startLocName = "L_p" + ((int)player.ident + 1) + "_Starter";

		Location startLocation = instance.GetLocation(startLocName);

		if (startLocation == null)
		{
			return;
		}

		// Units are activated, then sent as one player movement group to attack-move to the start
		// location.
		foreach (ServerUnit item in units)
		{
			item.SetActive(true);
		}
		UnitCommand command = new UnitCommand(UnitCommandType.AttackMoveToPoint, startLocation.position, 0.5f);
		command.blockOverride = BlockMap.EBlockFlag.MapEdge;

		AddGroupMovement(MovementGroup.CreatePlayerMovement(units, command));
	}
	internal void CallReinforcementForGroup(List<ServerUnit> units, UnitGroup unitGroup)
	{
		if (units == null) return;
		if (unitGroup == null) return;

		// The BeginAddUnits and EndAddUnits bracket wraps the whole batch.
		unitGroup.BeginAddUnits();
		foreach (ServerUnit item in units)
		{
			item.SetActive(true);
			unitGroup.AddUnit(item);
		}
		unitGroup.EndAddUnits();
	}

	private void ServerUpdateAirSupportCountdowns()
	{
		// Removes cooldowns that expired this frame; counting down is the only effect these
		// entries have.
		for (int i = airSupportCountdowns.Count - 1; i >= 0; --i)
		{
			if (airSupportCountdowns[i].Tick())
			{
				airSupportCountdowns.RemoveAt(i);
			}
		}
	}

	internal void AddAirSupportCountdown(Player player, AircraftType aircraftType, int delay)
	{
		airSupportCountdowns.Add(new AirSupportCountdown(player, aircraftType, delay));
	}

	internal bool HasAirSupportCooldown(Player player, AircraftType aircraftType)
	{
		foreach (AirSupportCountdown airSupportCountdown in airSupportCountdowns)
		{
			if (airSupportCountdown.callerPlayer == player && airSupportCountdown.type == aircraftType)
			{
				return true;
			}
		}

		return false;
	}

	public bool AreAllTargetUnitsBeingTowedOrRescueTowed()
	{
		// False for an empty selection; otherwise true only when every selected unit is being
		// towed or rescue-towed.
		if (selectedClientUnits.Count == 0)
		{
			return false;
		}
		var hasInvalidTarget = selectedClientUnits.Any(c => c.IsBeingTowedOrRescueTowed() == false);
		return hasInvalidTarget == false;
	}

	internal void ImmediatelyTerminateCountDown()
	{
		// Zero makes isCountingDown false from the next check on.
		endCountDownFrame = 0;
	}

	internal void OnUnitCollision(Unit unit1, Unit unit2, Kite.Vec2 point)
	{
		// Called per contact between two client units. The pair is matched in either order. A new
		// or expired contact plays a one-shot collision effect, preferring unit1's prototype
		// effect over unit2's, and a new record also starts a creak effect. Every contact moves
		// the creak to the contact point, restores full volume and resets longevity.
		if (unit1 == null || unit2 == null)
		{
			return;
		}
		UnitCollision collision = collisionFeedbacks.Find(c => (c.unit1 == unit1 || c.unit1 == unit2) && (c.unit2 == unit1 || c.unit2 == unit2));

		// Contact point placed at ground or water height.
		Vector3 position = TerrainManager.AlignToGroundOrWater(point, 0);
		if (collision == null || collision.longevity <= 0)
		{
			if (collision == null)
			{
				collision = new UnitCollision()
				{
					unit1 = unit1,
					unit2 = unit2
				};
				collisionFeedbacks.Add(collision);
				if (unit1.prototype.feedback.collisionCreakEffect)
				{
					collision.creakEffect = EffectSystem.instance.CreateEffect(unit1.prototype.feedback.collisionCreakEffect, position,
						Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up), true, false, false, true);
				}
				else if (unit2.prototype.feedback.collisionCreakEffect)
				{
					collision.creakEffect = EffectSystem.instance.CreateEffect(unit2.prototype.feedback.collisionCreakEffect, position,
						Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up), true, false, false, true);
				}
			}

			if (unit1.prototype.feedback.collisionEffect)
			{
				EffectSystem.instance.CreateEffect(unit1.prototype.feedback.collisionEffect, position,
					Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up), true, false, false, true);
			}
			else if (unit2.prototype.feedback.collisionEffect)
			{
				EffectSystem.instance.CreateEffect(unit2.prototype.feedback.collisionEffect, position,
					Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up), true, false, false, true);
			}
		}
		if (collision.creakEffect)
		{
			collision.creakEffect.transform.position = position;
			if (!collision.creakEffect.ScaleVolumes(1f))
			{
				collision.creakEffect.StoreVolumes();
			}
		}
		collision.longevity = collisionLongevity;
	}

	internal void UpdateCollisionFeedbacks()
	{
		// Each client frame reduces longevity by the frame time. Volume stays full for the first
		// second after the last contact and then fades linearly: 1.75 seconds after, longevity is
		// -0.75 and the scale is (-0.75 + 1.5) / 1.5 = 0.5. At 2.5 seconds the creak stops and the
		// record is removed.
		for (int i = collisionFeedbacks.Count - 1; i >= 0; --i)
		{
			UnitCollision c = collisionFeedbacks[i];
			c.longevity -= Time.deltaTime;
			if (c.longevity + collisionFadeout <= 0)
			{
				if (c.creakEffect)
				{
					c.creakEffect.StopEffect(true);
				}
				collisionFeedbacks.RemoveAt(i);
			}
			else if (c.creakEffect)
			{
				c.creakEffect.ScaleVolumes(Mathf.Clamp((c.longevity + collisionFadeout) / collisionFadeout, 0, 1));
			}
		}
	}

	// Start a new game, possibly load a mod
	public void InitializeMod(string missionName)
	{
		// Prepares a custom map: adds a Mission to the Design object, loads the multiplayer
		// prototype and, given a mission class name, loads the mod assembly from the mod path,
		// adds that class as a component and looks up its ServerStart and ServerUpdate for this
		// class's own ServerStart and ServerUpdate to invoke. Each failure is logged and ends
		// setup early.
		this.isCustomMap = true;

		// Mission
		design = GameObject.Find("Design");
		Mission missionInstance = design.AddComponent<Mission>();
		missionInstance.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;

		multiplayerPrototype = AssetBundleManager.LoadAsset<MultiplayerPrototype>(AssetBundleManager.AssetBundleNames.GameData, "Assets/GameData/Units/MultiplayerPrototype.asset");

		if(string.IsNullOrEmpty(missionName))
		{
			Debug.LogWarning("Initializing Mod Mission: No Valid Mission Script Is Defined. Default mission rules will be used.");
			return;
		}
        
		// Resolve and load the defined missionName
		AppDomain currentDomain = System.AppDomain.CurrentDomain;
		// References from the mod assembly that fail to resolve are answered by OnGameLibResolve.
		currentDomain.AssemblyResolve += new ResolveEventHandler(OnGameLibResolve);
		string modAssemblyFileFullPath = MetaGameSingleton<MetaGame>.instance.modPath + "/" + MetaGameSingleton<MetaGame>.instance.modName + ".dll";
		Assembly assembly = Assembly.LoadFile(modAssemblyFileFullPath);
		if(assembly == null)
		{
			Debug.LogError("Initializing Mod Mission: Failed to load " + modAssemblyFileFullPath);
			return;
		}

		Type type = assembly.GetType(missionName);	
		if(type == null)
		{
			Debug.LogError("Initializing Mod Mission: Failed to locate mission class " + missionName);
			return;
		}
		if (!typeof(MonoBehaviour).IsAssignableFrom(type))
		{
			Debug.LogError("Initializing Mod Mission: " + missionName + " is not a valid MonoBehaviour");
			return;
		}
		modMission = design.AddComponent(type);
		modMission.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;

		// Public instance methods are preferred, with a non-public one as the fallback.
		modMissionServerStart = type.GetMethod("ServerStart", BindingFlags.Instance | BindingFlags.Public);
		if (modMissionServerStart == null)
		{
			modMissionServerStart = type.GetMethod("ServerStart", BindingFlags.Instance | BindingFlags.NonPublic); // Old Constructions
		}
		if(modMissionServerStart == null)
		{
			Debug.LogWarning("Initializing Mod Mission: Failed to locate ServerStart in " + missionName);
		}

		modMissionServerUpdate = type.GetMethod("ServerUpdate", BindingFlags.Instance | BindingFlags.Public);
		if (modMissionServerUpdate == null)
		{
			modMissionServerUpdate = type.GetMethod("ServerUpdate", BindingFlags.Instance | BindingFlags.NonPublic); // Old Constructions
		}
		if (modMissionServerUpdate == null)
		{
			Debug.LogWarning("Initializing Mod Mission: Failed to locate ServerUpdate in " + missionName);
		}		
	}

	private static Assembly OnGameLibResolve(object sender, ResolveEventArgs args)
	{
		// Answers every failed assembly resolution with this game's own assembly; names containing
		// GameLib, in any case, log a warning and all others an error.
		if (args.Name.IndexOf("GameLib", StringComparison.OrdinalIgnoreCase) < 0)
		{
			Debug.LogError("Resolution of unknown assembly: " + args.Name + " failed!");
		}
		else
		{
			Debug.LogWarning("Resolving assembly: " + args.Name);
		}
		return typeof(GameLogic).Assembly;
	}
}
