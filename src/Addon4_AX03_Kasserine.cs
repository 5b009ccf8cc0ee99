/*
 * Runs a scripted desert mission in which Player1 leads a German force against allied players 2
 * and 5. OnStart sets the date, star thresholds, teams and nations. It merges the unit groups that
 * match the selected general type, parks most friendly groups under Player3, hides groups for
 * later objectives, applies challenge-mode supply cuts and then starts the opening cutscene. After
 * that, progress runs through chatter codes: OnObjectiveCompleted plays a commander line, and
 * OnChatterEnded reacts when that line ends by ending a cutscene, creating the next objective or
 * starting victory. OnServerUpdate and the location and combat hooks share flags such as
 * cameraDistanceCheck and sniperTriggered, which make their one-time triggers fire at most once.
 */
using KiteExternal;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Server;

using Event = Kite.Event;
using Vec2 = Kite.Vec2;
using Random = Kite.ServerRandom;


public class Addon4_AX03_Kasserine : Mission
{

    /// <summary>
    /// Centre of the reinforcement group, stored when it reaches its location and read once the
    /// "cmd_reinf" chatter ends; Vector3.zero means no warning is pending.
    /// </summary>
    private Vector3 reinfCenter = Vector3.zero;
    
    /// <summary>
    /// Counts frames within the current second and resets each time it reaches a multiple of
    /// GameLogic.serverFPS, so it stays small.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Goes up by one for every serverFPS frames counted in OnServerUpdate.
    /// </summary>
    internal ulong missionTimerSec;

    /// <summary>
    /// OnObjectiveCompleted compares these by reference and sets each one to null once its
    /// objective succeeds.
    /// </summary>
    internal Objective firstObjective;
    internal Objective secondObjective;
    internal Objective thirdObjectvie;

    internal WeatherState weatherState;

    /// <summary>
    /// Set by StartSecondCutscene and cleared by OnServerUpdate the first time the cutscene camera
    /// comes within 100 units of cutsceneCameraDest.
    /// </summary>
    private bool cameraDistanceCheck;
    private Vec2 cutsceneCameraDest = Vec2.zero;

    internal UnitGroup player1Core;

    /// <summary>
    /// Number of hitch operations still pending; the Support branch of OnStart adds one per Hitch
    /// and OnHitchDone subtracts one per completion.
    /// </summary>
    private int mainTowedCount;
    /// <summary>
    /// The first two units of G_Cutscene_Repair, kept so the cutscene can order a repair and later
    /// clear their invulnerability.
    /// </summary>
    private ServerUnit repair_1;
    private ServerUnit repair_2;

    /// <summary>
    /// Chatter codes being tracked; OnChatterEnded removes a code when its chatter finishes.
    /// </summary>
    internal List<string> onGoingMonitoredChatters;
    /// <summary>
    /// Once true, it stops the LowerHealthOnSniperTargets loop and blocks the sniper location
    /// branch from running again.
    /// </summary>
    private bool sniperTriggered;
    private GeneralType selectedGeneral;

    /// <summary>
    /// Draws a key with Random.Range(0, Count) and then a portrait from that key's list in the same
    /// way, and plays the chatter with the key as its code. The dictionary and the chosen list must
    /// both be non-empty, because ElementAt and the list indexer throw otherwise. The key is
    /// returned so a caller can, for example, add it to onGoingMonitoredChatters.
    /// </summary>
    internal string PlayRandomChatterFromDictionary(Dictionary<string, List<Portrait>> chatterList)
    {
        int randIndex = Random.Range(0, chatterList.Count);
        string key = chatterList.Keys.ElementAt(randIndex);
        List<Portrait> values = chatterList[key];
        Portrait p = values[Random.Range(0, values.Count)];
        MissionChatter(p, key, 0f, 1f);
        return key;
    }

    internal override void OnStart()
    {
        year = 1943;
        month = 2;
        // Score thresholds for the third and second star ratings.
        thirdStarThreshold = 75000;
        secondStarThreshold = 65000;

        // Players 1, 3 and 4 are German on Team1. Player2 (United States) and Player5 (Great
        // Britain) are Allied on Team2.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player5, TeamId.Team2);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.German);
        SetPlayerNation(PlayerId.Player5, Nation.Allied);

        SetPlayerCountry(PlayerId.Player1, Country.Germany);
        SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player3, Country.Germany);
        SetPlayerCountry(PlayerId.Player4, Country.Germany);
        SetPlayerCountry(PlayerId.Player5, Country.GreatBritain);

