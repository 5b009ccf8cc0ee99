/*
 * Gives each objective script its event hooks and its commands. A subclass overrides only the
 * virtual hooks it needs: every hook does nothing here, so one it leaves alone is ignored and
 * calling base is never required. The commands reach the Mission through the static mission
 * property. Those in the first group pass the script's own objective field along, so they act on
 * the right objective only once that field is set. The rest pass their arguments through
 * unchanged. StartTimer is the only command that also hands over the script itself.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The script of one objective: Mission.CreateObjective makes it and starts it, the mission
/// passes the game's events on to it until it is destroyed. Its commands act on its own objective
/// or go to the mission.
/// </summary>
[System.Serializable]
public class ObjectiveLogic
{
	/// <summary>
	/// The objective this script belongs to. Nothing in this class assigns it, and it is what
	/// SetObjectiveSuccess, UpdateObjectiveText and the other own-objective commands pass to the
	/// mission.
	/// </summary>
	internal Objective objective;

	/// <summary>
	/// Read from the singleton on every use rather than kept in a field, so all scripts share the
	/// one instance and the serializable class carries no reference to it.
	/// </summary>
	internal static Mission mission
	{
		get { return MonoBehaviourSingleton<Mission>.instance; }
	}

	public virtual void OnStart() { }

	public virtual void OnServerUpdate() { }

	public virtual void InitAfterLoad() { }

	/// <summary>
	/// timerName is the name given to StartTimer, so a script running several timers tells them
	/// apart here.
	/// </summary>
	public virtual void OnTimerEnded(string timerName) { }

	public virtual void OnChatterEnded() { }

	public virtual void OnSkipObjective() { }

	public virtual void OnUnitDied(ServerUnit unit) { }

	public virtual void OnUnitGotInCombat(ServerUnit unit) { }

	public virtual void OnUnitGroupWipedOut(UnitGroup unitGroup) { }

	public virtual void OnUnitGroupRetreated(UnitGroup unitGroup) { }

	public virtual void OnUnitGroupSurrendered(UnitGroup unitGroup) { }

	public virtual void OnUnitGroupStartedHelping(UnitGroup unitGroup) { }

	public virtual void OnUnitGroupFinishedHelping(UnitGroup unitGroup) { }

	public virtual void OnUnitGroupCalledAirSupport(UnitGroup unitGroup) { }

	public virtual void OnUnitEnteredLocation(string locationName, ServerUnit unit) { }

	public virtual void OnUnitLeftLocation(string locationName, ServerUnit unit) { }

	public virtual void OnUnitEnteredBuilding(ServerUnit building, ServerUnit unit) { }

	public virtual void OnAirCalled(ServerUnit airplane) { }

	public virtual void OnAircraftCalledBack(ServerUnit airplane) { }

	public virtual void OnSetControllerMode(bool state) { }

	public virtual void OnTutorialEvent(TutorialType type) { }

	public virtual void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit) { }

	public virtual void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType) { }

	// ---- the own objective ----

	internal void SetObjectiveSuccess()
	{
		// None of these commands takes an objective argument, so through them a script changes
		// only its own objective.
		mission.SetObjectiveSuccess(objective);
	}

	internal void SetObjectiveFailed()
	{
		mission.SetObjectiveFailed(objective);
	}

	/// <summary>
	/// ObjectiveUI keeps this same text-and-list pair. It localizes the text, then fills in list
	/// with string.Format only when list has items. A text localizing to "Destroy {0} of {1}" with
	/// list 2, 5 shows "Destroy 2 of 5". With no arguments the braces stay as written, and a {2}
	/// with only two arguments throws a FormatException.
	/// </summary>
	internal void UpdateObjectiveText(string text, params object[] list)
	{
		mission.UpdateObjectiveText(objective, text, list);
	}

	/// <summary>
	/// ObjectiveUI.HideObjective only turns the line off at its next refresh and keeps the entry,
	/// its state and its markers.
	/// </summary>
	internal void HideObjective()
	{
		mission.HideObjective(objective);
	}

	/// <summary>
	/// By the note on StartTimer, this also stops the timers this script started.
	/// </summary>
	internal void DestroyObjective()
	{
		mission.DestroyObjective(objective);
	}

	internal void DeleteObjective()
	{
		mission.DeleteObjective(objective);
	}

	/// <summary>
	/// Starts another objective with a fresh T as its script, which the new() constraint lets the
	/// mission construct. Nothing here records the returned Objective, so keep it if it is needed
	/// later.
	/// </summary>
	internal Objective CreateObjective<T>(string text, params object[] list) where T : ObjectiveLogic, new()
	{
		return mission.CreateObjective<T>(text, list);
	}

	/// <summary>
	/// The timer belongs to this objective: OnTimerEnded is called on it alone, and destroying
	/// the objective stops it.
	/// </summary>
	internal void StartTimer(string timerName, float seconds, Mission.TimeEvent.EndDelegate endDelegate = null)
	{
		// Passing this script is what ties the timer to it. With endDelegate left null,
		// OnTimerEnded(timerName) is where the script learns that the timer ended.
		mission.StartTimer(timerName, seconds, endDelegate, this);
	}

	internal void DelayCall(float seconds, Mission.TimeEvent.EndDelegate endDelegate)
	{
		// Neither a name nor this script goes with the call, so nothing here ties it to this
		// objective the way StartTimer's timer is tied. endDelegate is required rather than
		// optional.
		mission.DelayCall(seconds, endDelegate);
	}

	// ---- forwarded to the mission ----

	internal void Defeat() { mission.Defeat(); }

	/// <summary>
	/// From here on, each method passes its arguments straight to the Mission method of the same
	/// name and returns its result, if any. When a caller leaves out an argument, the default
	/// declared here, such as postDelay 2 or MoveMode.Normal, is what Mission receives. A signature
	/// changed in Mission must be changed here too.
	/// </summary>
	internal void MissionChatter(Portrait portrait, string chatterCode, float subtitleDelay = 0f, float postDelay = 2f, MissionVoiceMode voiceMode = MissionVoiceMode.Radio) { mission.MissionChatter(portrait, chatterCode, subtitleDelay, postDelay, voiceMode); }

	internal Location GetLocation(string locationName) { return mission.GetLocation(locationName); }

	internal void DisableLocation(string locationName) { mission.DisableLocation(locationName); }

	internal UnitGroup GetUnitGroup(string groupName) { return mission.GetUnitGroup(groupName); }

	internal ServerUnit GetUnitByName(string unitName) { return mission.GetUnitByName(unitName); }

	/// <summary>
	/// Overloads take either a group's name or the UnitGroup itself, and each reaches Mission's
	/// matching overload.
	/// </summary>
	internal void ShowUnitGroup(string groupName, bool state = true) { mission.ShowUnitGroup(groupName, state); }

	internal void ShowUnitGroup(UnitGroup unitGroup, bool state = true) { mission.ShowUnitGroup(unitGroup, state); }

	internal void RemoveUnit(ServerUnit unit) { mission.RemoveUnit(unit); }

	internal void AttackMoveOnPath(UnitGroup unitGroup, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.AttackMoveOnPath(unitGroup, pathName, moveMode, completionDelegate); }

	internal void SetPlayerForUnitGroup(string groupName, PlayerId player) { mission.SetPlayerForUnitGroup(groupName, player); }

	internal void SetPlayerForUnitGroup(UnitGroup unitGroup, PlayerId player) { mission.SetPlayerForUnitGroup(unitGroup, player); }

	internal void SetUnitGroup(ServerUnit unit, UnitGroup unitGroup) { mission.SetUnitGroup(unit, unitGroup); }

	internal void SetUnitGroup(ServerUnit unit, string groupName) { mission.SetUnitGroup(unit, groupName); }

	internal int GetPlayerUnitCount(PlayerId player) { return mission.GetPlayerUnitCount(player); }

	internal int GetPlayerUnitCount(PlayerId player, string locationName) { return mission.GetPlayerUnitCount(player, locationName); }

	internal void SetAirSupport(PlayerId player, AircraftType type, int reserve, int supply) { mission.SetAirSupport(player, type, reserve, supply); }

	internal void AddAirSupport(PlayerId player, AircraftType type, int reserve, int supply) { mission.AddAirSupport(player, type, reserve, supply); }

	internal void IncreaseLevelLimits() { mission.IncreaseLevelLimits(); }

	internal void StopUnit(ServerUnit unit) { mission.StopUnit(unit); }

	/// <summary>
	/// A unit is placed either at a point or at a named location. Only the location form takes
	/// CreateUnitFlags, and both return the new unit.
	/// </summary>
	internal ServerUnit CreateUnit(UnitPrototype prototype, Vector3 position, PlayerId player, string groupName = null) { return mission.CreateUnit(prototype, position, player, groupName); }

	internal ServerUnit CreateUnit(UnitPrototype prototype, string locationName, PlayerId player, string groupName = null, Mission.CreateUnitFlags flags = Mission.CreateUnitFlags.None) { return mission.CreateUnit(prototype, locationName, player, groupName, flags); }

	internal void MoveToLocation(string groupName, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null, int maxUnitsInARowInFormation = -1) { mission.MoveToLocation(groupName, locationName, moveMode, completionDelegate, maxUnitsInARowInFormation); }

	/// <summary>
	/// Group moves take a UnitGroup.CommandDelegate and single-unit moves a
	/// UnitCommand.UnitCommandDelegate, so the callback's type follows the overload chosen.
	/// </summary>
	internal void MoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null) { mission.MoveToLocation(unit, locationName, moveMode, completionDelegate); }

	internal void MoveOnPath(string groupName, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.MoveOnPath(groupName, pathName, moveMode, completionDelegate); }

	internal void MoveOnPath(UnitGroup unitGroup, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.MoveOnPath(unitGroup, pathName, moveMode, completionDelegate); }

	internal void MoveOnPath(ServerUnit unit, string pathName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null) { mission.MoveOnPath(unit, pathName, moveMode, completionDelegate); }

	internal void AttackMoveToLocation(string groupName, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.AttackMoveToLocation(groupName, locationName, moveMode, completionDelegate); }

	internal void AttackMoveToLocation(UnitGroup unitGroup, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.AttackMoveToLocation(unitGroup, locationName, moveMode, completionDelegate); }

	internal void AttackMoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null) { mission.AttackMoveToLocation(unit, locationName, moveMode, completionDelegate); }

	internal void AttackMoveToPoint(string groupName, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.AttackMoveToPoint(groupName, point, moveMode, completionDelegate); }

	internal void AttackMoveToPoint(ServerUnit unit, Vector3 point, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null) { mission.AttackMoveToPoint(unit, point, moveMode, completionDelegate); }

	internal void AttackMoveOnPath(string groupName, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null) { mission.AttackMoveOnPath(groupName, pathName, moveMode, completionDelegate); }

	internal void AttackGroundToLocation(ServerUnit unit, string locationName) { mission.AttackGroundToLocation(unit, locationName); }

	internal void TeleportGroupInFormation(string groupName, string locationName) { mission.TeleportGroupInFormation(groupName, locationName); }

	internal void TeleportGroupInUnit(string groupName, ServerUnit container, bool sendEvent = true) { mission.TeleportGroupInUnit(groupName, container, sendEvent); }

	internal void LoadGroupIntoUnit(string groupName, ServerUnit container) { mission.LoadGroupIntoUnit(groupName, container); }

	/// <summary>
	/// One overload aims at a point with a direction, the other at a named location. In both, the
	/// delegates, drop units and start location default to null, and the aircraft unit Mission
	/// returns is passed back.
	/// </summary>
	internal ServerUnit CallAirStrike(AircraftType type, Vector3 targetPosition, float direction, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null) { return mission.CallAirStrike(type, targetPosition, direction, player, completionDelegate, crewLandedDelegate, dropUnits, startLocationName); }

	internal ServerUnit CallAirStrike(AircraftType type, string locationName, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null) { return mission.CallAirStrike(type, locationName, player, completionDelegate, crewLandedDelegate, dropUnits, startLocationName); }

	/// <summary>
	/// Unlike most commands here, every argument is required, including both delegates and the
	/// delivery flags.
	/// </summary>
	internal ServerUnit CallTrain(TrainSetup trainSetup, string introPathName, string outroPathName, PlayerId player, List<ServerUnit> cargoUnits, Player.DeliveryFlags flags, UnitCommand.UnitCommandDelegate arriveDelegate, UnitCommand.UnitCommandDelegate unloadDelegate) { return mission.CallTrain(trainSetup, introPathName, outroPathName, player, cargoUnits, flags, arriveDelegate, unloadDelegate); }

	/// <summary>
	/// Neither listener setter passes this script or its objective, so nothing here ties the
	/// listener to the objective as StartTimer ties its timer.
	/// </summary>
	internal void SetAircraftListener(Mission.AircraftListener listener) { mission.SetAircraftListener(listener); }

	internal void SetAircraftActionListener(Mission.AircraftActionListener listener) { mission.SetAircraftActionListener(listener); }

	internal void SendMinimapWarning(MinimapWarningType type, Vector3 position) { mission.SendMinimapWarning(type, position); }

	internal void SendMinimapWarning(MinimapWarningType type, string locationName) { mission.SendMinimapWarning(type, locationName); }

	internal void MoveCameraToLocation(string locationName) { mission.MoveCameraToLocation(locationName); }
}
