/*
 * Holds one side's state during a match and runs the server-side logic for the support it can call
 * in: air strikes, artillery, trains and landing craft. Callers check availability with the
 * CanCall and IsAvaliable methods, then a Call method spends prestige or reserve/supply counts,
 * creates or commands units, and starts the shared air support cooldown. ServerUpdate is the
 * per-frame tick: it runs that cooldown down, expires tracked skirmish events, finalizes vehicle
 * captures and recalls aircraft when the weather disables air support. Received network commands
 * enter through ExecuteReceivedCommand. Unit counts per limit type sit in a two-row buffer so
 * server and client reads use different rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// One per side; Awake sizes the aircraft arrays and Start sets the name, the starting prestige and
/// the cooldown length, so the support methods expect both to have run.
/// </summary>
public class Player : MonoBehaviour
{
	/// <summary>
	/// Human is 0 and the later members count up from it; Local is another name for the same value,
	/// not a fourth kind.
	/// </summary>
	public enum ControlType
	{
		Human=0,
		Computer,
		Neutral,
		// The player at this machine's controls.
		Local = Human,
	}

	// The side shown in blue: the first slot, the human player outside multiplayer.
	internal const PlayerId Blue = PlayerId.Player1;

	/// <summary>
	/// Invalid is -1 so that the real strengths keep 0, 1 and 2, with BeginnerAI placed after them.
	/// </summary>
	public enum AIStrength
	{
		// An empty slot, or one without a valid commander.
		Invalid = -1,
		Easy = 0,
		Normal,
		Hard,
		// The gentlest skirmish AI, which neither opens hatches nor calls for help.
		BeginnerAI,
	}


	internal PlayerId ident; // Player Ident
	public string playerName; // Name of player

	public ControlType control; // Player Type
	public TeamId team; // Team

	Nation _nation; // Races
	/// <summary>
	/// Setting the nation also overwrites country with that nation's default, so any explicit
	/// country must be assigned after the nation.
	/// </summary>
	public Nation nation { get { return _nation; } set { _nation = value; country = PlayerProfile.GetDefaultCountry(_nation); } }
	public Country country;

	public AIStrength aiStrength = AIStrength.Normal;

	/// <summary>
	/// These behaviour properties are set together by InitMultiplayer; DominationAIBehaviour and
	/// ClassicAIBehaviour are the same object cast to each type, so at most one of them is
	/// non-null.
	/// </summary>
	public SkirmishAIPrototype SkirmishAIPrototype { get; protected set; }
	public SkirmishBaseAIBehaviour SkirmishAIBehaviour { get; protected set; }
	public DominationAIBehaviour DominationAIBehaviour { get; protected set; }
	public SkirmishBaseAIBehaviour ClassicAIBehaviour { get; protected set; }
	public SkirmishAI SkirmishAI { get; set; }

	[KiteSerializer.Transient]
	private List<TrackedSkirmishEvent> trackedSkirmishEvents = new List<TrackedSkirmishEvent>();
	/// <summary>
	/// Expired entries are removed by ServerUpdate through RemoveTrackedEvent, which also keeps
	/// each event's TrackingPlayerCount in step.
	/// </summary>
	public List<TrackedSkirmishEvent> TrackedSkirmishEvents { get { return trackedSkirmishEvents; } set { trackedSkirmishEvents = value; } }

	public GeneralType generalType;
	public int mpGeneralID; // MP general ID (if this player is a separate MP human)
	public int mpGeneralIndex; // index in MultiplayerPrototype.generals[]
	/// <summary>
	/// mpGeneralIndex is -1 when no general matched the ID; this clamps that to 0 so the generals
	/// array can be indexed.
	/// </summary>
	internal int safeGeneralIndex { get { return Mathf.Max(mpGeneralIndex, 0); } }
	/// <summary>
	/// Starts at -1; Start replaces it with the base prestige only when connected to multiplayer.
	/// </summary>
	internal int prestige = -1;
	/// <summary>
	/// Prestige minus what the domination AI has set aside for air support. Example: prestige 500
	/// with a budget of 200 leaves 300 to spend elsewhere.
	/// </summary>
	public int PrestigeAvailable { get {
		// AI-owned players must also factor in the air support "savings":
		return dominationAirSupport == null || !dominationAirSupport.UsesAirSupport ? prestige
			: prestige - dominationAirSupport.CurrentBudget;
	} }

	// Air Support:
	private List<ServerUnit> activeAircrafts = new List<ServerUnit>();
	/// <summary>
	/// Aircraft already ordered home, so that UpdateActiveAircrafts issues the return order only
	/// once per aircraft.
	/// </summary>
	private List<ServerUnit> aircraftsCalledBack = new List<ServerUnit>();

	[KiteSerializer.Transient] internal UnitGroup skirmishHelperGroup;
	[KiteSerializer.Transient] public SkirmishTeamRequest currentTeamRequest;

	/// <summary>
	/// Created in InitMultiplayer, and only for players whose behaviour is a DominationAIBehaviour;
	/// every other player keeps null.
	/// </summary>
	internal DominationAIBehaviour.DominationModeAirSupport dominationAirSupport; // lazy loaded by the dominated AI player

	/// <summary>
	/// Both arrays are indexed by the numeric AircraftType value. A call needs both to be positive,
	/// uses one of each, and on return always gets the reserve back but gets the supply back only
	/// when the command asks for it.
	/// </summary>
	internal int[] aircraftReserve;
	internal int[] aircraftSupply;

	internal int artilleryReserve;
	internal int artillerySupply;
	internal int artilleryBarrageReserve;
	internal int artilleryBarrageSupply;
	internal float airSupportCooldownCurrentTime;
	internal float airSupportCooldownFullTime;
	/// <summary>
	/// Set when an artillery strike is called and cleared once an artillery unit reports idle for
	/// ground aiming; while set, ServerUpdate holds the cooldown at its full length.
	/// </summary>
	bool artilleryStrikeInProgress;

	// Artillery Support:
	internal List<ServerUnit> artilleryServerUnits = new List<ServerUnit>();
	/// <summary>
	/// Number of AttackGround commands each artillery unit gets per strike.
	/// </summary>
	internal int artilleryShotCount = 1;

	private List<VehicleCapture> pendingVehicleCaptures = new List<VehicleCapture>();

	private int serverUnitCounters;
	/// <summary>
	/// Two rows of counters, one per UnitLimitType. serverUnitCounters selects the row being filled
	/// this round and the other row keeps the previous round's totals for client reads.
	/// </summary>
	private int[,] unitCountersDoubleBuffered = new int[2, (int)UnitLimitType.COUNT];

	internal int killedVehicleByInfantryCounter;
	internal int backstabCounter;
	internal int headshotCounter;
	internal int captureCounter;
	internal int destoryAirplaneCounter;
	internal int woundedCounter;

	public List<VehicleCapture> PendingVehicleCaptures
	{
		get { return pendingVehicleCaptures; }
	}

	/// <summary>
	/// Off-map spot where paratrooper units are created before being loaded into the aircraft.
	/// </summary>
	private Vector3 createPos = new Vector3(-500, 0, -500);

	void Awake()
	{
		// The arrays get one slot per AircraftType member, including any sentinel members, so
		// every cast enum value is a valid index.
		int count = Enum.GetValues(typeof(AircraftType)).Length;
		aircraftReserve = new int[count];
		aircraftSupply = new int[count];
	}

	void Start()
	{
		// Example: an ident whose numeric value is 0 gives the name "Player 1".
		playerName = "Player " + (int)(ident + 1); // +1 as this is for UI representation

		if (Multiplayer.instance.IsConnected)
		{
			prestige = MultiplayerPrototype.instance.captureTheFlag.basePrestige;
		}

		// Only the cooldown length depends on the game mode: multiplayer takes it from
		// MultiplayerPrototype, everything else from SkillSystemPrototype.
		if (Multiplayer.instance != null && Multiplayer.instance.IsMultiplayerGame)
		{
			airSupportCooldownFullTime = MultiplayerPrototype.instance.airSupportCooldownTime;
		}
		else
		{
			airSupportCooldownFullTime = SkillSystemPrototype.instance.airSupportCooldownTime;
		}
	}

	internal void SetMultiplayerGeneral(int gid)
	{
		mpGeneralID = gid;
		// Array.FindIndex gives -1 when no general has this GID, and safeGeneralIndex then falls
		// back to the first general.
		mpGeneralIndex = Array.FindIndex(MultiplayerPrototype.instance.generals, g => g.GID == gid);
		var g = MultiplayerPrototype.instance.generals[safeGeneralIndex];
		// The nation setter resets country to the nation's default, so the general's country has
		// to be assigned after it.
		nation = g.nation; country = g.country;
	}

	// used both in SP and MP:
	public void InitMultiplayer(SkirmishAIPrototype skirmishAIPrototype, SkirmishAI skirmishAI)
	{
		// control AI behaviour:
		SkirmishAI = skirmishAI;
		SkirmishAIPrototype = skirmishAIPrototype;
		// The two casts below leave a property null when the behaviour is of the other type.
		SkirmishAIBehaviour = skirmishAIPrototype.GetPlayerAIBehaviour<SkirmishBaseAIBehaviour>(this);
		DominationAIBehaviour = SkirmishAIBehaviour as DominationAIBehaviour;
		ClassicAIBehaviour = SkirmishAIBehaviour as ClassicAIBehaviour;

		if (DominationAIBehaviour != null)
			dominationAirSupport = new DominationAIBehaviour.DominationModeAirSupport(DominationAIBehaviour.dominationAirSupportParams, skirmishAI);
	}

	/// <summary>
	/// Server tick. It first settles artillery and cooldown state, then expires tracked events,
	/// finalizes vehicle captures and handles active aircraft.
	/// </summary>
	internal void ServerUpdate()
	{
		// update startegic units
		foreach (var serverUnit in artilleryServerUnits)
		{
			// Any artillery unit that is idle for ground aiming ends the strike in progress, even
			// when other units are still firing.
			if (serverUnit.IsIdle(UnitCommandType.AimAtGround))
			{
				artilleryStrikeInProgress = false;
			}
		}

		if (artilleryStrikeInProgress)
		{
			// Resets the cooldown to full every frame of a strike, so the countdown begins only
			// after the strike has ended.
			StartAirSupportCooldown();
		}
		else
		{
			if (airSupportCooldownCurrentTime > 0)
			{
				// Example: with 0.5 left and a 0.1 frame time, the cooldown reaches zero after
				// five ticks; an overshoot below zero is clamped to 0.
				airSupportCooldownCurrentTime -= GameLogic.serverFrameTime;

				if (airSupportCooldownCurrentTime < 0)
				{
					airSupportCooldownCurrentTime = 0;
					artilleryStrikeInProgress = false;
				}
			}
		}

		if (trackedSkirmishEvents.Count > 0)
		{
			// The expired events are copied into a separate list first, because RemoveTrackedEvent
			// edits trackedSkirmishEvents and the list cannot change while Where is reading it.
			var expiredEvents = trackedSkirmishEvents.Where(re => re.DeprecationTime <= GameLogic.serverTime).ToList();
			for (int i = 0; i < expiredEvents.Count; i++)
				RemoveTrackedEvent(expiredEvents[i]);
		}

		// Loops backwards so that removing a capture does not shift entries that have not been
		// visited yet.
		for (int idx = pendingVehicleCaptures.Count - 1; idx >= 0; --idx)
		{
			VehicleCapture capture = pendingVehicleCaptures[idx];
			if (!capture.IsValid)
			{
				// An invalid capture is finalized only once the vehicle is moving or is planned
				// for towing; a stationary, untowed one stays pending for a later tick.
				if (!capture.IsStationary || capture.IsPlannedToBeTowed)
				{
					capture.Finalize(ident);
					pendingVehicleCaptures.Remove(capture);
				}
			}
		}

		UpdateActiveAircrafts();
	}

	/// <summary>
	/// Drops dead aircraft from both lists. While the weather disables air support, it also orders
	/// live aircraft home, once each, with rules that depend on the aircraft type.
	/// </summary>
	void UpdateActiveAircrafts()
	{
		for (int i = activeAircrafts.Count - 1; i >= 0; --i)
		{
			var activeUnit = activeAircrafts[i];

			if (activeUnit.IsDeadOrDestroyed)
			{
				activeAircrafts.RemoveAt(i);
				aircraftsCalledBack.Remove(activeUnit);
			}
			else if (WeatherControl.Instance.currentWeatherSetup.airSupportDisabled
					&& !aircraftsCalledBack.Contains(activeUnit))
			{
				bool callBack;
				switch (activeUnit.aircraftType)
				{
					case AircraftType.Recon: // recon aircraft acts as a spotter before calling the planes
						// Recon is recalled whenever it still has queued commands.
						callBack = activeUnit.GetCommandQueueLength() > 0;
						break;
					case AircraftType.TacBomber:
						// A tactical bomber is recalled only when it has queued commands, a
						// driver, and the SecondaryFree movement flag clear on that driver.
						callBack = activeUnit.GetCommandQueueLength() > 0
							&& activeUnit.currentDriver != null
							&& !activeUnit.currentDriver.CheckMovementFlags(MovementFlags.SecondaryFree);
						break;
					case AircraftType.HeavyBomber:
					case AircraftType.ParatrooperPlane:
						// Heavy bombers and paratrooper planes are recalled only when their
						// current command already has GiveBackAircraftSupply set.
						callBack = activeUnit.GetCommandQueueLength() > 0
							&& activeUnit.currentCommand != null
							&& Utils.HasFlag(activeUnit.currentCommand.flags2, CommandFlags2.GiveBackAircraftSupply);
						break;
					default:
						callBack = false;
						break;
				}

				if (callBack)
				{
					var queue = activeUnit.GetCommandQueue();
					// The last queued command is run at once, replacing what the aircraft was
					// doing, so it skips ahead to the end of its sortie.
					var command = queue[activeUnit.GetCommandQueueLength() - 1]; // get last command
					if (command != null)
					{
						if (activeUnit.currentCommand != null
							&& Utils.HasFlag(activeUnit.currentCommand.flags2, CommandFlags2.GiveBackAircraftSupply))
						{
							// Copies the flag onto the last command, so that on return
							// OnAircraftReturned gives back the supply as well as the reserve.
							command.flags2 |= CommandFlags2.GiveBackAircraftSupply; // inherit aircraft supply return policy
						}
						activeUnit.ExecuteCommand(command, true);
						activeUnit.AddEvent(new OnAircraftCalledBackEvent());
					}
					aircraftsCalledBack.Add(activeUnit); // this aircraft has been called back,
					// so we can prevent multiple ExecuteCommand() on the same aircraft (which would interrupt previous pass)
					MonoBehaviourSingleton<Mission>.instance.AircraftCalledBack(activeUnit);
				}
			}
		}
	}

	/// <summary>
	/// In normal-mode multiplayer the price must be affordable first. After that, the cooldown and
	/// the weather decide for multiplayer games and for the local player; any other player passes.
	/// </summary>
	internal bool CanCallAirSupport(AircraftType type, bool canExpandBudget = false)
	{
		if (Multiplayer.instance.IsNormalModeMultiplayerGame())
		{
			int price = GetAirSupportPrice(type);

			bool _canAfford;
			if (control == ControlType.Computer && IsHandlingAIAirSupportBudget())
			{
				// With canExpandBudget the AI may add its free prestige to the reserved budget.
				// Example: prestige 500, budget 200, price 300: the budget alone fails (200 <
				// 300), expanded it passes (300 + 200 = 500).
				int budget = !canExpandBudget
					? dominationAirSupport.CurrentBudget
					: PrestigeAvailable + dominationAirSupport.CurrentBudget;
				_canAfford = budget >= price;
			}
			else
			{
				_canAfford = prestige >= price;
			}

			if (!_canAfford)
			{
				return false;
			}
		}

		if (Multiplayer.instance.IsMultiplayerGame // only check airsupport cooldown for MP
			|| MonoBehaviourSingleton<GameLogic>.instance.localPlayer == ident)
		{
			return airSupportCooldownCurrentTime <= 0
				&& !WeatherControl.Instance.currentWeatherSetup.airSupportDisabled;
		}

		return true;
	}

	/// <summary>
	/// Returns -1 outside normal-mode multiplayer, where air support is paid for with reserve and
	/// supply counts instead of prestige.
	/// </summary>
	internal int GetAirSupportPrice(AircraftType type)
	{
		if (!(bool)Multiplayer.instance || !Multiplayer.instance.IsNormalModeMultiplayerGame())
		{
			return -1;
		}
		return MultiplayerPrototype.instance.GetAirsupportPriceByAircraftType(type);
	}

	private void StartAirSupportCooldown()
	{
		airSupportCooldownCurrentTime = airSupportCooldownFullTime;
	}

	/// <summary>
	/// Uses this player's country and general; the static overload also serves callers that have no
	/// Player.
	/// </summary>
	internal UnitPrototype GetAircraftPrototype(AircraftType type)
	{
		return GetAircraftPrototype(type, this.country, this.safeGeneralIndex);
	}

	internal static UnitPrototype GetAircraftPrototype(AircraftType type, Country country, int generalIndex)
	{
		UnitPrototype proto = null;
		AircraftPrototypes prototypes = null;

		// Get country-wide aircraft prototypes:
		if (MultiplayerPrototype.instance == null)
		{
			// Without a MultiplayerPrototype the aircraft set is looked up by the numeric country
			// value in the mission's list; an index beyond the list leaves prototypes null.
			var country_int = (int)country;
			var airplanes = MonoBehaviourSingleton<Mission>.instance.airplanes;
			if (country_int < airplanes.Length)
				prototypes = airplanes[country_int];
		}
		else
		{
			prototypes = MultiplayerPrototype.instance.generals[generalIndex].airplanes;
		}

		// Get the aircraft prototype by the type:
		int type_int = (int)type;
		// A missing set, an out-of-range type or an empty slot all log an error and give null,
		// which CallAirStrike treats as a failed call.
		if (prototypes != null && type_int < prototypes.airplanes.Length && prototypes.airplanes[type_int] != null)
			proto = prototypes.airplanes[type_int];
		else
			Debug.LogError("Aircraft setup of type " + type + " is missing for country " + country);

		return proto;
	}

	/// <summary>
	/// Multiplayer takes the squad from the player's general; single player takes it from the
	/// mission's entry for the country, or null when there is none.
	/// </summary>
	UnitPrototype[] GetParatrooperSquad()
	{
		if (Multiplayer.instance.IsMultiplayerGame) // multiplayer
		{
			var general = MultiplayerPrototype.instance.generals[safeGeneralIndex];
			return general.GetCachedParatrooperSquad();
		}
		else // singleplayer
		{
			return MonoBehaviourSingleton<Mission>.instance.airplanes != null
				&& (int)country < MonoBehaviourSingleton<Mission>.instance.airplanes.Length
				? MonoBehaviourSingleton<Mission>.instance.airplanes[(int)country].paratroopers
				: null;
		}
	}

	/// <summary>
	/// Creates one unit per squad prototype at createPos and gives an empty list when there is no
	/// squad.
	/// </summary>
	List<ServerUnit> GetParatrooperSquadUnits()
	{
		var units = new List<ServerUnit>();

		var squad = GetParatrooperSquad();
		if (squad != null)
			for (int i = 0; i < squad.Length; ++i)
				units.Add(MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(squad[i], createPos, Quaternion.identity, ident));

		return units;
	}

	/// <summary>
	/// Counts the squad prototypes without creating units, so that CallAirStrike can check the unit
	/// limit before it spends anything.
	/// </summary>
	internal int GetParatrooperSquadSize()
	{
		int size = 0;

		var squad = GetParatrooperSquad();
		if (squad != null)
			size = squad.Length;

		return size;
	}

	#region Artillery Support

	/// <summary>
	/// Adds the units to the same list the barrage uses, so strikes and barrages fire from one
	/// shared pool of units; null units and units without a server unit are skipped.
	/// </summary>
	internal void ConfigureArtillerySupport(int reserve, int shotCount, Unit[] units)
	{
		artilleryReserve = reserve;
		artilleryShotCount = shotCount;
		for (int i = 0; i < units.Length; ++i)
		{
			if (units[i] != null && units[i].serverUnit != null)
			{
				artilleryServerUnits.Add(units[i].serverUnit);
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAddArtilleryUnitEvent(this.ident, units[i].serverUnit));
			}
		}
	}

	/// <summary>
	/// Same as ConfigureArtillerySupport except that the reserve set here is the barrage reserve;
	/// the shot count is shared by strikes and barrages.
	/// </summary>
	internal void ConfigureArtilleryBarrage(int reserve, int shotCount, Unit[] units)
	{
		artilleryBarrageReserve = reserve;
		artilleryShotCount = shotCount;
		for (int i = 0; i < units.Length; ++i)
		{
			if (units[i] != null && units[i].serverUnit != null)
			{
				artilleryServerUnits.Add(units[i].serverUnit);
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAddArtilleryUnitEvent(this.ident, units[i].serverUnit));
			}
		}
	}

	/// <summary>
	/// Never allowed in multiplayer games or while a strike is in progress, and only with both
	/// reserve and supply above zero. After that, players other than the local one pass, and the
	/// local player also needs the cooldown to be finished.
	/// </summary>
	internal bool CanCallArtilleryStrike()
	{
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			return false;
		}

		if (artilleryStrikeInProgress)
		{
			return false;
		}

		if (!IsArtilleryStrikeAvaliable())
		{
			return false;
		}

		return !Multiplayer.instance.IsMultiplayerGame && MonoBehaviourSingleton<GameLogic>.instance.localPlayer != ident
			|| airSupportCooldownCurrentTime <= 0;
	}

	/// <summary>
	/// Example: reserve 3 with supply 1 allows 1 strike.
	/// </summary>
	internal int GetAvaliableArtilleryStrike()
	{
		return Mathf.Min(artilleryReserve, artillerySupply);
	}

	internal bool IsArtilleryStrikeAvaliable()
	{
		if (artilleryReserve <= 0)
		{
			return false;
		}
		if (artillerySupply <= 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Same checks as CanCallArtilleryStrike, but against the barrage counters.
	/// </summary>
	internal bool CanCallArtilleryBarrage()
	{
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			return false;
		}

		if (artilleryStrikeInProgress)
		{
			return false;
		}

		if (!IsArtilleryBarrageAvaliable())
		{
			return false;
		}

		return !Multiplayer.instance.IsMultiplayerGame && MonoBehaviourSingleton<GameLogic>.instance.localPlayer != ident
			|| airSupportCooldownCurrentTime <= 0;
	}

	internal int GetAvaliableArtilleryBarrage()
	{
		return Mathf.Min(artilleryBarrageReserve, artilleryBarrageSupply);
	}

	internal bool IsArtilleryBarrageAvaliable()
	{
		if (artilleryBarrageReserve <= 0)
		{
			return false;
		}
		if (artilleryBarrageSupply <= 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Lays pointCount points on a line through centre, one spacing apart, turned by rotation
	/// degrees about the up axis. Example: 3 points at spacing 10 are centre+10 forward, centre and
	/// centre+10 back. 4 points give forward 15, forward 5, back 5 and back 15.
	/// </summary>
	internal static Vector3[] GetArtilleryTargetPoints(Vector3 centre, float rotation, float spacing, int pointCount)
	{
		spacing *= 1f; // offset multiplier

		Vector3[] points = new Vector3[pointCount];
		int centreIdx = pointCount / 2;
		int idxOffset = 0;
		float halfSpacing = 0f;

		var rot = Quaternion.AngleAxis(rotation, Vector3.up);

		if (pointCount % 2 == 1)
		{
			// set central point
			points[centreIdx] = centre;
		}
		else
		{
			// set mirrored pair of points
			halfSpacing = spacing * 0.5f;
			points[centreIdx - 1] = centre + rot * Vector3.forward * halfSpacing;
			points[centreIdx] = centre + rot * Vector3.back * spacing * 0.5f;
			// With an even count the two middle points are already placed, so the loop below
			// places one pair fewer.
			idxOffset = -1;
		}

		for (int i = 1; i <= centreIdx + idxOffset; ++i)
		{
			points[centreIdx + idxOffset - i] = centre + rot * Vector3.forward * (i * spacing + halfSpacing);
			points[centreIdx + i] = centre + rot * Vector3.back * (i * spacing + halfSpacing);
		}

		return points;
	}

	/// <summary>
	/// Degrees from the unit that GetArtilleryInfo returns to the target point, or 0 when there is
	/// no artillery unit with a gunner.
	/// </summary>
	internal float GetDefaultArtilleryStrikeDirection(Kite.Vec2 targetPoint) {

		float direction = 0;

		// default direction = facing towards target point according to artillery placement:
		int _ = 0;
		float __ = 0;
		var tEntry = GetArtilleryInfo(ref _, ref __);
		if (tEntry != null) {
			Kite.Vec2 artyPos = (Kite.Vec2)tEntry.ServerPosition;
			Kite.Vec2 direction_v = targetPoint - artyPos;
			Kite.Angle direction_angl = Kite.Angle.FromDir(direction_v);
			direction = direction_angl.degrees;
		}

		return direction;
	}

	delegate bool ArtilleryOperation(ServerUnit unit, Vector3 point, int shotCount);

	/// <summary>
	/// Adds an aim command only to units that are not already idle-aiming, and always returns true,
	/// so an aim counts as done even when no unit gets a command.
	/// </summary>
	static bool AimArtilleryOperation(ServerUnit unit, Vector3 point, int shotCount)
	{
		if (unit.IsIdle(UnitCommandType.AimAtGround))
		{
			var command = new UnitCommand(UnitCommandType.AimAtGround, point);
			command.flags = CommandFlags.SuppressVoice; // suppress default point re-aiming voice, will be played by skirmish
			unit.ExecuteCommand(command, true);
		}

		return true;
	}

	/// <summary>
	/// The first AttackGround replaces the unit's current orders; the remaining shotCount-1 copies
	/// are queued behind it. Example: shotCount 3 gives one immediate shot and two queued shots. If
	/// the first command fails, nothing is queued and false is returned.
	/// </summary>
	static bool CallArtilleryOperation(ServerUnit unit, Vector3 point, int shotCount)
	{
		var command = new UnitCommand(UnitCommandType.AttackGround, point);
		command.flags = CommandFlags.SingleAction | CommandFlags.SuppressVoice | CommandFlags.ValidateTurretAlignment;
		if (unit.ExecuteCommand(UnitCommand.Duplicate(command), true) == ServerUnit.CommandResult.Fail)
		{
			return false;
		}
		command.flags |= CommandFlags.QueueCommand;
		for (int i = 1; i < shotCount; ++i)
		{
			unit.ExecuteCommand(UnitCommand.Duplicate(command), true);
		}

		return true;
	}

	/// <summary>
	/// The operations are stored in fields, so each call passes an existing delegate instead of a
	/// new one.
	/// </summary>
	ArtilleryOperation aimArtilleryOp = AimArtilleryOperation;
	ArtilleryOperation callArtilleryOp = CallArtilleryOperation;

	internal void AimArtilleryStrike(Vector3 centre, float orientation)
	{
		ExecuteArtilleryCommand(centre, orientation, aimArtilleryOp);
	}

	/// <summary>
	/// A strike is used before a barrage. The in-progress flag is set before the commands go out,
	/// and the counters drop only when at least one unit took the order.
	/// </summary>
	internal void CallArtilleryStrike(Vector3 centre, float orientation)
	{
		if (CanCallArtilleryStrike())
		{
			artilleryStrikeInProgress = true;
			if (ExecuteArtilleryCommand(centre, orientation, callArtilleryOp))
			{
				artillerySupply -= 1;
				artilleryReserve -= 1;
			}
		}
		else if (CanCallArtilleryBarrage())
		{
			artilleryStrikeInProgress = true;
			if (ExecuteArtilleryCommand(centre, orientation, callArtilleryOp))
			{
				artilleryBarrageSupply -= 1;
				artilleryBarrageReserve -= 1;
			}
		}
	}

	/// <summary>
	/// pointCount becomes the total number of artillery units, including those without a gunner;
	/// weaponsOffset becomes the largest gunner scatter. The unit returned is the owner of the last
	/// gunned unit that has an owner, or else the first gunned unit.
	/// </summary>
	ServerUnit GetArtilleryInfo(ref int pointCount, ref float weaponsOffset)
	{
		pointCount = artilleryServerUnits.Count;
		weaponsOffset = 0;
		ServerUnit firstServerUnit = null;
		for (int i = 0; i < pointCount; ++i)
		{
			var serverUnit = artilleryServerUnits[i];
			var gunner = serverUnit != null ? serverUnit.primaryGunner : null;
			if (gunner != null)
			{
				weaponsOffset = Mathf.Max(weaponsOffset, gunner.Scatter);

				if (serverUnit.ownerUnit != null)
				{
					firstServerUnit = serverUnit.ownerUnit;
				}
				else if (firstServerUnit == null)
				{
					firstServerUnit = serverUnit;
				}
			}
		}
		return firstServerUnit;
	}

	internal Vector3[] GetArtilleryTargetPoints(Vector3 centre, float orientation)
	{
		int pointCount = 0;
		float weaponsOffset = 0;
		var firstServerUnit = GetArtilleryInfo(ref pointCount, ref weaponsOffset);
		if (firstServerUnit == null)
		{
			return new Vector3[0];
		}

		var angle = Kite.Angle.FromDegrees(orientation);
		// The unit's heading is compared with the requested orientation. The line is then turned
		// 90 degrees one way or the other depending on the sign of their dot product, so it lies
		// across the firing direction. The largest scatter is used as the spacing.
		var heading = Kite.Vec2.Rotate(Kite.Vec2.right, firstServerUnit.ServerYaw.degrees);
		var prediction = Kite.Vec2.Rotate(Kite.Vec2.forward, angle.degrees);
		if (Kite.Vec2.Dot(heading, prediction) < 0)
		{
			angle += Kite.Angle.FromDegrees(90);
		}
		else
		{
			angle -= Kite.Angle.FromDegrees(90);
		}

		return GetArtilleryTargetPoints(centre, angle.degrees, weaponsOffset, pointCount);
	}

	/// <summary>
	/// Unit i in the list is sent to point i. The result is true when the operation succeeded for
	/// at least one unit.
	/// </summary>
	bool ExecuteArtilleryCommand(Vector3 centre, float orientation, ArtilleryOperation aop)
	{
		bool success = false;
		// The point count can be smaller than the unit count: the empty array returned when no
		// unit has a gunner means no unit is ordered.
		int pointCount = artilleryServerUnits.Count;
		Vector3[] points = GetArtilleryTargetPoints(centre, orientation);
		// send command to all strategic asset stations
		for (int i = 0; i < pointCount && i < points.Length; ++i)
		{
			var serverUnit = artilleryServerUnits[i];
			if (serverUnit != null && aop(serverUnit, points[i], artilleryShotCount))
			{
				success = true;
			}
		}
		return success;
	}
	#endregion

	// command from packet received
	internal void ExecuteReceivedCommand(CommandQueue.Command cmd)
	{
		switch (cmd.commandType)
		{
			case UnitCommandType.CallFighter:
				CallAirStrike(AircraftType.Fighter, cmd.targetPoint, cmd.direction);
				break;
			case UnitCommandType.CallTacBomber:
				CallAirStrike(AircraftType.TacBomber, cmd.targetPoint, cmd.direction);
				break;
			case UnitCommandType.CallRecon:
				CallAirStrike(AircraftType.Recon, cmd.targetPoint, cmd.direction);
				break;
			case UnitCommandType.CallHeavyBomber:
				CallAirStrike(AircraftType.HeavyBomber, cmd.targetPoint, cmd.direction);
				break;
			case UnitCommandType.CallParatroopers:
				CallAirStrike(AircraftType.ParatrooperPlane, cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.AimArtilleryStrike:
				AimArtilleryStrike(cmd.targetPoint, cmd.direction);
				break;
			case UnitCommandType.CallArtilleryStrike:
				CallArtilleryStrike(cmd.targetPoint, cmd.direction);
				break;

			// Debug command: adds 1000 prestige, sets reserve and supply to 300 for every aircraft
			// type from Recon to ParatrooperPlane, and sets artillery supply to 300.
			case UnitCommandType.DebugSetAirSupportP1:
				prestige += 1000;
				for (var type = AircraftType.Recon; type <= AircraftType.ParatrooperPlane; ++type) {
					aircraftReserve[(int)type] = 300;
					aircraftSupply[(int)type] = 300;
					artillerySupply = 300;
					MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAddAirSupportEvent(type, ident));
				}
				break;

			// Debug command: moves the listed, still-existing units so that their centre lands on
			// the target point and each keeps its offset from that centre, aligned to the ground.
			case UnitCommandType.DebugTeleportUnits: {
				var destination = cmd.targetPoint;

				// get current center of units:
				var centerPos = Kite.Vec2.zero;
				int count = 0;
				ServerUnit serverUnit;
				foreach (var unitIdx in cmd.unitIndices)
					if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIdx, out serverUnit))
					{
						if (serverUnit.isDestroyed)
							continue;
						centerPos += (Kite.Vec2)serverUnit.ServerPosition;
						++count;
					}
				var mid = (Vector3)(centerPos / count);

				foreach (var unitIdx in cmd.unitIndices)
					if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIdx, out serverUnit))
					{
						if (serverUnit.isDestroyed)
							continue;
						var unitDestination = destination + serverUnit.ServerPosition - mid; // keep relative offset from center
						serverUnit.Teleport(TerrainManager.AlignToGround((Kite.Vec2)unitDestination, 0), true);
					}

				break;
			}
			case UnitCommandType.DebugKillAllEnemies:
				KillAllEnemies();
				break;

			// Forwards the request to the skirmish AI of this player's team, then reports the
			// team's response. A missing AI or a request type of None is logged and the command is
			// dropped.
			case UnitCommandType.TeamRequest:
			{
				var skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.GetSkirmishAIOfTeam(team);
				if (skirmishAI == null)
				{
					Debug.LogError("Trying to issue a team request, but there is no Skirmish AI for player " + playerName);
					break;
				}

				if (cmd == null)
				{
					Debug.LogError("Trying to issue a team request, but there is no command for player " + playerName);
					break;
				}

				if (cmd.teamRequestType == TeamRequestType.None)
				{
					Debug.LogError("Trying to issue a team request, but the request type is None.");
					break;
				}

				var skirmishTeamRequest = skirmishAI.IssueTeamRequest(cmd.teamRequestType, this, cmd.targetPoint);
				SkirmishTeamRequest.ProvideTeamResponseFeedback(skirmishTeamRequest, team);

				break;
			}
			case UnitCommandType.CancelTeamRequest:

				var _skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.GetSkirmishAIOfTeam(team);
				if (_skirmishAI == null)
				{
					Debug.LogError("Trying to issue a team request, but there is no Skirmish AI for player " + playerName);
					break;
				}

				_skirmishAI.CancelTeamRequest(cmd.teamRequestType);

				break;

			// Listed so that this command type is accepted and ignored, like any other type not
			// named here.
			case UnitCommandType.SetIsCountDown:
				break;

			default:
				break;
		}
	}

	/// <summary>
	/// Setting hp to zero marks each targetable, non-neutral unit hostile to this player as dead;
	/// the game's own health checks do the rest.
	/// </summary>
	void KillAllEnemies()
	{
		foreach (var u in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (u.IsTargetable() && !u.IsNeutral() && u.GetUnitAlignment(ident) == Unit.UnitAlignment.Enemy)
			{
				u.state.hp = 0f;
			}
		}
	}

	/// <summary>
	/// Example: reserve 2 with supply 5 allows 2 calls.
	/// </summary>
	internal int GetAvaliableAircraft(AircraftType type)
	{
		return Mathf.Min(aircraftReserve[(int)type], aircraftSupply[(int)type]);
	}

	internal List<AircraftType> GetAvailableAircrafts()
	{
		var availableAircrafts = new List<AircraftType>();
		foreach (AircraftType aircraftType in Enum.GetValues(typeof(AircraftType)))
		{
			// Skips the Invalid and COUNT members, which are not real aircraft types.
			if (aircraftType == AircraftType.Invalid || aircraftType == AircraftType.COUNT)
				continue;

			if (IsAircraftAvaliable(aircraftType) && CanCallAirSupport(aircraftType))
			{
				availableAircrafts.Add(aircraftType);
			}
		}

		return availableAircrafts;
	}

	internal bool IsAircraftAvaliable(AircraftType type)
	{
		// In multiplayer or skirmish test mode with the Normal game type, every type except Recon
		// counts as available whatever the counters hold; all other cases need both counters above
		// zero.
		if (Multiplayer.instance.IsMultiplayerGame || MissionHelper.IsSkirmishTestMode())
		{
			// currently artillery is not supported in MP but arty is stored in aircraft slot zero
			if (Multiplayer.instance.lobbySettings.gameType == GameType.Normal && type != AircraftType.Recon)
			{
				return true;
			}
		}

		return aircraftReserve[(int)type] > 0 && aircraftSupply[(int)type] > 0;
	}

	/// <summary>
	/// Uses the player's named air start location. Without one, it uses the position of the first
	/// active unit this player owns, and the zero vector if the player owns none.
	/// </summary>
	internal Vector3 GetAirStartPosition()
	{
		Location startLocation = ValidateAirSupportLocation();

		Vector3 result = new Vector3();

		if (startLocation == null)
		{
			for (int i = 0, cnt = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < cnt; ++i)
			{
				ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
				if (serverUnit.state.player == this.ident)
				{
					result = serverUnit.ServerPosition;
					break;
				}
			}
		}
		else
		{
			result = startLocation.position;
		}

		return result;
	}

	internal float GetDefaultAirstrikeDirection(Kite.Vec2 targetPosition)
	{
		var startPos = (Kite.Vec2)GetAirStartPosition();
		return Kite.Angle.FromDir(targetPosition - startPos).degrees;
	}

	// NOTE: this is used by CaptureTheFlag for custom named airport per player
	internal string GetAirStartLocationName()
	{
		// Example: an ident whose value is 0 gives "P1_AirStartLocation".
		return "P" + (int)(this.ident + 1) + "_AirStartLocation";
	}

	internal string GetStartLocationName()
	{
		// Example: an ident whose value is 0 gives "L_p1_Starter".
		return "L_p" + (int)(this.ident + 1) + "_Starter";
	}

	/// <summary>
	/// Looks the location up by name and logs an error when it is missing; callers must handle a
	/// null result.
	/// </summary>
	internal Location ValidateAirSupportLocation()
	{
		string locationName = GetAirStartLocationName();

		Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);

		if (location == null)
		{
			Debug.LogError("Player Air-Strike StartLocation doesn't exist: " + locationName);
		}

		return location;
	}

	/// <summary>
	/// Yaw about the up axis from the air start location toward the target.
	/// </summary>
	Quaternion GetAirStartDir(Vector3 target)
	{
		string locationName = GetAirStartLocationName();

		var location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);

		Quaternion startDirection = new Quaternion();

		if (location != null)
		{
			startDirection = Quaternion.AngleAxis(Kite.Angle.FromDir((Kite.Vec2)(target - location.position)).degrees, Vector3.up);
		}

		return startDirection;
	}

	/// <summary>
	/// True only for players whose domination AI runs an air support budget.
	/// </summary>
	internal bool IsHandlingAIAirSupportBudget()
	{
		return dominationAirSupport != null && dominationAirSupport.UsesAirSupport;
	}
	/// <summary>
	/// Steps in order: check availability, affordability and cooldown, then the unit limit
	/// including crew to be dropped; pay; create the aircraft; load the crew; start the cooldown;
	/// track the aircraft. A null return means the call was refused at one of the checks.
	/// </summary>
	internal ServerUnit CallAirStrike(AircraftType type, Vector3 targetPosition, float direction
		, UnitCommand.UnitCommandDelegate completionDelegate = null
		, UnitCommand.UnitCommandDelegate crewLandedDelegate = null
		, List<ServerUnit> dropUnits = null, bool canExpandBudget=false, Location startLocation = null)
	{
		if (!IsAircraftAvaliable(type))
		{
			Debug.LogError("CallAirStrike: Not enough Airplanes for mission");
			return null;
		}

		if (!CanCallAirSupport(type, canExpandBudget))
		{
			return null;
		}

		// dropped unit count (crew is loaded which counts towards limit)
		int dropUnitCount = dropUnits != null ? dropUnits.Count : 0;
		// Paratroopers with no explicit drop list use the configured squad size, so the limit
		// check counts units that do not exist yet.
		if (dropUnits == null && type == AircraftType.ParatrooperPlane)
		{
			dropUnitCount = GetParatrooperSquadSize();
		}

		// check unit count limit
		if (!MonoBehaviourSingleton<GameLogic>.instance.ServerCheckAgainstUnitLimit(ident, dropUnitCount))
		{
			return null;
		}

		if (Multiplayer.instance.IsNormalModeMultiplayerGame())
		{
			int price = GetAirSupportPrice(type);

			// betting for the AI domination mod to use airsupport (except in MP):
			if (control == ControlType.Computer
				&& IsHandlingAIAirSupportBudget())
			{
				// The domination AI's purchase bookkeeping gets the price before it is taken from
				// prestige below.
				dominationAirSupport.OnAirSupportPurchase(this, price, canExpandBudget);
			}

			prestige -= price;
		}
		else
		{
			// Outside normal-mode multiplayer a call uses one reserve and one supply instead of
			// prestige; OnAircraftReturned gives them back.
			aircraftReserve[(int)type]--;
			aircraftSupply[(int)type]--;
		}

		var proto = GetAircraftPrototype(type);
		if (proto == null)
		{
			return null;
		}

		Vector3 startPos;
		Quaternion startDir;
		// An explicit start location overrides the player's named air start location for both the
		// position and the facing.
		if (startLocation)
		{
			startPos = startLocation.position;
			var startAngle = Kite.Angle.FromDir((Kite.Vec2)(targetPosition - startLocation.position));
			startDir = Quaternion.AngleAxis(startAngle.degrees, Vector3.up);
		}
		else
		{
			startPos = GetAirStartPosition();
			startDir = GetAirStartDir(targetPosition);
		}

		ServerUnit aircraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(proto, startPos, startDir, ident);
		aircraft.aircraftType = type;
		aircraft.SetAircraftPatrolArea(targetPosition, direction, completionDelegate, crewLandedDelegate);

		if (dropUnits == null && type == AircraftType.ParatrooperPlane)
		{
			dropUnits = GetParatrooperSquadUnits();
		}

		if (dropUnits != null) // attach units to be dropped to the aircraft
			for (int i = 0; i < dropUnits.Count; ++i)
				aircraft.crewManager.LoadUnit(dropUnits[i]);

		MonoBehaviourSingleton<Mission>.instance.AirCalled(aircraft);

		// Every air call restarts the shared cooldown that also gates artillery and later air
		// calls.
		StartAirSupportCooldown();

		if (Multiplayer.instance.IsMultiplayerGame)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.CheckTeamDefeat(team);
		}

		activeAircrafts.Add(aircraft);
		return aircraft;
	}

	/// <summary>
	/// Bit flags, so several can be combined in one delivery call.
	/// </summary>
	[Flags]
	public enum DeliveryFlags
	{
		None = 0,
		DestroyOnDone = 1,
		TeamShare = 2,
		FullSpeed = 4,
	}

	/// <summary>
	/// Builds a locomotive and a coal car at the start of the intro path, then adds flatcars
	/// whenever the last car cannot take the next cargo unit. It queues the drive, the unload, the
	/// optional exit and the optional erase on the locomotive and returns the locomotive.
	/// </summary>
	internal ServerUnit CallTrain(TrainSetup trainProto, SplineData introPath, SplineData outroPath, DeliveryFlags flags
		, UnitCommand.UnitCommandDelegate arriveDelegate = null
		, UnitCommand.UnitCommandDelegate unloadDelegate = null
		, List<ServerUnit> cargoUnits = null)
	{
		Vector3 startPos = introPath.GetVertebra(0).point;
		Quaternion startDir = Quaternion.FromToRotation(Vector3.forward, (introPath.GetVertebra(1).point - startPos).normalized);
		bool nonExclusive = Utils.HasFlag(flags, DeliveryFlags.TeamShare);

		ServerUnit segment = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(trainProto.locomotive, TerrainManager.AlignToGround(startPos), startDir, ident);
		ServerUnit coalCar = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(trainProto.coalCar, TerrainManager.AlignToGround(startPos), startDir, ident);

		AttachTrainSegment(coalCar, segment, introPath);

		ServerUnit prevSegment = coalCar;
		int cargoCount = cargoUnits != null ? cargoUnits.Count : 0;
		for (int i = 0; i < cargoCount; ++i)
		{
			var cargo = prevSegment.cargoManager;
			// A new flatcar is added only when the current last car is full, so each car fills
			// before another is created.
			if (!cargo.CanStoreThisUnit(cargoUnits[i], nonExclusive))
			{
				var pos = prevSegment.ServerPosition;
				float angle = prevSegment.ServerYaw.degrees;
				var conflat = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(trainProto.conflat, pos, Quaternion.AngleAxis(angle, Vector3.up), ident);
				AttachTrainSegment(conflat, prevSegment, introPath);
				prevSegment = conflat;
				cargo = prevSegment.cargoManager;
			}

			// Checked again on the new flatcar: a unit that no car can carry stops the loading, so
			// later cargo is not loaded.
			if (!cargo.CanStoreThisUnit(cargoUnits[i], nonExclusive))
			{
				// shouldn't happen, but do not cause an infinite loop:
				Debug.LogError("Train trying to deliver invalid unit type " + cargoUnits[i].name);
				break;
			}

			// store cargo in train segment:
			cargo.StoreUnit(cargoUnits[i], nonExclusive);
		}

		{ // introductory path movement
			var introCommand = new UnitCommand(UnitCommandType.FollowSpline);
			introCommand.spline = introPath;
			introCommand.flags |= CommandFlags.Cruise;
			// Only the locomotive gets movement commands; the cars follow through the Tow commands
			// from AttachTrainSegment.
			segment.ExecuteCommand(introCommand, true);
		}

		{ // unload cargo at target location
			var unloadCargoCommand = new UnitCommand(UnitCommandType.DeployCargo);
			unloadCargoCommand.spline = introPath;
			unloadCargoCommand.CompletionDelegate += unloadDelegate;
			segment.QueueCommand(unloadCargoCommand);
		}

		// outgoing route
		if (outroPath != null)
		{
			var outroCommand = new UnitCommand(UnitCommandType.FollowSpline);
			outroCommand.spline = outroPath;
			outroCommand.CompletionDelegate = arriveDelegate;
			segment.QueueCommand(outroCommand);
		}

		// remove self at the end of mission:
		if (Utils.HasFlag(flags, DeliveryFlags.DestroyOnDone))
		{
			segment.QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));
		}

		return segment;
	}

	/// <summary>
	/// Places the segment at the towing location behind prevSegment, resets its hook for vehicle
	/// skeletons, then makes it tow along the same path.
	/// </summary>
	internal static void AttachTrainSegment(ServerUnit segment, ServerUnit prevSegment, SplineData introPath)
	{
		var startPos = prevSegment.ServerPosition;
		var startAngle = prevSegment.ServerYaw.degrees;
		DriverBase.GetInstantTowingLocation(prevSegment, segment, DriverBase.TowingOptions.TractorAsReference, ref startPos, ref startAngle);

		segment.Teleport(TerrainManager.AlignToGround(startPos), Kite.Angle.FromDegrees(startAngle), false);
		var vehicle = segment.serverModel as VehicleServerModel;
		// update towable components
		if (vehicle != null && vehicle.serverSkeleton)
		{
			vehicle.ResetTowingHookPosition();
			vehicle.ServerUpdate();
		}

		var towCommand = new UnitCommand(UnitCommandType.Tow, prevSegment);
		towCommand.spline = introPath;
		segment.ExecuteCommand(towCommand, true);

		// NOTE: the order of next two operation can led to set segment.parent = segment
		// call SetTrailer() after the ExecuteCommand(Tow)
		prevSegment.SetTrailer(segment);
	}

	/// <summary>
	/// Creates the watercraft at the start of the intro path, facing its first leg, and gives it
	/// the delivery orders.
	/// </summary>
	internal ServerUnit CallLandingCraft(UnitPrototype watercraftProto, SplineData introPath, SplineData turnPath, SplineData outroPath, DeliveryFlags flags
		, UnitCommand.UnitCommandDelegate arriveDelegate = null
		, UnitCommand.UnitCommandDelegate unloadDelegate = null
		, List<ServerUnit> cargoUnits = null)
	{
		Vector3 startPos = introPath.GetVertebra(0).point;
		Vector3 startDir = (introPath.GetVertebra(1).point - startPos).normalized;
		ServerUnit watercraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(watercraftProto, TerrainManager.AlignToGround(startPos), Quaternion.FromToRotation(Vector3.forward, startDir), ident);
		InternalCallLandingCraft(watercraft, introPath, turnPath, outroPath, flags, arriveDelegate, unloadDelegate, cargoUnits);
		return watercraft;
	}

	/// <summary>
	/// Reuses an existing watercraft by teleporting it to the start of the intro path before giving
	/// it the same orders.
	/// </summary>
	internal void CallLandingCraft(ServerUnit watercraft, SplineData introPath, SplineData turnPath, SplineData outroPath, DeliveryFlags flags
		, UnitCommand.UnitCommandDelegate arriveDelegate = null
		, UnitCommand.UnitCommandDelegate unloadDelegate = null
		, List<ServerUnit> cargoUnits = null)
	{
		Vector3 startPos = introPath.GetVertebra(0).point;
		Vector3 startDir = (introPath.GetVertebra(1).point - startPos).normalized;
		watercraft.Teleport(TerrainManager.AlignToGround(startPos), Kite.Angle.FromDir(startDir), true);
		InternalCallLandingCraft(watercraft, introPath, turnPath, outroPath, flags, arriveDelegate, unloadDelegate, cargoUnits);
	}

	/// <summary>
	/// Loads ground vehicles as cargo and infantry as crew, then runs the intro and the unload,
	/// with an optional reverse turn, an optional exit and an optional erase. arriveDelegate is
	/// attached only to the last movement command.
	/// </summary>
	private void InternalCallLandingCraft(ServerUnit watercraft, SplineData introPath, SplineData turnPath, SplineData outroPath, DeliveryFlags flags
		, UnitCommand.UnitCommandDelegate arriveDelegate
		, UnitCommand.UnitCommandDelegate unloadDelegate
		, List<ServerUnit> cargoUnits)
	{
		bool nonExclusive = Utils.HasFlag(flags, DeliveryFlags.TeamShare);

		int cargoCount = cargoUnits != null ? cargoUnits.Count : 0;
		var cargo = watercraft.cargoManager;
		var crewQ = watercraft.crewManager;

		// store payload:
		for (int i = 0; i < cargoCount; ++i)
		{
			var unit = cargoUnits[i];
			if (unit.IsGroundVehicle())
			{
				// Loading stops at the first vehicle that does not fit, so vehicles listed after
				// it are left behind even if they would fit.
				if (!cargo.CanStoreThisUnit(unit, nonExclusive))
				{
					break;
				}
				cargo.StoreUnit(unit, nonExclusive);
			}
		}

		// store infantry:
		for (int i = 0; i < cargoCount; ++i)
		{
			var unit = cargoUnits[i];
			if (unit.IsInfantry())
			{
				if (!crewQ.CanStoreThisUnit(unit, true))
				{
					break;
				}
				crewQ.LoadUnit(unit, -1, true, false);
			}
		}

		// introductory path movement
		var introCommand = new UnitCommand(UnitCommandType.FollowSpline);
		introCommand.spline = introPath;
		if (Utils.HasFlag(flags, DeliveryFlags.FullSpeed))
		{
			// boat cruise in deep water
			introCommand.flags |= CommandFlags.Cruise;
		}
		introCommand.CompletionDelegate = arriveDelegate; // deploy cargo on arrival
		watercraft.ExecuteCommand(introCommand, true);

		{ // unload payload at end of the path
			var unloadCargoCommand = new UnitCommand(UnitCommandType.DeployCargo);
			unloadCargoCommand.spline = introPath;
			unloadCargoCommand.CompletionDelegate += unloadDelegate;
			watercraft.QueueCommand(unloadCargoCommand);
		}

		UnitCommand turningCommand = null;
		if (turnPath != null)
		{
			// move to start
			turningCommand = new UnitCommand(UnitCommandType.FollowSpline);
			turningCommand.spline = turnPath;
			turningCommand.reverseMode = ReverseMode.ForceReverse;
			turningCommand.flags = CommandFlags.Deploy;
			// arriveDelegate moves from the intro to the turn. Example: when both a turn path and
			// an outro path are given, it ends up only on the outro command.
			introCommand.CompletionDelegate -= arriveDelegate;
			turningCommand.CompletionDelegate += arriveDelegate; // deploy cargo on arrival
			watercraft.QueueCommand(turningCommand);
		}

		if (outroPath != null)
		{
			// outgoing route
			var outroCommand = new UnitCommand(UnitCommandType.FollowSpline);
			outroCommand.spline = outroPath;
			introCommand.CompletionDelegate -= arriveDelegate;
			if (turningCommand != null)
			{
				turningCommand.CompletionDelegate -= arriveDelegate;
			}
			outroCommand.CompletionDelegate += arriveDelegate; // deploy cargo on arrival
			watercraft.QueueCommand(outroCommand);
		}

		// remove self at the end of mission:
		if (Utils.HasFlag(flags, DeliveryFlags.DestroyOnDone))
		{
			var stopCommand = new UnitCommand(UnitCommandType.EraseSelf);
			watercraft.QueueCommand(stopCommand);
		}
	}

	//NOTE: this has to be the only delegate because the aircraft will be removed
	internal static void OnAirstrikeComplete(ServerUnit executor, UnitCommand command)
	{
		// Static, so it can be used as a command delegate; it finds the aircraft's owner and does
		// nothing when there is none.
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(executor.state.player);

		if (player)
			player.OnAircraftReturned(executor, command);
	}

	/// <summary>
	/// Always gives back one reserve and gives back one supply only if the command carries
	/// GiveBackAircraftSupply, then destroys the aircraft and checks its team for defeat.
	/// </summary>
	internal void OnAircraftReturned(ServerUnit unit, UnitCommand command)
	{
		activeAircrafts.Remove(unit);
		aircraftsCalledBack.Remove(unit);

		AircraftType type = unit.aircraftType;
		aircraftReserve[(int)type] += 1;
		if (Utils.HasFlag(command.flags2, CommandFlags2.GiveBackAircraftSupply))
		{
			aircraftSupply[(int)type] += 1;
		}
		unit.DestroyUnit(false);

		// update trigger count:
		MonoBehaviourSingleton<MissionHelper>.instance.CheckTeamDefeat(unit.team);
	}

	/// <summary>
	/// For domination AI players the cap is lowered by the budget threshold. Prestige is clamped
	/// between 0 and that cap, and the AI's air support is told about the gain.
	/// </summary>
	internal void AddPrestige(int value)
	{
		int prestigeLimit = dominationAirSupport == null
			? MultiplayerPrototype.instance.captureTheFlag.maxPrestige
			: MultiplayerPrototype.instance.captureTheFlag.maxPrestige - dominationAirSupport.CurrentBudgetThreshold;

		prestige = Mathf.Clamp(prestige + value, 0, prestigeLimit);

		if (dominationAirSupport != null)
		{
			var nominal_total = prestige + value; // total possible prestige gain in this transaction
			// Computed from the already clamped prestige plus value and floored at zero before it
			// is passed on.
			var excess = nominal_total - prestigeLimit; // above the max prestige limit
			dominationAirSupport.AddPrestige(value, excess <= 0 ? 0 : excess);
		}
	}

	/// <summary>
	/// Switches to the other row and clears it for counting. The row just left keeps the previous
	/// round's totals, which the client methods read.
	/// </summary>
	internal void ResetUnitCounts()
	{
		serverUnitCounters = (serverUnitCounters + 1) % 2;
		for (int i = 0, buffLen = (int)UnitLimitType.COUNT; i < buffLen; ++i)
		{
			unitCountersDoubleBuffered[serverUnitCounters, i] = 0;
		}
	}

	internal void RegisterUnits(UnitLimitType type, int count)
	{
		unitCountersDoubleBuffered[serverUnitCounters, (int)type] += count;
	}

	internal int GetAllUnitCount()
	{
		return unitCountersDoubleBuffered[0, (int) UnitLimitType.All];
	}

	/// <summary>
	/// Example: a limit of 100 with 95 counted allows 5 more units but not 6.
	/// </summary>
	bool CheckAgainstUnitLimit(int bufferIdx, int count, int countLimit)
	{
		int curCount = unitCountersDoubleBuffered[bufferIdx, (int)UnitLimitType.All];
		return count <= countLimit - curCount;
	}

	internal bool ServerCheckAgainstUnitLimit(int count, int countLimit)
	{
		return CheckAgainstUnitLimit(serverUnitCounters, count, countLimit);
	}

	internal bool ClientCheckAgainstUnitLimit(int count, int countLimit)
	{
		// The client side reads the row that is not currently being filled, which holds totals
		// from the previous round.
		int clientBufferCounter = (serverUnitCounters + 1) % 2;
		return CheckAgainstUnitLimit(clientBufferCounter, count, countLimit);
	}

	internal int ClientGetUnitCount()
	{
		int clientBufferCounter = (serverUnitCounters + 1) % 2;
		return unitCountersDoubleBuffered[clientBufferCounter, (int)UnitLimitType.All];
	}

	/// <summary>
	/// Row of debug values: ident, control, "units / limit", available prestige, the AI budget or
	/// "-", and the AI tier or "-".
	/// </summary>
	public object[] GetSkirmishSummary()
	{
		return new object[] {ident, control, string.Format("{0} / {1}", GetAllUnitCount(), MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit)
			, PrestigeAvailable, dominationAirSupport == null ? "-" : dominationAirSupport.CurrentBudget.ToString()
			, (SkirmishAI as NormalSkirmishAI) == null ? "-" : (SkirmishAI as NormalSkirmishAI).GetCurrentTierIndexForPlayer(this).ToString()
		};
	}

	/// <summary>
	/// Tracks the event only when this player's behaviour lists parameters for its type, and counts
	/// this player among those tracking it.
	/// </summary>
	public void TryAddTrackedEvent(SkirmishEvent skirmishEvent)
	{
		var playerEventParams = SkirmishAIBehaviour.eventList.GetEventParamsByType(skirmishEvent.EventType);

		if (playerEventParams == null)
			return;

		var trackedEvent = new TrackedSkirmishEvent(this, skirmishEvent, playerEventParams);
		TrackedSkirmishEvents.Add(trackedEvent);
		skirmishEvent.TrackingPlayerCount += 1;
	}

	/// <summary>
	/// When no player tracks the event any longer, it is also removed from the global skirmish
	/// event manager.
	/// </summary>
	public void RemoveTrackedEvent(TrackedSkirmishEvent trackedEvent)
	{
		TrackedSkirmishEvents.Remove(trackedEvent);
		trackedEvent.Event.TrackingPlayerCount -= 1;

		if (trackedEvent.Event.TrackingPlayerCount == 0)
			MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.RemoveEvent(trackedEvent.Event);
	}

	/// <summary>
	/// Weighted pick: the random value is walked through the running sum of weights. Example:
	/// weights 1 and 3 sum to 4, and a roll of 2.5 passes 1 and lands under 4, so the second event
	/// is chosen. The last entry is picked if the running sum never reaches the roll; an empty list
	/// gives null.
	/// </summary>
	public T GetRandomTrackedEvent<T>(List<T> events) where T: TrackedSkirmishEvent
	{
		T selectedEvent = null;

		var weightSum = events.Sum(e => e.CurrentWeight);
		var rand = Kite.ServerRandom.Range(0f, weightSum);

		var weightCount = 0f;
		for (var i = 0; i < events.Count; i++)
		{
			weightCount += events[i].CurrentWeight;

			if (rand <= weightCount || i == events.Count - 1)
			{
				selectedEvent = events[i];
				break;
			}
		}

		if (selectedEvent == null)
			selectedEvent = events.FirstOrDefault();

		return selectedEvent;
	}

	/// <summary>
	/// Keeps events no one is handling yet that name an aircraft type, limited to the listed types
	/// when a list is given.
	/// </summary>
	internal List<TrackedSkirmishEvent> GetUnhandledAircraftEvents(Player player, List<AircraftType> aircraftTypes = null)
	{
		return trackedSkirmishEvents.Where(te => !te.Event.IsBeingHandled && te.Event.HandledByAircraftType != AircraftType.Invalid
			&& (aircraftTypes == null || aircraftTypes.Contains(te.Event.HandledByAircraftType))).ToList();
	}

	/// <summary>
	/// Picks at random, by weight, one unhandled event whose aircraft type the skirmish AI can
	/// currently use. Each distinct type is checked once, and null is returned when nothing is
	/// left.
	/// </summary>
	public SkirmishEvent GetRandomAircraftEvent(List<AircraftType> availableAircrafts)
	{
		// Attempt to find an aircraft event:
		var aircraftEvents = GetUnhandledAircraftEvents(this, availableAircrafts);
		if (aircraftEvents.Count == 0)
		{
			return null;
		}

		var eventAircraftTypes = aircraftEvents.Select(ae => ae.Event.HandledByAircraftType).Distinct();

		// Remove any events that the player cannot handle (can't afford the air support):
		var eventsToRemove = new List<TrackedSkirmishEvent>();
		foreach (var eventAircraftType in eventAircraftTypes)
		{
			var checkResult = SkirmishAI.CheckAirSupportAvailability(this, eventAircraftType);
			
			if (!checkResult)
			{
				eventsToRemove.AddRange(aircraftEvents.Where(ae => ae.Event.HandledByAircraftType == eventAircraftType));
			}
		}

		// Update the list to exclude events the player can't handle:
		aircraftEvents.RemoveAll(ae => eventsToRemove.Contains(ae));

		// Return the selected event:
		var trackedAircraftEvent = GetRandomTrackedEvent(aircraftEvents);
		return trackedAircraftEvent == null ? null : trackedAircraftEvent.Event;
	}
}