        // Player2 starts with a single recon flight; StartSecondCutscene later adds a tactical
        // bomber.
        AddAirSupport(PlayerId.Player2, AircraftType.Recon, 1, 1);

        Debug.Log( $"{ this } script is running!");
        // Must exist before any chatter ends, since OnChatterEnded reads it.
        onGoingMonitoredChatters = new List<string>();
        // The enum name is also used as a group-name suffix below, so for Support the lookups
        // become e.g. "G_player1_ItalianArmy_Support" and "G_player1_Starter_Support".
        selectedGeneral = GetSelectedGeneral();
        switch (selectedGeneral)
        {
            case GeneralType.Support:

                // With the Support general, two transports from the starter core are hitched to
                // the two howitzers. This happens while the guns are still in
                // G_player1_Starter_Support, before the merge below, and each hitch is counted so
                // OnHitchDone can tell when both have finished.
                ServerUnit towGun = null;

                ServerUnit tow_transport = GetUnitGroup("G_player1_Starter_Core").GetUnitByName("GE_transp_Opel_desert_left");
                towGun = GetUnitGroup("G_player1_Starter_Support").GetUnitByName("GE_ArtTow_105mm_leFH18_desert_left");
                Hitch(tow_transport, towGun, HitchOptions.TeleportTrailer, OnHitchDone);
                mainTowedCount++;

                tow_transport = GetUnitGroup("G_player1_Starter_Core").GetUnitByName("GE_transp_Opel_desert_right");
                towGun = GetUnitGroup("G_player1_Starter_Support").GetUnitByName("GE_ArtTow_105mm_leFH18_desert_right");
                Hitch(tow_transport, towGun, HitchOptions.TeleportTrailer, OnHitchDone);
                mainTowedCount++;
                break;
            default: break;
        }

        // Moves the selected variant into the Core group; the variant groups are then hidden,
        // which leaves the unselected ones out of play.
        MoveUnitsToAnotherGroup($"G_player1_ItalianArmy_{selectedGeneral}", "G_player1_ItalianArmy_Core");
        GetUnitGroup("G_player1_ItalianArmy_Infantry").ShowUnitGroup(false);
        GetUnitGroup("G_player1_ItalianArmy_Support").ShowUnitGroup(false);
        GetUnitGroup("G_player1_ItalianArmy_Tank").ShowUnitGroup(false);

