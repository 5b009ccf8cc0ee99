/*
 * Drives one mission objective: it marks the attack target and its gate, brings in the first
 * reinforcements and reveals the enemy ridge artillery and spotter. Combat and location events
 * then send the second reinforcements, order enemy counter-moves and play one-time flavour lines.
 * The player's reinforcements enter under their own group and are handed to Player1 only on
 * arrival. Reaching the gate with a reinforcement group starts the ambush timer and a weather
 * change. Wiping G_p2_Def3 completes the objective, and the handover to AL05_Obj4 waits until the
 * second success line has finished playing.
 */
using UnityEngine;

[System.Serializable]
public class AL05_Obj3 : ObjectiveLogic {
    /// <summary>
    /// Progress counter, raised once on success and once at the handover.
    /// </summary>
    int objState;
    bool ambushInitiated;
    bool mineFlavour1;
    bool mineFlavour2;
    bool sniperFlavour;
    bool markerDestroy;
    bool elepantArrived;
    bool reinf2Sent;
    /// <summary>
    /// Cached in OnStart; the gate handler uses it for the ambush timer and weather.
    /// </summary>
    AL05 m;
    /// <summary>
    /// Index 0 is the main attack marker, removed on success; index 1 is the gate marker, removed
    /// when the first unit reaches the gate.
    /// </summary>
    Marker[] markerObj3 = new Marker[2];

    public override void OnStart () {
        markerObj3[0] = objective.AddMarker("L_obj3", MarkerType.Attack, MarkerSize.Large);
        markerObj3[1] = objective.AddMarker("L_obj3_Gate", MarkerType.Destroy, MarkerSize.Small);

        ShowUnitGroup("G_p1Reinf1", true);
        MoveToLocation("G_p1Reinf1", "L_Reinf1_Arrive", MoveMode.EdgeWalk);

        ShowUnitGroup("G_p2_RidgeArt1", true);
        ShowUnitGroup("G_p2_RidgeArt2", true);
        ShowUnitGroup("G_p2_RidgeArt3", true);
        ShowUnitGroup("G_p2_Spotter3", true);

        // Must run before any gate entry, because the ambush code dereferences m.
        m = (AL05)MonoBehaviourSingleton<Mission>.instance;

        IncreaseLevelLimits();
        MissionChatter(Portrait.US_Commander, "cmd_generic25", 0, 2, MissionVoiceMode.Normal);
    }

    public override void OnUnitGotInCombat (ServerUnit unit) {
        // Flag-guarded, so only the first combat entry by this group shows and sends the second
        // reinforcements.
        if (!reinf2Sent && unit.unitGroup != null && unit.unitGroup.name == "G_p2_CrossRoadDef") {
            reinf2Sent = true;
            ShowUnitGroup("G_p1Reinf2", true);
            AttackMoveToLocation("G_p1Reinf2", "L_Reinf_Arrive", MoveMode.EdgeWalk);
        }

        // With no flag guard, this attack-move is reissued each time a unit of the spotter group
        // enters combat.
        if (unit.unitGroup != null && unit.unitGroup.name == "G_p2_Spotter2") {
            AttackMoveToLocation("G_p2_Ambush1", "L_Ambush_Loc");
        }

        // Each flavour line has its own flag, so it plays at most once.
        if (!mineFlavour1 && unit.unitGroup != null && unit.unitGroup.name == "G_Minefield (1)") {
            MissionChatter(Portrait.US_Rifleman, "al_rifle_generic02", 0, 2, MissionVoiceMode.Normal);
            mineFlavour1 = true;
        }

        if (!mineFlavour2 && unit.unitGroup != null && unit.unitGroup.name == "G_Minefield") {
            MissionChatter(Portrait.US_Rifleman, "al_rifle_generic01", 0, 2, MissionVoiceMode.Normal);
            mineFlavour2 = true;
        }

        if (!sniperFlavour && unit.name == "GE_sniper") {
            MissionChatter(Portrait.US_Rifleman, "al_rifle_generic07", 0, 2, MissionVoiceMode.Normal);
            sniperFlavour = true;
        }

        // Reissued on every combat entry by a Def3 unit, which sends that group's reinforcements
        // to the objective.
        if (unit.unitGroup != null && !elepantArrived && unit.unitGroup.name == "G_p2_Def3") {
            AttackMoveToLocation("G_p2_Def3Reinf", "L_obj3", MoveMode.EdgeWalk);
        }
    }

    public override void OnUnitEnteredLocation (string locationName, ServerUnit unit) {
        if (locationName == "L_obj3_ReleaseDefenders") {
            UnitGroup ug = GetUnitGroup("G_p2_FreeDef1");
            ug.type = UnitGroup.UnitGroupType.Freelancer;
            DisableLocation("L_obj3_ReleaseDefenders");
        }

        // A unit of either side triggers this; the flag keeps Destroy from being called a second
        // time.
        if (locationName == "L_obj3_Gate" && !markerDestroy) {
            markerDestroy = true;
            markerObj3[1].Destroy();
        }

        // Only the player's reinforcement groups start the ambush. The timer is set 60 seconds
        // past the current mission time, so 900 becomes 960.
        if (locationName == "L_obj3_Gate" && !ambushInitiated && unit.unitGroup != null) {
            if (unit.unitGroup.name == "G_p1Reinf1" || unit.unitGroup.name == "G_p1Reinf2") {
                m.ambushTimer = m.missionTimerSec + 60;
                ambushInitiated = true;
                m.ChangeToNextWeather(300);
                DisableLocation("L_obj3_Gate");
            }
        }

        if (locationName == "L_Explosive_Chatter" && unit.state.player == PlayerId.Player1) {
            MissionChatter(Portrait.US_Sergeant, "al05_serg01", 0, 2, MissionVoiceMode.Normal);
            DisableLocation("L_Explosive_Chatter");
        }

        // The group walks in under its own owner and passes to Player1 only once it reaches this
        // location.
        if (locationName == "L_Reinf1_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf1") {
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf1_Arrive");
            MissionChatter(Portrait.US_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            SetPlayerForUnitGroup("G_p1Reinf1", PlayerId.Player1);
            DisableLocation("L_Reinf1_Arrive");
        }

        // The ping only announces the second group; control passes at L_Reinf_Arrive below.
        if (locationName == "L_Reinf_Arrive_Ping" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf2") {
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf_Arrive_Ping");
            MissionChatter(Portrait.US_Commander, "cmd_generic09", 0, 2, MissionVoiceMode.Normal);
            DisableLocation("L_Reinf_Arrive_Ping");
        }

        if (locationName == "L_Reinf_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf2") {
            SetPlayerForUnitGroup("G_p1Reinf2", PlayerId.Player1);
            DisableLocation("L_Reinf_Arrive");
        }
    }

    public override void OnUnitGroupWipedOut (UnitGroup wipedGroup) {
        if (wipedGroup.name == "G_p2_Def3") {
            SetObjectiveSuccess();
            markerObj3[0].Destroy();
            objState++;
            // Both lines are queued; OnChatterEnded waits for the second one before moving on.
            MissionChatter(Portrait.US_Commander, "al05_cmdr07", 0, 2, MissionVoiceMode.Normal);
            MissionChatter(Portrait.US_Commander, "al05_cmdr08", 0, 2, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded () {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al05_cmdr08") {
            objState++;
            // The next objective is created before this one is destroyed.
            CreateObjective<AL05_Obj4>("al05_obj4");
            DestroyObjective();
        }
    }
}
