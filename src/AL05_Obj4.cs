/*
 * Runs the next objective. Two conditions must both be met: four secondary defence groups wiped
 * out and G_p2_Def5 wiped out. Meeting both sets success, and victory follows once the closing
 * line ends. Five Player1 entries into the ambush location release two held ambush groups onto it.
 */
using UnityEngine;

[System.Serializable]
public class AL05_Obj4 : ObjectiveLogic {
    /// <summary>
    /// Counts the secondary groups G_p2_Def4 and DamDef1 to DamDef3.
    /// </summary>
    int wipedCount;
    /// <summary>
    /// Reaches 2 once Def5 is wiped and all four secondary groups are cleared, in either order.
    /// </summary>
    int mainWiped;
    int ambushCounter;
    bool wipedCountMaxed;
    /// <summary>
    /// Replaced by the marker added in OnStart.
    /// </summary>
    Marker markerObj4 = new Marker();

    public override void OnStart () {
        markerObj4 = objective.AddMarker("L_obj5", MarkerType.Attack, MarkerSize.Large);

        wipedCount = 0;
        ambushCounter = 0;
        mainWiped = 0;

        IncreaseLevelLimits();
        MissionChatter(Portrait.US_Commander, "cmd_generic25", 0, 2, MissionVoiceMode.Normal);
    }

    public override void OnUnitGroupWipedOut (UnitGroup wipedGroup) {
        switch (wipedGroup.name) {
            case "G_p2_Def4":
                wipedCount++;
                MissionChatter(Portrait.US_Sergeant, "al05_serg04", 0, 2, MissionVoiceMode.Normal);
                break;
            case "G_p2_DamDef1":
                wipedCount++;
                break;
            case "G_p2_DamDef2":
                wipedCount++;
                break;
            case "G_p2_DamDef3":
                wipedCount++;                
                break;
            case "G_p2_Def5":
                 mainWiped++;
                break;
        }

        // The flag lets this fire only once. For example, if Def5 falls first, mainWiped is 1, and
        // the fourth secondary wipe raises it to 2.
        if (!wipedCountMaxed && wipedCount == 4) {
            MissionChatter(Portrait.US_Commander, "al05_cmdr09", 0, 2,MissionVoiceMode.Normal);
            mainWiped++;
            wipedCountMaxed = true;
        }

        if (mainWiped == 2) {
            SetObjectiveSuccess();
            markerObj4.Destroy();
            MissionChatter(Portrait.US_Commander, "al05_cmdr11", 0, 2, MissionVoiceMode.Normal);
        }
    }

    public override void OnUnitEnteredLocation (string locationName, ServerUnit unit) {
        if (locationName == "L_Ambush" && unit.state.player == PlayerId.Player1) {
            ambushCounter++;
        }

        // Checked on any location entry. The extra increment takes the counter to 6, so this block
        // never runs again.
        if (ambushCounter==5) {
            GetUnitGroup("G_p2_Ambush2").type = UnitGroup.UnitGroupType.Freelancer;
            GetUnitGroup("G_p2_Ambush3").type = UnitGroup.UnitGroupType.Freelancer;

            AttackMoveToLocation("G_p2_Ambush2", "L_Ambush");
            AttackMoveToLocation("G_p2_Ambush3", "L_Ambush");

            DisableLocation("L_Ambush");
            ambushCounter++;
        }
    }

    public override void OnChatterEnded () {
        // The end of cmdr09 chains straight into cmdr10.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al05_cmdr09") {
            MissionChatter(Portrait.US_Commander, "al05_cmdr10", 0, 2,MissionVoiceMode.Normal);       
        }

        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al05_cmdr11") {
            // al05_cmdr11 plays once success is set; victory comes when it ends.
            DestroyObjective();
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