        MoveUnitsToAnotherGroup($"G_player1_Starter_{selectedGeneral}", "G_player1_Starter_Core");
        GetUnitGroup("G_player1_Starter_Infantry").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Starter_Support").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Starter_Tank").ShowUnitGroup(false);

        // The reinforcement variants are not hidden here; the loop below hides them, because their
        // names contain "player1" and "Reinforcement".
        MoveUnitsToAnotherGroup($"G_player1_Reinforcement_2_{selectedGeneral}", "G_player1_Reinforcement_2_Core");

        // Runs while the player1 groups still belong to Player1, before the loop below hands them
        // to Player3.
        InitChallangeMode();

        MissionHelper.instance.playerDefeatEnabled = false;

        ChangeToWeather(1,0f);

        // G_Cutscene_Repair must contain at least two units; both become vulnerable again when the
        // cutscene retreat runs.
        repair_1 = GetUnitGroup("G_Cutscene_Repair").units[0];
        repair_2 = GetUnitGroup("G_Cutscene_Repair").units[1];

        player1Core = GetUnitGroup("G_player1_Core");

        GetUnitGroup("G_Cutscene_StandingInfantry").EnableTargeting(false);
        GetUnitGroup("G_Cutscene_SmokeGrenadeInfantry").EnableTargeting(false);

        // This hitch has no callback, so it does not affect mainTowedCount or the starter core's
        // move.
        ServerUnit t = GetUnitGroup("G_player1_Core_Later").GetUnitByName("GE_transp_Sdkfz251_desert_#1");
        ServerUnit n = GetUnitGroup("G_player1_Core_Later").GetUnitByName("GE_ArtTow_105mm_leFH18_desert_#1");
        Hitch(t, n, HitchOptions.TeleportTrailer);

        SkillSystem.instance.InitSkills();

        // A group's owner is judged by its first unit only, and the active-count check keeps empty
        // groups out. Every friendly group whose name contains "player1" is reassigned to Player3
        // until OnUnitEnteredLocation returns some of them to Player1, and reinforcement groups
        // are also hidden.
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() > 0 && unitGroup.units[0].GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own)
            {
                if (unitGroup.name.Contains("player1"))
                {
                    SetPlayerForUnitGroup(unitGroup, PlayerId.Player3);
                    if (unitGroup.name.Contains("Reinforcement"))
                    {
                        unitGroup.ShowUnitGroup(false);
                    }
                }
            }
        }

        // Enemy groups for the second and third objectives are hidden until needed, and their SMG
        // infantry, including crews inside buildings, receive two AT grenades.
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() > 0 && unitGroup.units[0].GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                if (unitGroup.name.Contains("obj2"))
                {
                    unitGroup.ShowUnitGroup(false);
                    UpdateEquipment(unitGroup.units);
                }
                else if (unitGroup.name.Contains("obj3"))
                {
                    unitGroup.ShowUnitGroup(false);
                    UpdateEquipment(unitGroup.units);
                }
            }
        }

        // Targeting is switched off on these groups during the opening; the cutscene code does the
        // same for its own groups.
        GetUnitGroup("G_player1_Starter_Core").EnableTargeting(false);
        GetUnitGroup("G_obj2_other_3").EnableTargeting(false);
        player1Core.EnableTargeting(false);

        GetUnitGroup("G_player1_Core_Later").ShowUnitGroup(false);
        player1Core.ShowUnitGroup(false);
        GetUnitGroup("G_Cutscene_DetectorDummies").ShowUnitGroup(false);
        GetUnitGroup("G_Cutscene_DetectorDummies_2").ShowUnitGroup(false);
        GetUnitGroup("G_player1_ItalianSnipers").ShowUnitGroup(false);

        // Starts the 30-second loop that keeps the sniper targets weakened.
        LowerHealthOnSniperTargets();

        // Comes last so every group is merged, hidden or reassigned before the camera starts.
        StartCutscene();
    }

    /// <summary>
    /// Each finished hitch decrements the counter, and the starter core only moves after the last
    /// one. With Support the counter goes 2 → 1 (no move) → 0 (move to L_Core_Starter).
    /// </summary>
    private void OnHitchDone(ServerUnit executor, UnitCommand _ucmd)
    {
        mainTowedCount--;
        if (mainTowedCount <= 0)
        {
            MoveToLocation("G_player1_Starter_Core", "L_Core_Starter", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
        }
    }

    /// <summary>
    /// Buildings with active crew are not changed themselves; the method recurses into their crew
    /// instead. SMG units have grenadeAT set to 2, not increased by 2.
    /// </summary>
    private void UpdateEquipment(List<ServerUnit> unitList)
    {
        foreach (ServerUnit unit in unitList)
        {
            if(unit.IsBuilding() && unit.crewManager.GetActiveCrewNumber() > 0)
            {
                UpdateEquipment(unit.crewManager.units);
                continue;
            }
            if(unit.prototype.subtype == Subtype.SMG)
            {
                unit.state.resources.grenadeAT = 2;
            }
        }
    }

    internal enum WeatherState
    {
        Sunshine,
        BeforeStorm,
        SandStorm
    }

    /// <summary>
    /// Opening timeline: the camera follows P_CUTSCENE_1 for 15 s. At 5 s two commander lines are
    /// queued, the camera turns and zooms over 10 s, and the repair order is issued. At 8.5 s the
    /// two smoke throws follow, the second 1 s after the first. At 10 s the crews unload, and 1.5 s
    /// later the cutscene groups merge and retreat. The cutscene itself ends in OnChatterEnded when
    /// "addon4_ax03_cmdr_03" finishes.
    /// </summary>
    private void StartCutscene()
    {
        Debug.Log("<color=white>>>> StartCutscene <<<</color>");


        EnableCameraCutsceneMode();

        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.isAllEnemyUnitVisible = true;

        cutsceneCamera.ZoomTo(0f);
        cutsceneCamera.TurnTo(45f);

        // Applies when no hitch is pending, i.e. for any general other than Support; otherwise
        // OnHitchDone issues this same move.
        if (mainTowedCount <= 0)
        {
            MoveToLocation("G_player1_Starter_Core", "L_Core_Starter", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
        }

        cutsceneCamera.MoveOnPath("P_CUTSCENE_1",0f,15f);

        StartTimer("DelayCall_CameraRotate", 5f, () =>
        {
            MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_01");
            MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_03");

            cutsceneCamera.TurnTo(0f, 10f);
            cutsceneCamera.ZoomTo(1f, 10f);

            // repair_1 is ordered to repair the unit named US_tank_repair, through a named queued
            // command.
            AddCommand("RepairShermann", () => 
            {
                UnitCommand msg = new UnitCommand(UnitCommandType.Repair);
                msg.targetUnit = GetUnitByName("US_tank_repair");
                repair_1.ExecuteCommand(msg);
            });
        });

        StartTimer("DelayCall_SmokeGrenade", 8.5f, () =>
        {
            UnitGroup smokeUnitGroup = GetUnitGroup("G_Cutscene_SmokeGrenadeInfantry");
            smokeUnitGroup.EnableTargeting(true);
            ServerUnit smokeUnit = smokeUnitGroup.units[0];
            ServerUnit smokeUnit_2 = smokeUnitGroup.units[1];

            ThrowSmokeGrenade(smokeUnit, GetLocation("L_Cutscene_SmokeGrenade_1").position);
            DelayCall(1f, () => 
            {
                ThrowSmokeGrenade(smokeUnit_2, GetLocation("L_Cutscene_SmokeGrenade_2").position);
            });
        });

        StartTimer("DelayCall_Retreat", 10f, () =>
        {
            UnitGroup unitGroup = GetUnitGroup("G_Cutscene_Repair");
            // Every unit in the repair group unloads its crew before targeting is switched off.
            for (int i = unitGroup.units.Count - 1; i >= 0; i--)
            {
                ServerUnit unit = unitGroup.units[i];
                unit.crewManager.UnloadAllUnit();
            }
            GetUnitGroup("G_Cutscene_Repair").EnableTargeting(false);
            GetUnitGroup("G_Cutscene_SmokeGrenadeInfantry").EnableTargeting(false);
            GetUnitGroup("G_obj1_Other_5").EnableTargeting(false);

            // After 1.5 s the cutscene groups are merged into G_obj1_Other_5 so that one Retreat
            // call moves them all; only then do the two repair units lose their invulnerability.
            DelayCall(1.5f, () =>
            {
                MoveUnitsToAnotherGroup("G_Cutscene_StandingInfantry", "G_obj1_Other_5");
                MoveUnitsToAnotherGroup("G_Cutscene_SmokeGrenadeInfantry", "G_obj1_Other_5");
                MoveUnitsToAnotherGroup("G_Cutscene_Repair", "G_obj1_Other_5");
                GetUnitGroup("G_obj1_Other_5").Retreat();
                repair_1.state.isInvulnerable = false;
                repair_2.state.isInvulnerable = false;
            });
        });
    }

    /// <summary>
    /// Inside the queued command the unit's smoke grenades are set to exactly 1, not increased, and
    /// then it attacks the ground at position with smoke.
    /// </summary>
    internal void ThrowSmokeGrenade(ServerUnit unit, Vector3 position)
    {
        AddCommand("SmokeGrenade", () => 
        {
            unit.state.resources.smokeGrenade = 1;
            UnitCommand cmd = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
            cmd.targetPoint = position;
            unit.ExecuteCommand(cmd);
        });
    }

    /// <summary>
    /// Queues two commands: a smoke grenade used on the unit itself, then a forced-reverse move to
    /// position facing direction. When the move completes, the unit is fortified only if it is
    /// still alive and isFortifyNeeded is true.
    /// </summary>
    internal void SmokeBackUpAndFortify(ServerUnit unit, Vector3 position, float direction, bool isFortifyNeeded = true)
    {
        AddCommand("SmokeUnderTank", () =>
        {
            unit.state.resources.smokeGrenade = 1;
            UnitCommand smokeCmd = new UnitCommand(UnitCommandType.UseSmokeGrenade);
            unit.ExecuteCommand(smokeCmd);
        });

        AddCommand("RetreatAndFortify", () =>
        {
            UnitCommand moveCmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCmd.reverseMode = ReverseMode.ForceReverse;
            moveCmd.direction = direction;
            moveCmd.targetPoint = position;
            moveCmd.CompletionDelegate += delegate (ServerUnit executor, UnitCommand command)
            {
                if (executor.IsAlive())
                {
                    if(isFortifyNeeded)
                    {
                        executor.state.isFortified = true;
                    }
                }
            };
            unit.ExecuteCommand(moveCmd);
        });
    }

    /// <summary>
    /// Takes its target from the location's position and the Y Euler angle of its rotation as the
    /// heading.
    /// </summary>
    internal void SmokeBackUpAndFortify(ServerUnit unit, Location location, bool isFortifyNeeded = true)
    {
        SmokeBackUpAndFortify(unit, location.position, location.rotation.eulerAngles.y, isFortifyNeeded);
    }

    /// <summary>
    /// The location is looked up when the queued command runs, not when it is queued. On arrival, a
    /// living unit is marked as a fortified bunker.
    /// </summary>
    internal void PushAtgAndFortify(ServerUnit unit, string locationName)
    {
        AddCommand("PushAtgAndFortify", () =>
        {
            Location loc = GetLocation(locationName);

            UnitCommand moveCmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCmd.targetPoint = loc.position;
            moveCmd.direction = loc.rotation.eulerAngles.y;
            moveCmd.CompletionDelegate += delegate (ServerUnit executor, UnitCommand command)
            {
                if (executor.IsAlive())
                {
                    executor.state.isFortifiedBunker = true;
                }
            };
            unit.ExecuteCommand(moveCmd);
        });
    }

    private void SkipCutscene()
    {
    }

    /// <summary>
    /// Returns true at the first unit whose prototype is a combat vehicle in any of the groups;
    /// empty lists give false.
    /// </summary>
    internal bool IsAnyTankLeft(List<UnitGroup> unitGroups)
    {
        foreach (UnitGroup unitGroup in unitGroups)
        {
            foreach (ServerUnit unit in unitGroup.units)
            {
                if (unit.prototype.IsCombatVehicle())
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Only groups at Fanatic drop one step to Brave; every other courage level stays as it is.
    /// </summary>
    internal void ChangeUnitGroupsSurrenderCourage(List<UnitGroup> unitGroups)
    {
        foreach (UnitGroup unitGroup in unitGroups)
        {
            if (unitGroup.surrenderCourage == UnitGroup.CourageLevel.Fanatic)
            {
                unitGroup.surrenderCourage = UnitGroup.CourageLevel.Brave;
            }
        }
    }

    /// <summary>
    /// Scales current values by a random fraction, so a tank with fuel 100 ends near 23–28.
    /// Fuel-carrying units also get auto-unload blocked. The method recurses into each unit's crew,
    /// so passengers lose supplies too.
    /// </summary>
    private void ReducingSuppliesAtPlayersUnits(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.prototype.fuel > 0)
            {
                unit.state.resources.fuel *= Random.Range(0.23f, 0.28f); //remaining fuel should be enough to go from Core to Kasserine
                unit.state.blockedAutoUnload = true;
            }
            if (unit.prototype.ammoAP > 0)
            {
                unit.state.resources.ammoAP *= Random.Range(0.13f, 0.18f);
            }
            if (unit.prototype.ammoHE > 0)
            {
	            unit.state.resources.ammoHE *= Random.Range(0.13f, 0.18f);
            }
            if (unit.prototype.ammoBullet > 0)
            {
                unit.state.resources.ammoBullet *= Random.Range(0.12f, 0.18f);
            }
            if (unit.prototype.supply.fuel > 0f)
            {
                unit.state.resources.supply.fuel *= Random.Range(0.12f, 0.18f);
            }
            if (unit.prototype.supply.medicine > 0f)
            {
	            unit.state.resources.supply.medicine *= Random.Range(0.23f, 0.28f); //remaining medics should be enough to go from Core to Kasserine
            }
            if(unit.crewManager.units.Count > 0)
            {
                ReducingSuppliesAtPlayersUnits(unit.crewManager.units);
            }
        }
    }

    /// <summary>
    /// Unlike the method above, this assigns fixed small values rather than scaling, so the result
    /// does not depend on the previous amount, and crews are not visited.
    /// </summary>
    private void ReducingSuppliesAtEmptyUnit(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.prototype.fuel > 0)
            {
                unit.state.resources.fuel = Random.Range(0.23f, 0.28f);
            }
            if (unit.prototype.ammoAP > 0)
            {
                unit.state.resources.ammoAP = Random.Range(0.13f, 0.18f);
            }
            if (unit.prototype.ammoHE > 0)
            {
                unit.state.resources.ammoHE = Random.Range(0.13f, 0.18f);
            }
            if (unit.prototype.ammoBullet > 0)
            {
                unit.state.resources.ammoBullet = Random.Range(0.05f,0.1f);
            }
            if (unit.prototype.supply.fuel > 0f)
            {
                unit.state.resources.supply.fuel = Random.Range(0.12f, 0.18f);
            }
            if (unit.prototype.supply.medicine > 0f)
            {
                unit.state.resources.supply.medicine = Random.Range(0.23f, 0.28f);
            }
        }
    }

    /// <summary>
    /// Ground vehicles that can be elite get three independent Random.Range(0, 2) &lt; 1 rolls
    /// (elite with smoke and repair kit, extra armour, camouflage), so any combination can occur.
    /// Infantry gain one grenade if they are riflemen or one AT grenade if they have SMGs.
    /// </summary>
    private void PimpUpEnemyUnits(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.IsGroundVehicle() && unit.prototype.canBeElite)
            {
                if (Random.Range(0, 2) < 1)
                {
                    unit.state.elite = true;
                    unit.state.resources.smokeGrenade += 1;
                    unit.state.resources.repairkit = true;
                }
                if (Random.Range(0, 2) < 1)
                {
                    unit.state.armor2 = true;
                }
                if (Random.Range(0, 2) < 1)
                {
                    unit.state.camouflage = true;
                }
            }
            else if (unit.IsInfantry())
            {
                switch (unit.prototype.subtype)
                {
                    case Subtype.Rifle:
                        unit.state.resources.grenade++;
                        break;
                    case Subtype.SMG:
                        unit.state.resources.grenadeAT++;
                        break;
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Only the First challenge changes anything. Player1's own units have their supplies scaled
    /// down, and abandoned ground vehicles of any side are set to low fixed amounts.
    /// </summary>
    private void InitChallangeMode()
    {
        if (GetCurrentChallenge() != ChallengeType.First)
        {
            return;
        }

        ReducingSuppliesAtPlayersUnits(GameLogic.instance.activeServerUnits.Where(u => u.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own).ToList());
        ReducingSuppliesAtEmptyUnit(GameLogic.instance.activeServerUnits.Where(u => u.IsGroundVehicle() && u.IsAbandoned()).ToList());

    }

    /// <summary>
    /// For example, with serverFPS 10, on the 10th frame 10 % 10 == 0, so the counter resets and
    /// missionTimerSec becomes 1.
    /// </summary>
    protected override void OnServerUpdate()
    {
        serverFrameCount++;
        if (serverFrameCount % GameLogic.serverFPS == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;
        }

        // Fires once, after StartSecondCutscene sets the flag. It reveals both obj2 groups and
        // sends G_obj2_other_1 toward L_obj2_FakeAttackLoc.
        if (cameraDistanceCheck)
        {
            if (Vec2.Distance(cutsceneCamera.position, cutsceneCameraDest) < 100f)
            {
                cameraDistanceCheck = false;
                GetUnitGroup("G_obj2_other_1").ShowUnitGroup(true);
                GetUnitGroup("G_obj2_other_3").ShowUnitGroup(true);
                MoveToLocation("G_obj2_other_1", "L_obj2_FakeAttackLoc", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
                Debug.Log(">>> Camera in distance trigger! <<<");
            }
        }
    }

    /// <summary>
    /// Every 30 s it resets each sniper target to hp 0.5 and Defensive behaviour. It stops for
    /// good, without rescheduling, once sniperTriggered is set or the group has no active units.
    /// </summary>
    private void LowerHealthOnSniperTargets()
    {
        if(sniperTriggered == true)
        {
            return;
        }
        UnitGroup unitGroup = GetUnitGroup("G_obj1_SniperTarget");
        if (unitGroup.GetActiveUnitCount() <= 0)
        {
            return;
        }

        foreach (ServerUnit unit in unitGroup.units)
        {
            unit.state.hp = 0.5f;
            unit.state.behaviour = UnitState.Behaviour.Defensive; 
        }
        DelayCall(30.0f, LowerHealthOnSniperTargets);
    }

    /// <summary>
    /// In the First challenge, any unit abandoned on Player1's enemy side gets the self-destruction
    /// countdown from the skill parameters.
    /// </summary>
    internal override void OnUnitAbandoned(ServerUnit unit)
    {
        if (GetCurrentChallenge() == ChallengeType.First && unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
        {
            unit.selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
        }
    }

    /// <summary>
    /// Only Recon and TacBomber are handled, other types are ignored, and amount is passed as both
    /// count arguments. The Set variant below differs only in calling SetAirSupport instead of
    /// AddAirSupport.
    /// </summary>
    internal void AddPlayerAirSupport(AircraftType aircraftType, int amount)
    {
        switch (aircraftType)
        {
            case AircraftType.Recon:
                AddAirSupport(PlayerId.Player1, AircraftType.Recon, amount, amount);
                break;
            case AircraftType.TacBomber:
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, amount, amount);
                break;
            default:
                break;
        }
    }

    internal void SetPlayerAirSupport(AircraftType aircraftType, int amount)
    {
        switch (aircraftType)
        {
            case AircraftType.Recon:
                SetAirSupport(PlayerId.Player1, AircraftType.Recon, amount, amount);
                break;
            case AircraftType.TacBomber:
                SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, amount, amount);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Aircraft are ignored. Each branch disables its location first, so every trigger runs only
    /// once.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.GetUnitType() == UnitType.Aircraft)
        {
            return;
        }
        // When the reinforcement group arrives, it is handed from Player3 to Player1, and its
        // centre is stored for the minimap warning sent after "cmd_reinf" ends.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_Reinforcement_2_Core" && locationName == "L_obj2_Reinforcement_1")
        {
            DisableLocation(locationName);
            SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
            MissionChatter(Portrait.GE_Commander_desert, "cmd_reinf");
            reinfCenter = MissionHelper.GetUnitsCenter(unit.unitGroup.units);
        }
        else if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_Core_Later" && locationName == "L_obj2_Core_Later_MoveTo")
        {
            DisableLocation(locationName);
            SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
        }
        else if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_TempleWow")
        {
            DisableLocation("L_obj2_TempleWow");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_rifle_10");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_rifle_11", 10f);
        }
        else if (unit.state.player == PlayerId.Player1 && locationName == "L_obj1_TroddenPaths")
        {
            DisableLocation("L_obj1_TroddenPaths");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_srgnt_03");
        }
        else if (unit.state.player == PlayerId.Player1 && locationName == "L_obj3_CanyonWow")
        {
            DisableLocation("L_obj3_CanyonWow");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_rifle_09");
        }
        else if (sniperTriggered == false && unit.state.player == PlayerId.Player1 && locationName.Contains("sniper_trigger"))
        {
            sniperTriggered = true;
            DisableLocation("L_obj1_sniper_trigger_1");
            DisableLocation("L_obj1_sniper_trigger_2");

            UnitGroup snipers = GetUnitGroup("G_player1_ItalianSnipers");
            UnitGroup sniperTarget = GetUnitGroup("G_obj1_SniperTarget");
            GetUnitGroup("G_Cutscene_DetectorDummies_2").ShowUnitGroup(true);

            snipers.ShowUnitGroup(true);
            AttackUnit(snipers.units[0], sniperTarget.units[0]);
            AttackUnit(snipers.units[1], sniperTarget.units[1]);

            DelayCall(5.0f, () => 
            {
                MoveToLocation("G_player1_ItalianSnipers", "L_obj1_sniper_moveto", MoveMode.Normal);
                SetPlayerForUnitGroup("G_player1_ItalianSnipers", PlayerId.Player1);
            });

            DelayCall(15.0f, ()=> 
            {
                GetUnitGroup("G_Cutscene_DetectorDummies_2").ShowUnitGroup(false);
            });
        }
    }

    /// <summary>
    /// Combat involving the sniper targets also sets the flag, which ends the health loop and
    /// prevents the location-based sniper sequence.
    /// </summary>
    internal override void OnUnitGotInCombat(ServerUnit unit)
    {
        if(sniperTriggered == false && unit.unitGroup && unit.unitGroup.name == "G_obj1_SniperTarget")
        {
            sniperTriggered = true;
        }
    }

    /// <summary>
    /// Chatter codes move the mission forward. Ending cmdr_03 closes the first cutscene and creates
    /// OBJ1 1.5 s later. Ending cmdr_04, played 2 s after the first objective, starts the second
    /// cutscene. Ending cmdr_06 creates OBJ3, and ending cmdr_07 triggers victory after 2 s.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string chatterLine = MissionHelper.instance.lastChatter.chatterCode;
        if(onGoingMonitoredChatters.Contains(chatterLine))
        {
            onGoingMonitoredChatters.Remove(chatterLine);
        }
        if (chatterLine == "addon4_ax03_cmdr_03")
        {
            Debug.Log("<color=white>>>> EndCutscene <<<</color>");
            DisableCameraCutsceneMode();

            StartTimer("DelayCall_EndCutscene", 1.5f, () =>
            {
                CreateObjective<Addon4_AX03_Kasserine_OBJ1>("addon4_ax03_obj1");
            });
        }
        else if (chatterLine == "addon4_ax03_cmdr_04")
        {
            StartSecondCutscene();
        }
        else if (chatterLine == "addon4_ax03_cmdr_06")
        {
            CreateObjective<Addon4_AX03_Kasserine_OBJ3>("addon4_ax03_obj3");
        }
        else if (chatterLine == "addon4_ax03_cmdr_07")
        {
            DelayCall(2f, () =>
            {
                MissionHelper.instance.RatingsAndVictory();
            });
        }
        else if(chatterLine == "cmd_reinf")
        {
            // The warning is sent only if a centre was stored; it is then reset to zero so a
            // repeated chatter sends nothing.
            if(reinfCenter != Vector3.zero)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, reinfCenter);
            }
            reinfCenter = Vector3.zero;
        }
    }

    /// <summary>
    /// Stops all own ground units and infantry, launches recon from Players 3 and 4, gives Player2
    /// a tactical bomber and then flies the camera in stages. OBJ2 is created 1.5 s after the
    /// cutscene mode ends.
    /// </summary>
    private void StartSecondCutscene()
    {
        EnableCameraCutsceneMode();

        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.isAllEnemyUnitVisible = true;
        IncreaseLevelLimits();

        cutsceneCameraDest = GetLocation("L_Cutscene_CameraMoveTo").position;
        cameraDistanceCheck = true;
        GetUnitGroup("G_Cutscene_DetectorDummies").ShowUnitGroup(true);

        foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
        {
            if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own)
            {
                if (unit.IsGroundVehicle() || unit.IsInfantry())
                {
                    StopUnit(unit);
                }
            }
        }

        AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
        AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);
        CallAirStrike(AircraftType.Recon, "L_Cutscene_ReconPos_1", PlayerId.Player3);
        CallAirStrike(AircraftType.Recon, "L_Cutscene_ReconPos_2", PlayerId.Player4);

        AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);

        StartTimer("DelayCall_CutsceneStart", 1.5f, () => 
        {
            Vector3 destPos = GetLocation("L_Cutscene_CameraMoveTo").position;
            float speed = 70f;
            float distance = Vec2.Distance(cutsceneCamera.position, destPos);
            // The flight time scales with distance at 70 units per second, so 700 units take 10 s
            // of movement and zoom.
            float t = distance / speed;

            cutsceneCamera.ZoomTo(0f, t);
            cutsceneCamera.MoveToPoint(destPos, t, delegate () 
            {
                MissionChatter(Portrait.GE_Sergeant_desert, "addon4_ax03_srgnt_12");

                destPos = GetLocation("L_Cutscene_CameraMoveTo_2").position;
                player1Core.ShowUnitGroup(true);
                MoveToLocation("G_player1_Core", "L_obj2_Reinforcement_1", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);

                // A 7 s pan to the second point, followed by a 4 s move and zoom to the
                // reinforcement location; the 4 s timer ends cutscene mode.
                cutsceneCamera.MoveToPoint(destPos, 7f, delegate ()
                {
                    destPos = GetLocation("L_obj2_Reinforcement_1").position;
                    t = 4f;
                    StartTimer("DelayCall_DisableSecondCutscene", t, () =>
                    {
                        DisableCameraCutsceneMode();
                        DelayCall(1.5f, () =>
                        {
                            CreateObjective<Addon4_AX03_Kasserine_OBJ2>("addon4_ax03_obj2");
                        });
                        GetUnitGroup("G_Cutscene_DetectorDummies").ShowUnitGroup(false);
                    });
                    cutsceneCamera.MoveToPoint(destPos, t);
                    cutsceneCamera.ZoomTo(1f, t);

                    // 30 s later, Player2's bomber targets the reinforcement location with heading
                    // 90. If one is spawned, it starts at hp 0.75 with no AP bombs.
                    DelayCall(30f, () =>
                    {
                        Vec2 targetXZ = GetLocation("L_obj2_Reinforcement_1").position + Vector3.up * 10f;
                        float dir = 90f;
                        ServerUnit unit = CallAirStrike(AircraftType.TacBomber, targetXZ, dir, PlayerId.Player2, null, null, null, "P2_AirStartLocation_tacBomber");
                        if(unit != null)
                        {
                            unit.state.hp = 0.75f;
                            unit.state.resources.ammoAPBomb = 0;
                        }
                        
                    });

                    // 45 s later the later core group appears and moves to its location; arriving
                    // there hands it to Player1 through OnUnitEnteredLocation.
                    DelayCall(45f, () =>
                    {
                        GetUnitGroup("G_player1_Core_Later").ShowUnitGroup(true);
                        MoveToLocation("G_player1_Core_Later", "L_obj2_Core_Later_MoveTo", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
                    });
                });
            });
        });
    }

    /// <summary>
    /// Matches the objective by reference, marks it successful, destroys it and clears the field.
    /// The commander line played here moves the mission on when OnChatterEnded handles it. An
    /// objective that matches none of the three is ignored.
    /// </summary>
    public void OnObjectiveCompleted(Objective objective)
    {
        if(objective == firstObjective)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);
            firstObjective = null;
            DelayCall(2f, () => 
            {
                MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_04");
            });
        }
        else if (objective == secondObjective)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);
            secondObjective = null;
            MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_06");
        }
        else if(objective == thirdObjectvie)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);
            thirdObjectvie = null;
            MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_07");
        }
    }
}
