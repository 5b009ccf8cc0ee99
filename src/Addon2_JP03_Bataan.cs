/*
 * Scripts a single mission from start to victory or defeat. OnStart assigns players to teams,
 * nations and countries, hides enemy groups meant for later objectives, holds the allied groups to
 * be rescued as invulnerable defenders, parks the player's reserve groups under Player3 and then
 * starts the intro cutscene. From there the mission advances as a chain: when a chatter line ends,
 * OnChatterEnded reacts to its code by moving the camera or creating the next objective. Objective
 * logic such as Obj1 reports back through OnObjectiveCompleted and OnObjectiveFailed, which clear
 * the matching objective field and queue the chatter that drives the next step. OnServerUpdate
 * counts frames and, on every 20th, runs patrol-group upkeep; objectives read the reset counter as
 * their own tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Kite;

public class Addon2_JP03_Bataan : Mission
{
    #region Variables / Enums

    /// <summary>
    /// HandleWeatherChange casts these values to int for ChangeToWeather, so the order of the
    /// members sets the index that is sent; reordering them changes which weather is requested.
    /// </summary>
    public enum WeatherState
    {
        Cloudy,
        LightRain_1,
        HeavyRain,
        SuperHeavyRain,
        MediumRain,
        LightRain_2,
        WetSunshine,
    }

    /// <summary>
    /// Both dictionaries always hold the same keys. AddPatrolGroup adds to both, UpdatePatrolGroups
    /// removes from both, and IsPatrolGroupTooSpread indexes the compacting flag directly, so a key
    /// present in only one of them would throw KeyNotFoundException.
    /// </summary>
    private Dictionary<string, string> patrolGroups = new Dictionary<string, string>();                    // Key: group name, Value: patrol path
    private Dictionary<string, bool> patrolGroupsCompacting = new Dictionary<string, bool>();            // Key: group name, Value: are they compacting?

    /// <summary>
    /// Incremented on each server frame and reset to 0 on every 20th, so it runs 1..19 between
    /// resets; Obj1 treats the value 0 as its once-per-20-frames check.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// OnObjectiveCompleted and OnObjectiveFailed compare objectives against these fields by
    /// reference to pick a branch; each is set to null once its objective is finished, and the
    /// third and fourth branches use that null to tell whether the other objective is already done.
    /// </summary>
    internal Objective firstObjective;
    internal Objective secondObjective;
    internal Objective thirdObjective;
    internal Objective fourthObjective;

    /// <summary>
    /// Filled in OnStart with allied groups whose names contain "GroupToRescue";
    /// RescueTrappedSoldiers later hands them to Player1.
    /// </summary>
    private List<UnitGroup> groupsToRescue;

    /// <summary>
    /// Key: trigger area name
    /// Value: unit group names
    /// </summary>
    private Dictionary<string, List<string>> backAttacks;
    /// <summary>
    /// True only for the first CreateAttackFromHill wave, the one launched from the cutscene; that
    /// call clears it, so later waves spawn vulnerable.
    /// </summary>
    private bool cutsceneAttackers = true;

    /// <summary>
    /// Set when a Player3 group reaches L_ReinforcementSensor and consumed, then cleared, when the
    /// reinforcement chatter ends, which places a minimap warning at the group's center.
    /// </summary>
    private UnitGroup actualReinforcement;

    /// <summary>
    /// Public prototype references; PH_rifle is the unit CreateAttackFromHill spawns for Player2 in
    /// every wave.
    /// </summary>
    public UnitPrototype convoyTransport;
    public UnitPrototype convoyJeep;
    public UnitPrototype PH_rifle;

    /// <summary>
    /// Holds the target state from the moment a change starts, not when the interpolation finishes.
    /// </summary>
    private WeatherState actualWeatherState;

    /// <summary>
    /// Only one slot: if a second objective completes before the 30 s hide timer fires, it replaces
    /// the first one here.
    /// </summary>
    private Objective hideObjective;
    #endregion
    #region Patrol methods

    /// <summary>
    /// Runs every 20 server frames. First drops wiped-out groups from both dictionaries, then
    /// compacts each remaining group whose units have drifted from the patrol path.
    /// </summary>
    private void UpdatePatrolGroups()
    {
        List<string> groupsToRemove = new List<string>();
        foreach (KeyValuePair<string, string> pair in patrolGroups)
        {
            UnitGroup unitGroup = GetUnitGroup(pair.Key);
            if (unitGroup.IsWipedOut == true)
            {
                groupsToRemove.Add(pair.Key);
            }
        }
        // Removal waits for a separate loop because removing entries from a Dictionary while
        // enumerating it throws InvalidOperationException.
        foreach (string name in groupsToRemove)
        {
            patrolGroups.Remove(name);
            patrolGroupsCompacting.Remove(name);
        }

        foreach (KeyValuePair<string, string> pair in patrolGroups)
        {
            if (IsPatrolGroupTooSpread(pair.Key, pair.Value) == true)
            {
                CompactPatrolGroup(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a duplicate key, so each group name can be
    /// registered only once; the patrol starts at once on the given path.
    /// </summary>
    internal void AddPatrolGroup(string groupName, string pathName)
    {
        patrolGroups.Add(groupName, pathName);
        patrolGroupsCompacting.Add(groupName, false);
        AttackMoveOnPath(groupName, pathName, MoveMode.Patrol);
    }

    /// <summary>
    /// Returns false while the group is already compacting. Otherwise it projects the group's
    /// center onto the path and returns true as soon as any unit is more than 15 units from that
    /// point. Example: if the nearest path point is P and one unit stands 16 units from P, the
    /// result is true.
    /// </summary>
    private bool IsPatrolGroupTooSpread(string groupName, string splineName)
    {
        UnitGroup unitGroup = GetUnitGroup(groupName);
        SplineData spline = GameLogic.instance.GetPath(splineName);

        // if group is already compacting, return
        if (patrolGroupsCompacting[groupName] == true)
        {
            return false;
        }

        // The projection uses the group's center, not each unit's position, so a group that is
        // tight but off the path as a whole gives false.
        Vec2 closestPoint = spline.GetClosestPoint2D(MissionHelper.GetUnitsCenter(unitGroup.units));

        // refill fuel to enable usage
        foreach (ServerUnit unit in unitGroup.units)
        {
            // This fuel refill happens inside the distance loop, so it only reaches vehicles
            // visited before an early return true.
            if (unit.IsGroundVehicle() == true)
            {
                unit.state.resources.fuel = 1f;
            }
            if (Vec2.Distance(closestPoint, unit.ServerPosition) > 15f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the path node nearest the group's center and switches the group to Dumb so that
    /// scripted movement can drive it. It then queues a command that moves the group to that node,
    /// facing along the node's direction; when the group arrives, the callback resumes the patrol
    /// and makes the group a Freelancer again.
    /// </summary>
    private void CompactPatrolGroup(string groupName, string splineName)
    {
        UnitGroup unitGroup = GetUnitGroup(groupName);
        SplineData spline = GameLogic.instance.GetPath(splineName);

        // Get closest node to unit group
        spline.GetClosestNode(MissionHelper.GetUnitsCenter(unitGroup.units), out Vector3 nodePos, out Vector3 nodeDir, out float dist, out float nodeIndex);

        // Change unit group type to Dumb, so we can move it freely
        ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Dumb);

        // after processing closest node index we move to that position, after that we go back to patrol
        AddCommand("PatrolToFormation", () =>
        {
            UnitCommand command = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            command.targetPoint = nodePos;
            command.direction = Vec2.DirToAngle(nodeDir);
            command.intParam = 2;

            GameLogic.instance.AddGroupMovement(
                MovementGroup.CreateAIMovement(unitGroup.units, command,
                (UnitGroup a) =>
                {
                    // Order inside the callback: the patrol is restarted first, then the flag is
                    // cleared so the spread check resumes, then the group type is restored.
                    AttackMoveOnPath(unitGroup, splineName, MoveMode.Patrol);
                    patrolGroupsCompacting[groupName] = false;
                    ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Freelancer);
                }, unitGroup));

            // The flag is set inside the queued command, after the movement is added. From then
            // until the arrival callback, IsPatrolGroupTooSpread skips this group.
            patrolGroupsCompacting[groupName] = true;
            Debug.Log(string.Format("{0} is compacting on the position: {1} with an angle of {2}", groupName, command.targetPoint, command.direction));
        });          
    }

    #endregion
    #region WeatherControl

    /// <summary>
    /// The enum value is passed as an int to ChangeToWeather along with the transition time, and
    /// the state field is updated immediately. After changeTime a log line is written. Example:
    /// SuperHeavyRain with time 20 sends index 3 and logs after 20.
    /// </summary>
    internal void HandleWeatherChange(WeatherState changeToWeatherState, int changeTime)
    {
        int newWeatherStateToInt = (int)changeToWeatherState;

        this.ChangeToWeather(newWeatherStateToInt, changeTime);
        this.actualWeatherState = changeToWeatherState;
        this.DelayCall(changeTime, () =>
        {
            Debug.Log(string.Format(">>> <color = magenta>ACTUAL WEATHER STATE IS: {0}</magenta> <<<", actualWeatherState));
        });
    }
    #endregion
    #region IMission methods

    internal override void OnStart()
    {
        // Set players for factions and nations here (Script PlayableMission)
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerCountry(PlayerId.Player1, Country.Japan);
        SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player3, Country.Japan);
        year = 1942;
        month = 4;

        // Scoring
        secondStarThreshold = 25000;
        thirdStarThreshold = 35000;

        // ScriptLogic
        groupsToRescue = new List<UnitGroup>();
        MonoBehaviourSingleton<MissionHelper>.instance.ApplyChallangeModeOnEnemyUnits(allowedDifference: 0.75f);

        // refresh skill of all units
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans) == true)
        {
            MoveUnitsToAnotherGroup("G_player1_Elite", "G_player1_Starter");
        }
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        #region back attacker locationNames and GroupNames

        // Each trigger location maps to the groups that attack-move to the unit that enters it;
        // OnUnitEnteredLocation removes the entry after use, so each ambush fires once.
        backAttacks = new Dictionary<string, List<string>>();
        backAttacks.Add("L_triggerForestAttack_1",
            new List<string> { "G_obj1_help_6", "G_obj1_help_7" }
            );

        backAttacks.Add("L_triggerForestAttack_2",
            new List<string> { "G_obj1_help_8", "G_obj1_help_9", "G_obj1_help_10" }
            );

        backAttacks.Add("L_triggerForestAttack_3",
            new List<string> { "G_obj2_help_6", "G_obj2_help_1", "G_obj2_help_7" }
            );

        backAttacks.Add("L_triggerForestAttack_4",
            new List<string> { "G_obj4_help_2", "G_obj4_help_6" }
            );

        #endregion

        #region Hide groups for other Objectives

        // hide enemy groups of later objectives
        foreach (UnitGroup enemyUnitGroup in GameLogic.instance.unitGroups.Values)
        {
            // unit group does not contain anything
            if (enemyUnitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }

            // unit not in VisionGroup for user
            if (enemyUnitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }

            // IF - Obj2
            if (enemyUnitGroup.name.Contains("obj2"))
            {
                enemyUnitGroup.ShowUnitGroup(false);
                continue;
            }

            // IF - Obj3
            if (enemyUnitGroup.name.Contains("obj3"))
            {
                enemyUnitGroup.ShowUnitGroup(false);
                continue;
            }

            // IF - Obj4
            if (enemyUnitGroup.name.Contains("obj4"))
            {
                enemyUnitGroup.ShowUnitGroup(false);
                continue;
            }
        }

        // The same filter for Player1's allies: groups named with "GroupToRescue" are recorded,
        // made invulnerable and switched to Defender until RescueTrappedSoldiers undoes all three.
        foreach (UnitGroup friendlyUnitGroup in GameLogic.instance.unitGroups.Values)
        {
            // unit group does not contain anything
            if (friendlyUnitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }

            // unit not in VisionGroup for user
            if (friendlyUnitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Allied)
            {
                continue;
            }

            if (friendlyUnitGroup.name.Contains("GroupToRescue"))
            {
                groupsToRescue.Add(friendlyUnitGroup);

                // all the allied units are invulnerable till we rescue them
                SetUnitsInvulnerable(friendlyUnitGroup.units, true);

                // Change their original unit group type to work as defender
                ChangeUnitGroupType(friendlyUnitGroup, UnitGroup.UnitGroupType.Defender);
            }                
        }

        #endregion
        #region hitch core truck to core truck

        // we need to save our core truck to exit mission in last part
        ServerUnit towingCoreUnit = GetUnitGroup("G_player1_Core").GetUnitByName("JP_transp_truck_Type94-6");
        ServerUnit towedCoreUnit = GetUnitGroup("G_player1_Core").GetUnitByName("JP_ArtTow_105mm_Type92");

        Hitch(towingCoreUnit, towedCoreUnit, HitchOptions.TeleportTrailer);


        #endregion
        #region some player3 units for decoration of the maps

        // These groups start under Player3 and are handed back to Player1 in OnUnitEnteredLocation
        // when they reach L_ReinforcementSensor. Core and Reinforcement_1 are also hidden until
        // then, while Starter is handed over by the cutscene after 4 s.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);
        ShowUnitGroup("G_player1_Core", false);
        ShowUnitGroup("G_player1_Reinforcement_1", false);

        // trenches units
        TeleportGroupInUnit("G_obj1_village_5_h", GetUnitByName("SouthVillage_obj1_House_1"));
        TeleportGroupInUnit("G_obj1_village_4_h", GetUnitByName("SouthVillage_obj1_House_2"));
        TeleportGroupInUnit("G_obj1_village_6_t", GetUnitByName("SouthVillage_obj1_Trench_1"));
        TeleportGroupInUnit("G_obj1_village_7_t", GetUnitByName("SouthVillage_obj1_Trench_2"));
        TeleportGroupInUnit("G_player3_obj1_GroupToRescue_2_Trench", GetUnitByName("MiddleForest_obj1_Trench_2"));
        TeleportGroupInUnit("G_player3_obj1_GroupToRescue_3_Trench", GetUnitByName("MiddleForest_obj1_Trench_1"));

        #endregion

        // Defeat stays off through the cutscene; Addon2_JP03_Bataan_Obj1 switches it back on in
        // its OnStart.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
        StartCutscene();
    }

    private void SkipCutscene()
    {
    }

    /// <summary>
    /// Recurses into the passengers of any unit that carries them and skips setting the flag on
    /// that carrying unit itself; units without passengers get the flag directly.
    /// </summary>
    private void SetUnitsInvulnerable(List<ServerUnit> units, bool isInvulnerable)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.crewManager.HasPassengers() == true)
            {
                SetUnitsInvulnerable(unit.crewManager.units, isInvulnerable);
                continue;
            }

            unit.state.isInvulnerable = isInvulnerable;
        }
    }

    /// <summary>
    /// Spawns four PH_rifle units for Player2 in a row near L_obj1_AttackFromHill_CreatePos, sends
    /// unit i to L_attackTo_i, refills ammo of the rescue groups, and calls itself again after 60 s
    /// while firstObjective is set. Obj1 sets that field and starts the first timed call, and
    /// completing objective 1 sets it to null, which ends the loop.
    /// </summary>
    internal void CreateAttackFromHill()
    {
        // base X offset of unit position
        int XOffset = 40;

        // Unit position (relative to L_obj1_AttackFromHill_CreatePos)
        Vec2 pos = GetLocation("L_obj1_AttackFromHill_CreatePos").position;
        Quaternion rot = GetLocation("L_obj1_AttackFromHill_CreatePos").rotation;

        // Unit destination position
        // L_attackTo_0, L_attackTo_1, L_attackTo_2, L_attackTo_3
        for (int i = 0; i < 4; i++)
        {
            // The x offset drops by 27 per unit: 40, 13, -14, -41 for i = 0..3, all relative to
            // the location's x with z unchanged.
            Vec2 pos2 = new Vec2(pos.x + XOffset, pos.z);
            Vec2 dest = GetLocation("L_attackTo_" + i).position;

            XOffset -= 27;

            // Create new attacking unit
            var createdUnit = CreateUnit(PH_rifle, pos2, rot, PlayerId.Player2);
            // Units spawned here are marked scoreGranted, as are the enemy units in
            // MakeEveryEnemyGroupSurrenderToMinimum.
            createdUnit.scoreGranted = true;

            // if it is the cutscene part, then we make AI units invulnerable till they get to its destination
            if (cutsceneAttackers == true)
            {
                createdUnit.state.isInvulnerable = true;
                // The cutscene wave stays invulnerable for 20 s, long enough to reach its
                // destinations before it can be hurt.
                DelayCall(20f, () => { createdUnit.state.isInvulnerable = false; });
            }

            // Move it to destination position
            AddCommand("MoveToPoint", () =>
            {
                UnitCommand moveCmd = new UnitCommand(UnitCommandType.MoveToPoint);
                moveCmd.targetPoint = dest;
                moveCmd.direction = rot.eulerAngles.y;
                moveCmd.blockOverride |= BlockMap.EBlockFlag.EnemyAt7;

                createdUnit.ExecuteCommand(moveCmd);

                // Dig into the ground after unit reach that position
                UnitCommand setBaseLay = new UnitCommand(UnitCommandType.SetBaseLay);
                // SetBaseLay is queued after the move command is executed, so the unit digs in
                // only once it has arrived.
                createdUnit.QueueCommand(setBaseLay);
            });                
        }

        #region Refill Ammo

        // Refill ammo for rescue groups
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.name.Contains("GroupToRescue"))
            {
                foreach (ServerUnit unit in unitGroup.units)
                {
                    // Only ammo types the prototype actually has are refilled, each to 1, the same
                    // value IsPatrolGroupTooSpread uses for full fuel.
                    if (unit.prototype.ammoBullet > 0)
                    {
                        unit.state.resources.ammoBullet = 1f;
                    }
                    if (unit.prototype.ammoHE > 0)
                    {
                        unit.state.resources.ammoHE = 1f;
                    }
                }
            }
        }


        #endregion

        #region Repeat function till first objective is completed

        if (cutsceneAttackers == true)
        {
            cutsceneAttackers = false;
        }
        
        if (firstObjective != null)
        {
            DelayCall(60, () =>
            {
                CreateAttackFromHill();
            });
        }
        
        #endregion
    }

    /// <summary>
    /// Puts the camera in cutscene mode, sets its angle and zoom and flies it along P_cutscene_1.
    /// On the next frame the starter group starts moving toward L_ReinforcementSensor. At 4 s that
    /// group goes to Player1, line a2_jp03_cmdr01 plays and the camera zooms out over 10 s; 6 s
    /// later the first hill attack wave spawns. The end of cmdr01 continues the sequence in
    /// OnChatterEnded.
    /// </summary>
    private void StartCutscene()
    {
        // set camera to scripted cutscene mode
        EnableCameraCutsceneMode();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;

        // TsetsInitialCamScene
        float OTPlookAt = -200f;
        float OTPzoom = 0.2f;
        cutsceneCamera.TurnTo(OTPlookAt, 0f);
        cutsceneCamera.ZoomTo(OTPzoom, 0f);

        // Move Cam on path by time / Flyby
        string pathToFollow = "P_cutscene_1";
        float lookAtAngle = 15f;
        cutsceneCamera.MoveOnPath(pathToFollow, 0f, lookAtAngle, null);

        DelayCallNextFrame(() =>
        {
            MoveToLocation("G_player1_Starter", "L_ReinforcementSensor", MoveMode.EdgeWalk);
        });

        // Because G_player1_Starter belongs to Player1 from this point on, its later arrival at
        // L_ReinforcementSensor does not match the Player3 branch of OnUnitEnteredLocation.
        DelayCall(4f, () =>
        {
            // when OTP convoy come by
            SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player1);

            // voice + subtitle before Camera Zoom Out
            MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr01", voiceMode: MissionVoiceMode.Normal, subtitleDelay: 2f);

            // CutCamZoomOut when he finish MissionChatter "a2_jp03_cmdr01" / Default 1.05
            cutsceneCamera.ZoomTo(1.05f, 10f);

            // Start The Cutscene Attack
            DelayCall(6f, () => { CreateAttackFromHill(); });
        });

    }

    #endregion
    #region Other methods

    /// <summary>
    /// Links every listed partner group to the named group through AddPartnerGroup.
    /// </summary>
    internal void InitPartnerGroups(string groupName, string[] partnerGroupNames)
    {
        UnitGroup unitGroup = GetUnitGroup(groupName);

        foreach (string partnerGroupName in partnerGroupNames)
        {
            UnitGroup partnerGroup = GetUnitGroup(partnerGroupName);
            unitGroup.AddPartnerGroup(partnerGroup);
        }
    }

    #endregion
    #region IMission methods

    /// <summary>
    /// The branches are checked in order and at most one runs.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // The whole group switches to Player1 on its first unit's entry, so later units of the
        // same group arrive as Player1 and this branch fires once per group. The core group gets
        // its own line; any other group gets the generic reinforcement line.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && locationName == "L_ReinforcementSensor")
        {
            SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
            actualReinforcement = unit.unitGroup;
            
            if (unit.unitGroup.name == "G_player1_Core")
            {
                MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr22");
            }
            else
            {
                MissionChatter(Portrait.JP_Commander, "cmd_reinf");
            }
        }
        else if (unit.state.player == PlayerId.Player1 && locationName.Contains("SuperHeavyRainTrigger"))
        {
            #region Blink Lights

            // disable location
            DisableLocation("L_obj3_SuperHeavyRainTrigger");

            // heavy rain
            HandleWeatherChange(WeatherState.SuperHeavyRain, 20);

            // after rain
            StartTimer("DelayCall_ChangeBackToMediumRain", 80f, () => {
                HandleWeatherChange(WeatherState.MediumRain, 120);

                DelayCall(100f, () => SetVehicleLights(false, 20f));

            });

            // after rain
            StartTimer("DelayCall_ChangeBackToLightRain", 200f, () => {
                HandleWeatherChange(WeatherState.LightRain_2, 60);
            });

            // after rain
            StartTimer("DelayCall_ChangeBackToWetSunshine", 260f, () => {
                HandleWeatherChange(WeatherState.WetSunshine, 60);
            });

            #endregion
        }
        else if (unit.state.player == PlayerId.Player1 && backAttacks.ContainsKey(locationName))
        {
            Debug.LogFormat(">>> {0} back attackers has been triggered <<<", locationName);

            // Back attack to some units
            foreach (string unitGroupName in backAttacks[locationName])
            {
                var UnitGroup = GetUnitGroup(unitGroupName);

                AddCommand("AttackMoveToPoint", () => {
                    UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                    cmd.targetPoint = unit.ServerPosition;
                    GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(UnitGroup.units, cmd));
                });
            }
            // After the attack we remove the locationName + this obsolete locationName
            backAttacks.Remove(locationName);
            DisableLocation(locationName);
        }
    }

    /// <summary>
    /// Called by the server once every frame. Can be interpreted as server update.
    /// </summary>
    protected override void OnServerUpdate()
    {
        // The counter goes from 19 to 20, hits the modulo and is reset to 0, so upkeep runs every
        // 20th frame and the value never grows without bound.
        serverFrameCount++;
        if ((serverFrameCount % 20) == 0u)
        {
            serverFrameCount = 0u;
            UpdatePatrolGroups();               // Check if a patrol group's original patrol loop has gotten off track.
        }
    }

    #endregion
    #region Objective methods

    /// <summary>
    /// Picks the branch by reference equality with the objective fields, records success, removes
    /// the map icon and clears the field. The third and fourth objectives run in parallel:
    /// whichever finishes second sees the other field already null, makes every enemy group
    /// cowardly and plays a2_jp03_cmdr18, whose end leads to RatingsAndVictory.
    /// </summary>
    internal void OnObjectiveCompleted(Objective objective)
    {
        // default string for final text of objective has been completed
        string objectiveCompletedString = "cmd_generic03";

        if (objective == firstObjective)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);

            #region "Rescue Trapped Soldiers" -Missioneditor

            // Must run while groupsToRescue still holds the trapped groups; it hands them to the
            // player as objective 1 closes.
            RescueTrappedSoldiers();

            #endregion

            // hide it after some time
            hideObjective = firstObjective;
            // Clearing this field also stops the repeating CreateAttackFromHill waves.
            firstObjective = null;

            // Gameplay Chatter (mission specific)
            MissionChatter(Portrait.JP_Commander, objectiveCompletedString, subtitleDelay: 1f);
            // The end of a2_jp03_cmdr10 creates objective 2 in OnChatterEnded.
            MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr09");
            MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr10");

            #region Hide DectectorDummies in G_player3_DetectorDummies (M - Editor)

            GetUnitGroup("G_player3_DetectorDummies").ShowUnitGroup(false);

            #endregion
        }
        else if (objective == secondObjective)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);

            // hide it after some time
            hideObjective = secondObjective;
            secondObjective = null;

            // Gameplay Chatter
            MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr21");
            MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr15");
        }
        else if (objective == thirdObjective)
        {
            SetObjectiveSuccess(objective);
                        
            // looks like championships -> telling the user that the battle is almost over by typing 'final in the title'
            UpdateObjectiveText(objective, "a2_jp03_obj3_final");

            DestroyObjective(objective);                                                                                // destroy objective icon on map

            // Gameplay Chatter
            string cmdrChatter;
            // Example: if objective 4 has already finished, its field is null, so this completion
            // ends the battle; otherwise a2_jp03_cmdr20 plays and the game waits for objective 4.
            if(fourthObjective == null)
            {
                cmdrChatter = "a2_jp03_cmdr18";
                MakeEveryEnemyGroupSurrenderToMinimum();
            } else
            {
                cmdrChatter = "a2_jp03_cmdr20";
            }
            MissionChatter(Portrait.JP_Commander, cmdrChatter);

            // hide it after some time
            hideObjective = thirdObjective;
            thirdObjective = null;
        } 
        else if (objective == fourthObjective)
        {
            SetObjectiveSuccess(objective);

            // looks like championships -> telling the user that the battle is almost over by typing 'final in the title'
            UpdateObjectiveText(objective, "a2_jp03_obj4_final");

            // Unlike the other branches, this one does not set hideObjective, so the 30 s timer
            // hides whatever was stored last.
            DestroyObjective(objective);                                                                                // destroy objective icon on map

            // Gameplay Chatter
            string cmdrChatter;
            if (thirdObjective == null)
            {
                cmdrChatter = "a2_jp03_cmdr18";
                MakeEveryEnemyGroupSurrenderToMinimum();
            } 
            else
            {
                cmdrChatter = "a2_jp03_cmdr19";
            }

            fourthObjective = null;

            MissionChatter(Portrait.JP_Commander, cmdrChatter);
        }

        // hide it after some time
        StartTimer("DelayCall_HideObjective", 30f, () =>
        {
            if (hideObjective != null)
            {
                HideObjective(hideObjective);
                hideObjective = null;
            }
        });
    }

    /// <summary>
    /// Uses the same filter as OnStart, skipping empty groups and non-enemies, then makes each
    /// remaining group give up at the lowest courage and marks all of its units scoreGranted.
    /// </summary>
    private void MakeEveryEnemyGroupSurrenderToMinimum()
    {
        foreach (UnitGroup enemyUnitGroup in GameLogic.instance.unitGroups.Values)
        {
            // unit group does not contain anything
            if (enemyUnitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }

            // unit not in VisionGroup for user
            if (enemyUnitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }

            // surrender as soon as possible
            enemyUnitGroup.surrenderCourage = UnitGroup.CourageLevel.Coward;
            foreach (ServerUnit unit in enemyUnitGroup.units)
            {
                unit.scoreGranted = true;
            }
        }
    }

    /// <summary>
    /// Reverses what OnStart set on these groups: removes invulnerability, gives the groups to
    /// Player1, makes them Dumb, and only then initializes unit skills.
    /// </summary>
    private void RescueTrappedSoldiers()
    {
        foreach (UnitGroup u in groupsToRescue)
        {
            SetUnitsInvulnerable(u.units, false);
            SetPlayerForUnitGroup(u, PlayerId.Player1);
            ChangeUnitGroupType(u, UnitGroup.UnitGroupType.Dumb);
            u.InitUnitSkills();
        }
    }

    /// <summary>
    /// Multiplies each ammo type the prototype has by its own random factor between min and max.
    /// Example: full ammo 1.0 with 0.2–0.3 becomes between 0.2 and 0.3. The scaling is relative to
    /// the current value, so repeated calls compound.
    /// </summary>
    internal void ChangeAmmoInRange(ServerUnit unit, float min, float max)
    {
        if (unit.prototype.ammoAP > 0)
        {
            unit.state.resources.ammoAP *= ServerRandom.Range(min, max);
        }
        if (unit.prototype.ammoHE > 0)
        {
            unit.state.resources.ammoHE *= ServerRandom.Range(min, max);
        }
        if (unit.prototype.ammoBullet > 0)
        {
            unit.state.resources.ammoBullet *= ServerRandom.Range(min, max);
        }
    }

    /// <summary>
    /// Acts as the mission's sequencer, keyed on the code of the chatter that just ended. cmdr01
    /// leads to a camera move and then cmdr04, and cmdr04 leads to a second camera move, the end of
    /// cutscene mode and objective 1, 1.5 s later.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string lastChatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (lastChatterCode == "a2_jp03_cmdr01")
        {
            DelayCall(2f, () =>
            {
                Vec2 pos = GetLocation("L_cutscene_Camera_1").position;
                float lookAtAngle = -150f;
                float zoomValue = 0.1f;

                cutsceneCamera.TeleportTo(pos, lookAtAngle, zoomValue, () =>
                {
                    float OTPlookAt = -200f;
                    float OTPzoom = 0.4f;
                    float time = 20f;
                    cutsceneCamera.TurnTo(OTPlookAt, time);
                    cutsceneCamera.ZoomTo(OTPzoom, time);

                    DelayCall(2f, () =>
                    {
                        // Gameplay Chatter
                        MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr04");
                    });
                });
            });
        }
        else if (lastChatterCode == "a2_jp03_cmdr04")
        {
            DelayCall(2f, () =>
            {
                Vec2 pos = GetLocation("L_cutscene_Camera_2").position;
                float lookAtAngle = 0.0f;
                float zoomValue = 1f;

                cutsceneCamera.TeleportTo(pos, lookAtAngle, zoomValue, () =>
                {
                    // start first objective
                    DelayCall(1f, () =>
                    {
                        DisableCameraCutsceneMode();

                        DelayCall(1.5f, () =>
                        {
                            // give objective to user
                            CreateObjective<Addon2_JP03_Bataan_Obj1>("a2_jp03_obj1");
                        });

                    });
                });
            });
        }
        else if (lastChatterCode == "cmd_reinf" || lastChatterCode == "a2_jp03_cmdr22")
        {
            if (actualReinforcement != null)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(actualReinforcement.units));
                actualReinforcement = null;
            }
        }
        else if (lastChatterCode == "a2_jp03_cmdr10")
        {
            this.CreateObjective<Addon2_JP03_Bataan_Obj2>("a2_jp03_obj2");
        }
        else if (lastChatterCode == "a2_jp03_cmdr21")
        {
            // Only this creation stores its result here, because OnObjectiveCompleted and
            // OnObjectiveFailed need the reference to recognize objective 3.
            thirdObjective = this.CreateObjective<Addon2_JP03_Bataan_Obj3>("a2_jp03_obj2", 0, 0);
        }
        else if (lastChatterCode == "a2_jp03_cmdr15")
        {
            this.CreateObjective<Addon2_JP03_Bataan_Obj4>("a2_jp03_obj4", 0);
        }
        else if (lastChatterCode == "a2_jp03_cmdr23" || lastChatterCode == "a2_jp03_cmdr25")
        {
            // These two codes come only from the objective 3 failure path in OnObjectiveFailed.
            DelayCall(2f, Defeat);
        }
        else if (lastChatterCode == "a2_jp03_cmdr18")
        {
            DelayCall(2f, () =>
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            });
        }
    }

    /// <summary>
    /// When objective 3 fails, the line played depends on isConvoyIntercepted, and objective 4, if
    /// still active, is failed as well. When objective 4 fails, only its own field is cleared and
    /// its icon removed.
    /// </summary>
    internal void OnObjectiveFailed(Objective objective, bool isConvoyIntercepted = false)
    {
        #region Objective 3
        if (objective == thirdObjective)
        {
            SetObjectiveFailed(objective);

            // looks like championships -> telling the user that the battle is almost over by typing 'final in the title'
            UpdateObjectiveText(objective, "a2_jp03_obj3_final");

            DestroyObjective(objective);                                                                                // destroy objective icon on map

            // Gameplay Chatter
            string cmdrChatter;
            if (isConvoyIntercepted == true)
            {
                cmdrChatter = "a2_jp03_cmdr23";
            } else {
                cmdrChatter = "a2_jp03_cmdr25";
            }
            MissionChatter(Portrait.JP_Commander, cmdrChatter);

            if (fourthObjective != null)
            {
                // This recursive call uses the default isConvoyIntercepted = false and lands in
                // the objective 4 branch, which clears fourthObjective.
                this.OnObjectiveFailed(fourthObjective);
            }
        }
        #endregion

        #region Objective 4
        else if (objective == fourthObjective)
        {
            SetObjectiveFailed(objective);
            fourthObjective = null;
            
            // looks like championships -> telling the user that the battle is almost over by typing 'final in the title'
            UpdateObjectiveText(objective, "a2_jp03_obj4_final");

            DestroyObjective(objective);                                                                                // destroy objective icon on map
        }
        #endregion
    }
    #endregion
}
