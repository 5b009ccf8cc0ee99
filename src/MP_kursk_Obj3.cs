/*
 * Runs the third defend objective in the same tick-driven way as the second: a 29-tick prep
 * countdown, then a wave timer that releases attack groups, reinforcements, a bomber strike and
 * moving defend markers. A Player2 unit reaching L_front3 while the objective is active means
 * defeat. Wiping out some attack groups removes the matching marker early. After the final step
 * succeeds, two chatters must end before MP_kursk_Obj4 is created and this objective destroys
 * itself.
 */
using System;
using UnityEngine;

[System.Serializable]
public class MP_kursk_Obj3 : ObjectiveLogic
{
    /// <summary>
    /// 1 while defending, 2 waiting for the success chatter, 3 waiting for su04_cmdr06, and 4 after
    /// the handover.
    /// </summary>
    int stateObj3;
    Marker o3marker1, o3marker2, o3marker3;
    MP_kursk m;
    UInt64 waveTimerSec;
    UInt64 firstWaveTimerSec = 1;
    /// <summary>
    /// The countdown starts at 1, so this gives 29 ticks of prep.
    /// </summary>
    UInt64 preptimeObj3 = 30;
    UInt64 DELAY = 100;
    

    public override void OnStart()
    {
        stateObj3 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;
        o3marker1 = objective.AddMarker("L_obj3_1", MarkerType.Defend, MarkerSize.Large);
        SetPlayerForUnitGroup("G_su_front_AT (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front3", PlayerId.Player1);
    }

    public override void OnServerUpdate()
    {
        // Only every 20th server frame counts as a tick, so all timer values here are in these
        // ticks.
        if (m.serverFrameCount % 20 == 0)
        {
            if (firstWaveTimerSec > 0)
            {
                firstWaveTimerSec++;
                if(firstWaveTimerSec == preptimeObj3)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1; //indul kurva gyorsan a masik
                }
            }
            if (waveTimerSec > 0)
            {
                waveTimerSec++;
                // The else-if chain is not in time order. In time the steps run 2, DELAY, then
                // DELAY times 2.2, 2.3, 2.5, 3.2, 4.2, 5.4, 5.5, 5.7 and 6.9. The timer rises by
                // one and every value is distinct, so the order of the branches does not matter.
                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o3attack1_2");
                    AttackMoveToLocation("G_ge_o3attack1_2", "L_ge_o3dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 1-2 indult\n");
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o3attack1_3");
                    AttackMoveToLocation("G_ge_o3attack1_3", "L_ge_o3dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 1-3 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2.3f))
                {
                    // The reinforcements come one step after the first attack of the second wave
                    // (DELAY times 2.3 against 2.2). The first marker is dropped here if wiping
                    // out G_ge_o3attack1_3 has not already removed it.
                    if (o3marker1 != null) { o3marker1.Destroy(); o3marker1 = null; }
                    ShowUnitGroup("G_o3reinf1");
                    AttackMoveToLocation("G_o3reinf1", "L_obj3reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
                    Debug.Log("Timer: " + waveTimerSec + ".bejött obj3 reinf1\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2.5f))
                {
                    // DELAY * 2.5f is exactly 250 at the default.
                    o3marker2 = objective.AddMarker("L_obj3_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (UInt64)(DELAY * 2.2f))
                {
                    ShowUnitGroup("G_ge_o3attack2_1");
                    AttackMoveToLocation("G_ge_o3attack2_1", "L_ge_o3dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 2-1 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 3.2f))
                {
                    ShowUnitGroup("G_ge_o3attack2_2");
                    AttackMoveToLocation("G_ge_o3attack2_2", "L_ge_o3dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 2-2 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 4.2f))
                {
                    // The bomber strike is called for Player2 on the same tick that
                    // G_ge_o3attack2_3 sets off.
                    CallAirStrike(AircraftType.TacBomber, "L_obj3_tacB_target", PlayerId.Player2);
                    ShowUnitGroup("G_ge_o3attack2_3");
                    AttackMoveToLocation("G_ge_o3attack2_3", "L_ge_o3dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 2-3 indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 5.5f))
                {
                    if (o3marker2 != null) { o3marker2.Destroy(); o3marker2 = null; }
                    ShowUnitGroup("G_o3reinf2");
                    AttackMoveToLocation("G_o3reinf2", "L_obj3reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
                    Debug.Log("Timer: " + waveTimerSec + ".bejött obj3  reinf2\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 5.7f))
                {
                    o3marker3 = objective.AddMarker("L_obj3_3", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (UInt64)(DELAY * 5.4f))
                {
                    ShowUnitGroup("G_ge_o3attack3_end");
                    AttackMoveToLocation("G_ge_o3attack3_end", "L_ge_o3dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 3-3_end indult\n");
                }
                else if (waveTimerSec == (UInt64)(DELAY * 6.9f))
                {
                    if (o3marker3 != null) { o3marker3.Destroy(); o3marker3 = null; }
                    // Zeroing the timer ends the schedule so no step fires twice.
                    waveTimerSec = 0;
                    stateObj3 = 2; //success
                    SetObjectiveSuccess();
                    IncreaseLevelLimits();
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr05");
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        if (unitgroup.name == "G_ge_o3attack1_3")
        {
            // The null checks make removal happen once, whether this wipe or the timed step gets
            // there first.
            if (o3marker1 != null) { o3marker1.Destroy(); o3marker1 = null; Debug.Log("wipe tüntette el a mark1-et\n"); }
        }
        else if (unitgroup.name == "G_ge_o3attack2_3")
        {
            if (o3marker2 != null) { o3marker2.Destroy(); o3marker2 = null; Debug.Log("wipe tüntette el a mark2-et\n"); }
        }
        else if (unitgroup.name == "G_ge_o3attack3_end")
        {
            if (o3marker3 != null) { o3marker3.Destroy(); o3marker3 = null; Debug.Log("wipe tüntette el a mark3-at\n"); }
        }
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj3 == 1 && locationName == "L_front3" && unit.state.player == PlayerId.Player2)
        {
            SetObjectiveFailed();
            Defeat();
        }
    }
    public override void OnChatterEnded()
    {
        if (stateObj3 == 2)
        {
            // The chatter ending after success plays su04_cmdr06, and only the end of that one
            // creates the next objective.
            stateObj3 = 3;
            MissionChatter(Portrait.SU_Commander, "su04_cmdr06");
        }
        else if (stateObj3 == 3)
        {
            stateObj3 = 4;
            CreateObjective<MP_kursk_Obj4>("su04_obj4");
            DestroyObjective();
        }
    }
    
}
