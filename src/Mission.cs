/*
 * Keeps a level's script running on the server. ServerStart makes the cutscene camera and calls
 * OnStart once; each ServerUpdate then advances the camera while in cutscene mode, counts down the
 * timers, and runs the mission's own update, MissionHelper and every live objective, in that
 * order. Each game event reaches the mission's hook first and then each objective still listed,
 * walking a copy of the list so handlers may create or destroy objectives. Objectives and timers
 * share two lists: an objective's own timers are tied to it and are dropped when DestroyObjective
 * removes it. Commands queued with AddCommand wait until ProcessCommands runs them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

/// <summary>
/// Base class of a level's mission script: holds the objectives, timers and delayed calls, passes
/// the game's events to the mission and its objectives, and gives the scripts their commands on
/// units, groups, players and the camera.
/// </summary>
public class Mission : MonoBehaviourSingleton<Mission>
{
	/// <summary>
	/// A named timer or a delayed call, counted down in server frames.
	/// </summary>
	public class TimeEvent
	{
		/// <summary>
		/// The callback a timer or delayed call runs when it ends; DelayCall and SetVehicleLights
		/// pass lambdas here.
		/// </summary>
		public delegate void EndDelegate();

		/// <summary>
		/// Null for a delayed call. When it is set, the end is also reported through OnTimerEnded:
		/// to the owner alone if there is one, otherwise to the mission and then every objective.
		/// </summary>
		internal string name;

		/// <summary>
		/// Decremented before it is tested on each update, so 1 ends on the next update;
		/// SecondsToFrames never gives less than 1.
		/// </summary>
		internal int framesLeft;

		/// <summary>
		/// May be null; when set, it runs before a named timer's end is reported.
		/// </summary>
		internal EndDelegate endDelegate;

		/// <summary>
		/// Null for the mission's timers. DestroyObjective removes every timer with this owner.
		/// </summary>
		internal ObjectiveLogic owner;
	}

	/// <summary>
	/// Each value is its own bit, so flags can be combined with | and CreateUnit tests each one
	/// with &amp;.
	/// </summary>
	[Flags]
	public enum CreateUnitFlags
	{
		None = 0,
		/// <summary>
		/// CreateUnit sends the new unit a SetStand command.
		/// </summary>
		Standing = 1,
		LandNavalOnly = 2,
		/// <summary>
		/// Takes effect only in the CreateUnit overload that is given a non-null list of units to
		/// avoid; the free spot is found around the location by MissionHelper.FindFreePosition.
		/// </summary>
		FindNonOccupiedSpace = 4
	}

	internal delegate void AircraftListener(ServerUnit airplaneUnit, Vector3 airplanePos);

	internal delegate void AircraftActionListener(ServerUnit executor, UnitCommand command);

	/// <summary>
	/// The aircraft setups of the countries, indexed by Country.
	/// </summary>
	public AircraftPrototypes[] airplanes;

	public AudioSource[] missionSounds;

	internal int year;

	internal int month;

	internal int secondStarThreshold;

	internal int thirdStarThreshold;

	/// <summary>
	/// Changes as soon as SetVehicleLights is called; VehicleFeedback.vehicleLightsOn follows only
	/// after the transition delay.
	/// </summary>
	internal bool vehicleLights;

	/// <summary>
	/// Made in ServerStart and advanced by ServerUpdate only while cutsceneMode is set.
	/// </summary>
	internal ServerCamera cutsceneCamera;

	internal bool cutsceneMode;

	/// <summary>
	/// Holds one listener at a time; SetAircraftListener replaces the previous one.
	/// </summary>
	internal AircraftListener aircraftlistener;

	internal AircraftActionListener aircraftActionlistener;

	/// <summary>
	/// Live objective logics in creation order. Updates and events walk a copy and skip any logic
	/// removed during the walk. Logic created during a walk is not in the copy, so it is first
	/// reached on the next update or event.
	/// </summary>
	internal List<ObjectiveLogic> objectives = new List<ObjectiveLogic>();

	/// <summary>
	/// Pending timers and delayed calls. UpdateTimeEvents walks a copy, so entries added by a
	/// callback wait until the next frame.
	/// </summary>
	internal List<TimeEvent> timeEvents = new List<TimeEvent>();

	/// <summary>
	/// A first-in, first-out queue; only the action is run, and the name is stored with it.
	/// </summary>
	private readonly List<KeyValuePair<string, Action>> commands = new List<KeyValuePair<string, Action>>();

	internal static GameLogic logic
	{
		get { return MonoBehaviourSingleton<GameLogic>.instance; }
	}

	// ---- life, called by the game logic ----

	internal void ServerStart()
	{
		// Made before OnStart, so a mission that turns on cutscene mode in OnStart has a camera
		// for the next ServerUpdate to advance.
		cutsceneCamera = new ServerCamera();
		OnStart();
	}

	internal void ServerUpdate()
	{
		if (cutsceneMode)
		{
			cutsceneCamera.ServerUpdate();
		}
		// Timers run before the mission's and the objectives' updates, so what an ending timer
		// changes is already seen by those updates in the same frame.
		UpdateTimeEvents();
		OnServerUpdate();
		MonoBehaviourSingleton<MissionHelper>.instance.ServerUpdate();
		// Walks a copy so an update may create or destroy objectives. Contains skips logic
		// destroyed earlier in this pass; objectives created in this pass are first updated next
		// frame.
		foreach (ObjectiveLogic objective in objectives.ToArray())
		{
			if (objectives.Contains(objective))
			{
				objective.OnServerUpdate();
			}
		}
	}

	/// <summary>
	/// Runs the commands queued with AddCommand, in the order they were added, after the groups
	/// have been updated.
	/// </summary>
	internal void ProcessCommands()
	{
		// The loop runs until the queue is empty. An action that queues more commands therefore
		// has them run in this same call, after the commands already waiting.
		while (commands.Count > 0)
		{
			Action action = commands[0].Value;
			// The entry is removed before it is invoked, so an action that throws is not run again
			// by a later call.
			commands.RemoveAt(0);
			action();
		}
	}

	internal void AddCommand(string name, Action action)
	{
		commands.Add(new KeyValuePair<string, Action>(name, action));
	}

	private void UpdateTimeEvents()
	{
		// A callback may start new timers; they are counted from the next frame.
		foreach (TimeEvent timeEvent in timeEvents.ToArray())
		{
			// Pre-decrement: with framesLeft 3, the timer reaches 2, then 1, then 0, and ends on
			// the third update after it was added. With 1, as DelayCallNextFrame sets, it ends on
			// the next update.
			if (--timeEvent.framesLeft > 0)
			{
				continue;
			}
			// Removed before its callbacks run, so a callback that throws still leaves the timer
			// ended instead of firing it again next frame.
			timeEvents.Remove(timeEvent);
			if (timeEvent.endDelegate != null)
			{
				timeEvent.endDelegate();
			}
			if (timeEvent.name != null)
			{
				// An owned timer is reported only to its objective; the mission and the other
				// objectives never hear of it.
				if (timeEvent.owner != null)
				{
					timeEvent.owner.OnTimerEnded(timeEvent.name);
				}
				else
				{
					TimerEnded(timeEvent.name);
				}
			}
		}
	}

	/// <summary>
	/// Reports the end to the mission first, then to each objective.
	/// </summary>
	private void TimerEnded(string timerName)
	{
		OnTimerEnded(timerName);
		ForEachObjective(o => o.OnTimerEnded(timerName));
	}

	/// <summary>
	/// Uses the same copy-and-Contains walk as ServerUpdate. If a call destroys an objective that
	/// comes later in the list, that objective does not get this event.
	/// </summary>
	private void ForEachObjective(Action<ObjectiveLogic> call)
	{
		foreach (ObjectiveLogic objective in objectives.ToArray())
		{
			if (objectives.Contains(objective))
			{
				call(objective);
			}
		}
	}

	// ---- events passed on to the mission and its objectives ----

	internal void UnitDied(ServerUnit unit)
	{
		// The mission hears first, then the objectives, then MissionHelper; MissionTest hears only
		// while autotest is on.
		OnUnitDied(unit);
		ForEachObjective(o => o.OnUnitDied(unit));
		MonoBehaviourSingleton<MissionHelper>.instance.OnUnitDied(unit);
		if (logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnUnitDied(unit);
		}
	}

	internal void UnitGroupWipedOut(UnitGroup unitGroup)
	{
		OnUnitGroupWipedOut(unitGroup);
		ForEachObjective(o => o.OnUnitGroupWipedOut(unitGroup));
		if (logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnUnitGroupWipedOut(unitGroup);
		}
	}

	internal void UnitGroupRetreated(UnitGroup unitGroup)
	{
		OnUnitGroupRetreated(unitGroup);
		ForEachObjective(o => o.OnUnitGroupRetreated(unitGroup));
	}

	internal void UnitGroupSurrendered(UnitGroup unitGroup)
	{
		OnUnitGroupSurrendered(unitGroup);
		ForEachObjective(o => o.OnUnitGroupSurrendered(unitGroup));
	}

	internal void UnitGroupStartedHelping(UnitGroup unitGroup)
	{
		OnUnitGroupStartedHelping(unitGroup);
		ForEachObjective(o => o.OnUnitGroupStartedHelping(unitGroup));
	}

	internal void UnitGroupFinishedHelping(UnitGroup unitGroup)
	{
		OnUnitGroupFinishedHelping(unitGroup);
		ForEachObjective(o => o.OnUnitGroupFinishedHelping(unitGroup));
	}

	internal void UnitGroupCalledForAirSupport(UnitGroup unitGroup)
	{
		OnUnitGroupCalledAirSupport(unitGroup);
		ForEachObjective(o => o.OnUnitGroupCalledAirSupport(unitGroup));
	}

	internal void UnitEnteredLocation(string locationName, ServerUnit unit)
	{
		OnUnitEnteredLocation(locationName, unit);
		ForEachObjective(o => o.OnUnitEnteredLocation(locationName, unit));
	}

	internal void UnitLeftLocation(string locationName, ServerUnit unit)
	{
		OnUnitLeftLocation(locationName, unit);
		ForEachObjective(o => o.OnUnitLeftLocation(locationName, unit));
	}

	internal void UnitGotInCombat(ServerUnit unit)
	{
		OnUnitGotInCombat(unit);
		ForEachObjective(o => o.OnUnitGotInCombat(unit));
	}

	internal void AirCalled(ServerUnit airplane)
	{
		OnAirCalled(airplane);
		ForEachObjective(o => o.OnAirCalled(airplane));
	}

	internal void AircraftCalledBack(ServerUnit airplane)
	{
		OnAircraftCalledBack(airplane);
		ForEachObjective(o => o.OnAircraftCalledBack(airplane));
	}

	internal void ChatterEnded()
	{
		// Unlike the other events, MissionHelper hears this one first, before the mission and its
		// objectives.
		MonoBehaviourSingleton<MissionHelper>.instance.ChatterEnded();
		OnChatterEnded();
		ForEachObjective(o => o.OnChatterEnded());
	}

	internal void SkipObjective()
	{
		// Only the objectives get this; the mission itself has no hook for it.
		ForEachObjective(o => o.OnSkipObjective());
	}

	internal void SetControllerMode(bool state)
	{
		OnSetControllerMode(state);
		ForEachObjective(o => o.OnSetControllerMode(state));
	}

	internal void TutorialEvent(TutorialType type)
	{
		OnTutorialEvent(type);
		ForEachObjective(o => o.OnTutorialEvent(type));
	}

	internal void TutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
		OnTutorialServerEvent(type, unit);
		ForEachObjective(o => o.OnTutorialServerEvent(type, unit));
	}

	internal void TutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
	{
		OnTutorialServerEventExecuteCommand(type, unit, commandType);
		ForEachObjective(o => o.OnTutorialServerEventExecuteCommand(type, unit, commandType));
	}

	// ---- overridden by the missions ----

	internal virtual void OnStart() { }

	protected virtual void OnServerUpdate() { }

	internal virtual void InitAfterLoad() { }

	internal virtual void OnTimerEnded(string timerName) { }

	internal virtual void OnChatterEnded() { }

	internal virtual void OnUnitDied(ServerUnit unit) { }

	internal virtual void OnUnitAbandoned(ServerUnit unit) { }

	internal virtual void OnUnitGotInCombat(ServerUnit unit) { }

	internal virtual void OnUnitGroupWipedOut(UnitGroup unitGroup) { }

	internal virtual void OnUnitGroupRetreated(UnitGroup unitGroup) { }

	internal virtual void OnUnitGroupSurrendered(UnitGroup unitGroup) { }

	internal virtual void OnUnitGroupStartedHelping(UnitGroup unitGroup) { }

	internal virtual void OnUnitGroupFinishedHelping(UnitGroup unitGroup) { }

	internal virtual void OnUnitGroupCalledAirSupport(UnitGroup unitGroup) { }

	internal virtual void OnUnitEnteredLocation(string locationName, ServerUnit unit) { }

	internal virtual void OnUnitLeftLocation(string locationName, ServerUnit unit) { }

	internal virtual void OnAirCalled(ServerUnit airplane) { }

	internal virtual void OnAircraftCalledBack(ServerUnit airplane) { }

	internal virtual void OnSetControllerMode(bool state) { }

	internal virtual void OnTutorialEvent(TutorialType type) { }

	internal virtual void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit) { }

	internal virtual void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType) { }

	// ---- objectives ----

	/// <summary>
	/// Creates the objective's logic, shows the objective with its text and starts the logic.
	/// </summary>
	internal Objective CreateObjective<T>(string text, params object[] list) where T : ObjectiveLogic, new()
	{
		T logicOfObjective = new T();
		Objective objective = new Objective();
		objective.text = text;
		objective.list = list;
		objective.objectiveLogic = logicOfObjective;
		logicOfObjective.objective = objective;
		// Listed before the creation event and OnStart, so a DestroyObjective call made from
		// inside OnStart finds the logic and removes it.
		objectives.Add(logicOfObjective);
		// The event carries the text and its format arguments, which show the objective on screen.
		objective.AddEvent(new OnCreateObjectiveEvent(text, list));
		if (logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnObjectiveCreated(objective);
		}
		// OnStart runs last, once the objective and its logic point to each other and the logic is
		// listed. It may therefore at once set success or create the next objective.
		logicOfObjective.OnStart();
		return objective;
	}

	internal void SetObjectiveSuccess(Objective objective)
	{
		// Only the state and the event change. The logic stays in objectives and keeps getting
		// updates and events until DestroyObjective removes it.
		objective.state = Objective.ObjectiveState.Success;
		objective.AddEvent(new OnSetObjectiveSuccessEvent());
	}

	internal void SetObjectiveFailed(Objective objective)
	{
		objective.state = Objective.ObjectiveState.Failed;
		objective.AddEvent(new OnSetObjectiveFailedEvent());
	}

	/// <summary>
	/// Both the stored text and its arguments are replaced, and the event carries the new values.
	/// </summary>
	internal void UpdateObjectiveText(Objective objective, string text, params object[] list)
	{
		objective.text = text;
		objective.list = list;
		objective.AddEvent(new OnUpdateObjectiveTextEvent(text, list));
	}

	internal void HideObjective(Objective objective)
	{
		objective.AddEvent(new OnHideObjectiveEvent());
	}

	/// <summary>
	/// Stops the objective's logic and its timers and removes its markers; the objective stays on
	/// screen with its last state.
	/// </summary>
	internal void DestroyObjective(Objective objective)
	{
		// Removing the logic makes the current and future walks skip it. Its owned timers are then
		// dropped so they never call OnTimerEnded on it.
		objectives.Remove(objective.objectiveLogic);
		timeEvents.RemoveAll(t => t.owner == objective.objectiveLogic);
		objective.RemoveMarkers();
		if (logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnObjectiveDestroyed(objective);
		}
	}

	/// <summary>
	/// Destroys the objective and removes it from the screen.
	/// </summary>
	internal void DeleteObjective(Objective objective)
	{
		DestroyObjective(objective);
		// The logic is stopped first; the event that takes the objective off the screen follows.
		objective.AddEvent(new OnDeleteObjectiveEvent());
	}

	// ---- timers ----

	private static int SecondsToFrames(float seconds)
	{
		// Rounds to whole frames, with at least one frame. At a rate of 10 frames a second, 0.26 s
		// gives 2.6, which rounds to 3 frames; 0 s or a negative time still gives 1 frame.
		return Mathf.Max(1, Mathf.RoundToInt(seconds * GameLogic.serverFPS));
	}

	/// <summary>
	/// OnTimerEnded(timerName) is called on the mission and its objectives once the time is over.
	/// </summary>
	internal void StartTimer(string timerName, float seconds, TimeEvent.EndDelegate endDelegate = null)
	{
		// No owner, so the end goes to the mission and every objective, and DestroyObjective never
		// cancels it.
		StartTimer(timerName, seconds, endDelegate, null);
	}

	internal void StartTimer(string timerName, float seconds, TimeEvent.EndDelegate endDelegate, ObjectiveLogic owner)
	{
		// An objective passes itself as owner, so only it hears the end and its own destruction
		// cancels the timer.
		timeEvents.Add(new TimeEvent { name = timerName, framesLeft = SecondsToFrames(seconds), endDelegate = endDelegate, owner = owner });
	}

	internal void DelayCall(float seconds, TimeEvent.EndDelegate endDelegate)
	{
		// No name, so only the delegate runs at the end; OnTimerEnded is not called.
		timeEvents.Add(new TimeEvent { framesLeft = SecondsToFrames(seconds), endDelegate = endDelegate });
	}

	internal void DelayCallNextFrame(TimeEvent.EndDelegate endDelegate)
	{
		// Exactly one frame, with no rounding from seconds.
		timeEvents.Add(new TimeEvent { framesLeft = 1, endDelegate = endDelegate });
	}

	// ---- players ----

	internal void SetPlayerTeam(PlayerId player, TeamId team)
	{
		logic.GetPlayer(player).team = team;
	}

	internal void SetPlayerNation(PlayerId player, Nation nation)
	{
		logic.GetPlayer(player).nation = nation;
	}

	internal void SetPlayerCountry(PlayerId player, Country country)
	{
		logic.GetPlayer(player).country = country;
	}

	internal int GetPlayerUnitCount(PlayerId player)
	{
		int count = 0;
		foreach (ServerUnit unit in logic.activeServerUnits)
		{
			// Dead units are not counted, nor units for which HasOwner is true.
			if (unit.state.player == player && !unit.isDead && !unit.HasOwner())
			{
				count++;
			}
		}
		return count;
	}

	internal int GetPlayerUnitCount(PlayerId player, string locationName)
	{
		// Each call walks every active unit; MP_kursk checks two players in three locations every
		// 20 frames this way.
		Location location = logic.GetLocation(locationName);
		int count = 0;
		foreach (ServerUnit unit in logic.activeServerUnits)
		{
			// The same filter as the count without a location, plus the location's own test on
			// ServerPosition.
			if (unit.state.player == player && !unit.isDead && !unit.HasOwner() && location.IsInLocation(unit.ServerPosition))
			{
				count++;
			}
		}
		return count;
	}

	internal void SetAirSupport(PlayerId player, AircraftType type, int reserve, int supply)
	{
		Player p = logic.GetPlayer(player);
		// Both arrays are indexed by the aircraft type's integer value; the values given overwrite
		// the current ones.
		p.aircraftReserve[(int)type] = reserve;
		p.aircraftSupply[(int)type] = supply;
		logic.AddEvent(new OnAddAirSupportEvent(type, player));
	}

	internal void AddAirSupport(PlayerId player, AircraftType type, int reserve, int supply)
	{
		Player p = logic.GetPlayer(player);
		// Adds onto the current values through SetAirSupport, so one event is sent. A reserve of 2
		// plus 1 gives 3. MissionTest gets the added amounts, not the totals.
		SetAirSupport(player, type, p.aircraftReserve[(int)type] + reserve, p.aircraftSupply[(int)type] + supply);
		if (logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnAirSupportRecievedForPlayer(type, reserve, supply);
		}
	}

	internal void IncreaseLevelLimits()
	{
		logic.AddEvent(new OnIncreaseLevelLimits());
	}

	internal ChallengeType GetCurrentChallenge()
	{
		return MetaGameSingleton<MetaGame>.instance.currentChallenge;
	}

	internal GeneralType GetSelectedGeneral()
	{
		return MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral();
	}

	internal void Defeat()
	{
		MonoBehaviourSingleton<MissionHelper>.instance.Defeat();
	}

	// ---- locations ----

	internal Location GetLocation(string locationName)
	{
		return logic.GetLocation(locationName);
	}

	internal void DisableLocation(string locationName)
	{
		// The location stays registered; GetLocation still returns it with the flag cleared.
		logic.GetLocation(locationName).activeLocation = false;
	}

	// ---- groups and units ----

	internal UnitGroup GetUnitGroup(string groupName)
	{
		UnitGroup unitGroup;
		// An unknown name is logged as an error and null is returned.
		if (!logic.unitGroups.TryGetValue(groupName, out unitGroup))
		{
			Debug.LogError("Invalid unit group name: " + groupName);
		}
		return unitGroup;
	}

	/// <summary>
	/// A group that does not exist yet is created, for units the mission makes at run time.
	/// </summary>
	internal UnitGroup GetOrCreateUnitGroup(string groupName, PlayerId player)
	{
		UnitGroup unitGroup;
		if (!logic.unitGroups.TryGetValue(groupName, out unitGroup))
		{
			GameObject groupObject = new GameObject(groupName);
			unitGroup = groupObject.AddComponent<UnitGroup>();
			// The player is set, and the group registered with the game logic, before ServerStart.
			// Later lookups by this name then find it instead of making a second group.
			unitGroup.SetPlayer(player);
			logic.AddUnitGroup(groupName, unitGroup);
			unitGroup.ServerStart();
		}
		return unitGroup;
	}

	internal ServerUnit GetUnitByName(string unitName)
	{
		// Destroyed units are skipped. If names repeat, which match is returned follows the
		// dictionary's enumeration order.
		foreach (ServerUnit unit in logic.unitsByIndex.Values)
		{
			if (unit.name == unitName && !unit.isDestroyed)
			{
				return unit;
			}
		}
		Debug.LogError("Invalid unit name: " + unitName);
		return null;
	}

	internal void ShowUnitGroup(string groupName, bool state = true)
	{
		GetUnitGroup(groupName).ShowUnitGroup(state);
	}

	internal void ShowUnitGroup(UnitGroup unitGroup, bool state = true)
	{
		unitGroup.ShowUnitGroup(state);
	}

	internal void ChangeUnitGroupType(string groupName, UnitGroup.UnitGroupType type)
	{
		GetUnitGroup(groupName).ChangeType(type);
	}

	internal void ChangeUnitGroupType(UnitGroup unitGroup, UnitGroup.UnitGroupType type)
	{
		unitGroup.ChangeType(type);
	}

	internal void SetPlayerForUnitGroup(string groupName, PlayerId player)
	{
		SetPlayerForUnitGroup(GetUnitGroup(groupName), player);
	}

	internal void SetPlayerForUnitGroup(UnitGroup unitGroup, PlayerId player)
	{
		unitGroup.SetPlayer(player);
		// MissionTest is told only when a group is handed to Player1.
		if (player == PlayerId.Player1 && logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnUnitGroupReceivedForPlayer(unitGroup);
		}
	}

	/// <summary>
	/// Moves the unit from its group into the other group.
	/// </summary>
	internal void SetUnitGroup(ServerUnit unit, UnitGroup unitGroup)
	{
		// Moving a unit to its own group changes nothing. Otherwise it leaves its old group, if
		// any, before it joins the new one.
		if (unit.unitGroup == unitGroup)
		{
			return;
		}
		if (unit.unitGroup != null)
		{
			unit.unitGroup.RemoveUnit(unit);
		}
		unitGroup.AddUnit(unit);
	}

	internal void SetUnitGroup(ServerUnit unit, string groupName)
	{
		SetUnitGroup(unit, GetUnitGroup(groupName));
	}

	internal void MoveUnitsToAnotherGroup(UnitGroup from, UnitGroup to)
	{
		// Walks a copy, because each SetUnitGroup call removes the unit from the group's list.
		foreach (ServerUnit unit in from.units.ToArray())
		{
			SetUnitGroup(unit, to);
		}
	}

	internal void MoveUnitsToAnotherGroup(string from, string to)
	{
		MoveUnitsToAnotherGroup(GetUnitGroup(from), GetUnitGroup(to));
	}

	internal void RemoveUnit(ServerUnit unit)
	{
		// The unit leaves its group before it is destroyed.
		if (unit.unitGroup != null)
		{
			unit.unitGroup.RemoveUnit(unit);
		}
		unit.DestroyUnit(false);
	}

	internal void StopUnit(ServerUnit unit)
	{
		unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop));
	}

	internal void AttackUnit(ServerUnit unit, ServerUnit target)
	{
		UnitCommand command = new UnitCommand(UnitCommandType.AttackUnit);
		command.targetUnit = target;
		unit.ExecuteCommand(command);
	}

	/// <summary>
	/// Creates a unit of the prototype, adds it to the named group (made if needed) and returns it.
	/// </summary>
	internal ServerUnit CreateUnit(UnitPrototype prototype, Vector3 position, Quaternion rotation, PlayerId player, string groupName = null)
	{
		// A named group that does not exist yet is made for the same player as the unit.
		ServerUnit unit = logic.CreateUnit(prototype, position, rotation, player);
		if (groupName != null)
		{
			GetOrCreateUnitGroup(groupName, player).AddUnit(unit);
		}
		return unit;
	}

	internal ServerUnit CreateUnit(UnitPrototype prototype, Vector3 position, PlayerId player, string groupName = null)
	{
		return CreateUnit(prototype, position, Quaternion.identity, player, groupName);
	}

	internal ServerUnit CreateUnit(UnitPrototype prototype, string locationName, PlayerId player, string groupName = null, CreateUnitFlags flags = CreateUnitFlags.None)
	{
		return CreateUnit(prototype, GetLocation(locationName), player, null, groupName, flags);
	}

	/// <summary>
	/// With FindNonOccupiedSpace the unit is placed at the first point around the location that
	/// is free of the given units; otherwise at the location's centre, turned as the location.
	/// Standing infantry is made to stand up.
	/// </summary>
	internal ServerUnit CreateUnit(UnitPrototype prototype, Location location, PlayerId player, List<ServerUnit> avoidUnits, string groupName, CreateUnitFlags flags)
	{
		Vector3 position = location.position;
		// Without the flag, or without a list of units to avoid, the unit goes to the location's
		// centre.
		if ((flags & CreateUnitFlags.FindNonOccupiedSpace) != 0 && avoidUnits != null)
		{
			position = MonoBehaviourSingleton<MissionHelper>.instance.FindFreePosition(location.position, prototype.unitSize, avoidUnits);
		}
		// The location's rotation is used in both cases.
		ServerUnit unit = CreateUnit(prototype, position, location.rotation, player, groupName);
		if ((flags & CreateUnitFlags.Standing) != 0)
		{
			unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand));
		}
		return unit;
	}

	// ---- group and unit movement ----

	internal void MoveToLocation(string groupName, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null, int maxUnitsInARowInFormation = -1)
	{
		Location location = GetLocation(locationName);
		// The group gets the location's yaw in degrees along with its position; the single-unit
		// overloads pass only the position.
		GetUnitGroup(groupName).MoveToPoint(location.position, completionDelegate, moveMode, location.rotation.eulerAngles.y, maxUnitsInARowInFormation);
	}

	internal void MoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		MoveToPoint(unit, GetLocation(locationName).position, moveMode, completionDelegate);
	}

	internal void MoveToPoint(string groupName, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		GetUnitGroup(groupName).MoveToPoint(point, completionDelegate, moveMode);
	}

	internal void MoveToPoint(UnitGroup unitGroup, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		unitGroup.MoveToPoint(point, completionDelegate, moveMode);
	}

	internal void MoveToPoint(ServerUnit unit, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
		command.targetPoint = point;
		// The move mode becomes a block override and command flags through UnitGroup's helpers, so
		// single units read a mode as groups do. The flags are OR-ed into those the command
		// already has.
		command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
		command.flags |= UnitGroup.GetCommandFlags(moveMode);
		if (completionDelegate != null)
		{
			command.CompletionDelegate += completionDelegate;
		}
		unit.ExecuteCommand(command);
	}

	internal void AttackMoveToLocation(string groupName, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		Location location = GetLocation(locationName);
		GetUnitGroup(groupName).AttackMoveToPoint(location.position, completionDelegate, moveMode, location.rotation.eulerAngles.y);
	}

	internal void AttackMoveToLocation(UnitGroup unitGroup, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		Location location = GetLocation(locationName);
		unitGroup.AttackMoveToPoint(location.position, completionDelegate, moveMode, location.rotation.eulerAngles.y);
	}

	internal void AttackMoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		AttackMoveToPoint(unit, GetLocation(locationName).position, moveMode, completionDelegate);
	}

	internal void AttackMoveToPoint(string groupName, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		GetUnitGroup(groupName).AttackMoveToPoint(point, completionDelegate, moveMode);
	}

	internal void AttackMoveToPoint(ServerUnit unit, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		UnitCommand command = new UnitCommand(UnitCommandType.AttackMoveToPoint);
		command.targetPoint = point;
		command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
		command.flags |= UnitGroup.GetCommandFlags(moveMode);
		if (completionDelegate != null)
		{
			command.CompletionDelegate += completionDelegate;
		}
		unit.ExecuteCommand(command);
	}

	internal void MoveOnPath(string groupName, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		GetUnitGroup(groupName).MoveOnPath(pathName, completionDelegate, moveMode);
	}

	internal void MoveOnPath(UnitGroup unitGroup, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		unitGroup.MoveOnPath(pathName, completionDelegate, moveMode);
	}

	internal void MoveOnPath(ServerUnit unit, string pathName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		// The path is looked up by name and run as a MoveOnPath command through the unit's patrol
		// path setter.
		unit.SetPatrolPath(UnitCommandType.MoveOnPath, logic.GetPath(pathName), moveMode, null, completionDelegate);
	}

	internal void AttackMoveOnPath(string groupName, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		GetUnitGroup(groupName).AttackMoveOnPath(pathName, completionDelegate, moveMode);
	}

	internal void AttackMoveOnPath(UnitGroup unitGroup, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		unitGroup.AttackMoveOnPath(pathName, completionDelegate, moveMode);
	}

	internal void AttackGroundToLocation(ServerUnit unit, string locationName)
	{
		UnitCommand command = new UnitCommand(UnitCommandType.AttackGround);
		command.targetPoint = GetLocation(locationName).position;
		unit.ExecuteCommand(command);
	}

	/// <summary>
	/// Places the group's units around the location, keeping their places relative to the
	/// group's centre.
	/// </summary>
	internal void TeleportGroupInFormation(string groupName, string locationName)
	{
		UnitGroup unitGroup = GetUnitGroup(groupName);
		Location location = GetLocation(locationName);
		// The centre comes from all of the group's units. With the centre at (10, 0, 10), a unit
		// at (12, 0, 9) and the location at (100, 0, 50), the unit lands at (102, 0, 49). Units
		// for which HasOwner is true are not moved.
		Vector3 center = UnitGroup.GetCenterPosOfUnits(unitGroup.units);
		foreach (ServerUnit unit in unitGroup.units)
		{
			if (!unit.HasOwner())
			{
				unit.Teleport(location.position + (unit.ServerPosition - center));
			}
		}
	}

	internal void TeleportUnitInUnit(ServerUnit unit, ServerUnit container, bool sendEvent = true)
	{
		// The unit is first moved to the container's position and then loaded; the OnLoadUnit
		// event is optional.
		unit.Teleport(container.ServerPosition);
		container.crewManager.LoadUnit(unit);
		if (sendEvent)
		{
			container.AddEvent(new OnLoadUnit(unit));
		}
	}

	internal void TeleportGroupInUnit(string groupName, ServerUnit container, bool sendEvent = true)
	{
		// Walks a copy of the list; units for which HasOwner is true are skipped.
		foreach (ServerUnit unit in GetUnitGroup(groupName).units.ToArray())
		{
			if (!unit.HasOwner())
			{
				TeleportUnitInUnit(unit, container, sendEvent);
			}
		}
	}

	internal void LoadGroupIntoUnit(string groupName, ServerUnit container)
	{
		// Sends every unit in the group a LoadUnit command, so the units travel and board the
		// container themselves. Unlike TeleportGroupInUnit, nothing is skipped and nothing happens
		// at once.
		foreach (ServerUnit unit in GetUnitGroup(groupName).units)
		{
			UnitCommand command = new UnitCommand(UnitCommandType.LoadUnit);
			command.targetUnit = container;
			unit.ExecuteCommand(command);
		}
	}

	/// <summary>
	/// Hitches the trailer to the tractor; TeleportTrailer puts the trailer behind the tractor at
	/// once.
	/// </summary>
	internal void Hitch(ServerUnit tractor, ServerUnit trailer, HitchOptions options, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		if ((options & HitchOptions.TeleportTrailer) != 0)
		{
			InstaHitch(tractor, trailer, options);
			if (completionDelegate != null)
			{
				// With a teleport the hitch is done at once, so the delegate runs here, with a
				// null command.
				completionDelegate(tractor, null);
			}
			return;
		}
		UnitCommand command = new UnitCommand(UnitCommandType.Tow);
		command.targetUnit = trailer;
		if (completionDelegate != null)
		{
			command.CompletionDelegate += completionDelegate;
		}
		tractor.ExecuteCommand(command);
	}

	internal void InstaHitch(ServerUnit tractor, ServerUnit trailer, HitchOptions options)
	{
		if ((options & HitchOptions.TeleportTrailer) != 0)
		{
			Vector3 back = tractor.ServerRotation * Vector3.back;
			// The trailer is placed behind the tractor, along its facing, by half the sum of the
			// two sizes; sizes 6 and 4 put it 5 units back. It is turned to the tractor's yaw.
			trailer.Teleport(tractor.ServerPosition + back * (tractor.prototype.unitSize + trailer.prototype.unitSize) * 0.5f, Angle.FromDegrees(tractor.ServerRotation.eulerAngles.y));
		}
		// Without the teleport flag the trailer is hitched where it stands.
		tractor.SetTrailer(trailer);
	}

	// ---- support ----

	internal ServerUnit CallAirStrike(AircraftType type, Vector3 targetPosition, float direction, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null)
	{
		// The start location is looked up only when a name is given, otherwise null is passed.
		Location startLocation = startLocationName != null ? GetLocation(startLocationName) : null;
		return logic.GetPlayer(player).CallAirStrike(type, targetPosition, direction, completionDelegate, crewLandedDelegate, dropUnits, false, startLocation);
	}

	/// <summary>
	/// The strike comes from the player's default direction.
	/// </summary>
	internal ServerUnit CallAirStrike(AircraftType type, string locationName, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null)
	{
		Vector3 target = GetLocation(locationName).position;
		// The player gives the default approach direction for this target.
		float direction = logic.GetPlayer(player).GetDefaultAirstrikeDirection((Vec2)target);
		return CallAirStrike(type, target, direction, player, completionDelegate, crewLandedDelegate, dropUnits, startLocationName);
	}

	internal ServerUnit CallTrain(TrainSetup trainSetup, string introPathName, string outroPathName, PlayerId player, List<ServerUnit> cargoUnits, Player.DeliveryFlags flags, UnitCommand.UnitCommandDelegate arriveDelegate, UnitCommand.UnitCommandDelegate unloadDelegate)
	{
		// The intro and outro paths are looked up by name before the call.
		return logic.GetPlayer(player).CallTrain(trainSetup, logic.GetPath(introPathName), logic.GetPath(outroPathName), flags, arriveDelegate, unloadDelegate, cargoUnits);
	}

	internal ServerUnit CallLandingCraft(UnitPrototype watercraft, string introPathName, string turnPathName, string outroPathName, PlayerId player, List<ServerUnit> cargoUnits, Player.DeliveryFlags flags, UnitCommand.UnitCommandDelegate arriveDelegate, UnitCommand.UnitCommandDelegate unloadDelegate)
	{
		return logic.GetPlayer(player).CallLandingCraft(watercraft, logic.GetPath(introPathName), logic.GetPath(turnPathName), logic.GetPath(outroPathName), flags, arriveDelegate, unloadDelegate, cargoUnits);
	}

	internal void SetAircraftListener(AircraftListener listener)
	{
		aircraftlistener = listener;
	}

	internal void SetAircraftActionListener(AircraftActionListener listener)
	{
		aircraftActionlistener = listener;
	}

	/// <summary>
	/// The player's artillery strikes come from the given guns.
	/// </summary>
	internal void ConfigureArtillerySupport(PlayerId player, int reserve, int shotCount, Unit[] units)
	{
		logic.GetPlayer(player).ConfigureArtillerySupport(reserve, shotCount, units);
	}

	internal void AddArtillerySupport(PlayerId player, int amount)
	{
		Player p = logic.GetPlayer(player);
		// Reserve and supply both grow by the same amount. Unlike AddAirSupport, no event is sent
		// here.
		p.artilleryReserve += amount;
		p.artillerySupply += amount;
	}

	// ---- voice, camera, weather, warnings ----

	/// <summary>
	/// Plays the sound of the mission's child object of that name, where it stands.
	/// </summary>
	internal void Play3DMissionSound(string soundName)
	{
		logic.AddEvent(new OnPlay3DMissionSoundEvent(soundName));
	}

	/// <summary>
	/// Ends a multiplayer match: the team loses, or nobody wins.
	/// </summary>
	internal void MultiplayerGameEnd(TeamId losingTeam, bool noWinner)
	{
		// The result screen is always sent as a defeat, for the losing team given.
		logic.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Defeat, 0, losingTeam, false, noWinner));
	}

	/// <summary>
	/// Plays a voice line with the portrait; OnChatterEnded follows when it has been heard.
	/// </summary>
	internal void MissionChatter(Portrait portrait, string chatterCode, float subtitleDelay = 0f, float postDelay = 2f, MissionVoiceMode voiceMode = MissionVoiceMode.Radio)
	{
		MonoBehaviourSingleton<MissionHelper>.instance.MissionChatter(portrait, chatterCode, subtitleDelay, postDelay, voiceMode);
	}

	internal void SendMinimapWarning(MinimapWarningType type, Vector3 position)
	{
		// The warning goes out as an event; MissionTest also records it while autotest is on.
		logic.AddEvent(new OnMinimapWarningEvent(type, position));
		if (logic.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.OnMinimapMarkerOccured(type, position);
		}
	}

	internal void SendMinimapWarning(MinimapWarningType type, string locationName)
	{
		SendMinimapWarning(type, GetLocation(locationName).position);
	}

	internal void MoveCameraToLocation(string locationName)
	{
		logic.AddEvent(new OnMoveCameraToPosition(GetLocation(locationName).position));
	}

	internal void EnableCameraCutsceneMode()
	{
		// Sets the flag that makes ServerUpdate advance the cutscene camera, and sends the event
		// that turns it on.
		cutsceneMode = true;
		logic.AddEvent(new OnEnableCameraServerMode());
	}

	internal void DisableCameraCutsceneMode()
	{
		cutsceneMode = false;
		logic.AddEvent(new OnDisableCameraServerMode());
	}

	internal void SetVehicleLights(bool state, float transitionTime = 0f)
	{
		vehicleLights = state;
		// The visible flag changes through DelayCall. Even with a transition time of 0 it waits
		// one server frame, since SecondsToFrames never gives less than 1.
		DelayCall(transitionTime, () => VehicleFeedback.vehicleLightsOn = state);
	}

	internal void ChangeToWeather(int weatherIndex, float transitionTime)
	{
		// Passes the weather index and transition time on to WeatherControl.
		WeatherControl.Instance.ChangeToWeatherSetup(weatherIndex, transitionTime);
	}

	internal void ChangeToNextWeather(float transitionTime)
	{
		WeatherControl.Instance.ChangeToNextWeatherSetup(transitionTime);
	}
}
