/*
 * Runs a two-objective mission script: it sets up teams and unit ownership, plays an opening
 * cutscene, and then creates the first objective. The script advances through chained timers
 * (OnTimerEnded) and chatter-end callbacks (OnChatterEnded), which start each other in a fixed
 * order. When lastObjectiveName holds the OBJ1 name, a second cutscene brings in a reinforcement
 * and then creates OBJ2. During OBJ2, waves of enemy attackers start only after all six towed guns
 * have reached the front through FrontReinforcementArrived. Patrol groups walk a twelve-node
 * graph, advancing whenever one of their units enters a location whose name contains "patrolNode".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Addon3_FI02_Mannerheim : Mission
{
    /// <summary>
    /// Prototypes assigned from outside this class; fn_rifle replaces medics in the first
    /// challenge, and the su_ entries make up each generic attack wave.
    /// </summary>
    public UnitPrototype fn_officer;
    public UnitPrototype fn_rifle;
    public UnitPrototype fn_sniper;
    public UnitPrototype fn_medic;
    public UnitPrototype fn_mg;
    public UnitPrototype su_halftrack;
    public UnitPrototype su_conscript;
    public UnitPrototype su_bt7;
    public UnitPrototype su_t20;
    public UnitPrototype su_ba20;

    /// <summary>
    /// Incremented on every OnServerUpdate and reset to 0 on each multiple of 20, so the suffering
    /// check runs once every 20 updates.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Compared as a string in StartCutscene, SkipCutscene and OnTimerEnded: "None" selects the
    /// opening cutscene branch, and the OBJ1 name selects the post-OBJ1 branch.
    /// </summary>
    internal string lastObjectiveName = "None";

    #region Patrol
    /// <summary>
    /// Twelve graph nodes named A to L; InitPatrolGraph creates and links them, and InitPatrols
    /// needs them to exist first.
    /// </summary>
    private PatrolGraphNode a;
    private PatrolGraphNode b;
    private PatrolGraphNode c;
    private PatrolGraphNode d;
    private PatrolGraphNode e;
    private PatrolGraphNode f;
    private PatrolGraphNode g;
    private PatrolGraphNode h;
    private PatrolGraphNode i;
    private PatrolGraphNode j;
    private PatrolGraphNode k;
    private PatrolGraphNode l;
    /// <summary>
    /// Searched linearly by IsPatrolUnit and GetPatrolGroupForUnit on every location entry.
    /// </summary>
    private List<PatrolGroup> patrols;
    #endregion Patrol

    /// <summary>
    /// Maps each prototype to the number of units spawned per wave: 4 conscripts plus one each of
    /// four vehicles gives 8 units per wave.
    /// </summary>
    private Dictionary<UnitPrototype, int> genericAttackerPrototypes;
    /// <summary>
    /// Gates CreateGenericAttackers; while false, a pending CreateGenericAttack timer spawns
    /// nothing and schedules nothing, which ends the wave loop.
    /// </summary>
    private bool attackersNeeded = false;
    /// <summary>
    /// Set to 6 in OnStart; arrivedTowedDefense is compared against it in
    /// FrontReinforcementArrived.
    /// </summary>
    private int towedDefenseNumber;
    private int arrivedTowedDefense;
    private GenericAttack genericAttack;
    internal Objective activeObjective;
    internal bool obj1RightSideFailed = false;
    internal bool obj1LeftSideFailed = false;
    internal bool obj1RightSideCompleted = false;
    internal bool obj1LeftSideCompleted = false;
    /// <summary>
    /// Set when a reinforcement sensor fires and read once the "cmd_reinf" chatter ends, then
    /// nulled so the minimap warning is sent once.
    /// </summary>
    private UnitGroup reinforcementGroup;
    private UnitGroup sufferingGroup;
    /// <summary>
    /// Alternates between 0 and 1 so recovered suffering units are split between two trenches in
    /// turn.
    /// </summary>
    private int sendToTrench = 0;
    /// <summary>
    /// Transport that entered L_reinforcementSensor_2; after its passengers unload,
    /// t_HANDLE_OBJ2_REINFORCEMENT moves it into the departing group.
    /// </summary>
    private ServerUnit reinforcement_osga;
    /// <summary>
    /// Replaced with a snapshot of the OBJ2 reinforcement group's units when that reinforcement is
    /// handed to Player1.
    /// </summary>
    internal List<ServerUnit> playerUnits;
    /// <summary>
    /// Maps a transport to the full passenger list unloaded from it in OnStart; the two medic
    /// timers use it and then clear it.
    /// </summary>
    private Dictionary<ServerUnit, List<ServerUnit>> medicContainingTransports;

    /// <summary>
    /// The order of steps matters here: the graph is built before the patrols, group ownership is
    /// reassigned before the visibility loops read ownership, and the cutscene starts last.
    /// </summary>
    internal override void OnStart()
    {
        // Dates
        year = 1939;
        month = 12;

        // Victory thresholds
        secondStarThreshold = 55000;
        // Score needed for the second and third star.
        thirdStarThreshold = 85000;

        // Support CHALLENGE mode
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        // Only Player2 is on Team2 with the Soviet side; Players 1, 3 and 4 share Team1 as
        // Finland.
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Russian);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Finland);
        SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player3, Country.Finland);
        SetPlayerCountry(PlayerId.Player4, Country.Finland);

        genericAttackerPrototypes = new Dictionary<UnitPrototype, int>();
        // Wave composition: 4 + 1 + 1 + 1 + 1 = 8 units, all spawned in each
        // CreateGenericAttackers call.
        genericAttackerPrototypes.Add(su_conscript, 4);
        genericAttackerPrototypes.Add(su_ba20, 1);
        genericAttackerPrototypes.Add(su_bt7, 1);
        genericAttackerPrototypes.Add(su_t20, 1);
        genericAttackerPrototypes.Add(su_halftrack, 1);
        // Turn on vehicle lights always for all units in this Mission
        SetVehicleLights(true, 0f);

        medicContainingTransports = new Dictionary<ServerUnit, List<ServerUnit>>();
        playerUnits = new List<ServerUnit>();

        //Suffering units move to the trench one by one following the custom logic
        sufferingGroup = GetUnitGroup("G_obj1_player1_resupplyArea_1_3_suffering");

        //Starter player does not move until the first line of dialog ends
        GetUnitGroup("G_player1_Cutscene_2").units[0].state.isDumb = true;

        //Generic enemy attack sides for all Objectives
        genericAttack = new GenericAttack();
        // Two sides, each pairing an attack path with a location; when GetNextAttackSide returns
        // null, CreateGenericAttackers stops the waves.
        genericAttack.AddAvailableAttackSide(new AttackSide("P_genericAttack_Left", "L_obj1_attackLoc_left"));
        genericAttack.AddAvailableAttackSide(new AttackSide("P_genericAttack_Right", "L_obj1_attackLoc_right"));

        //Prepare Reinforcement OBJ2
        UnitGroup tmp = GetUnitGroup("G_obj2_leftFront_Reinforcement");
        // Each Bofors gun is teleported onto its truck as a trailer; FrontReinforcementArrived
        // later untows it at the front.
        Hitch(tmp.GetUnitByName("FIN_Latil_truck_1"), tmp.GetUnitByName("FIN_40mm_Bofors_1"), HitchOptions.TeleportTrailer, null);
        Hitch(tmp.GetUnitByName("FIN_Latil_truck_2"), tmp.GetUnitByName("FIN_40mm_Bofors_2"), HitchOptions.TeleportTrailer, null);
        Hitch(tmp.GetUnitByName("FIN_Latil_truck_3"), tmp.GetUnitByName("FIN_40mm_Bofors_3"), HitchOptions.TeleportTrailer, null);
        tmp = GetUnitGroup("G_obj2_rightFront_Reinforcement");
        Hitch(tmp.GetUnitByName("FIN_Latil_truck_1"), tmp.GetUnitByName("FIN_40mm_Bofors_1"), HitchOptions.TeleportTrailer, null);
        Hitch(tmp.GetUnitByName("FIN_Latil_truck_2"), tmp.GetUnitByName("FIN_40mm_Bofors_2"), HitchOptions.TeleportTrailer, null);
        Hitch(tmp.GetUnitByName("FIN_Latil_truck_3"), tmp.GetUnitByName("FIN_40mm_Bofors_3"), HitchOptions.TeleportTrailer, null);
        // 3 towed guns per front times 2 fronts (left and right) gives 6 expected arrivals.
        towedDefenseNumber = 3 * 2;

        //Init skills
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // Prepare units for start
        TeleportGroupInUnit("G_obj1_player1_resupplyArea_1_4", GetUnitByName("Trench_obj1_resupplyArea_1_1"), false);
        TeleportGroupInUnit("G_obj1_player1_resupplyArea_1_5", GetUnitByName("Trench_obj1_resupplyArea_1_3"), false);
        TeleportGroupInUnit("G_obj1_player1_resupplyArea_1_6", GetUnitByName("Trench_obj1_resupplyArea_1_5"), false);

        TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_4", GetUnitByName("Trench_obj1_resupplyArea_2_1"), false);
        TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_5", GetUnitByName("Trench_obj1_resupplyArea_2_2"), false);
        TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_2", GetUnitByName("Bunker3_resupplyArea_2_1"), false);
        TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_3", GetUnitByName("Bunker3_resupplyArea_2_2"), false);

        TeleportGroupInUnit("G_obj2_player3_sj6_1", GetUnitByName("Trench_obj2_sj6_1"), false);
        TeleportGroupInUnit("G_obj2_player3_sj6_2", GetUnitByName("Trench_obj2_sj6_2"), false);

        // Init patrol graph
        this.InitPatrolGraph();
        this.InitPatrols();

        // Reinforcement groups are controlled by the allied player until they arrive
        foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
        {
            // Skips groups whose first unit belongs to another player; a group with no active
            // units is not skipped, so it is also reassigned if its name matches.
            if (ug.GetActiveUnitCount(true) > 0 && ug.units[0].state.player != PlayerId.Player1)
                continue;
            // Reinforcement groups go to Player3 here; OnUnitEnteredLocation and
            // t_HANDLE_OBJ2_REINFORCEMENT hand them back to Player1 when they reach their sensor.
            if (ug.name.Contains("Reinforcement"))
                SetPlayerForUnitGroup(ug, PlayerId.Player3);
        }

        UnitGroup supply = GetUnitGroup("G_player1_Supply");
        Hitch(supply.GetUnitByName("FIN_Latil_truck"), supply.GetUnitByName("FIN_76mm_M1927"), HitchOptions.TeleportTrailer, null);

        // These starting groups are also given to Player3; OnUnitEnteredLocation returns
        // G_player1_Core to Player1 at L_reinforcementSensor_1.
        SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Supply", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Cutscene_1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_obj1_player1_resupplyArea_1_3_suffering", PlayerId.Player3);

        // Runs after the reassignment above. It hides objective groups (names containing obj1,
        // obj2 or obj3) whose first unit is an enemy of Player1, and also hides such groups that
        // have no active units.
        foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
        {
            if (ug.GetActiveUnitCount(true) > 0 && ug.units[0].GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
                continue;
            if (ug.name.Contains("obj1") || ug.name.Contains("obj2") || ug.name.Contains("obj3"))
                ug.ShowUnitGroup(false);
        }

        // Sniper(s) lay down for human-like display
        foreach (ServerUnit unit in GetUnitGroup("G_obj1_player3_sniperGroup").units)
        {
            // The sniper lies down and is marked dumb, so it keeps that pose at mission start.
            unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetBaseLay), true);
            unit.state.isDumb = true;
        }

        // Replace every medic with a rifleman in this challenge
        if(this.GetCurrentChallenge() == ChallengeType.First)
        {
            // Visits every group not owned by Player2, and also empty groups. Medics are swapped
            // for riflemen at the same position, rotation, owner and group.
            foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
            {
                if (ug.GetActiveUnitCount(true) <= 0 || ug.units[0].state.player != PlayerId.Player2)
                {
                    // Iterating from the end means a rifleman appended to the tail is not visited
                    // again, and removing index i leaves the unvisited lower indices in place.
                    for (int i = ug.units.Count - 1; i >= 0; i--)
                    {
                        ServerUnit unit = ug.units[i];
                        if (unit.prototype.subtype == Subtype.Medic)
                        {
                            this.SetUnitGroup(this.CreateUnit(fn_rifle, unit.ServerPosition, unit.ServerRotation, unit.state.player), unit.unitGroup);
                            RemoveUnit(unit);
                        }
                        if (unit.IsGroundVehicle() && unit.crewManager.HasPassengers())
                        {
                            // Crew slots come first in crewManager.units, so indices from
                            // crewNumber upward are passengers. One medic among them is enough to
                            // unload the whole passenger list and record it.
                            for (int j = unit.crewManager.units.Count - 1; j >= unit.prototype.crewNumber; j--)
                            {
                                ServerUnit passenger = unit.crewManager.units[j];
                                if (passenger.prototype.subtype == Subtype.Medic)
                                {
                                    List<ServerUnit> passengerList = new List<ServerUnit>();
                                    unit.crewManager.UnloadPassengers(passengerList);
                                    medicContainingTransports.Add(unit, passengerList);
                                    // Stops scanning this vehicle once its passengers are
                                    // unloaded; the medic swap happens on the recorded list.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // The unloaded passengers are processed 0.1 s later in OnTimerEnded, which chains into
            // reloading them and hiding the player groups.
            StartTimer("t_REPLACE_MEDIC_PASSENGERS", 0.1f, null);
        }
        else
        {
            // Outside the first challenge, the groups are hidden immediately; in the first
            // challenge, HidePlayerGroups runs after the transports are refilled.
            this.HidePlayerGroups();
        }

        // At this point lastObjectiveName is still "None", so the opening cutscene branch runs.
        StartCutscene();
    }
    /// <summary>
    /// Hides the four named player groups, plus every Reinforcement group owned by Player3 or
    /// without active units. This relies on the Player3 reassignment in OnStart having already run.
    /// </summary>
    private void HidePlayerGroups()
    {
        GetUnitGroup("G_player1_Core").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Supply").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Tank").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Infantry").ShowUnitGroup(false);

        foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
        {
            if (ug.GetActiveUnitCount(true) > 0 && ug.units[0].state.player != PlayerId.Player3)
                continue;
            if (ug.name.Contains("Reinforcement"))
                ug.ShowUnitGroup(false);
        }
    }
    //cutscene
    private void StartCutscene()
    {
        // Opening cutscene: the camera turns to 125 and zooms fully in instantly, then strafes
        // along a path for 10 s; the zoom-out timer fires 3 s in.
        if (this.lastObjectiveName == "None")
        {
            this.EnableCameraCutsceneMode();
            cutsceneCamera.TurnTo(125f, 0f);
            cutsceneCamera.ZoomTo(0f, 0f);

            cutsceneCamera.MoveOnPath("P_cutscene_1_strafe", 0f, 10f);

            StartTimer("t_CUTSCENE_1_ZOOMOUT_START", 3f, null);
        }
        else if (this.lastObjectiveName == "Addon3_FI02_Mannerheim_OBJ1")
        {
            EnableCameraCutsceneMode();

            IncreaseLevelLimits();
            MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

            StartTimer("t_OBJ1CUTSCENE_CUTSCENEMODEENABLED", 1.5f, null);
        }
    }
    /// <summary>
    /// Puts the mission in the end state of the matching cutscene branch, without the camera
    /// animation. It teleports or moves the units the cutscene would move, releases the starter
    /// unit, and queues the same chatter lines.
    /// </summary>
    private void SkipCutscene()
    {
        if (this.lastObjectiveName == "None")
        {
            TeleportGroupInUnit("G_player1_Cutscene_1", GetUnitByName("Trench_obj1_resupplyArea_1_2"), false);
            TeleportGroupInFormation("G_player1_Starter", "L_Cutscene_Starter");
            GetUnitGroup("G_player1_Cutscene_2").units[0].state.isDumb = false;
            MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr04_start", 0f, 2f);
            MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr09_start", 0f, 2f);
        }
        else if (this.lastObjectiveName == "Addon3_FI02_Mannerheim_OBJ1")
        {
            // Skipping the post-OBJ1 cutscene still raises level limits and drives the OBJ2
            // reinforcement in, so the sensor handling in OnUnitEnteredLocation still happens.
            IncreaseLevelLimits();
            MoveCameraToLocation("L_obj2_cameraMoveTo");

            GetUnitGroup("G_player1_obj2_Reinforcement_1").ShowUnitGroup(true);
            this.MoveOnPath("G_player1_obj2_Reinforcement_1", "P_cutscene_4_osga_in", MoveMode.EdgeWalk, null);

            MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr01", 0f, 2f);
            MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr02", 0f, 2f);
        }
    }

    // Make suffering unit alive
    protected override void OnServerUpdate()
    {
        // Example: on calls 1 to 19 nothing happens; call 20 gives 20 % 20 == 0, resets the
        // counter and runs the check.
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            if (sufferingGroup.units.Count > 0)
            {
                // A unit whose isSuffering has cleared goes to Player1 and is loaded into a
                // trench. The rifleman line plays when the recovered unit is the only one left in
                // the group.
                for (int i = sufferingGroup.units.Count - 1; i >= 0; i--)
                {
                    ServerUnit unit = sufferingGroup.units[i];
                    if (!unit.state.isSuffering)
                    {
                        if (sufferingGroup.units.Count == 1)
                            MissionChatter(Portrait.FIN_Rifleman, "addon3_fi02_rifle02", 0f, 2f);

                        unit.SetPlayer(PlayerId.Player1);
                        // Alternation example: the first recovered unit joins resupplyArea_1_4 and
                        // loads into Trench 1_1, the second joins 1_5 and loads into Trench 1_3,
                        // and the third goes back to 1_4.
                        if (sendToTrench == 0)
                        {
                            sendToTrench = 1;
                            this.SetUnitGroup(unit, "G_obj1_player1_resupplyArea_1_4");
                            UnitCommand command = new UnitCommand(UnitCommandType.LoadUnit);
                            command.targetUnit = GetUnitByName("Trench_obj1_resupplyArea_1_1");
                            unit.ExecuteCommand(command, true);
                        }
                        else if (sendToTrench == 1)
                        {
                            sendToTrench = 0;
                            this.SetUnitGroup(unit, "G_obj1_player1_resupplyArea_1_5");
                            UnitCommand command = new UnitCommand(UnitCommandType.LoadUnit);
                            command.targetUnit = GetUnitByName("Trench_obj1_resupplyArea_1_3");
                            unit.ExecuteCommand(command, true);
                        }
                    }
                }
            }
        }
    }
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //Patrol locations
        if (IsPatrolUnit(unit) && locationName.Contains("patrolNode"))
        {
            // Only reached when IsPatrolUnit is true, so the lookup here finds a group and is not
            // null.
            PatrolGroup patrol = GetPatrolGroupForUnit(unit);
            PatrolReachedANode(patrol, locationName);
        }
        // Reinforcement sensors react only to units still owned by Player3 that belong to a group.
        // Each sensor is disabled on its first hit, so it fires once.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup)
        {
            // CVehicle reached waypoint in OBJ1 or OBJ2
            if (unit.unitGroup.name == "G_player1_Core" && locationName == "L_reinforcementSensor_1")
            {
                // Stored so that OnChatterEnded can place the minimap warning at this group's
                // centre after "cmd_reinf" finishes.
                this.reinforcementGroup = unit.unitGroup;
                this.DisableLocation("L_reinforcementSensor_1");

                this.SetPlayerForUnitGroup(this.reinforcementGroup, PlayerId.Player1);
                MissionChatter(Portrait.FIN_Commander, "cmd_reinf", 0f, 2f);
            }
            else if (unit.unitGroup.name == "G_player1_obj1_Reinforcement_1" && locationName == "L_obj1_left_reinforcementSensor")
            {
                this.reinforcementGroup = unit.unitGroup;
                this.DisableLocation("L_obj1_left_reinforcementSensor");

                this.SetPlayerForUnitGroup(this.reinforcementGroup, PlayerId.Player1);

                MissionChatter(Portrait.FIN_Commander, "cmd_reinf", 0f, 2f);
            }
            else if (unit.unitGroup.name == "G_player1_obj1_Reinforcement_2" && locationName == "L_obj1_right_reinforcementSensor")
            {
                this.reinforcementGroup = unit.unitGroup;
                this.DisableLocation("L_obj1_right_reinforcementSensor");

                this.SetPlayerForUnitGroup(this.reinforcementGroup, PlayerId.Player1);

                MissionChatter(Portrait.FIN_Commander, "cmd_reinf", 0f, 2f);
            }
            else if (unit.unitGroup.name == "G_player1_obj2_Reinforcement_1" && locationName == "L_reinforcementSensor_2")
            {
                // The OBJ2 transport unloads its passengers; 2 s later,
                // t_HANDLE_OBJ2_REINFORCEMENT hands the passengers to Player1 and sends the
                // transport away.
                this.DisableLocation("L_reinforcementSensor_2");
                reinforcement_osga = unit;
                reinforcement_osga.crewManager.UnloadPassengers(null);
                StartTimer("t_HANDLE_OBJ2_REINFORCEMENT", 2f);
            }

        }
    }
    /// <summary>
    /// The first block handles the two medic-replacement timers. The second, separate chain handles
    /// attack waves, defeat, and the two cutscene sequences.
    /// </summary>
    internal override void OnTimerEnded(string timerName)
    {
        if (timerName == "t_REPLACE_MEDIC_PASSENGERS")
        {
            foreach (ServerUnit transport in medicContainingTransports.Keys)
            {
                List<ServerUnit> passengers = medicContainingTransports[transport];
                // Iterating backwards means each new rifleman appended to the tail, and the shift
                // caused by Remove, both stay above the next index visited.
                for (int i = passengers.Count - 1; i >= 0; i--)
                {
                    ServerUnit passenger = passengers[i];
                    if (passenger.prototype.subtype == Subtype.Medic)
                    {
                        ServerUnit rifle = this.CreateUnit(fn_rifle, passenger.ServerPosition, passenger.ServerRotation, passenger.state.player);
                        this.SetUnitGroup(rifle, passenger.unitGroup);
                        passengers.Add(rifle);
                        passengers.Remove(passenger);
                        RemoveUnit(passenger);
                    }
                }
            }

            // A further 0.1 s later, the edited lists are loaded back into their transports.
            StartTimer("t_TELEPORT_REPLACEMENTS_BACK", 0.1f, null);
        }
        else if (timerName == "t_TELEPORT_REPLACEMENTS_BACK")
        {
            foreach (ServerUnit transport in medicContainingTransports.Keys)
            {
                List<ServerUnit> passengers = medicContainingTransports[transport];
                // Reloads every remaining passenger, both the original non-medics and the new
                // riflemen, into the transport they came from.
                foreach (ServerUnit passenger in passengers)
                    TeleportUnitInUnit(passenger, transport, false);

                Debug.Log("Transporter has been refilled with no medic passengers: " + transport.name);
            }

            HidePlayerGroups();
            // Cleared so that a later run of these timers finds no transports to process.
            medicContainingTransports.Clear();
        }

        if (timerName == "CreateGenericAttack")
        {
            // Re-entry point of the wave loop; CreateGenericAttackers reschedules this same timer
            // itself.
            this.CreateGenericAttackers(this.genericAttack);
        }
        //Challenge mode defeat condition
        else if (timerName == "t_CHALLANGEMODE_ARMOREDGLORY_DEFEAT")
        {
            Defeat();
        }

        //mission start cutscene
        else if (timerName == "t_CUTSCENE_1_ZOOMOUT_START")
        {
            // Zooms out to 1 and turns to 100, both over 8 s; the first chatter starts 2 s into
            // that motion.
            cutsceneCamera.ZoomTo(1f, 8f);
            cutsceneCamera.TurnTo(100f, 8f);
            StartTimer("t_CUTSCENE_2_STARTING_CHATTER", 2f, null);
        }
        else if (timerName == "t_CUTSCENE_2_STARTING_CHATTER")
        {
            // Releases the starter unit that OnStart froze. The end of this chatter line drives
            // the camera paths in OnChatterEnded.
            GetUnitGroup("G_player1_Cutscene_2").units[0].state.isDumb = false;
            MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr04_start", 0f, 3f);
        }
        else if (timerName == "t_CUTSCENE_3_CREATEOBJECTIVE")
        {
            // Last step of the opening sequence, reached after the camera paths end and a 1.5 s
            // pause.
            this.CreateObjective<Addon3_FI02_Mannerheim_OBJ1>("addon3_fi02_obj1_creation");
        }

        // timers of cutscene when OBJ1 is completed
        else if (lastObjectiveName == "Addon3_FI02_Mannerheim_OBJ1" && timerName.Contains("_OBJ1CUTSCENE_"))
        {
            if (timerName == "t_OBJ1CUTSCENE_FIRSTOBJECTIVEDONE")
            {
                this.StartCutscene();
            }
            else if (timerName == "t_OBJ1CUTSCENE_CUTSCENEMODEENABLED")
            {
                MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr01", 0f, 2f);
            }
            else if (timerName == "t_OBJ1CUTSCENE_STARTENDING")
            {
                this.DisableCameraCutsceneMode();
                StartTimer("t_OBJ1CUTSCENE_ENDED", 1.5f, null);
            }
            else if (timerName == "t_OBJ1CUTSCENE_ENDED")
            {
                this.CreateObjective<Addon3_FI02_Mannerheim_OBJ2>("addon3_fi02_obj2", 0, 4);
            }
        }
        else if (timerName == "t_HANDLE_OBJ2_REINFORCEMENT")
        {
            //existing osga goes away
            this.SetUnitGroup(this.reinforcement_osga, "G_player1_obj2_osga_out");
            this.SetPlayerForUnitGroup("G_player1_obj2_Reinforcement_1", PlayerId.Player1);
            this.playerUnits = new List<ServerUnit>(GetUnitGroup("G_player1_obj2_Reinforcement_1").units);
            MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
            // The transport drives out along the exit path, and its group is hidden once the path
            // completes.
            this.MoveOnPath("G_player1_obj2_osga_out", "P_cutscene_4_osga_out", MoveMode.EdgeWalk, (UnitGroup m) =>
            {
                this.ShowUnitGroup("G_player1_obj2_osga_out", false);
            });
        }
    }

    /// <summary>
    /// Dispatches on the code of the chatter line that just finished, continuing whichever cutscene
    /// or reinforcement step is waiting on it.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterCode == "cmd_reinf")
        {
            // The null check covers the case where no sensor set a group before this chatter
            // finished.
            if (this.reinforcementGroup != null)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(this.reinforcementGroup.units));
                this.reinforcementGroup = null;
            }
        }
        // Cutscene 1 start
        else if (chatterCode == "addon3_fi02_cmdr04_start")
        {
            // Nested callbacks: an 8 s path to the start position, then cmdr09 and an 8 s end
            // path, after which cutscene mode is turned off and the objective timer starts. The
            // starter group walks in parallel with the first path.
            cutsceneCamera.TurnTo(0f, 16f);
            cutsceneCamera.MoveOnPath("P_cutscene_2_gotostart", 0f, 8f, null, delegate
            {
                MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr09_start", 0f, 2f);
                cutsceneCamera.MoveOnPath("P_cutscene_3_end", 0f, 8f, null, delegate
                {
                    this.DisableCameraCutsceneMode();
                    this.StartTimer("t_CUTSCENE_3_CREATEOBJECTIVE", 1.5f);
                });
                MoveToLocation("G_player1_Starter", "L_Cutscene_Starter", MoveMode.Normal, null, -1);
            });

            // The cutscene infantry load into the trench while the camera is still moving.
            LoadGroupIntoUnit("G_player1_Cutscene_1", GetUnitByName("Trench_obj1_resupplyArea_1_2"));
        }
        // Cutscene 2 start
        else if (chatterCode == "addon3_fi02_cmdr01")
        {
            // Travel time scales with distance at 100 units per second; for example, a camera 450
            // units away gives 4.5 s for both the zoom and the move.
            float baseSpeed = 100f;
            float diffDist = (cutsceneCamera.position - GetLocation("L_obj2_cameraMoveTo").position).magnitude;

            float time = diffDist / baseSpeed;
            cutsceneCamera.ZoomTo(0.5f, time);

            // On arrival, the camera pans over 6 s to a second point while zooming back to 1, and
            // cmdr02 plays, which leads to the cutscene ending.
            cutsceneCamera.MoveToPoint(GetLocation("L_obj2_cameraMoveTo").position, time, delegate
            {
                cutsceneCamera.MoveToPoint(GetLocation("L_obj2_cameraMoveTo_2").position, 6f);
                cutsceneCamera.ZoomTo(1f, 6f);
                MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr02", 0f, 2f);
            });

            // The reinforcement appears and drives in during the camera move; its arrival at
            // L_reinforcementSensor_2 is handled in OnUnitEnteredLocation.
            GetUnitGroup("G_player1_obj2_Reinforcement_1").ShowUnitGroup(true);
            this.MoveOnPath("G_player1_obj2_Reinforcement_1", "P_cutscene_4_osga_in", MoveMode.EdgeWalk, null);
        }
        // Cutscene 2 end
        else if (chatterCode == "addon3_fi02_cmdr02")
        {
            StartTimer("t_OBJ1CUTSCENE_STARTENDING", 1.5f);
        }
    }
    /// <summary>
    /// Runs when a truck towing a gun reaches the front. The gun is read from the truck before
    /// UnTow is executed, then fortified. The truck leaves through the exit on its own side and is
    /// destroyed when it arrives there.
    /// </summary>
    public void FrontReinforcementArrived(ServerUnit executor, UnitCommand ucmd)
    {
        ServerUnit slave = null;
        if (executor.HasSlaveUnit())
            slave = executor.state.slaveUnit;
        UnitCommand cmdUntow = new UnitCommand(UnitCommandType.UnTow);
        executor.ExecuteCommand(cmdUntow, true);

        if (slave != null)
            slave.state.isFortified = true;

        // A truck inside L_obj2_leftDefenders uses the left exit; any other position uses the
        // right exit.
        Location exitLoc = GetLocation("L_obj2_leftDefenders").IsInLocation(executor.ServerPosition) ? GetLocation("L_obj2_leftDefenders_exit") : GetLocation("L_obj2_rightDefenders_exit");
        MoveToLocation(executor, exitLoc.locationName, MoveMode.EdgeWalk, (ServerUnit unit, UnitCommand command) => { unit.DestroyUnit(false); });

        arrivedTowedDefense++;
        // With 6 expected arrivals, the waves start on the sixth arrival, but only if the active
        // objective's logic type is named Addon3_FI02_Mannerheim_OBJ2.
        if (arrivedTowedDefense >= this.towedDefenseNumber)
        {
            if (this.activeObjective != null && this.activeObjective.objectiveLogic.GetType().ToString() == "Addon3_FI02_Mannerheim_OBJ2")
            {
                StartCreatingGenericAttackers();
                Debug.Log("Start to create attacking waves.");
            }
        }
    }
    #region GENERIC ATTACK

    #region Generic Attack Triggering
    /// <summary>
    /// Start generic attack
    /// </summary>
    private void StartCreatingGenericAttackers()
    {
        // The first check runs 1 s later; the flag set next makes that check go ahead.
        StartTimer("CreateGenericAttack", 1f);
        this.attackersNeeded = true;
    }

    /// <summary>
    /// Stop generic attack
    /// </summary>
    public void StopCreatingGenericAttackers()
    {
        // Any pending CreateGenericAttack timer will now return without spawning or rescheduling,
        // which ends the loop.
        this.attackersNeeded = false;
        Debug.Log("Stop sending generic attackers");
    }
    #endregion Generic Attack Triggering
    #region Generic Attack Logic
    /// <summary>
    /// Polling loop: it stops when the flag is off, retries every 1 s while units from the last
    /// wave are alive, and otherwise spawns 8 units on the next side. The next check comes 60 s
    /// later, so waves start at least 60 s apart.
    /// </summary>
    private void CreateGenericAttackers(GenericAttack currentAttack)
    {
        if (!attackersNeeded)
        {
            return;
        }
        UnitGroup genericAttackGroup = GetUnitGroup("G_genericAttackers");
        if (genericAttackGroup.GetActiveUnitCount(true) > 0) // If there are still undefeated attackers from the last wave, no new wave is spawned and 
                                                             // the timer is triggered to check again after 1 seconds.
        {
            StartTimer("CreateGenericAttack", 1f);
            return;
        }
        AttackSide currentAttackSide = currentAttack.GetNextAttackSide();
        if (currentAttackSide != null)
        {
            // Create the enemy units at random positions around the creation location
            foreach (KeyValuePair<UnitPrototype, int> kvp in this.genericAttackerPrototypes)
            {
                UnitPrototype pr = kvp.Key;
                int num = kvp.Value;
                for (int i = 0; i < num; i++)
                {
                    // Spawn positions come from Kite.ServerRandom.PosAround around
                    // L_obj2_genericAttackerCreation with the arguments 2 and 8, for the enemy
                    // Player2.
                    ServerUnit unit = CreateUnit(pr, Kite.ServerRandom.PosAround(GetLocation("L_obj2_genericAttackerCreation").position, 2f, 8f), PlayerId.Player2);
                    unit.scoreGranted = true;
                    // scoreGranted is set on the vehicle's crew and passengers as well as on the
                    // unit itself.
                    foreach (ServerUnit passenger in unit.crewManager.units)
                        passenger.scoreGranted = true;

                    SetUnitGroup(unit, genericAttackGroup);
                }

            }
            // The whole group attack-moves along the chosen side's path; units still alive from
            // earlier are also in this group, but it was empty when spawning began.
            AttackMoveOnPath(genericAttackGroup.name, currentAttackSide.attackPathName, MoveMode.EdgeWalk, null);
            StartTimer("CreateGenericAttack", 60f);
        }
        else
        {
            // When no side is left, the flag is cleared and no timer is set, so waves end for
            // good.
            this.attackersNeeded = false;
            return;
        }

    }

    #endregion Generic Attack Logic
    #endregion GENERIC ATTACK

    #region Patrol Functions
    private void InitPatrolGraph()
    {
        this.a = new PatrolGraphNode("A");
        this.b = new PatrolGraphNode("B");
        this.c = new PatrolGraphNode("C");
        this.d = new PatrolGraphNode("D");
        this.e = new PatrolGraphNode("E");
        this.f = new PatrolGraphNode("F");
        this.g = new PatrolGraphNode("G");
        this.h = new PatrolGraphNode("H");
        this.i = new PatrolGraphNode("I");
        this.j = new PatrolGraphNode("J");
        this.k = new PatrolGraphNode("K");
        this.l = new PatrolGraphNode("L");

        this.a.AddAvailableNode(new List<PatrolGraphNode> { this.b, this.f, this.l });
        this.b.AddAvailableNode(new List<PatrolGraphNode> { this.a, this.c, this.d });
        this.c.AddAvailableNode(new List<PatrolGraphNode> { this.b, this.c, this.j });
        this.d.AddAvailableNode(new List<PatrolGraphNode> { this.b, this.e, this.i });
        this.e.AddAvailableNode(new List<PatrolGraphNode> { this.d, this.f, this.g });
        this.f.AddAvailableNode(new List<PatrolGraphNode> { this.a, this.e, this.g });
        this.g.AddAvailableNode(new List<PatrolGraphNode> { this.e, this.f, this.h });
        this.h.AddAvailableNode(new List<PatrolGraphNode> { this.g, this.i });
        this.i.AddAvailableNode(new List<PatrolGraphNode> { this.d, this.h, this.j, this.k });
        this.j.AddAvailableNode(new List<PatrolGraphNode> { this.c, this.i, this.k });
        this.k.AddAvailableNode(new List<PatrolGraphNode> { this.i, this.j });
        this.l.AddAvailableNode(new List<PatrolGraphNode> { this.a });
    }
    private void InitPatrols()
    {
        // Each patrol starts on a pair of nodes. All 20 pairs are edges of the graph above, for
        // example G_obj2_patrol_14 uses A to L, and L's only link is back to A.
        this.patrols = new List<PatrolGroup>
        {
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_1"), this.a, this.b),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_2"), this.b, this.c),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_3"), this.e, this.d),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_4"), this.d, this.b),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_5"), this.j, this.k),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_6"), this.c, this.j),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_7"), this.j, this.i),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_8"), this.i, this.j),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_9"), this.a, this.f),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_10"), this.f, this.e),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_11"), this.e, this.g),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_12"), this.h, this.i),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_13"), this.f, this.g),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_14"), this.a, this.l),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_15"), this.b, this.a),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_16"), this.b, this.d),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_17"), this.k, this.j),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_18"), this.k, this.i),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_19"), this.h, this.g),
            new PatrolGroup(GetUnitGroup("G_obj2_patrol_20"), this.g, this.f)
        };
    }
    /// <summary>
    /// Activates each inactive patrol whose centre lies within 100 units of any of the given units;
    /// one nearby unit is enough, so the inner loop then stops.
    /// </summary>
    public void UpdatePatrolActivity(List<ServerUnit> units)
    {
        foreach (PatrolGroup patrol in this.patrols)
        {
            if (patrol.isActive)
                continue;
            foreach (ServerUnit unit in units)
            {
                if ((unit.ServerPosition - patrol.GetCenter()).magnitude < 100f)
                {
                    patrol.StartPatrol();
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Starts every patrol not yet active, regardless of distance.
    /// </summary>
    public void StartInactivePatrols()
    {
        foreach (PatrolGroup patrol in this.patrols)
        {
            if (patrol.isActive)
                continue;
            patrol.StartPatrol();
        }
    }
    private bool IsPatrolUnit(ServerUnit unit)
    {
        foreach (PatrolGroup patrol in this.patrols)
        {
            if (patrol.ContainsUnit(unit))
                return true;
        }

        return false;
    }
    /// <summary>
    /// Advances the patrol only when the entered location matches its current node; entering any
    /// other patrol node location is ignored.
    /// </summary>
    private void PatrolReachedANode(PatrolGroup patrolGroup, string locationName)
    {
        if (patrolGroup.IsCurrentNodeReached(locationName))
        {
            patrolGroup.UpdatePatrolGroupNodes();
            patrolGroup.SendPatrolOnNextPath();
        }
    }
    /// <summary>
    /// Returns null when no patrol contains the unit.
    /// </summary>
    private PatrolGroup GetPatrolGroupForUnit(ServerUnit unit)
    {
        foreach (PatrolGroup patrol in this.patrols)
        {
            if (patrol.ContainsUnit(unit))
                return patrol;
        }

        return null;
    }
    #endregion Patrol Functions
}
