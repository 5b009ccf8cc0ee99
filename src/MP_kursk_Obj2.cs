/*
 * Runs the second defend objective as a script driven by ticks. OnStart hands the front groups to
 * Player1 and marks the first defend point. OnServerUpdate then counts one tick every 20 server
 * frames, first through a prep countdown and then through a wave timer. At fixed timer values the
 * wave timer releases attack groups, sends reinforcements and moves the defend marker. A Player2
 * unit reaching L_front2 while the objective is active means defeat, and wiping out some attack
 * groups removes the matching marker early. The last timer step gives success, and the end of the
 * next chatter creates MP_kursk_Obj3 and destroys this objective.
 */
using System;
using UnityEngine;

[System.Serializable]
public class MP_kursk_Obj2 : ObjectiveLogic
{
    /// <summary>
    /// Objective phase: 1 while defending, 2 after success while the closing chatter plays, and 3
    /// once the next objective exists. Both the defeat check and the handover test it.
    /// </summary>
    int stateObj2;
    Marker o2marker1, o2marker2, o2marker3;
    MP_kursk m;
    /// <summary>
    /// Wave timer counted in ticks; 0 means stopped. It only ever rises by one, so each step below
    /// fires on exactly the one tick where it equals that step's value.
    /// </summary>
    UInt64 waveTimerSec;
    /// <summary>
    /// Starts at 1, so it reaches preptimeObj2 (60) after 59 ticks and then hands over to the wave
    /// timer.
    /// </summary>
    UInt64 firstWaveTimerSec = 1;
    /// <summary>
    /// Scale for every step of the schedule, including the final success, so changing it moves them
    /// all.
    /// </summary>
    UInt64 DELAY = 100;
    UInt64 preptimeObj2 = 60;
    

    public override void OnStart()
    {
        stateObj2 = 1;
        // Cached once because every tick reads serverFrameCount from it; the cast requires the
        // running mission to be an MP_kursk.
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;
        o2marker1 = objective.AddMarker("L_obj2_1", MarkerType.Defend, MarkerSize.Large);
        SetPlayerForUnitGroup("G_su_front_AT (2)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (2)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (2)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front2", PlayerId.Player1);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj2 == 1 && locationName == "L_front2" && unit.state.player == PlayerId.Player2)
        {
            SetObjectiveFailed();
            Defeat();
        }
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (firstWaveTimerSec > 0)
            {
                firstWaveTimerSec++;
                if(firstWaveTimerSec == preptimeObj2)
                {
                    firstWaveTimerSec = 0;
                    // The wave timer starts on this same tick and is raised to 2 just below, so
                    // the first wave leaves with no extra tick of waiting.
                    waveTimerSec = 1;
                }
            }
            if (waveTimerSec > 0)
            {
                waveTimerSec++;
                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o2attack1_2");
                    AttackMoveToLocation("G_ge_o2attack1_2", "L_ge_o2dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 1-2 indult\n");
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o2attack1_3");
                    AttackMoveToLocation("G_ge_o2attack1_3", "L_ge_o2dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 1-3 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 1.8f))
                {
                    // The cast truncates the float product. This step drops the first marker
                    // unless wiping out G_ge_o2attack1_3 has already removed it.
                    if (o2marker1 != null) { o2marker1.Destroy(); o2marker1 = null; }
                    ShowUnitGroup("G_o2reinf1");
                    AttackMoveToLocation("G_o2reinf1", "L_obj2reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj2 reinf1\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2))
                {
                    // DELAY * 2 is an exact integer product, 200 ticks at the default.
                    o2marker2 = objective.AddMarker("L_obj2_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2.2f))
                {
                    ShowUnitGroup("G_ge_o2attack2_1");
                    AttackMoveToLocation("G_ge_o2attack2_1", "L_ge_o2dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 2-1 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 3.2f))
                {
                    ShowUnitGroup("G_ge_o2attack2_2");
                    AttackMoveToLocation("G_ge_o2attack2_2", "L_ge_o2dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 2-2 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 4))
                {
                    if (o2marker2 != null) { o2marker2.Destroy(); o2marker2 = null; }
                    ShowUnitGroup("G_o2reinf2");
                    AttackMoveToLocation("G_o2reinf2", "L_obj2reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj2 reinf2\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 4.2f))
                {
                    o2marker3 = objective.AddMarker("L_obj2_3", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (UInt64)(DELAY * 4.4f))
                {
                    ShowUnitGroup("G_ge_o2attack3_end");
                    AttackMoveToLocation("G_ge_o2attack3_end", "L_ge_o2dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 3-3_end indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 5.2f))
                {
                    if (o2marker3 != null) { o2marker3.Destroy(); o2marker3 = null; }
                    // Zeroing the timer stops the schedule; with the prep timer also at 0, later
                    // ticks do nothing.
                    waveTimerSec = 0;
                    stateObj2 = 2; //success
                    SetObjectiveSuccess();
                    IncreaseLevelLimits();
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr04");
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        // The null checks make each removal happen once: whichever comes first, this wipe or the
        // timed step, destroys the marker, and the other does nothing.
        if (unitgroup.name == "G_ge_o2attack1_3")
        {
            if (o2marker1 != null) { o2marker1.Destroy(); o2marker1 = null; Debug.Log("wipe tüntette el a mark1-et\n"); }
        }
        else if (unitgroup.name == "G_ge_o2attack2_3")
        {
            if (o2marker2 != null) { o2marker2.Destroy(); o2marker2 = null; Debug.Log("wipe tüntette el a mark2-et\n"); }
        }
        else if (unitgroup.name == "G_ge_o2attack3_end")
        {
            if (o2marker3 != null) { o2marker3.Destroy(); o2marker3 = null; Debug.Log("wipe tüntette el a mark3-at\n"); }
        }
    }
    public override void OnChatterEnded()
    {
        if (stateObj2 == 2)
        {
            // Moving to 3 before creating the next objective means a later chatter end cannot
            // create it again.
            stateObj2 = 3;
            CreateObjective<MP_kursk_Obj3>("su04_obj3");
            DestroyObjective();
        }
    }
}
