/*
 * Runs the sixth objective with three attack markers. On each 20-frame tick, a marker is removed
 * once its completion flag on the mission is set. When all three flags are set the objective
 * succeeds, and the end of the next chatter calls the mission's ratings and victory.
 */
using UnityEngine;

[System.Serializable]
public class MP_kursk_Obj6 : ObjectiveLogic
{
    int stateObj6;
    Marker o6marker1, o6marker2, o6marker3;
    MP_kursk m;


    public override void OnStart()
    {
        stateObj6 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;
        o6marker1 = objective.AddMarker("L_obj6a", MarkerType.Attack, MarkerSize.Large);
        o6marker2 = objective.AddMarker("L_obj6b", MarkerType.Attack, MarkerSize.Large);
        o6marker3 = objective.AddMarker("L_obj6c", MarkerType.Attack, MarkerSize.Large);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if(m.obj6completedA && o6marker1 != null) { o6marker1.Destroy(); o6marker1 = null; Debug.Log("o6 mark1 levéve\n"); }
            if (m.obj6completedB && o6marker2 != null) { o6marker2.Destroy(); o6marker2 = null; Debug.Log("o6 mark2 levéve\n"); }
            if (m.obj6completedC && o6marker3 != null) { o6marker3.Destroy(); o6marker3 = null; Debug.Log("o6 mark3 levéve\n"); }
            // The markers are cleared above in this same tick, so none is left when success fires,
            // and state 1 keeps success from firing twice.
            if (stateObj6 == 1 && m.obj6completedA && m.obj6completedB && m.obj6completedC)
            {
                stateObj6 = 2;
                SetObjectiveSuccess();
                MissionChatter(Portrait.SU_Commander, "su04_cmdr09", 2f);
            }
        }
    }
    public override void OnChatterEnded()
    {
        if (stateObj6 == 2)
        {
           
            stateObj6 = 3;
            MissionHelper.instance.RatingsAndVictory();
        }
    }
}
