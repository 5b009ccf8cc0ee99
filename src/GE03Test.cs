/*
 * Drives an automated test of the player's core group through this mission's objectives.
 * OnServerStart looks up the group and named units and stores them in fields; OnObjectiveCreated
 * then branches on the objective logic's type name. Each branch issues moves, unloads and supply
 * transfers, and arrival callbacks chain the later waypoints. armorList and infList are filled by
 * SeparateInfArmor and then read by StartMatildaAttack, so the split must happen before the attack
 * starts. OnServerStart must run before any objective event, because every handler reads the
 * cached fields.
 */
using System.Collections.Generic;
using UnityEngine;

public class GE03Test : MissionTest
{
    #region Variables
    /// <summary>
    /// The player's core group; nearly every move order addresses its units list rather than the
    /// callback's UnitGroup argument.
    /// </summary>
    private UnitGroup coreGroup;

    private ServerUnit halftrackPzGrs;
    private ServerUnit opelTruck;
    private ServerUnit kubel;

    private ServerUnit supplyTruck1;
    private ServerUnit supplyTruck2;
    private ServerUnit supplyDepo1;
    private ServerUnit supplyDepo2;

    /// <summary>
    /// Both lists are filled only in SeparateInfArmor and are only added to, never cleared.
    /// </summary>
    private readonly List<ServerUnit> armorList = new List<ServerUnit>();
    private readonly List<ServerUnit> infList = new List<ServerUnit>();

    /// <summary>
    /// Built once and reused for every unload order, instead of building a new command for each
    /// call.
    /// </summary>
    readonly UnitCommand unloadBack = new UnitCommand(UnitCommandType.UnloadPassengers);
    readonly UnitCommand unloadAll = new UnitCommand(UnitCommandType.UnloadAllUnit);

    #endregion Variables

    #region Methods

    /// <summary>
    /// Fields are resolved by scene name once at start, so every later handler sees the same unit
    /// references.
    /// </summary>
    protected override void OnServerStart()
    {
        coreGroup = GetUnitGroup("G_player1_Core");

        halftrackPzGrs = GetUnitByName("GE_halftrack_PzGrs");
        opelTruck = GetUnitByName("GE_opelTruck");
        kubel = GetUnitByName("GE_Kubel");

        supplyTruck1 = GetUnitByName("GE_supTruck1");
        supplyTruck2 = GetUnitByName("GE_supTruck2");
        supplyDepo1 = GetUnitByName("Supply_depot1");
        supplyDepo2 = GetUnitByName("Supply_depot2");
    }
    internal override void OnObjectiveCreated(Objective obj)
    {
        // GetType().ToString() returns the namespace-qualified name, so these plain comparisons
        // match only when the objective classes have no namespace.
        string objName = obj.objectiveLogic.GetType().ToString();

        if (objName == "GE03_Obj1")
        {
            Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, obj-1 lett!-----------\n");
            // First leg of the objective 1 chain: 1A, then 1B, then 1C, ending at the refill point
            // that objective 2 uses.
            AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj1a"), 5, false, arrivedCallback: FirstArrivedAt1A, length: 8);
        }
        else if (objName == "GE03_Obj2")
        {
            Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, obj-2 lett!-----------\n");
            Mission.instance.MoveCameraToLocation("L_test_obj2_refill");
            // The four DelayCall calls (1, 30, 100, 220) are all made here and are not nested. The
            // resulting order is: trucks leave, depots transfer, the supply operation runs, then
            // it stops and the group advances.
            DelayCall(1, delegate
            {
                AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj2_refill"), 4);
                MoveToPoint(supplyTruck1, supplyDepo1.ServerPosition);
                MoveToPoint(supplyTruck2, supplyDepo2.ServerPosition);

                Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, supplytruck indultak a depókhoz\n");
            }); 
            // 60*0.5f evaluates to 30.
            DelayCall(60*0.5f, delegate
            {
                // The transfer is ordered on the depot, with the truck as targetUnit.
                UnitCommand trans = new UnitCommand(UnitCommandType.TransferSupply);
                trans.targetUnit = supplyTruck1;
                AddTestCommand(supplyDepo1, trans);
                trans.targetUnit = supplyTruck2;
                AddTestCommand(supplyDepo2, trans);

                Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, supplyDepók transferje indult\n");
            });
            DelayCall(100, delegate
            {
                AddTestCommand(halftrackPzGrs, unloadBack);
                // Recipients are the core group's combat vehicles of the four flagged kinds. The
                // two supply trucks act as transporters.
                List<ServerUnit> units = GetCombatVehiclesFromList(coreGroup.units, ground: true, armor: true, support: true, artillery: true);
                List<ServerUnit> transporters = new List<ServerUnit>();
                transporters.Add(supplyTruck1);
                transporters.Add(supplyTruck2);
                StartSupplyOperation(
                    units: units, 
                    transporters: transporters,
                    supplyAmmo: true,
                    supplyFuel: true,
                    supplyTargetAmmoValue: 0.6f,
                    supplyMinResupplyToAmmo: 0.9f,
                    supplyTargetFuelValue: 0.6f,
                    supplyMinResupplyToFuel: 0.9f
                );
                Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, supplyOperation indult\n");

            });
            DelayCall(220, delegate
            {
                // The supply operation is stopped before the group moves on. FirstArrivedAt2A then
                // continues the chain toward 2B.
                StopAllSupplyOperations();
                AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj2a"), 4, arrivedCallback: FirstArrivedAt2A, length: 15);

                Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, supplyOperation vége, csoport elindul\n");
            });
        }
        else if (objName == "GE03_Obj3")
        {
            Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, obj-3 lett!-----------\n");
            // Passengers are unloaded from all three transports before the two-unit delay and the
            // move to the end point. SeparateInfArmor runs on arrival.
            AddTestCommand(opelTruck, unloadAll);
            AddTestCommand(kubel, unloadAll);
            AddTestCommand(halftrackPzGrs, unloadBack);
            Mission.instance.MoveCameraToLocation("L_test_obj2_end");
            DelayCall(2, delegate
            {
                AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj2_end"), 5, arrivedCallback: SeparateInfArmor, length: 5);
            });
        }
        else if (objName == "GE03_Obj4")
        {
            // Objectives 4 to 6 only log. The movement for that part of the mission comes from the
            // callbacks started under objective 3.
            Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, obj-4 lett!-----------\n");

        }
        else if (objName == "GE03_Obj5")
        {
            Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, obj-5 lett!-----------\n");

        }
        else if (objName == "GE03_Obj6")
        {
            Debug.Log($"{GameLogic.instance.frameCount}. frame, AUTOTEST, obj-6 lett!-----------\n");
        }
    }

