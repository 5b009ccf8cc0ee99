/*
 * Runs the mission's second objective: holding two defensive fronts against scripted enemy waves,
 * then handing off to the next objective. OnStart adds the two defend markers and precomputes four
 * wave start times. OnServerUpdate ticks once per second, reveals and stages the waves at 120
 * seconds, and launches each wave on the second its wave timer reaches the precomputed value.
 * Attacking groups loop through onWaveFinishedAttacking, which keeps re-targeting them at
 * Player1's units. obj2State locks the objective after failure or success, and OnChatterEnded acts
 * only once the matching commander line has finished: defeat on failure, the next objective on
 * success.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class SU06_Obj2 : ObjectiveLogic
{
    int rightTravelTime = 30; // middle to right 
    int middleTravelTime = 30; // left to middle

    /// <summary>
    /// Seconds a wave is given to fight before the next one starts; wave4 gets only half of it (75
    /// / 2 = 37 with integer division).
    /// </summary>
    int fightTime = 75;
    int prepareTime = 240; // 4 mins


    int wave1;
    int wave2;
    int wave3;
    int wave4;

    /// <summary>
    /// The running mission, which holds the wave group lists, trench, mud teams and scout houses
    /// shared with the other objectives.
    /// </summary>
    SU06 m;

    Marker frontLeft;
    Marker frontRight;

    /// <summary>
    /// Both count whole seconds: obj2Timer triggers the staging step at 120, and waveTimer is
    /// compared with wave1 to wave4.
    /// </summary>
    int obj2Timer;
    int waveTimer;

    /// <summary>
    /// 0 while running, -1 after failure, 1 after success; either nonzero value stops the failure
    /// check and the success branch from firing again.
    /// </summary>
    int obj2State = 0;


    public override void OnStart()
    {
        m = (SU06)MonoBehaviourSingleton<Mission>.instance;
        frontLeft = objective.AddMarker("L_obj2_frontLeft_def", MarkerType.Defend,MarkerSize.Large);
        frontRight = objective.AddMarker("L_obj2_frontRight_def", MarkerType.Defend,MarkerSize.Large);

		SetPlayerForUnitGroup("G_player1_BackFront_1",PlayerId.Player1);
		SetPlayerForUnitGroup("G_player1_BackFront_2",PlayerId.Player1);

        wave1 = 0; //left wave
        // With the current values: wave2 = 30 + 0 + 75 - 30 = 75, wave3 = 30 + 75 + 75 - 30 = 150,
        // wave4 = 30 + 150 + 37 - 30 = 187.
        wave2 = middleTravelTime + wave1 + fightTime - rightTravelTime ; // middle -> right
        wave3 = rightTravelTime + wave2 + fightTime - middleTravelTime; // right -> middle
        wave4 = middleTravelTime+wave3+fightTime/2 - rightTravelTime; // middle -> right
        // we have space to fight

        wave1 += prepareTime;
        // Every wave is shifted by the preparation time, giving triggers at 240, 315, 390 and 427
        // seconds, all after the staging step at 120.
        wave2 += prepareTime;
        wave3 += prepareTime;
        wave4 += prepareTime;

    }

    /// <summary>
    /// A front is lost only when Player1 has no units at the location and Player2 has at least one;
    /// an empty location, or one Player1 still holds, counts as not failed.
    /// </summary>
    bool isThisFrontFailed(string locationName)
    {
        int playerUnitCount = GetPlayerUnitCount(PlayerId.Player1, locationName);
        int player2UnitCount = GetPlayerUnitCount(PlayerId.Player2, locationName);

        if (playerUnitCount <= 0 && player2UnitCount > 0)
        {
            return true;
        }
        return false;
    }


    /// <summary>
    /// Reveals the right-village reinforcements; each tank of the first group follows its own path
    /// chosen by index (unit 0 takes P_tankPath_1) and reports to OnTankMovementComplete.
    /// </summary>
    void prepareRightDefenders()
    {
        UnitGroup rightett = GetUnitGroup("G_obj3_rightVillage_1");
        rightett.ShowUnitGroup(true);
        for (int i = 0; i < rightett.units.Count; i++)
        {
            MoveOnPath(rightett.units[i], "P_tankPath_" + (i+1).ToString(), MoveMode.EdgeWalk, OnTankMovementComplete);
        }

        UnitGroup rightJedi = GetUnitGroup("G_obj3_rightVillage_2");
        rightJedi.ShowUnitGroup(true);
        // The second group is loaded into the right trench if it has no active crew, otherwise it
        // walks to the village defence location.
        if(m.rightTrench.crewManager.GetActiveCrewNumber()<=0)
        {
            LoadGroupIntoUnit(rightJedi.name, m.rightTrench);
        } else
        {
            MoveToLocation(rightJedi.name, "L_obj3_rightVillage_def", MoveMode.EdgeWalk);
        }

        UnitGroup rightArtitallery = GetUnitGroup("G_obj3_rightVillage_3_artillery");
        rightArtitallery.ShowUnitGroup(true);
        MoveToLocation(rightArtitallery.name, "L_obj3_rightVillage_artillery", MoveMode.Directional | MoveMode.EdgeWalk);

        UnitGroup rightPilots = GetUnitGroup("G_obj3_rightVillage_4");
        rightPilots.ShowUnitGroup(true);
        MoveToLocation(rightPilots.name, "L_obj3_rightVillage_def", MoveMode.Directional | MoveMode.EdgeWalk);

    }

    void prepareMiddleDefenders()
    {
        UnitGroup middleTETT = GetUnitGroup("G_obj3_midVillage_1");
        middleTETT.ShowUnitGroup(true);
        for (int i = 0; i < middleTETT.units.Count; i++)
        {
            // Middle tanks use paths offset by 4, so the first middle tank takes P_tankPath_4.
            MoveOnPath(middleTETT.units[i], "P_tankPath_" + (i+4).ToString(), MoveMode.EdgeWalk, OnTankMovementComplete);
        }

        UnitGroup middleJedi = GetUnitGroup("G_obj3_midVillage_2");
        middleJedi.ShowUnitGroup(true);
        MoveToLocation(middleJedi.name, "L_obj3_midVillage_def", MoveMode.Directional | MoveMode.EdgeWalk);

        UnitGroup middleArtitallery = GetUnitGroup("G_obj3_midVillage_3_artillery");
        middleArtitallery.ShowUnitGroup(true);
        MoveToLocation(middleArtitallery.name, "L_obj3_midVillage_def_artillery", MoveMode.Directional | MoveMode.EdgeWalk);
    }

    /// <summary>
    /// Runs when a tank reaches the end of its path: the tank is fortified, a right-village tank is
    /// moved into G_obj3_rightVillage_2, and a middle-village group whose unit list is empty is
    /// switched to the Defender type.
    /// </summary>
    void OnTankMovementComplete(ServerUnit tank, UnitCommand cmd)
    {
        tank.state.isFortified = true;
        if (tank.unitGroup && tank.unitGroup.name.Contains("rightVillage"))
        {
            SetUnitGroup(tank, "G_obj3_rightVillage_2");
        }
        if (tank.unitGroup && tank.unitGroup.name.Contains("midVillage"))
        {
            if(tank.unitGroup.units.Count<=0)
            tank.unitGroup.type = UnitGroup.UnitGroupType.Defender;
        }
    }


    /// <summary>
    /// Activates the four mud teams held by the mission and sends each along its own path; the
    /// mission's handler is called as each one finishes.
    /// </summary>
    void mudTeamActivate()
    {
        m.mudTeam2.SetActive(true);
        m.mudTeam3.SetActive(true);
        m.mudTeam4.SetActive(true);
        m.mudTeam5.SetActive(true);

        MoveOnPath(m.mudTeam2, "P_mudTeam_2", MoveMode.EdgeWalk, m.OnMudTeamFinishedMovement);
        MoveOnPath(m.mudTeam3, "P_mudTeam_3", MoveMode.EdgeWalk, m.OnMudTeamFinishedMovement);
        MoveOnPath(m.mudTeam4, "P_mudTeam_4", MoveMode.EdgeWalk, m.OnMudTeamFinishedMovement);
        MoveOnPath(m.mudTeam5, "P_mudTeam_5", MoveMode.EdgeWalk, m.OnMudTeamFinishedMovement);
    }


    /// <summary>
    /// Callback for attack orders that passes itself again, so a wave keeps hunting until no target
    /// is found. Left waves pick a random Player1 core unit at the left front, right waves one at
    /// the right front, any other group one anywhere; a null target leaves the group without a new
    /// order.
    /// </summary>
    void onWaveFinishedAttacking(UnitGroup unitGroup)
    {
        if (m.obj2LeftWaves.Contains(unitGroup))
        {
            ServerUnit serverUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj2_frontLeft");
            if (serverUnit != null)
            {
                AttackMoveToPoint(unitGroup.name, serverUnit.ServerPosition, MoveMode.Normal, onWaveFinishedAttacking);
            }
            return;
        }

        if (m.obj2RightWaves.Contains(unitGroup))
        {
            ServerUnit serverUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj2_frontRight");
            if (serverUnit != null)
            {
                AttackMoveToPoint(unitGroup.name, serverUnit.ServerPosition, MoveMode.Normal, onWaveFinishedAttacking);
            }
            return;
        }

        ServerUnit random = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1);
        if (random != null)
        {
            AttackMoveToPoint(unitGroup.name, random.ServerPosition, MoveMode.Normal, onWaveFinishedAttacking);
        }
    }

    public override void OnServerUpdate()
    {

        // Everything below runs once per second, when the frame count is a multiple of the server
        // frame rate.
        if (m.serverFrameCount % GameLogic.serverFPS == 0) // 20 serverFrames is 1 second // for obj2
        {
            obj2Timer++;
            if (waveTimer >= 0)
            {
                waveTimer++;
            }
            // Staging at 120 s reveals all wave groups and places each side's two groups at
            // separate prepare points before the first attack at 240 s.
            if (obj2Timer == 120)
            {
                // setup phase
                mudTeamActivate();
                foreach (var unitGroup in m.obj2LeftWaves)
                {
                    unitGroup.ShowUnitGroup(true);
                }

                foreach (var unitGroup in m.obj2RightWaves)
                {
                    unitGroup.ShowUnitGroup(true);
                }
                AttackMoveToLocation("G_obj2_leftWave_1", "L_obj2_leftWave_prepare_1", MoveMode.Directional | MoveMode.EdgeWalk);
                AttackMoveToLocation("G_obj2_leftWave_2", "L_obj2_leftWave_prepare_2", MoveMode.Directional | MoveMode.EdgeWalk);
                AttackMoveToLocation("G_obj2_rightWave_1", "L_obj2_rightWave_prepare_1", MoveMode.Directional | MoveMode.EdgeWalk);
                AttackMoveToLocation("G_obj2_rightWave_2", "L_obj2_rightWave_prepare_2", MoveMode.Directional | MoveMode.EdgeWalk);
            }

            // Exact equality makes each wave fire once, on its second; if two values were equal,
            // only the first branch would run.
            if (waveTimer == wave1)
            {
                AttackMoveOnPath("G_obj2_leftWave_1", "P_leftAttack_obj2", MoveMode.Normal, onWaveFinishedAttacking);
                // The second left group moves up into the staging point the first one just left;
                // the right side does the same at wave2.
                AttackMoveToLocation("G_obj2_leftWave_2", "L_obj2_leftWave_prepare_1", MoveMode.Directional);
            } else if (waveTimer == wave2)
            {
                AttackMoveToLocation("G_obj2_rightWave_1", "L_obj2_frontRight_target", MoveMode.Normal, onWaveFinishedAttacking);
                AttackMoveToLocation("G_obj2_rightWave_2", "L_obj2_rightWave_prepare_1", MoveMode.Directional);
            } else if (waveTimer == wave3)
            {
                AttackMoveOnPath("G_obj2_leftWave_2", "P_leftAttack_obj2", MoveMode.Normal, onWaveFinishedAttacking);

                // The middle village defenders are sent in with the second left attack, and the
                // right village ones with the second right attack at wave4.
                prepareMiddleDefenders();
                MissionChatter(Portrait.SU_Sergeant, "su_srgnt_generic14");
            }else if (waveTimer == wave4)
            {
                AttackMoveToLocation("G_obj2_rightWave_2", "L_obj2_frontRight_target", MoveMode.Directional, onWaveFinishedAttacking);
                prepareRightDefenders();
            }

            // Fronts are checked only on seconds where the mission timer is a multiple of 5, and
            // only while the objective is still running.
            if (obj2State == 0 && m.missionTimerSec % 5 == 0)
            {
                if (isThisFrontFailed("L_obj2_frontLeft") || isThisFrontFailed("L_obj2_frontRight"))
                {
                    // Losing either front fails the objective; the defeat itself waits until this
                    // commander line ends in OnChatterEnded.
                    obj2State = -1; //lock
                    SetObjectiveFailed();
                    MissionChatter(Portrait.SU_Commander, "su06_cmdr08");

                }
            }

        }

    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // A wiped-out group is dropped from its side's list, and that side's defend marker is
        // removed once its list is empty.
        if (m.obj2LeftWaves.Contains(unitGroup))
        {
            m.obj2LeftWaves.Remove(unitGroup);
            if (m.obj2LeftWaves.Count == 0)
            {
                frontLeft.Destroy();
            }
        }

        if (m.obj2RightWaves.Contains(unitGroup))
        {
            m.obj2RightWaves.Remove(unitGroup);
            if (m.obj2RightWaves.Count == 0)
            {
                frontRight.Destroy();
            }
        }


        // Success needs both lists empty and the objective not already failed; it queues the
        // follow-up lines and changes the weather and vehicle lights.
        if (obj2State == 0 && m.obj2LeftWaves.Count == 0 && m.obj2RightWaves.Count == 0)
        {
            obj2State = 1;
            MissionChatter(Portrait.SU_Commander, "su06_cmdr09");
            MissionChatter(Portrait.SU_Commander, "su06_cmdr10", 3);
            m.ChangeToNextWeather(10f);
            m.SetVehicleLights(true, 20);
            SetObjectiveSuccess();
        }
    }
    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        // The next objective is created only after the last success line has played, and both
        // front locations are disabled before this objective removes itself.
        if (chatterCode == "su06_cmdr10")
        {
            CreateObjective<SU06_Obj3>("su06_obj03");
            DisableLocation("L_obj2_frontLeft");
            DisableLocation("L_obj2_frontRight");
            DestroyObjective();
        }

        if (chatterCode == "su06_cmdr08")
        {
            m.Defeat();
            DestroyObjective();
        }
    }
}
