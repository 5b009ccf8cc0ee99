/*
 * Runs a search objective in which the player's units look for hidden friendly squads at marked
 * locations. OnStart first reconfigures the battlefield: it unfortifies light tanks and starts a
 * timer that later drives armor off the map, loads infantry into buildings, and sends
 * reinforcement trucks. It then spawns four hidden squads at chosen marker locations and records
 * each in spawnDictionary. Every 20 server frames, OnServerUpdate checks how far each player unit
 * is from each marker: a squad is revealed under 50 and taken over under 15. When spawnDictionary
 * is empty the objective succeeds, and the end of the second commander chatter creates the next
 * objective.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Kite;



[System.Serializable]
public class Addon3_FI02_Mannerheim_OBJ2 : ObjectiveLogic
{


    #region VARIABLES
    /// <summary>
    /// Suffixes of the "L_obj2_possibleMissingSquadLoc_" locations that hold a small squad. Entry i
    /// pairs with group "G_obj2_player3_smallGroup_" + (i + 1), so the value 7 at index 1 spawns
    /// group _2 at location _7.
    /// </summary>
    int[] smallGroupSpawnIdices = { 1, 7, 9 };
    /// <summary>
    /// Maps each squad still waiting to be rescued to its spawn location. Rescued groups are
    /// removed, and once the dictionary is empty the objective is complete.
    /// </summary>
    Dictionary<UnitGroup, Location> spawnDictionary;

    /// <summary>
    /// Location suffix for the officer squad, giving "L_obj2_possibleMissingSquadLoc_6".
    /// </summary>
    int officerGroupSpawnIndex = 6;
    UnitGroup officerGroup;

    /// <summary>
    /// Set once to the number of spawned squads, which is 4 (three small plus the officer group).
    /// squadsFound counts up toward it in the objective text.
    /// </summary>
    int missingSquadsNumber;
    int squadsFound;



    List<UnitPrototype> genericSmallGroup;
    List<UnitPrototype> genericGroupWithOfficer;

    /// <summary>
    /// The mission singleton cast to its concrete type, assigned first in OnStart; every other
    /// method here reads it, so none may run before OnStart.
    /// </summary>
    Addon3_FI02_Mannerheim m;


    #endregion # VARIABLES

    #region LIST

    /// <summary>
    /// Chatter pools. A line is removed once it has played, so each plays at most once, and an
    /// empty pool plays nothing more.
    /// </summary>
    List<string> smallGroupFoundChatters;
    List<string> notHereChatters;


    #endregion

    /// <summary>
    /// Refuels each unit and clears track damage so it can drive. It then moves the unit to the
    /// exit location, and the completion callback removes the unit from the game.
    /// </summary>
    private void SendUnitsOut(List<ServerUnit> unitsToSendOut, string locationName)
    {
        foreach (ServerUnit unit in unitsToSendOut)
        {
            unit.state.resources.fuel = 1f;
            unit.state.trackDamaged = false;

            MoveToLocation(unit, locationName, MoveMode.EdgeWalk, delegate(ServerUnit executer, UnitCommand command) {
                Debug.Log(string.Format("{0} has finished {1} and destroyed at: {2}",executer.name,command.commandType,locationName));
                executer.DestroyUnit(false);
            });
        }
    }


    /// <summary>
    /// Only fortified, living light tanks that are Player1's own or allied are unfortified. The
    /// timer it starts is handled in OnTimerEnded. The delay is 15 instead of 1 when at least one
    /// tank had to leave its fortified state.
    /// </summary>
    void ClearFortificationAndSendOutArmor()
    {
        bool anyTankExist = false;

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        { 
            if (unit.GetUnitType() == UnitType.Armor && unit.prototype.subtype != Subtype.TowedAntiTank && unit.prototype.subtype == Subtype.LightTank && unit.state.isFortified && unit.IsAlive() && !unit.isDestroyed && !unit.isDead)
            {
                if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own || unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Allied)
                {
                    anyTankExist = true;

                    unit.state.isFortified = false;
                }

            }
        }

        StartTimer("t_SENDOUTARMOR", anyTankExist ? 15f : 1f);
    }

    /// <summary>
    /// Collects buildings inside the location that still have free crew seats, each mapped to its
    /// current active crew count. Full buildings are left out. GetBuildingWithSpace later uses the
    /// value as a running count of occupied seats.
    /// </summary>
    Dictionary <ServerUnit,int> GetBuildingsInLocation(string locationName)
    {
        Dictionary<ServerUnit, int> buildings = new Dictionary<ServerUnit, int>();
        Location location = GetLocation(locationName);

        foreach (ServerUnit building in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (building.IsBuilding() && building.crewManager.GetActiveCrewNumber() < building.GetCrewNumber() && location.IsInLocation(building.ServerPosition))
            {
                buildings.Add(building, building.crewManager.GetActiveCrewNumber());
            }
        }

        Debug.Log(string.Format("There are {0} usable buildings in location: {1}.",buildings.Count,locationName));

        return buildings;
    }

    /// <summary>
    /// Gives each infantry unit a LoadUnit order into the first building with a free seat. The seat
    /// is counted when the order is issued, not when the unit gets in. At the first unit that finds
    /// no seat the loop stops, so it and all later units stay outside.
    /// </summary>
    void StoreInfantryInsideBuildings(List<ServerUnit> infantryList, Dictionary<ServerUnit, int> buildingList)
    {
        foreach (ServerUnit infantry in infantryList)
        {
            var building = GetBuildingWithSpace(buildingList);
            if (building != null)
            {
                UnitCommand command = new UnitCommand(UnitCommandType.LoadUnit);
                command.targetUnit = building;
                infantry.ExecuteCommand(command);
                Debug.Log(string.Format("{1} --- sent to ---> {0}", building.name,infantry.name));
            }
            else
            {
                Debug.Log("There is no more buildigns for the infantry to get in.");
                break;
            }
        }
    }
    /// <summary>
    /// Fills the left buildings first. Infantry in the left location go left until the number of
    /// free left seats is reached, and the surplus joins the right side along with all infantry in
    /// the right location. Example: 7 free left seats and 10 left infantry give 7 left and 3 extra
    /// on the right. Which units go where follows the order of activeServerUnits. Enemy units and
    /// units flagged as suffering are never picked.
    /// </summary>
    void SendInfantryInBuildings()
    {
        var rightInfantryLoc = GetLocation("L_obj2_rightDefenders");
        var leftInfantryLoc = GetLocation("L_obj2_leftDefenders");
        Dictionary<ServerUnit, int> rightSideBuildings = GetBuildingsInLocation("L_obj2_rightSideBuildings");
        Dictionary<ServerUnit, int> leftSideBuildings =  GetBuildingsInLocation("L_obj2_leftSideBuildings");

        int numberUnitsNeeded = 0;
        // This sums the empty seats in the left buildings. Example: two 4-seat buildings with
        // 1 and 0 crew give 7.
        foreach (var b in leftSideBuildings)
        {
            numberUnitsNeeded += b.Key.GetCrewNumber() - b.Value;
        }

        {
            List<ServerUnit> leftDefenders = new List<ServerUnit>();
            List<ServerUnit> rightDefenders = new List<ServerUnit>();

             {
                foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
                {
                    if (unit.IsAlive() && !unit.isDestroyed && !unit.isDead && !unit.state.isSuffering && unit.IsInfantry() 
                        && unit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy && leftInfantryLoc.IsInLocation(unit.ServerPosition)) 
                    {
                        if (leftDefenders.Count < numberUnitsNeeded) // first allocate left side infantry
                        {
                            leftDefenders.Add(unit);
                        }
                        else
                        {
                            rightDefenders.Add(unit);
                        }
                    }
                }

                foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
                {
                    if (unit.IsAlive() && !unit.isDestroyed && !unit.isDead && !unit.state.isSuffering && unit.IsInfantry()
                        && unit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy && rightInfantryLoc.IsInLocation(unit.ServerPosition))
                    {
                        rightDefenders.Add(unit);
                    }
                }

                Debug.Log(string.Format("There are {0} infantry on the left side.", leftDefenders.Count));
                Debug.Log(string.Format("There are {0} infantry on the right side.",rightDefenders.Count));

                StoreInfantryInsideBuildings(leftDefenders, leftSideBuildings);
                StoreInfantryInsideBuildings(rightDefenders,rightSideBuildings);
            }
        }
    }




    /// <summary>
    /// The order of steps matters. m is set first, the prototype lists and spawnDictionary must
    /// exist before InitSpawnLocations, and the seed is fixed before any random call.
    /// </summary>
    public override void OnStart()
    {
        m = (Addon3_FI02_Mannerheim)MonoBehaviourSingleton<Mission>.instance;

        m.activeObjective = objective;
        m.lastObjectiveName = objective.objectiveLogic.GetType().ToString();

        smallGroupFoundChatters = new List<string>
        {
            "addon3_fi02_rifle08",
            "addon3_fi02_rifle09",
            "addon3_fi02_rifle10"
        };

        notHereChatters = new List<string>
        {
            "addon3_fi02_rifle03",
            "addon3_fi02_rifle05",
            "addon3_fi02_rifle06",
            "addon3_fi02_rifle07"
        };

        genericSmallGroup = new List<UnitPrototype>
        {
            m.fn_mg,
            m.fn_rifle,
            m.fn_rifle,
            m.GetCurrentChallenge() != ChallengeType.First ? m.fn_medic : m.fn_rifle
        };

        genericGroupWithOfficer = new List<UnitPrototype>
        {
            m.fn_rifle,
            m.fn_officer,
            m.fn_sniper,
            m.fn_mg,
            m.fn_rifle,
            m.fn_rifle
        };

        spawnDictionary = new Dictionary<UnitGroup, Location>();

        // Seeding with 0 makes the random damage, ammo and spawn offsets below repeat from run to
        // run, as long as the units are visited in the same order.
        Kite.ServerRandom.SetSeed(0);


        // Reveals Player2 groups that have active units and "obj2" in their name, plus the
        // "obj3_LeftBunker" groups. Patrol groups among them get open hatches, and their ground
        // vehicles get 0.5 to 0.8 health and low ammo. Ammo is only set for types the prototype
        // actually carries.
        foreach (UnitGroup group in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (group.GetActiveUnitCount() > 0 && group.GetPlayerID() == PlayerId.Player2)
            {
                if (group.name.Contains("obj2"))
                {
                    group.ShowUnitGroup(true);

                    if (group.name.Contains("patrol"))
                    {
                        foreach (ServerUnit unit in group.units)
                        {
                            if (unit.crewManager.HasCommanderSeat())
                            {
                                unit.state.hatchOpened = true;
                            }

                            if (unit.IsGroundVehicle())
                            {
                                unit.state.hp = Kite.ServerRandom.Range(0.5f, 0.8f);

                                if (unit.prototype.ammoAP > 0)
                                {
                                    unit.state.resources.ammoAP = Kite.ServerRandom.Range(0.1f, 0.2f);
                                }

                                if (unit.prototype.ammoHE > 0)
                                {
                                    unit.state.resources.ammoHE = Kite.ServerRandom.Range(0.1f, 0.2f);
                                }

                                if (unit.prototype.ammoBullet > 0)
                                {
                                    unit.state.resources.ammoBullet = Kite.ServerRandom.Range(0.01f, 0.05f);
                                }
                            }
                        }
                    }
                }
                else if (group.name.Contains("obj3_LeftBunker"))
                {
                    group.ShowUnitGroup(true);
                }

            }
        }

        // Makes the sniper group stand up if it is lying down and clears its isDumb flag.
        foreach (ServerUnit unit in GetUnitGroup("G_obj1_player3_sniperGroup").units)
        {
            if (unit.state.stance == UnitState.Stance.Lying)
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetBaseStand));
            }
            unit.state.isDumb = false;
        }

        //Combine player 2 and player3
        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            // Units the player already controls through m.playerUnits keep Player2. Every other
            // Player2 unit is moved to Player3.
            if (unit.state.player == PlayerId.Player2 && !m.playerUnits.Contains(unit))
            {
                unit.SetPlayer(PlayerId.Player3);
            }
        }

        

        // Unfortifying happens now, but the armor only drives out when the t_SENDOUTARMOR timer
        // ends.
        ClearFortificationAndSendOutArmor();

        SendInfantryInBuildings();

        {
            {
                var group = GetUnitGroup("G_obj2_leftFront_Reinforcement");
                group.ShowUnitGroup(true);

                // Each truck drives to its own target location, and m.FrontReinforcementArrived is
                // called when it arrives.
                MoveToLocation(group.GetUnitByName("FIN_Latil_truck_1"), "L_obj2_boforsTargetLeft_1", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
                MoveToLocation(group.GetUnitByName("FIN_Latil_truck_2"), "L_obj2_boforsTargetLeft_2", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
                MoveToLocation(group.GetUnitByName("FIN_Latil_truck_3"), "L_obj2_boforsTargetLeft_3", MoveMode.EdgeWalk, m.FrontReinforcementArrived);            
            }

            {
                var group = GetUnitGroup("G_obj2_rightFront_Reinforcement");
                group.ShowUnitGroup(true);

                MoveToLocation(group.GetUnitByName("FIN_Latil_truck_1"), "L_obj2_boforsTargetRight_1", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
                MoveToLocation(group.GetUnitByName("FIN_Latil_truck_2"), "L_obj2_boforsTargetRight_2", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
                MoveToLocation(group.GetUnitByName("FIN_Latil_truck_3"), "L_obj2_boforsTargetRight_3", MoveMode.EdgeWalk, m.FrontReinforcementArrived);            
            }

            // Needs genericSmallGroup, genericGroupWithOfficer and spawnDictionary, all set up
            // earlier in OnStart.
            InitSpawnLocations();

            // Sends each of the six patrol groups along its path in Patrol mode.
            AttackMoveOnPath("G_obj2_patrolOnPath_1", "P_obj2_infantryPatrolPath_1", MoveMode.Patrol);
            AttackMoveOnPath("G_obj2_patrolOnPath_2", "P_obj2_infantryPatrolPath_2", MoveMode.Patrol);
            AttackMoveOnPath("G_obj2_patrolOnPath_3", "P_obj2_infantryPatrolPath_3", MoveMode.Patrol);
            AttackMoveOnPath("G_obj2_patrolOnPath_4", "P_obj2_infantryPatrolPath_4", MoveMode.Patrol);
            AttackMoveOnPath("G_obj2_patrolOnPath_5", "P_obj2_infantryPatrolPath_5", MoveMode.Patrol);
            AttackMoveOnPath("G_obj2_patrolOnPath_6", "P_obj2_infantryPatrolPath_6", MoveMode.Patrol);

            TeleportGroupInUnit("G_obj3_LeftBunker_2", GetUnitByName("B_obj3_LeftBunker_1"));

        }
    }

    /// <summary>
    /// Returns the first building whose reserved count is below its seat count and raises that
    /// count by one, or returns null when every building is full. Example: a 4-seat building at 3
    /// is returned and goes to 4, so the next call skips it.
    /// </summary>
    ServerUnit GetBuildingWithSpace(Dictionary<ServerUnit, int> buildingDictionary)
    {
        ServerUnit building = null;
        int crewCount = 0;

        foreach (var pair in buildingDictionary)
        {
            if (pair.Value < pair.Key.GetCrewNumber())
            {
                building = pair.Key;
                crewCount = pair.Value;
                break;
            }
        }

        if (building != null)
        {
            buildingDictionary.Remove(building);
            crewCount++;
            buildingDictionary.Add(building, crewCount);
        }

        return building;
    }

    /// <summary>
    /// Puts an Examine marker on every location whose name contains the search prefix. Only the
    /// four locations used below actually hold a squad; the rest lead to "not here" chatter. Units
    /// spawn 2 to 8 from the location centre and start hidden.
    /// </summary>
    void InitSpawnLocations()
    {
        foreach (KeyValuePair<string,Location> pair in MonoBehaviourSingleton<GameLogic>.instance.locations)
        {
            Location loc = pair.Value;

            if (loc.locationName.Contains("L_obj2_possibleMissingSquadLoc"))
            {
                objective.AddMarker(loc.position, MarkerType.Examine, MarkerSize.Large);
            }
        }


        for (int i = 0; i < smallGroupSpawnIdices.Length; i++)
        {
            // The location name comes from the index table, while the group name comes from the
            // loop position plus one.
            Location loc = GetLocation("L_obj2_possibleMissingSquadLoc_" + smallGroupSpawnIdices[i]);
            UnitGroup currentGroup = GetUnitGroup("G_obj2_player3_smallGroup_" + (i + 1));

            foreach (UnitPrototype prototype in genericSmallGroup)
            {
                ServerUnit unit = CreateUnit(prototype, ServerRandom.PosAround(loc.position, 2f, 8f), PlayerId.Player3);

                // This compares prototype references, so only units built from m.fn_rifle get 2
                // mines and 1 grenade.
                if (unit.prototype == m.fn_rifle)
                {
                    unit.state.resources.mine = 2;
                    unit.state.resources.grenade = 1;
                }

                SetUnitGroup(unit, currentGroup);
            }

            currentGroup.ShowUnitGroup(false);

            spawnDictionary.Add(currentGroup, loc);
        }

        {
            Location loc = GetLocation("L_obj2_possibleMissingSquadLoc_" + officerGroupSpawnIndex);
            officerGroup = GetUnitGroup("G_obj2_player3_officerGroup");

            foreach (UnitPrototype prototype in genericGroupWithOfficer)
            {
                ServerUnit unit = CreateUnit(prototype, ServerRandom.PosAround(loc.position, 2f, 8f), PlayerId.Player3);

                if (unit.prototype == m.fn_rifle)
                {
                    unit.state.resources.mine = 2;
                    unit.state.resources.grenade = 1;
                }
                SetUnitGroup(unit, officerGroup);
            }

            officerGroup.ShowUnitGroup(false);

            spawnDictionary.Add(officerGroup, loc);



            // Shows the starting progress as 0 of 4, since squadsFound is still 0.
            missingSquadsNumber = spawnDictionary.Count;
            UpdateObjectiveText("addon3_fi02_obj2", squadsFound, missingSquadsNumber);
        }
    }

    /// <summary>
    /// Matches by exact position equality. This works because every marker here is created at its
    /// location's position, and the Move marker that replaces an Examine marker reuses that same
    /// position.
    /// </summary>
    bool IsItSpawningPoint(Marker marker)
    {
        foreach (KeyValuePair<UnitGroup, Location> pair in spawnDictionary)
        {
            Location loc = pair.Value;

            if (loc.position == marker.position)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the same lookup as IsItSpawningPoint, so it returns a group whenever that method
    /// returns true.
    /// </summary>
    UnitGroup GetSpawningGroup(Marker marker)
    {
        foreach (KeyValuePair<UnitGroup, Location> pair in spawnDictionary)
        {
            Location loc = pair.Value;

            if (loc.position == marker.position)
            {
                return pair.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Shows the squad but turns off its targeting until TakeControl turns it back on. The officer
    /// group always plays the officer line. Small squads draw a random line from a pool of three,
    /// so each of the three small squads gets a different line.
    /// </summary>
    void SpawnGroup(UnitGroup unitGroup)
    {
        unitGroup.ShowUnitGroup(true);

        unitGroup.EnableTargeting(false);

        Debug.Log(string.Format("Group spawned: <color=green>{0}</color>", unitGroup.name));

        if (unitGroup == officerGroup)
        {
            MissionChatter(Portrait.FIN_Officer, "addon03_fin_officer01");
        }
        else if (smallGroupFoundChatters.Count > 0)
        {
            string chatter = smallGroupFoundChatters[Kite.ServerRandom.Range(0, smallGroupFoundChatters.Count)];
            MissionChatter(Portrait.FIN_Rifleman, chatter);
            smallGroupFoundChatters.Remove(chatter);
        }
        

        foreach (ServerUnit unit in unitGroup.units)
        {
            unit.state.hp = Kite.ServerRandom.Range(0.5f, 0.8f);           
        }
    }

    /// <summary>
    /// Gives the group to Player1 and advances the objective counter. It is also reached when a
    /// player gets within 15 of an Examine marker before the squad was ever revealed.
    /// </summary>
    void TakeControl(UnitGroup unitGroup)
    {
        unitGroup.ShowUnitGroup(true);
        unitGroup.EnableTargeting(true);
        SetPlayerForUnitGroup(unitGroup, PlayerId.Player1);

        squadsFound++;
        UpdateObjectiveText("addon3_fi02_obj2", squadsFound, missingSquadsNumber);

        Debug.Log(string.Format("Group rescued: <color=magenta>{0}</color>", unitGroup.name));
    }

    /// <summary>
    /// Replaces the Examine marker with a Move marker at the same spot. The 50-distance branch only
    /// reacts to Examine markers, so it cannot fire twice for one squad, but the 15-distance branch
    /// still finds the squad at the new marker.
    /// </summary>
    void UpdateSpawnGroupVisibility(Marker marker)
    {
        if (IsItSpawningPoint(marker))
        {
            var group = GetSpawningGroup(marker);

            if (group != null)
            {
                SpawnGroup(group);

                objective.AddMarker(marker.position, MarkerType.Move, MarkerSize.Large);
                marker.Destroy();
            }
        }

    }

    /// <summary>
    /// A marker at a squad location hands that squad to the player and records it for removal. Any
    /// other marker plays a random "not here" line while lines remain. The marker is destroyed in
    /// both cases.
    /// </summary>
    void UpdateMarkerDestroy(Marker marker, ref List<UnitGroup> foundGroups)
    {
        if (IsItSpawningPoint(marker))
        {
            var group = GetSpawningGroup(marker);

            if (group != null)
            {
                TakeControl(group);
                foundGroups.Add(group);
            }
        }
        else if (notHereChatters.Count > 0)
        {
            string chatter = notHereChatters[Kite.ServerRandom.Range(0, notHereChatters.Count)];
            MissionChatter(Portrait.FIN_Rifleman, chatter);
            notHereChatters.Remove(chatter);
        }

        marker.Destroy();
    }





    public override void OnServerUpdate()
    {

        // This check only runs on every 20th server frame.
        if (m.serverFrameCount % 20 == 0)
        {
            m.UpdatePatrolActivity(m.playerUnits);

            List<UnitGroup> foundGroups = new List<UnitGroup>();

            if (objective.markerList.Count > 0 && m.playerUnits.Count > 0 && spawnDictionary.Count > 0)
            {
                // Both lists are walked from the end, because markers are destroyed and added
                // during the scan.
                for (int i = m.playerUnits.Count - 1; i >= 0; i--)
                {
                    ServerUnit player = m.playerUnits[i];

                    for (int j = objective.markerList.Count - 1; j >= 0; j--)
                    {
                        Marker marker = objective.markerList[j];

                        float distance = (player.ServerPosition - marker.position).magnitude;

                        if (distance < 15f)
                        {
                            UpdateMarkerDestroy(marker, ref foundGroups);
                        }
                        else if (distance < 50f && marker.type == MarkerType.Examine)
                        {
                            UpdateSpawnGroupVisibility(marker);
                        }
                    }
                }

                // Rescued squads are dropped from spawnDictionary only after the scan ends. Their
                // units join m.playerUnits, so from the next check they can find squads too.
                // ContainsKey covers a group that appears more than once.
                foreach (UnitGroup group in foundGroups)
                {
                    if (spawnDictionary.ContainsKey(group))
                        spawnDictionary.Remove(group);

                    m.playerUnits.AddRange(group.units);
                }

                // Because the outer check needs spawnDictionary.Count > 0, completion fires only
                // on the pass that empties it.
                if (spawnDictionary.Count <= 0)
                {
                    OnObjectiveCompleted();
                }
            }
        }

    }

    /// <summary>
    /// Removing dead units keeps them out of the distance checks in OnServerUpdate.
    /// </summary>
    public override void OnUnitDied(ServerUnit unit)
    {
        if (m.playerUnits.Contains(unit))
        {
            m.playerUnits.Remove(unit);
        }
    }

    /// <summary>
    /// Destroys any remaining markers from the end of the list and queues two commander lines.
    /// OnChatterEnded waits for the second one.
    /// </summary>
    void OnObjectiveCompleted()
    {
        UpdateObjectiveText("addon3_fi02_obj2_final");
        SetObjectiveSuccess();

        if (objective.markerList.Count > 0)
        {
            for (int i = objective.markerList.Count - 1; i >= 0; i--)
            {
                objective.markerList[i].Destroy();
            }
        }

        MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr07");
        MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr08");

    }

    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        // Only the end of the second commander line moves on. It creates the next objective before
        // destroying this one.
        if (chatterCode == "addon3_fi02_cmdr08")
        {
            CreateObjective<Addon3_FI02_Mannerheim_OBJ3>("addon3_fi02_obj3");
            DestroyObjective();
        }

    }

    public override void OnTimerEnded(string timerName)
    {
        // Picks living, non-abandoned armor that is not towed anti-tank in each defender location,
        // regardless of which player owns it. SendUnitsOut then drives those units to the matching
        // exit, where they are removed.
        if(timerName == "t_SENDOUTARMOR")
        {
            Location rightDefenderLoc = GetLocation("L_obj2_rightDefenders");
            Location leftDefenderLoc = GetLocation("L_obj2_leftDefenders");

            List<ServerUnit> leftArmors = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Where(u => 
            u.IsAlive() && !u.IsAbandoned() && !u.isDestroyed && !u.isDead && leftDefenderLoc.IsInLocation(u.ServerPosition) && u.GetUnitType() == UnitType.Armor
                && u.prototype.subtype != Subtype.TowedAntiTank).ToList();
            List<ServerUnit> rightArmors = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Where(u =>
            u.IsAlive() && !u.IsAbandoned() && !u.isDestroyed && !u.isDead && rightDefenderLoc.IsInLocation(u.ServerPosition) && u.GetUnitType() == UnitType.Armor
                && u.prototype.subtype != Subtype.TowedAntiTank).ToList();

            SendUnitsOut(leftArmors, "L_obj2_leftDefenders_exit");
            SendUnitsOut(rightArmors, "L_obj2_rightDefenders_exit");
        }
    }

    /// <summary>
    /// Shows every squad not yet rescued and gives it to Player1 without updating squadsFound, then
    /// runs the normal completion.
    /// </summary>
    public override void OnSkipObjective()
    {
        foreach (var pair in spawnDictionary)
        {
            UnitGroup unitGroup = pair.Key;
            unitGroup.ShowUnitGroup(true);
            SetPlayerForUnitGroup(unitGroup, PlayerId.Player1);
        }
        OnObjectiveCompleted();
    }


}
