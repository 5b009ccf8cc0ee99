/*
 * Runs the fifth objective, an attack on L_obj5: it marks the location, sends G_obj5_reinf
 * forward, and every 20th server frame polls the mission's obj5groupWiped flag. Once the flag is
 * set it succeeds and removes the marker, and when the next chatter ends it creates MP_kursk_Obj6.
 */
using UnityEngine;

[System.Serializable]
public class MP_kursk_Obj5 : ObjectiveLogic
{
    int stateObj5;
    Marker o5marker1;
    MP_kursk m;
    

    public override void OnStart()
    {
        stateObj5 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;
        o5marker1 = objective.AddMarker("L_obj5", MarkerType.Attack, MarkerSize.Large);
        AttackMoveToLocation("G_obj5_reinf", "L_obj4reinfEnd",MoveMode.Normal, null);
        MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f);
        Debug.Log("bejött obj5 reinf1\n");
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0 && stateObj5 == 1 && m.obj5groupWiped)
        {
            stateObj5 = 2;
            SetObjectiveSuccess();
            // Runs only once, since state 2 blocks any further poll.
            o5marker1.Destroy();
            MissionChatter(Portrait.SU_Commander, "su04_cmdr08");
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj5 == 2)
        {
            stateObj5 = 3;
            CreateObjective<MP_kursk_Obj6>("su04_obj6");
        }
    }
}
