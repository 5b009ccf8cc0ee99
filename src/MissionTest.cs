/*
 * Test subclasses steer the player's units through helpers that build a UnitCommand and either
 * execute it at once or hold it in a pending batch, and chain later steps through frame-counted
 * delays and arrival checks. Each ServerUpdate call is one step: it counts down the delays, checks
 * arrivals, lets the registered grenadiers and medkit users act, flushes the pending batch, then
 * runs the subclass's OnServerUpdate and checks the timeout. The lists of grenadiers, medkit
 * users, grenade targets and supply transporters persist across steps and keep driving those
 * automatic actions until they are cleared.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Base class of a mission's automatic play test. It plays the local player's side through the
/// same command path as the player's input (CommandQueue.ExecuteTestPlayerCommands), waits with
/// DelayCall and arrival callbacks, and hears of objectives, markers and reinforcements.
/// </summary>
public class MissionTest : MonoBehaviourSingleton<MissionTest>
{
	/// <summary>
	/// One command for some units, executed as if the player had given it.
	/// </summary>
	internal class TestPlayerCommand
	{
		internal UnitCommand command;

		/// <summary>
		/// AddTestCommand stores the caller's list itself here, not a copy.
		/// </summary>
		internal List<ServerUnit> units;

		/// <summary>
		/// Passed on as the command's queued flag; StartSupplyOperation sets it on every resupply
		/// order it gives.
		/// </summary>
		internal bool queued;
	}

	/// <summary>
	/// The result of a mission test, one line of the test report.
	/// </summary>
	internal class ResultRecord : AutoTestSystem.ResultRecord
	{
		internal ResultRecord(Missions mission, Result result, string logs) : base(mission, result, logs)
		{
		}

		public override string ToShortString()
		{
			return mission + ": " + result;
		}

		public override string ToString()
		{
			// One CSV line of mission, result, time, seed and logs; the logs are wrapped in double
			// quotes, with their own double quotes turned into single ones so they stay one field,
			// and null logs become an empty quoted field.
			return string.Join(",", mission, result, time, seed, "\"" + (logs ?? string.Empty).Replace("\"", "'") + "\"");
		}
	}

	/// <summary>
	/// Units moved to a target; the callback is called once they are all within the radius.
	/// </summary>
	private class Arrival
	{
		/// <summary>
		/// A copy of the moved units, so later changes to the caller's list don't change whom the
		/// arrival waits for.
		/// </summary>
		internal List<ServerUnit> units;

		internal Vector3 target;

		/// <summary>
		/// The arrival distance, taken from the length argument of the move helpers, 10 by default.
		/// </summary>
		internal float radius;

		internal UnitGroup.CommandDelegate firstArrivedCallback;

		internal UnitGroup.CommandDelegate arrivedCallback;

		/// <summary>
		/// Keeps firstArrivedCallback to a single call per arrival.
		/// </summary>
		internal bool firstArrived;
	}

	/// <summary>
	/// Seconds the test may run before it counts as failed.
	/// </summary>
	public float timeout = 1800f;

	/// <summary>
	/// Units of these prototypes are attacked with grenades by the grenadiers.
	/// </summary>
	internal List<UnitPrototype> grenadeTargetPrototypes = new List<UnitPrototype>();

	/// <summary>
	/// Infantry that UpdateGrenadiers orders to throw; filled by AddGrenadiers without duplicates.
	/// </summary>
	internal List<ServerUnit> grenadiers = new List<ServerUnit>();

	/// <summary>
	/// Units that UpdateMedkitUsers orders to heal themselves; filled by AddMedkitUsers without
	/// duplicates.
	/// </summary>
	internal List<ServerUnit> medkitUsers = new List<ServerUnit>();

	/// <summary>
	/// Transporters from every StartSupplyOperation call since the last StopAllSupplyOperations;
	/// entries are not deduplicated.
	/// </summary>
	private readonly List<ServerUnit> supplyTransporters = new List<ServerUnit>();

	/// <summary>
	/// Set once the limit passes so the timeout error is logged only once; the test itself keeps
	/// running.
	/// </summary>
	private bool timeoutReached;

	/// <summary>
	/// Commands sent with synchCall false; ServerUpdate executes them together as one batch.
	/// </summary>
	private readonly List<TestPlayerCommand> pendingCommands = new List<TestPlayerCommand>();

	private readonly List<Arrival> arrivals = new List<Arrival>();

	/// <summary>
	/// Delays from DelayCall; framesLeft drops by one on each ServerUpdate call.
	/// </summary>
	private readonly List<Mission.TimeEvent> timeEvents = new List<Mission.TimeEvent>();

	/// <summary>
	/// Resolved from the singleton on every access, not cached.
	/// </summary>
	private static GameLogic logic
	{
		get { return MonoBehaviourSingleton<GameLogic>.instance; }
	}

	private static Mission mission
	{
		get { return MonoBehaviourSingleton<Mission>.instance; }
	}

	// ---- life ----

	/// <summary>
	/// Tests play the story without a challenge, on the normal difficulty.
	/// </summary>
	internal void InitDifficulty()
	{
		MetaGameSingleton<MetaGame>.instance.currentChallenge = ChallengeType.None;
		logic.isEasyMode = false;
	}

	/// <summary>
	/// The test player gets the general selected in the profile.
	/// </summary>
	internal void InitGeneralAndSkills()
	{
		// Player1 is the side the test plays throughout this class.
		logic.GetPlayer(PlayerId.Player1).generalType = MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral();
	}

	internal void ServerStart()
	{
		// Passes straight on to the subclass hook.
		OnServerStart();
	}

	internal void ServerUpdate()
	{
		// Iterates a copy so callbacks may add or remove delays; a delay added inside a callback
		// is first counted on the next call.
		foreach (Mission.TimeEvent timeEvent in timeEvents.ToArray())
		{
			if (--timeEvent.framesLeft <= 0)
			{
				timeEvents.Remove(timeEvent);
				timeEvent.endDelegate();
			}
		}
		UpdateArrivals();
		UpdateGrenadiers();
		UpdateMedkitUsers();
		// Flushed after the delay and arrival callbacks, so commands they queue without synchCall
		// go out in this step; ones queued by OnServerUpdate below wait for the next step.
		if (pendingCommands.Count > 0)
		{
			// Copied and cleared before executing, so anything added to pendingCommands while the
			// batch runs waits for the next step.
			List<TestPlayerCommand> commands = new List<TestPlayerCommand>(pendingCommands);
			pendingCommands.Clear();
			CommandQueue.ExecuteTestPlayerCommands(commands);
		}
		OnServerUpdate();
		// The limit in seconds is turned into frames; with the default 1800 seconds and a rate of
		// 10 frames per second, the error comes after frame 18000.
		if (!timeoutReached && logic.frameCount > timeout * GameLogic.serverFPS)
		{
			timeoutReached = true;
			Debug.LogError("MissionTest: Timeout reached");
		}
	}

	private void UpdateArrivals()
	{
		foreach (Arrival arrival in arrivals.ToArray())
		{
			// Null, dead and destroyed units drop out, so the arrival waits only for survivors.
			List<ServerUnit> alive = arrival.units.Where(u => u != null && !u.isDead && !u.isDestroyed).ToList();
			// Counts the survivors within the radius, measured on the difference cast to
			// Kite.Vec2.
			int arrived = alive.Count(u => ((Kite.Vec2)(u.ServerPosition - arrival.target)).magnitude <= arrival.radius);
			// The callbacks get the first surviving unit's group, or null when none is left.
			UnitGroup unitGroup = alive.Count > 0 ? alive[0].unitGroup : null;
			if (arrived > 0 && !arrival.firstArrived)
			{
				arrival.firstArrived = true;
				if (arrival.firstArrivedCallback != null)
				{
					arrival.firstArrivedCallback(unitGroup);
				}
			}
			// When no unit survives, 0 equals 0, so the arrival ends and arrivedCallback gets a
			// null group.
			if (arrived == alive.Count)
			{
				arrivals.Remove(arrival);
				if (arrival.arrivedCallback != null)
				{
					arrival.arrivedCallback(unitGroup);
				}
			}
		}
	}

	/// <summary>
	/// Each idle grenadier throws at the nearest enemy unit of a target prototype in its range.
	/// </summary>
	private void UpdateGrenadiers()
	{
		// StopGrenadeTargetSearch empties this list, which stops all throwing here.
		if (grenadeTargetPrototypes.Count == 0)
		{
			return;
		}
		// Runs every step, so an idle grenadier is ordered again each step while a target exists.
		foreach (ServerUnit grenadier in grenadiers.Where(u => !u.isDead && u.IsIdle(UnitCommandType.Stop)))
		{
			// The nearest living unit of a target prototype whose player is not allied, ordered by
			// squared distance with no distance limit.
			ServerUnit target = logic.activeServerUnits
				.Where(u => !u.isDead && grenadeTargetPrototypes.Contains(u.prototype) && !logic.IsAlly(u.state.player, grenadier.state.player))
				.OrderBy(u => (u.ServerPosition - grenadier.ServerPosition).sqrMagnitude)
				.FirstOrDefault();
			if (target != null)
			{
				UnitCommand command = new UnitCommand(UnitCommandType.AttackUnitWithGrenade);
				command.targetUnit = target;
				// The false is the queued flag; synchCall keeps its default, so the order executes
				// at once.
				AddTestCommand(grenadier, command, false);
			}
		}
	}

	private void UpdateMedkitUsers()
	{
		// A living user below 0.5 hp that holds a medkit is ordered to use it, again on every step
		// while that holds.
		foreach (ServerUnit unit in medkitUsers.Where(u => !u.isDead && u.state.hp < 0.5f && u.state.resources.medkit))
		{
			AddTestCommand(unit, new UnitCommand(UnitCommandType.UseMedkit), false);
		}
	}

	// ---- overridden by the tests ----

	protected virtual void OnServerStart() { }

	protected virtual void OnServerUpdate() { }

	/// <summary>
	/// These hooks are empty by default, so a test overrides only the notifications it needs.
	/// </summary>
	internal virtual void OnObjectiveCreated(Objective obj) { }

	internal virtual void OnObjectiveDestroyed(Objective obj) { }

	internal virtual void OnMarkerCreated(Marker marker) { }

	internal virtual void OnMarkerDestroyed(Marker marker) { }

	internal virtual void OnUnitDied(ServerUnit unit) { }

	internal virtual void OnUnitGroupWipedOut(UnitGroup unitGroup) { }

	internal virtual void OnUnitGroupReceivedForPlayer(UnitGroup unitGroup) { }

	internal virtual void OnMinimapMarkerOccured(MinimapWarningType type, Vector3 pos) { }

	internal virtual void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply) { }

	// ---- waiting ----

	internal void DelayCall(float seconds, Mission.TimeEvent.EndDelegate endDelegate)
	{
		// Seconds become frames at GameLogic.serverFPS, rounded, never fewer than one; at 10
		// frames per second, 2.5 s gives 25 frames and 0.01 s gives 1.
		timeEvents.Add(new Mission.TimeEvent { framesLeft = Mathf.Max(1, Mathf.RoundToInt(seconds * GameLogic.serverFPS)), endDelegate = endDelegate });
	}

	internal void DelayCallNextFrame(Mission.TimeEvent.EndDelegate endDelegate)
	{
		// Fires on the next ServerUpdate call.
		timeEvents.Add(new Mission.TimeEvent { framesLeft = 1, endDelegate = endDelegate });
	}

	// ---- finding ----

	internal Location GetLocation(string locationName) { return mission.GetLocation(locationName); }

	/// <summary>
	/// The name lookups go straight to the running Mission.
	/// </summary>
	internal UnitGroup GetUnitGroup(string groupName) { return mission.GetUnitGroup(groupName); }

	internal ServerUnit GetUnitByName(string unitName) { return mission.GetUnitByName(unitName); }

	internal TestControlGroup CreateTestControlGroup()
	{
		return new TestControlGroup();
	}

	internal static Vector3 GetUnitListCenter(List<ServerUnit> units)
	{
		return UnitGroup.GetCenterPosOfUnits(units);
	}

	internal static List<ServerUnit> GetInfantryFromList(List<ServerUnit> units)
	{
		return units.Where(u => u.prototype.IsInfantry()).ToList();
	}

	internal static List<ServerUnit> GetTanksFromList(List<ServerUnit> units)
	{
		// A unit counts if its subtype shares any bit with one of the three tank kinds.
		return units.Where(u => HasSubtype(u, Subtype.LightTank | Subtype.MediumTank | Subtype.HeavyTank)).ToList();
	}

	internal static List<ServerUnit> GetCombatVehiclesFromList(List<ServerUnit> units, bool heavyVehicles = true, bool lightVehicles = true, bool tankDestoyers = true, bool artillery = true, bool aa = true, bool sig = true)
	{
		// Each enabled group adds its subtypes; a unit is kept if any enabled group matches, and
		// it appears at most once.
		return units.Where(u => (heavyVehicles && HasSubtype(u, Subtype.MediumTank | Subtype.HeavyTank))
			|| (lightVehicles && HasSubtype(u, Subtype.LightTank | Subtype.ReconCar))
			|| (tankDestoyers && HasSubtype(u, Subtype.SPAntiTank))
			|| (artillery && HasSubtype(u, Subtype.SPArtillery | Subtype.TowedArtillery))
			|| (aa && HasSubtype(u, Subtype.SPAA | Subtype.AA))
			|| (sig && HasSubtype(u, Subtype.TowedAntiTank))).ToList();
	}

	private static bool HasSubtype(ServerUnit unit, Subtype subtypes)
	{
		// True when any of the given subtype bits is set.
		return (unit.prototype.subtype & subtypes) != 0;
	}

	/// <summary>
	/// Ground covers the light vehicles and guns, armor the tanks and tank destroyers, support the
	/// supply and repair vehicles.
	/// </summary>
	internal static List<ServerUnit> GetCombatVehiclesFromList(List<ServerUnit> units, bool ground, bool armor, bool support, bool artillery)
	{
		// Armor enables the heavy vehicles and tank destroyers, ground the light vehicles and
		// towed antitank guns; anti-air is never included here, and the support units are appended
		// afterwards.
		List<ServerUnit> result = GetCombatVehiclesFromList(units, armor, ground, armor, artillery, false, ground);
		if (support)
		{
			result.AddRange(GetSupportFromList(units));
		}
		return result;
	}

	internal static List<ServerUnit> GetSupportFromList(List<ServerUnit> units, bool ammo = true, bool fuelVehicles = true, bool repairVehicles = true)
	{
		// The ammo and fuel flags both select the Supply subtype, so supply units are dropped only
		// when both are false.
		return units.Where(u => ((ammo || fuelVehicles) && HasSubtype(u, Subtype.Supply)) || (repairVehicles && HasSubtype(u, Subtype.Repair))).ToList();
	}

	/// <summary>
	/// The lowest share left of the ammo kinds the unit carries.
	/// </summary>
	private static float AmmoRatio(ServerUnit unit)
	{
		UnitResources resources = unit.state.resources;
		// Starts at 1, so a unit that carries no ammo kind counts as full; e.g. AP 0.8 and HE 0.3
		// give 0.3.
		float ratio = 1f;
		if (unit.prototype.ammoAP > 0) ratio = Mathf.Min(ratio, resources.ammoAP);
		if (unit.prototype.ammoHE > 0) ratio = Mathf.Min(ratio, resources.ammoHE);
		if (unit.prototype.ammoBullet > 0) ratio = Mathf.Min(ratio, resources.ammoBullet);
		return ratio;
	}

	// ---- commands ----

	internal void AddTestCommand(ServerUnit unit, UnitCommand command, bool queued = false, bool synchCall = true)
	{
		// Wraps the unit in a new one-unit list.
		AddTestCommand(new List<ServerUnit> { unit }, command, queued, synchCall);
	}

	/// <summary>
	/// A synchronous call sends the command at once, otherwise with the next frame's commands.
	/// </summary>
	internal void AddTestCommand(List<ServerUnit> units, UnitCommand command, bool queued = false, bool synchCall = true)
	{
		TestPlayerCommand testCommand = new TestPlayerCommand { command = command, units = units, queued = queued };
		if (synchCall)
		{
			// Executes right away as a batch of one.
			CommandQueue.ExecuteTestPlayerCommands(new List<TestPlayerCommand> { testCommand });
		}
		else
		{
			// Waits for the flush in the next ServerUpdate step.
			pendingCommands.Add(testCommand);
		}
	}

	private void SendCommand(List<ServerUnit> units, UnitCommand command, bool synchCall)
	{
		// Every helper built on this sends with the queued flag off.
		AddTestCommand(units, command, false, synchCall);
	}

	internal void StopUnits(List<ServerUnit> units, bool synchCall = true)
	{
		SendCommand(units, new UnitCommand(UnitCommandType.Stop), synchCall);
	}

	/// <summary>
	/// Air support of the test player.
	/// </summary>
	internal ServerUnit CallAirStrike(AircraftType type, Vector3 target, float direction = 0f)
	{
		// Always for Player1.
		return mission.CallAirStrike(type, target, direction, PlayerId.Player1);
	}

	internal ServerUnit CallAirStrike(AircraftType type, Location location)
	{
		// Uses the default direction 0.
		return CallAirStrike(type, location.position);
	}

	internal void DisbandTestControlGroup(TestControlGroup testControlGroup)
	{
		testControlGroup.ClearUnits();
	}

	/// <summary>
	/// The towing units of the list leave their towed guns.
	/// </summary>
	internal void UnHitchTowedUnits(List<ServerUnit> units, bool synchCall = true)
	{
		// Only living units with a towed unit get the order; with none, nothing is sent.
		List<ServerUnit> tractors = units.Where(u => !u.isDead && u.HasSlaveUnit()).ToList();
		if (tractors.Count > 0)
		{
			SendCommand(tractors, new UnitCommand(UnitCommandType.UnTow), synchCall);
		}
	}

	/// <summary>
	/// The transporters of the list let their passengers out.
	/// </summary>
	internal void UnloadCrewFromTransporters(List<ServerUnit> units, bool synchCall = true)
	{
		// Keeps the Transporter subtype; UnloadPassengers then drops dead and infantry units.
		UnloadPassengers(units.Where(u => HasSubtype(u, Subtype.Transporter)).ToList(), synchCall);
	}

	/// <summary>
	/// Each unit shoots at the nearest enemy mine it sees within its range.
	/// </summary>
	internal void AttackVisibleMinesInRange(List<ServerUnit> units, float range = 50f)
	{
		// Collected once for all units: living mines of non-allied players that Player1 has
		// identified.
		List<ServerUnit> mines = logic.activeServerUnits.Where(u => !u.isDead && u.prototype.type == UnitType.Mine
			&& !logic.IsAlly(u.state.player, PlayerId.Player1) && u.proximity.IsIdentifiedByPlayer(PlayerId.Player1)).ToList();
		foreach (ServerUnit unit in units.Where(u => !u.isDead))
		{
			// Compares squared distances, so the default range of 50 becomes 2500.
			ServerUnit mine = mines.Where(m => (m.ServerPosition - unit.ServerPosition).sqrMagnitude <= range * range)
				.OrderBy(m => (m.ServerPosition - unit.ServerPosition).sqrMagnitude).FirstOrDefault();
			if (mine != null)
			{
				UnitCommand command = new UnitCommand(UnitCommandType.AttackUnit);
				command.targetUnit = mine;
				// Synchronous and unqueued, so each unit's order executes at once.
				AddTestCommand(unit, command);
			}
		}
	}

	/// <summary>
	/// The units sweep the location, attacking what they find on the way.
	/// </summary>
	internal void SearchOnLocation(List<ServerUnit> units, Location location)
	{
		// Sent with synchCall false, so the order goes out with the next pending flush, without
		// arrival tracking.
		AttackMoveToPoint(units, location.position, false);
	}

	internal void StopAllSupplyOperations()
	{
		// Stops the living transporters recorded since the last call, then forgets them all.
		StopUnits(supplyTransporters.Where(u => !u.isDead).ToList());
		supplyTransporters.Clear();
	}

	private void Move(UnitCommandType type, List<ServerUnit> units, Vector3 point, bool synchCall, UnitGroup.CommandDelegate firstArrivedCallback, UnitGroup.CommandDelegate arrivedCallback, float length, int maxUnitsInARow)
	{
		UnitCommand command = new UnitCommand(type);
		command.targetPoint = point;
		// A positive maxUnitsInARow turns on line formation with that row width; the plain moves
		// pass -1.
		command.useLineFormation = maxUnitsInARow > 0;
		command.intParam = maxUnitsInARow;
		SendCommand(units, command, synchCall);
		// Arrival tracking starts only when a callback is given; it is checked in ServerUpdate's
		// arrival pass.
		if (firstArrivedCallback != null || arrivedCallback != null)
		{
			arrivals.Add(new Arrival { units = new List<ServerUnit>(units), target = point, radius = length, firstArrivedCallback = firstArrivedCallback, arrivedCallback = arrivedCallback });
		}
	}

	internal void MoveToPoint(List<ServerUnit> units, Vector3 point, bool synchCall = true, UnitGroup.CommandDelegate firstArrivedCallback = null, UnitGroup.CommandDelegate arrivedCallback = null, float length = 10f)
	{
		Move(UnitCommandType.MoveToPoint, units, point, synchCall, firstArrivedCallback, arrivedCallback, length, -1);
	}

	internal void MoveToPoint(ServerUnit unit, Vector3 point, bool synchCall = true, UnitCommand.UnitCommandDelegate arrivedCallback = null)
	{
		// This single-unit move uses the command's own CompletionDelegate instead of the arrival
		// list, and sets no formation.
		UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
		command.targetPoint = point;
		if (arrivedCallback != null)
		{
			command.CompletionDelegate += arrivedCallback;
		}
		SendCommand(new List<ServerUnit> { unit }, command, synchCall);
	}

	internal void AttackMoveToPoint(List<ServerUnit> units, Vector3 point, bool synchCall = true, UnitGroup.CommandDelegate firstArrivedCallback = null, UnitGroup.CommandDelegate arrivedCallback = null, float length = 10f)
	{
		Move(UnitCommandType.AttackMoveToPoint, units, point, synchCall, firstArrivedCallback, arrivedCallback, length, -1);
	}

	internal void AttackMoveToPoint(ServerUnit unit, Vector3 point, bool synchCall = true)
	{
		// Goes through the list version with no callbacks.
		AttackMoveToPoint(new List<ServerUnit> { unit }, point, synchCall);
	}

	internal void MoveToPointWithFormation(List<ServerUnit> units, Location location, int maxUnitsInARow = 5, bool synchCall = true, UnitGroup.CommandDelegate firstArrivedCallback = null, UnitGroup.CommandDelegate arrivedCallback = null, float length = 10f)
	{
		Move(UnitCommandType.MoveToPoint, units, location.position, synchCall, firstArrivedCallback, arrivedCallback, length, maxUnitsInARow);
	}

	internal void AttackMoveToPointWithFormation(List<ServerUnit> units, Location location, int maxUnitsInARow = 5, bool synchCall = true, UnitGroup.CommandDelegate firstArrivedCallback = null, UnitGroup.CommandDelegate arrivedCallback = null, float length = 10f)
	{
		Move(UnitCommandType.AttackMoveToPoint, units, location.position, synchCall, firstArrivedCallback, arrivedCallback, length, maxUnitsInARow);
	}

	internal void LoadUnitIntoUnit(ServerUnit unit, ServerUnit container, bool synchCall = true)
	{
		LoadUnitsIntoUnit(new List<ServerUnit> { unit }, container, synchCall);
	}

	internal void LoadUnitsIntoUnit(List<ServerUnit> units, ServerUnit container, bool synchCall = true)
	{
		UnitCommand command = new UnitCommand(UnitCommandType.LoadUnit);
		command.targetUnit = container;
		SendCommand(units, command, synchCall);
	}

	/// <summary>
	/// Every vehicle of the list lets its passengers out.
	/// </summary>
	internal void UnloadPassengers(List<ServerUnit> units, bool synchCall = true)
	{
		// Dead units and infantry are filtered out; with none left, nothing is sent.
		List<ServerUnit> transporters = units.Where(u => !u.isDead && !u.prototype.IsInfantry()).ToList();
		if (transporters.Count > 0)
		{
			SendCommand(transporters, new UnitCommand(UnitCommandType.UnloadPassengers), synchCall);
		}
	}

	internal void OpenHatches(List<ServerUnit> units)
	{
		// Always synchronous; dead units are not filtered out here.
		SendCommand(units.Where(u => !u.prototype.IsInfantry()).ToList(), new UnitCommand(UnitCommandType.OpenHatch), true);
	}

	internal void AddMedkitUsers(List<ServerUnit> units)
	{
		medkitUsers.AddRange(units.Where(u => !medkitUsers.Contains(u)));
	}

	internal void AddGrenadiers(List<ServerUnit> units)
	{
		// Only infantry not already listed are added.
		grenadiers.AddRange(units.Where(u => !grenadiers.Contains(u) && u.prototype.IsInfantry()));
	}

	internal void AddGrenadeTargetPrototype(List<UnitPrototype> prototypes)
	{
		// No duplicate check; a repeated prototype doesn't change the Contains test in
		// UpdateGrenadiers.
		grenadeTargetPrototypes.AddRange(prototypes);
	}

	internal void StopGrenadeTargetSearch()
	{
		grenadeTargetPrototypes.Clear();
	}

	/// <summary>
	/// The transporters take turns supplying the units whose ammo or fuel share is under the
	/// target value, with each kind that is under the minimum resupply value; the callback
	/// follows after ten seconds per supplied unit.
	/// </summary>
	internal void StartSupplyOperation(List<ServerUnit> units, List<ServerUnit> transporters, bool supplyAmmo, bool supplyFuel, float supplyTargetAmmoValue, float supplyMinResupplyToAmmo, float supplyTargetFuelValue, float supplyMinResupplyToFuel, Mission.TimeEvent.EndDelegate finishedCallback = null)
	{
		// A living unit is needy when its lowest ammo share is below the ammo target, or when it
		// carries fuel and has less than the fuel target.
		List<ServerUnit> needy = units.Where(u => !u.isDead
			&& ((supplyAmmo && AmmoRatio(u) < supplyTargetAmmoValue)
			|| (supplyFuel && u.prototype.fuel > 0 && u.state.resources.fuel < supplyTargetFuelValue))).ToList();
		List<ServerUnit> suppliers = transporters.Where(u => !u.isDead).ToList();
		// Recorded so StopAllSupplyOperations can stop them later.
		supplyTransporters.AddRange(suppliers);
		for (int i = 0; i < needy.Count && suppliers.Count > 0; i++)
		{
			// Round robin: with 3 needy units and 2 suppliers, units 0, 1 and 2 go to suppliers 0,
			// 1 and 0; with no living supplier the loop doesn't run.
			ServerUnit supplier = suppliers[i % suppliers.Count];
			// The minimum values decide which kinds are ordered; a needy unit above both minimums
			// gets no order.
			if (supplyAmmo && AmmoRatio(needy[i]) < supplyMinResupplyToAmmo)
			{
				UnitCommand command = new UnitCommand(UnitCommandType.AmmoResupply);
				command.targetUnit = needy[i];
				// Sent at once with the queued flag set, as is every resupply order here.
				AddTestCommand(supplier, command, true);
			}
			if (supplyFuel && needy[i].state.resources.fuel < supplyMinResupplyToFuel)
			{
				UnitCommand command = new UnitCommand(UnitCommandType.FuelResupply);
				command.targetUnit = needy[i];
				AddTestCommand(supplier, command, true);
			}
		}
		if (finishedCallback != null)
		{
			// Ten seconds per needy unit, even when no supplier lives; with no needy unit,
			// DelayCall(0) still fires on the next step.
			DelayCall(needy.Count * 10f, finishedCallback);
		}
	}
}
