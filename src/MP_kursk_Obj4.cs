/*
 * Runs the fourth defend objective and also sets up the later ones. On start it hands the front
 * groups to Player1, adds air support and plays two chatters. Every 20th server frame a one-tick
 * prep gives way to a wave timer that releases attack groups, reinforcements and moving markers.
 * The timer then sends defender groups toward L_obj5 and L_obj6a–c and stops itself. Success comes
 * from G_ge_o4attack3_end retreating or being wiped out, not from the timer. Two chatters later
 * MP_kursk_Obj5 is created, but this objective destroys itself only once its timer has stopped, so
 * the two can run at the same time.
 */
using System;
using UnityEngine;

[System.Serializable]
public class MP_kursk_Obj4 : ObjectiveLogic
{
    /// <summary>
    /// 1 while defending, 2 while cmd_generic02 plays, 3 while su04_cmdr07 plays, 4 once
    /// MP_kursk_Obj5 exists and the timer is still awaited, and 5 once destroyed.
    /// </summary>
    int stateObj4;
    Marker o4marker1, o4marker2, o4marker3;
    MP_kursk m;
    UInt64 waveTimerSec;
    UInt64 firstWaveTimerSec = 1;
    /// <summary>
    /// With the countdown starting at 1, this value ends prep on the first tick, and the first wave
    /// leaves on that same tick.
    /// </summary>
    UInt64 preptimeObj4 = 2;
    UInt64 DELAY = 100;
    /// <summary>
    /// Extra ticks after the final attack group: the obj5 defenders leave at DELAY*7.4 plus 15 and
    /// the obj6a defenders at plus 30.
    /// </summary>
    const UInt64 waveplusDELAY = 15;


