/*
 * Runs the final objective: clearing the middle village and the beach defenders. OnStart raises
 * the level limits, starts a weather change, turns vehicle lights off, reveals the enemy and
 * helper groups and adds two attack markers. A once-per-second timer advances the weather again
 * and then grants air support. Wiped-out groups are removed from the mission's two lists until
 * both are empty, which succeeds the objective and, after the commander's line, calls the victory
 * routine.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class SU06_Obj4 : ObjectiveLogic
{
    SU06 m;

    Marker middleVillage;
    Marker balatonBeach;
    int obj4state=0;
    /// <summary>
    /// Counts seconds from 0 and is set to -1 once air support has been granted, which stops it.
    /// </summary>
    int weatherTimer;

    /// <summary>
    /// Used both as the seconds passed to ChangeToNextWeather and as timer points: the next change
    /// comes at 90 s and air support at 90 + 60 = 150 s.
    /// </summary>
    float backToLightRain = 90;
    float backToSunShine = 60;

    /// <summary>
    /// Ensures the beach groups' vehicle and building use is switched on only once, on their first
    /// fight.
    /// </summary>
    bool balatonDefendersGotInAction=false;

    public override void OnStart()
    {
        m = (SU06)MonoBehaviourSingleton<Mission>.instance;

        IncreaseLevelLimits();

        m.ChangeToNextWeather(backToLightRain);

        m.SetVehicleLights(false, 75);
        
        foreach (var unitGroup in m.obj4balatonBeach)
        {
            unitGroup.ShowUnitGroup(true);
        }

        foreach (var unitGroup in m.obj4middleVillage)
        {
            unitGroup.ShowUnitGroup(true);
        }

        GetUnitGroup("G_obj4_help_1").ShowUnitGroup(true);
        GetUnitGroup("G_obj4_help_2").ShowUnitGroup(true);
        GetUnitGroup("G_obj4_help_3").ShowUnitGroup(true);
        GetUnitGroup("G_obj4_help_4").ShowUnitGroup(true);
        GetUnitGroup("G_obj4_help_5").ShowUnitGroup(true);

        middleVillage = objective.AddMarker("L_obj4_middleVillage", MarkerType.Attack, MarkerSize.Large);
        balatonBeach = objective.AddMarker("L_obj4_balatonVillage", MarkerType.Attack, MarkerSize.Large);
    }


    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % GameLogic.serverFPS == 0) // 20 serverFrames is 1 second
        {
            if (weatherTimer >= 0)
            {
                weatherTimer++;
                if (weatherTimer == backToLightRain)
                {
                    m.ChangeToNextWeather(backToSunShine);
                }
                if (weatherTimer == (backToLightRain + backToSunShine))
                {
                    SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
                    SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
                    MissionChatter(Portrait.SU_Commander, "cmd_generic06");
                    weatherTimer = -1;
                }

            }
        }
    }


    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // The first beach defender to enter combat lets every beach group use vehicles and
        // buildings.
        if (!balatonDefendersGotInAction && unit.unitGroup && m.obj4balatonBeach.Contains(unit.unitGroup)) // managae support
        {
            balatonDefendersGotInAction = true;
            foreach (var unitGroup in m.obj4balatonBeach)
            {
                unitGroup.vehicleUsage = true;
                unitGroup.buildingUsage = true;
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (m.obj4balatonBeach.Contains(unitGroup))
        {
            m.obj4balatonBeach.Remove(unitGroup);
            if (m.obj4balatonBeach.Count == 0)
            {
                balatonBeach.Destroy();
            }
        }
        if (m.obj4middleVillage.Contains(unitGroup))
        {
            m.obj4middleVillage.Remove(unitGroup);
            if (m.obj4middleVillage.Count == 0)
            {
                middleVillage.Destroy();
            }
        }

        // obj4state keeps the success line from being queued twice.
        if (obj4state == 0 && m.obj4balatonBeach.Count == 0 && m.obj4middleVillage.Count == 0)
        {
            SetObjectiveSuccess();
            MissionChatter(Portrait.SU_Commander, "su06_cmdr12");
            obj4state = 1;
        }
    }

    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterCode == "su06_cmdr12")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            DestroyObjective();
        }
    }
}
