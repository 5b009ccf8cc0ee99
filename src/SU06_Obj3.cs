/*
 * Runs the scouting objective, in which the player's units must enter the uncrewed scout houses
 * while the weather worsens. OnStart drops crewed houses from the mission's shared list, puts a
 * move marker on each house still to visit, and succeeds at once if none remain.
 * OnUnitEnteredBuilding removes each house as it is entered; once the list is empty the objective
 * succeeds, and after the commander's line ends, OnChatterEnded creates the fourth objective.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class SU06_Obj3 : ObjectiveLogic
{
    Marker scoutLeft;
    Marker scoutMiddle;
    Marker scoutRight;

    SU06 m;

    /// <summary>
    /// Seconds until the heavier weather; it counts down once per second, fires at 0, then drops to
    /// -1 and stops.
    /// </summary>
    int superHeavyRainTimer = 60;

    public override void OnStart()
    {
        m = (SU06)MonoBehaviourSingleton<Mission>.instance;
        StartTimer("cantSeeAnything_chatter", 10);
        // Walks the list backwards because houses are removed from it inside the loop.
        for (int i = m.scoutHouses.Count-1; i >= 0 ; i--)
        {
            ServerUnit scoutHouse = m.scoutHouses[i];
            switch (scoutHouse.name)
            {
                case "scout_1":
                    // A house with no active crew stays in the list and gets a marker; continue
                    // skips the removal at the end of the loop.
                    if (scoutHouse.crewManager.GetActiveCrewNumber() <= 0)
                    {
                        scoutLeft = objective.AddMarker("L_obj3_scoutLeft", MarkerType.Move, MarkerSize.Small);
                        continue;
                    }
                    break;
                case "scout_2":
                    if (scoutHouse.crewManager.GetActiveCrewNumber() <= 0)
                    {
                        scoutMiddle = objective.AddMarker("L_obj3_scoutMiddle", MarkerType.Move, MarkerSize.Small);
                        continue;
                    }
                    break;
                case "scout_3":
                    if (scoutHouse.crewManager.GetActiveCrewNumber() <= 0)
                    {
                        scoutRight = objective.AddMarker("L_obj3_scoutRight", MarkerType.Move, MarkerSize.Small);
                        continue;
                    }
                    break;
                default:
                    // A house with any other name is logged and left in the list.
                    Debug.Log("There is no scout houses remained.");
                    continue;
            }
            // Reached only by a crewed scout house, which is made vulnerable and counts as already
            // scouted.
            scoutHouse.state.isInvulnerable = false;
            m.scoutHouses.Remove(scoutHouse);
        }

        // If every house was crewed, the objective succeeds at once, and the same commander line
        // leads on to the fourth objective.
        if (m.scoutHouses.Count == 0)
        {
            SetObjectiveSuccess();
            MissionChatter(Portrait.SU_Commander, "su06_cmdr11");
        }

    }
    public override void OnServerUpdate()
    {

        if (m.serverFrameCount % GameLogic.serverFPS == 0) // 20 serverFrames is 1 second
        {
            if (superHeavyRainTimer >= 0)
            {
                superHeavyRainTimer--;
                if (superHeavyRainTimer == 0)
                {
                    m.ChangeToNextWeather(60f);
                }
            }
            
        }
    }

    public override void OnUnitEnteredBuilding(ServerUnit building, ServerUnit unit)
    {
        // Any unit entering a listed house scouts it: the house loses its invulnerability, its
        // marker is removed if one was set, and it leaves the list, so a second entry does
        // nothing.
        if (m.scoutHouses.Contains(building))
        {

            if (building.name == "scout_1")
            {
                building.state.isInvulnerable = false;
                if (scoutLeft != null)
                {
                    scoutLeft.Destroy();
                }
            }
            if (building.name == "scout_2")
            {
                building.state.isInvulnerable = false;
                if (scoutMiddle != null)
                {
                    scoutMiddle.Destroy();
                }
            }
            if (building.name == "scout_3")
            {
                building.state.isInvulnerable = false;
                if (scoutRight != null)
                {
                    scoutRight.Destroy();
                }
            }

            m.scoutHouses.Remove(building);


            if (m.scoutHouses.Count == 0)
            {
                SetObjectiveSuccess();
                MissionChatter(Portrait.SU_Rifleman, "su06_rifle01");
                // The end of this commander line is what triggers the next objective.
                MissionChatter(Portrait.SU_Commander, "su06_cmdr11",2);
            }

        }
    }
    public override void OnTimerEnded(string timer)
    {
        if (timer == "cantSeeAnything_chatter")
        {


            MissionChatter(Portrait.SU_Rifleman, "su_rifle_generic08");

        }
    }
    public override void OnChatterEnded() 
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterCode == "su06_cmdr11")
        {
            CreateObjective<SU06_Obj4>("su06_obj04");
            DestroyObjective();
        }

    }       
}