    /// <summary>
    /// The group heads for 1B while the halftrack takes its own route. HalftrackArrived unloads it
    /// at its separate point.
    /// </summary>
    private void FirstArrivedAt1A(UnitGroup ug)
    {
        AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj1b"), 3, arrivedCallback: FirstArrivedAt1B);
        MoveToPoint(halftrackPzGrs, GetLocation("L_test_obj1b_pzGrd").position, arrivedCallback: HalftrackArrived);
    }
    private void HalftrackArrived(ServerUnit executor, UnitCommand command)
    {
        AddTestCommand(halftrackPzGrs, unloadBack);
    }
    private void FirstArrivedAt1B(UnitGroup ug)
    {
        // The halftrack unloads again at 1B, and the group waits 20 before moving to 1C.
        AddTestCommand(halftrackPzGrs, unloadBack);
        DelayCall(20, delegate
        {
            AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj1c"), 3, arrivedCallback: FirstArrivedAt1C);
        });
    }
    private void FirstArrivedAt1C(UnitGroup ug)
    {
        // Ends the objective 1 chain at the refill location, where the objective 2 steps expect
        // the group.
        AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj2_refill"), 4);
    }

    private void FirstArrivedAt2A(UnitGroup ug)
    {
        // All three transports unload before the next leg. The 2-unit delay separates these unload
        // orders from the following attack move.
        AddTestCommand(opelTruck, unloadAll);
        AddTestCommand(kubel, unloadAll);
        AddTestCommand(halftrackPzGrs, unloadBack);

        DelayCall(2, delegate
        {
            AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj2b"), 5, arrivedCallback: FirstArrivedAt2B, length: 20);
        });
    }
    private void FirstArrivedAt2B(UnitGroup ug)
    {
        AttackMoveToPointWithFormation(coreGroup.units, GetLocation("L_test_obj2_end"), 5);

        // Defaults to units[0], so the group must be nonempty. The loop replaces this with the
        // first infantry unit in list order, if any, and exactly one unit is sent toward
        // L_obj2advance.
        ServerUnit infSoldier = coreGroup.units[0];
        foreach (ServerUnit unit in coreGroup.units)
        {
            if (unit.prototype.type == UnitType.Infantry)
            {
                infSoldier = unit;
                break;
            }
        }
        AttackMoveToPoint(infSoldier, GetLocation("L_obj2advance").position);
    }

    private void SeparateInfArmor(UnitGroup ug)
    {
        // Units that are neither Infantry nor Armor go into neither list and receive no order
        // here.
        foreach (ServerUnit unit in coreGroup.units)
        {
            if (unit.prototype.type == UnitType.Infantry)
            {
                infList.Add(unit);
            }
            else if (unit.prototype.type == UnitType.Armor)
            {
                armorList.Add(unit);
            }
        }
        AttackMoveToPointWithFormation(armorList, GetLocation("L_test_obj3_armor"), 5);
        // Only the infantry move has a callback, so StartMatildaAttack fires on the infantry's
        // arrival, regardless of where the armor is.
        AttackMoveToPointWithFormation(infList, GetLocation("L_test_obj3_inf"), 10, arrivedCallback: StartMatildaAttack, length: 10);
    }

    private void StartMatildaAttack(UnitGroup ug)
    {
        List<ServerUnit> minor = new List<ServerUnit>();
        List<ServerUnit> major = new List<ServerUnit>();
        int index = 0;
        // The first four armor units in list order go west and the rest go east. For example, six
        // tanks split into 4 west and 2 east; with three tanks the east list is empty.
        foreach (ServerUnit unit in armorList)
        {
            if(index < 4)
            {
                minor.Add(unit);
            }
            else
            {
                major.Add(unit);                
            }
            index++;
        }
        MoveToPointWithFormation(minor, GetLocation("L_test_mat2west"), 4);
        MoveToPointWithFormation(major, GetLocation("L_test_mat2east"), 4);
    }
    #endregion Methods
}
