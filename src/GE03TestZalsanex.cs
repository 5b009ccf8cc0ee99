/*
 * Drives the player's forces in an automated test of this mission by reacting to reinforcement
 * arrivals and objective creation. When the core group arrives, OnUnitGroupReceivedForPlayer
 * unloads it, sorts its units into control groups and chains waypoints ending in
 * HandleRefillUnits. That method sends support trucks to the depots, runs a timed supply operation
 * and then advances. OnObjectiveCreated records objState and toggles grenade targeting;
 * SendInfantryToExamineMarker reads objState to decide whether to repeat itself. Towed
 * reinforcement groups are each moved to their own point and unhitched there. OnServerStart
 * creates the control groups before any handler fills them.
 */
using System.Collections.Generic;
using System.Linq;

public class GE03TestZalsanex : MissionTest
{
    #region subclasses
    /// <summary>
    /// Records the most recently created objective. Only the Objective4 value is tested, by the
    /// examine-marker loop.
    /// </summary>
    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4,
        Objective5,
        Objective6,
    }
    #endregion subclasses

    #region Variables
    TestControlGroup player1CombatVehicles;
    TestControlGroup player1Infantry;
    TestControlGroup player1All;
    TestControlGroup player1Support;

    ServerUnit supplyDepo_1;
    ServerUnit supplyDepo_2;
    /// <summary>
    /// These prototypes are not assigned in this code. Objective 1 passes all three to
    /// AddGrenadeTargetPrototype.
    /// </summary>
    public UnitPrototype matildaii;
    public UnitPrototype hotchkiss;
    public UnitPrototype matildai;

    ObjectiveState objState = ObjectiveState.Start;
    #endregion Variables

    #region Methods

    /// <summary>
    /// Called first in OnServerStart, so the groups exist before any reinforcement handler adds
    /// units to them.
    /// </summary>
    private void InitControlGroups()
    {
        player1CombatVehicles = CreateTestControlGroup();
        player1Infantry = CreateTestControlGroup();
        player1Support = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
    }

    protected override void OnServerStart()
    {
        InitControlGroups();

        supplyDepo_1 = GetUnitByName("Supply_depot1");
        supplyDepo_2 = GetUnitByName("Supply_depot2");
    }

    /// <summary>
    /// Each non-null group receives its filtered subset of the list, and a null group is skipped.
    /// allCombatGroup gets both combat vehicles and infantry, so one unit can sit in two groups.
    /// The only call here passes null for tankGroup.
    /// </summary>
    private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup tankGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
            // Infantry become medkit users only when an infantry group is supplied.
            AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
        }
        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits));
        }
        if (tankGroup != null)
        {
            tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
        }
        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits));
        }
        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits));
            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    private void SendInfantryToExamineMarker()
    {
        // Orders only the first infantry unit that is not neutral, dead or destroyed; the break
        // stops after that one unit.
        foreach (ServerUnit inf in player1Infantry.units)
        {
            if (inf.IsNeutral() || inf.isDead || inf.isDestroyed)
            {
                continue;
            }

            MoveToPoint(inf, GetLocation("L_autoTest_moveTo_8").position);
            break;
        }
        // Reschedules itself every 60 while objState stays Objective4. Once a later objective
        // changes objState, the next tick does nothing and the loop ends. With no living infantry,
        // nothing moves, but the check still repeats.
        DelayCall(1 * 60, delegate
        {
            if (objState == ObjectiveState.Objective4)
            {
                SendInfantryToExamineMarker();
            }
        });
    }
    internal override void OnObjectiveCreated(Objective obj)
    {
        string objName = obj.objectiveLogic.GetType().ToString();

        if (objName == "GE03_Obj1")
        {
            // Sets the state first, so the rest of this branch and later checks see the new
            // objective.
            objState = ObjectiveState.Objective1;
            List<UnitPrototype> listTest = new List<UnitPrototype>();
            listTest.Add(matildai);
            listTest.Add(matildaii);
            listTest.Add(hotchkiss);
            AddGrenadeTargetPrototype(listTest);
        }
        else if (objName == "GE03_Obj2")
        {
            objState = ObjectiveState.Objective2;

        }
        else if (objName == "GE03_Obj3")
        {
            objState = ObjectiveState.Objective3;

        }
        else if (objName == "GE03_Obj4")
        {
            objState = ObjectiveState.Objective4;
            // objState is already Objective4 here, so the first scheduled check in
            // SendInfantryToExamineMarker repeats the order. Grenade targeting started at
            // objective 1 stops at the same time.
            SendInfantryToExamineMarker();
            StopGrenadeTargetSearch();
        }
        else if (objName == "GE03_Obj5")
        {
            objState = ObjectiveState.Objective5;
            // Also changes objState away from Objective4, so the examine loop stops at its next
            // tick.
            MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_6_infantry"), 6);
        }
        else if (objName == "GE03_Obj6")
        {
            objState = ObjectiveState.Objective6;

        }
    }
    private void HandleRefillUnits()
    {
        // With travelTime 60, depot transfers fire at 60, the supply operation starts at 120 and
        // stops at 240, all counted from this call.
        float travelTime = 1 * 60;

        // The null checks cover null entries only. Reading units[1] requires the support group to
        // hold at least two units.
        if (player1Support.units[0] != null)
        {
            MoveToPoint(player1Support.units[0], GetLocation("L_autoTest_moveTo_12").position);
            DelayCall(travelTime, delegate
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.TransferSupply);
                // The lambda reads units[0] when the delay fires, so it targets whichever unit
                // holds that index then.
                cmd.targetUnit = player1Support.units[0];
                AddTestCommand(supplyDepo_1, cmd);
            });
        }

        if (player1Support.units[1] != null)
        {
            MoveToPoint(player1Support.units[1], GetLocation("L_autoTest_moveTo_13").position);
            DelayCall(travelTime, delegate
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.TransferSupply);
                cmd.targetUnit = player1Support.units[1];
                AddTestCommand(supplyDepo_2, cmd);
            });
        }

        DelayCall(travelTime + 1 * 60, delegate
        {
            // Ammo and fuel targets 0.8 and minimums 0.95 are passed as named arguments.
            // Transporters are the whole support group.
            StartSupplyOperation(
                units: player1CombatVehicles.units, 
                transporters: player1Support.units, 
                supplyAmmo: true,
                supplyFuel: true,
                supplyTargetAmmoValue: 0.8f, 
                supplyMinResupplyToAmmo: 0.95f, 
                supplyTargetFuelValue: 0.8f, 
                supplyMinResupplyToFuel: 0.95f);
            AddGrenadiers(player1Infantry.units);
            AddMedkitUsers(player1Infantry.units);
            // Nested delay: it runs 2 * 60 after the supply operation starts, not after
            // HandleRefillUnits is called.
            DelayCall(2 * 60, delegate
            {
                StopAllSupplyOperations();
                AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_5_tank"), 6);
                // Infantry attack-move to point 14 and, on arrival, continue to point 7, while the
                // vehicles take their own formation route.
                AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_14").position, arrivedCallback: delegate (UnitGroup a) {
                    AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_7").position);
                },length:40);

            });
        });
    }
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_player1_Core")
        {
            // Passengers unload and hatches open immediately. After one delay, transporter and
            // repair units unload all; after a second delay, the units are sorted and start
            // moving.
            UnloadPassengers(reinforcementGroup.units);
            OpenHatches(reinforcementGroup.units);
            DelayCall(1,
                delegate
                {
                    // Filters the group to units whose subtype is Transporter or Repair. The false
                    // argument is passed through to AddTestCommand.
                    AddTestCommand(reinforcementGroup.units.Where(u => u.prototype.subtype == Subtype.Transporter || u.prototype.subtype == Subtype.Repair).ToList(), new UnitCommand(UnitCommandType.UnloadAllUnit), false);

                    DelayCall(1,
                        delegate
                        {
                            SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null,player1Support, player1All);
                            // Waypoints run 1, then 2, then 3. At each arrival the support group
                            // is sent to the point just reached, so the trucks trail one step
                            // behind the combat units.
                            AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_1").position, arrivedCallback: delegate
                            {
                                MoveToPoint(player1Support.units, GetLocation("L_autoTest_moveTo_1").position);

                                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_2").position, arrivedCallback: delegate
                                {
                                    MoveToPoint(player1Support.units, GetLocation("L_autoTest_moveTo_2").position);
                                    AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_3"), arrivedCallback: delegate
                                    {
                                        HandleRefillUnits();
                                    });
                                }, length: 20);
                            });
                        });
                });
        }
        else if (reinforcementGroup.name == "G_towedReinf1")
        {
            // The copied list keeps the units present now, so the later unhitch acts on the same
            // units that moved, even if reinforcementGroup.units changes.
            List<ServerUnit> actualReinforcementUnits = new List<ServerUnit>(reinforcementGroup.units);

            MoveToPointWithFormation(actualReinforcementUnits, GetLocation("L_autoTest_moveTo_9_88"), arrivedCallback: delegate
            {
                UnHitchTowedUnits(actualReinforcementUnits);
            },length: 30);
        }
        else if (reinforcementGroup.name == "G_towedReinf2")
        {
            List<ServerUnit> actualReinforcementUnits = new List<ServerUnit>(reinforcementGroup.units);

            MoveToPointWithFormation(actualReinforcementUnits, GetLocation("L_autoTest_moveTo_10_88"), arrivedCallback: delegate
            {
                UnHitchTowedUnits(actualReinforcementUnits);
            }, length: 30);
        }
        else if (reinforcementGroup.name == "G_towedReinf3")
        {
            List<ServerUnit> actualReinforcementUnits = new List<ServerUnit>(reinforcementGroup.units);

            MoveToPointWithFormation(actualReinforcementUnits, GetLocation("L_autoTest_moveTo_11_88"), arrivedCallback: delegate
            {
                UnHitchTowedUnits(actualReinforcementUnits);
            }, length: 30);
        }
    }
    #endregion Methods
}