    public override void OnStart()
    {
        stateObj4 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;
        o4marker1 = objective.AddMarker("L_obj4_1", MarkerType.Defend, MarkerSize.Large);
        SetPlayerForUnitGroup("G_su_front_AT (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front4", PlayerId.Player1);
        AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 4);
        MissionChatter(Portrait.SU_Commander, "cmd_generic05");
        MissionChatter(Portrait.SU_Commander, "su04_cmdr05b", 4f);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (firstWaveTimerSec > 0)
            {
                firstWaveTimerSec++;
                if(firstWaveTimerSec == preptimeObj4)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1; //indul kurva gyorsan a masik
                }
            }
            if (waveTimerSec > 0)
            {
                waveTimerSec++;
                // As in the other objectives, the order of the branches is not the order in time.
                // In time the steps run 2, DELAY, then DELAY times 2.2, 2.8, 3, 3.2, 4.2, 5.4,
                // 6.2, 6.3, 6.4, 7.4, 7.4 plus waveplusDELAY, 7.4 plus twice that, and 9.
                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o4attack1_2");
                    AttackMoveToLocation("G_ge_o4attack1_2", "L_ge_o4dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 1-2 indult\n");
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o4attack1_3");
                    AttackMoveToLocation("G_ge_o4attack1_3", "L_ge_o4dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 1-3 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2.8f))
                {
                    if (o4marker1 != null) { o4marker1.Destroy(); o4marker1 = null; }
                    ShowUnitGroup("G_o4reinf1");
                    AttackMoveToLocation("G_o4reinf1", "L_obj4reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj4 reinf1\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 3f))
                {
                    // DELAY * 3f is exactly 300 at the default, so the second marker appears about
                    // 20 ticks after the reinforcement step removes the first.
                    o4marker2 = objective.AddMarker("L_obj4_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2.2f))
                {
                    ShowUnitGroup("G_ge_o4attack2_1");
                    AttackMoveToLocation("G_ge_o4attack2_1", "L_ge_o4dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 2-1 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 3.2f))
                {
                    ShowUnitGroup("G_ge_o4attack2_2");
                    AttackMoveToLocation("G_ge_o4attack2_2", "L_ge_o4dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 2-2 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 4.2f))
                {
                    ShowUnitGroup("G_ge_o4attack2_3");
                    AttackMoveToLocation("G_ge_o4attack2_3", "L_ge_o4dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 2-3 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 6.2f))
                {
                    if (o4marker2 != null) { o4marker2.Destroy(); o4marker2 = null; }
                    ShowUnitGroup("G_o4reinf2");
                    AttackMoveToLocation("G_o4reinf2", "L_obj4reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj4 reinf2\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 6.3f))
                {
                    o4marker3 = objective.AddMarker("L_obj4_3", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (UInt64)(DELAY * 5.4f))
                {
                    ShowUnitGroup("G_ge_o4attack3_1");
                    AttackMoveToLocation("G_ge_o4attack3_1", "L_ge_o4dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 3-1 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 6.4f))
                {
                    ShowUnitGroup("G_ge_o4attack3_2");
                    AttackMoveToLocation("G_ge_o4attack3_2", "L_ge_o4dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 3-2 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 7.4f))
                {
                    ShowUnitGroup("G_ge_o4attack3_end");
                    AttackMoveToLocation("G_ge_o4attack3_end", "L_ge_o4dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 3-3_end indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 7.4f + waveplusDELAY))
                {
                    // From here the timer no longer serves this objective's defence. These groups
                    // head for the locations that MP_kursk_Obj5 and MP_kursk_Obj6 later mark as
                    // attack targets.
                    ShowUnitGroup("G_ge_def_obj5");
                    AttackMoveToLocation("G_ge_def_obj5", "L_obj5");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, obj5 előkészítés, def_obj5 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 7.4f + waveplusDELAY*2))
                {
                    ShowUnitGroup("G_ge_def_obj6a");
                    AttackMoveToLocation("G_ge_def_obj6a", "L_obj6a");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, obj6 előkészítés, def_obj6a indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 9.0f))
                {
                    // DELAY * 9.0f is exactly 900 at the default and is the last step.
                    ShowUnitGroup("G_ge_def_obj6b");
                    AttackMoveToLocation("G_ge_def_obj6b", "L_obj6b");
                    ShowUnitGroup("G_ge_def_obj6c");
                    AttackMoveToLocation("G_ge_def_obj6c", "L_obj6c");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, obj6 előkészítés, def_obj6b és c indult\n");
                    waveTimerSec = 0; //timer end, nothing more to add!!
                }
            }
            // Destruction needs both conditions: the handover has happened (state 4) and the
            // schedule has stopped. So the defender groups for later objectives are still released
            // even if success came before their steps.
            if (waveTimerSec == 0 && stateObj4 == 4)
            {
                stateObj4 = 5;
                DestroyObjective();
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj4 == 1 && locationName == "L_front4" && unit.state.player == PlayerId.Player2)
        {
            // Defeat clears the third marker before failing the objective.
            if (o4marker3 != null) { o4marker3.Destroy(); o4marker3 = null; }
            SetObjectiveFailed();
            Defeat();
        }
    }
    public override void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
        // Retreat and wipe-out of the final attack group both give the same success, and the state
        // check lets only the first of them count.
        if (stateObj4 == 1 && unitGroup.name == "G_ge_o4attack3_end")
        {
            stateObj4 = 2; //success objs beginning
            if (o4marker3 != null) { o4marker3.Destroy(); o4marker3 = null; Debug.Log("retreat tüntette el a mark3-at\n"); }
            SetObjectiveSuccess();
            MissionChatter(Portrait.SU_Commander, "cmd_generic02");
        }
    }
    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        if (stateObj4 == 1 && unitgroup.name == "G_ge_o4attack3_end")
        {
            stateObj4 = 2; //success objs beginning
            if (o4marker3 != null) { o4marker3.Destroy(); o4marker3 = null; Debug.Log("wipe tüntette el a mark3-at\n"); }
            SetObjectiveSuccess();
            MissionChatter(Portrait.SU_Commander, "cmd_generic02");
        }

        // This chain is separate from the success check above, so it runs on every wipe-out
        // whatever the state. The null checks make each removal happen once alongside the timed
        // steps.
        if (unitgroup.name == "G_ge_o4attack1_3")
        {
            if (o4marker1 != null) { o4marker1.Destroy(); o4marker1 = null; Debug.Log("wipe tüntette el a mark1-et\n"); }
        }
        else if (unitgroup.name == "G_ge_o4attack2_3")
        {
            if (o4marker2 != null) { o4marker2.Destroy(); o4marker2 = null; Debug.Log("wipe tüntette el a mark2-et\n"); }
        }
    }
    public override void OnChatterEnded()
    {
        // The first chatter end after success plays su04_cmdr07, and the next one creates
        // MP_kursk_Obj5. Destroying this objective is left to OnServerUpdate.
        if (stateObj4 == 2)
        {
            stateObj4 = 3;
            MissionChatter(Portrait.SU_Commander, "su04_cmdr07");
        }
        else if (stateObj4 == 3)
        {
            stateObj4 = 4;
            CreateObjective<MP_kursk_Obj5>("su04_obj5");
        }
    }
}
