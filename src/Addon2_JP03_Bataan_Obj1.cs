/*
 * Runs the first objective: reaching the trapped soldiers. On start it registers with the mission,
 * turns defeat back on, sorts groups into rescue squads and village defenders, weakens the squads,
 * sets up patrols and partner groups, marks the goal and schedules the hill attacks and light
 * rain. On each mission tick it checks whether any Player1 infantry has come within 30 units of
 * L_obj1_triggerPos, which completes the objective. Combat with a village group triggers a
 * one-time push and a retreat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

[Serializable]
public class Addon2_JP03_Bataan_Obj1 : ObjectiveLogic
{
    #region Variables / Enums

    /// <summary>
    /// Allied groups whose names contain "player3_obj1_GroupToRescue"; used for ammo and health
    /// setup and for placing the marker.
    /// </summary>
    private List<UnitGroup> squadsToRescue = new List<UnitGroup>();
    private List<UnitGroup> smallVillageGroups = new List<UnitGroup>();

    /// <summary>
    /// The running mission, fetched in OnStart; every call into the mission goes through it.
    /// </summary>
    private Addon2_JP03_Bataan m;

    private float triggerDistance = 30f;

    /// <summary>
    /// One-shot flag, so the village reaction in OnUnitGotInCombat runs only on the first combat
    /// contact.
    /// </summary>
    private bool ucGroupTrigger;
    private Vec2 rescueGroupPos;
    #endregion
    #region Objective methods

    public override void OnStart()
    {
        this.m = (Addon2_JP03_Bataan)MonoBehaviourSingleton<Mission>.instance;
        // The mission compares against this reference to recognize objective 1, and while it is
        // set, CreateAttackFromHill keeps repeating.
        this.m.firstObjective = objective;

        // Player defeat enabled
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;

        #region get Unit Groups

        // save allied and enemy groups
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            // unit group does not contain anything
            if (unitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }

            // IF - caller unit is allied
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Allied)
            {
                if (unitGroup.name.Contains("player3_obj1_GroupToRescue"))
                    squadsToRescue.Add(unitGroup);
            } // IF - caller unit is enemy
            else if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                if (unitGroup.name.Contains("obj1_village"))
                    smallVillageGroups.Add(unitGroup);
            }
        }

        #endregion

        // timing of damage before we get into the assault
        Kite.ServerRandom.SetSeed(0);

        foreach (UnitGroup u in squadsToRescue)
        {
            foreach (ServerUnit unit in u.units)
            {
                // Squad units below 0.3 hp become invulnerable; RescueTrappedSoldiers in the
                // mission clears this when the objective completes.
                if (unit.state.hp < 0.3f)
                {
                    unit.state.isInvulnerable = true;
                }
                // Cuts each ammo type to 20–30 % of its current amount.
                this.m.ChangeAmmoInRange(unit, 0.2f, 0.3f);
            }
        }


        #region Patrol groups

        this.m.AddPatrolGroup("G_obj1_help_3_patrol", "P_obj1_patrol_1");
        this.m.AddPatrolGroup("G_obj1_help_5_patrol", "P_obj1_patrol_2");

        #endregion

        #region Init Partner Groups

        m.InitPartnerGroups("G_obj1_village_4_h", new string[] { "G_obj1_village_5_h" });
        m.InitPartnerGroups("G_obj1_village_6_t", new string[] { "G_obj1_village_7_t", "G_obj1_village_1" });

        #endregion

        objective.AddMarker(MissionHelper.GetUnitGroupsCenter(squadsToRescue), MarkerType.Move, MarkerSize.Large);

        rescueGroupPos = GetLocation("L_obj1_triggerPos").position;

        // Start "m.CreateAttackFromHill" after a random time between 60s to 80s
        StartTimer("DelayCall_CreateAttackFromHill", ServerRandom.Range(60, 80), m.CreateAttackFromHill);
        
        m.HandleWeatherChange(Addon2_JP03_Bataan.WeatherState.LightRain_1, 300);
    }

    public override void OnServerUpdate()
    {
        // m.serverFrameCount is 0 only on the frame the mission resets it, once every 20 frames,
        // so the proximity scan does not run on every frame.
        if (m.serverFrameCount == 0) // only perform these checks once every 20 server frames
        {
            if (IsPlayerCloseEnough() == true)
            {
                m.OnObjectiveCompleted(this.objective);
            }
        }

    }

    /// <summary>
    /// Returns true if player is close enough to group of soldiers
    /// </summary>
    private bool IsPlayerCloseEnough()
    {
        // Any active Player1 infantry unit closer than triggerDistance (30) to L_obj1_triggerPos
        // counts; vehicles are ignored. Example: a rifleman 29 units away makes this return true.
        foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
        {
            if (unit.state.player != PlayerId.Player1)
            {
                continue;
            }

            if (unit.IsInfantry() == false)
            {
                continue;
            }

            if (Vec2.Distance(rescueGroupPos, unit.ServerPosition) < triggerDistance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// On the first combat involving a village group, G_obj1_village_2 attack-moves to
    /// L_obj1_UC_moveTo. 20 s later, each village group with a retreat group not named with obj2
    /// starts self-destruct countdowns on its towed anti-tank guns and then retreats.
    /// </summary>
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // UC Group run into the village
        if (ucGroupTrigger == false && unit.unitGroup && this.smallVillageGroups.Contains(unit.unitGroup))
        {
            ucGroupTrigger = true;
            AttackMoveToLocation("G_obj1_village_2", "L_obj1_UC_moveTo");

            this.DelayCall(20f, () =>
            {
                foreach (UnitGroup u in this.smallVillageGroups)
                {
                    if (u.retreatGroup && !u.retreatGroup.name.Contains("obj2"))
                    {
                        foreach (ServerUnit sU in u.units)
                        {
                            if (sU.prototype.subtype == Subtype.TowedAntiTank)
                            {
                                sU.selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
                            }
                        }
                        u.Retreat();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Wipes every non-empty enemy group with obj1 in its name, stops the running weather blend,
    /// sets LightRain_1 at once with time 0 and then completes the objective through the normal
    /// mission path.
    /// </summary>
    public override void OnSkipObjective()
    {
        List<UnitGroup> obj1Enemies = 
            (from u in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values 
             where u.GetActiveUnitCount(true) > 0 
             && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy
             && u.name.Contains("obj1")
                select u).ToList<UnitGroup>();

        MissionHelper.WipeUnitGroups(obj1Enemies);

        // Stop Weather interpolation
        MonoBehaviourSingletonEditMode<WeatherControl>.Instance.StopInterpolating();
        m.HandleWeatherChange(Addon2_JP03_Bataan.WeatherState.LightRain_1, 0);

        // Complete objective 1
        m.OnObjectiveCompleted(objective);
    }

    #endregion
}
