/*
 * Runs an automated play-through of a three-objective mission by reacting to game callbacks:
 * objective creation, reinforcement arrival, marker destruction and minimap warnings. Each
 * callback reads or sets objState and then issues move, attack-move, load, repair, tow and supply
 * commands, chained so that each completion delegate starts the next step.
 * SeparateUnitsToControlGroups sorts units into the TestControlGroup fields, and later steps act
 * on whatever those groups hold when they run, so the order in which groups are filled and cleared
 * matters. Flags such as obj2ReinforcementReceived, infantryArrived and vehiclesArrived let two
 * events that can happen in either order meet at a single continuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class Addon3_FI02_Mannerheim_MissionTest : MissionTest
{
	#region control groups

	/// <summary>
	/// Filled at objective 1 with the mortar and sniper units of two resupply-area groups. The
	/// second objective-1 reinforcement adds to it, and the group is then pruned back to mortar and
	/// sniper units. It is cleared when the objective 2 reinforcement is handled.
	/// </summary>
	private TestControlGroup player1_obj1_forestInfantry; //group Forest infantry

	/// <summary>
	/// Filled only by objective 3 reinforcements and by StartEngagingOnSecondTarget.
	/// InitRescueOperaton and OnMarkerDestroyed pick crew members from the end of this list by
	/// index, so the order in which units are added decides who becomes crew.
	/// </summary>
	private TestControlGroup player1AllInfantry; //group All infantry

	private TestControlGroup player1AllCombatVehicles; //group All tanks group

	private TestControlGroup player1AllSupply; //group All supply group

	private TestControlGroup player1_obj2_infantrySquad; //group Infantry squad

	/// <summary>
	/// Filled through the allCombatGroup parameter, which adds combat vehicles and infantry only.
	/// Supply units travel with it only where OBJ3_MoveToFirstBunkers joins player1AllSupply into
	/// its own list.
	/// </summary>
	private TestControlGroup player1All; //group All, including supply

	#endregion

	/// <summary>
	/// Set when G_player1_obj2_Reinforcement_1 arrives in any phase. If the group arrives before
	/// objective 2 exists, OnObjectiveCreated starts the objective 2 sequence when the objective
	/// appears. If it arrives during objective 2, OnUnitGroupReceivedForPlayer starts the sequence
	/// itself. Either way the sequence starts once.
	/// </summary>
	bool obj2ReinforcementReceived		= false;
	/// <summary>
	/// Counts down artillery warnings. The first artillery warning only takes it from 2 to 1. The
	/// second takes it to 0 and is handled in the same call. From then on, every warning type at a
	/// matching position is acted on.
	/// </summary>
	int ignoredWarningsLeft				= 2;

	/// <summary>
	/// Current phase. As the first member, Start is the default until OnObjectiveCreated assigns a
	/// phase. Reinforcement and marker callbacks branch on this field.
	/// </summary>
	ObjectiveState objState;
	private enum ObjectiveState
	{
		Start,
		Objective_1,
		Objective_2,
		Objective_3,
		End,
	}

	#region prototype variables

	/// <summary>
	/// fin_mortar and fin_sniper select the objective-1 support infantry. su_bt7, su_t26 and kv_1
	/// become grenade target prototypes in objective 3.
	/// </summary>
	public UnitPrototype fin_sniper;
	public UnitPrototype fin_mortar;
	public UnitPrototype su_bt7;
	public UnitPrototype su_t26;
	public UnitPrototype kv_1;

	#endregion

	/// <summary>
	/// Filters the given units by kind into each group that is non-null; passing null skips that
	/// category. Vehicles include heavy, light, tank destroyer and artillery types but exclude aa
	/// and sig. Supply takes ammo carriers only. allCombatGroup receives the same vehicles plus the
	/// infantry, so one call can put a single unit into two groups; for example, infantry with both
	/// infantryGroup and allCombatGroup set goes to both.
	/// </summary>
	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
	{
		if (infantryGroup != null)
		{
			infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}

		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, heavyVehicles: true, lightVehicles: true, tankDestoyers: true, artillery: true, aa: false, sig: false));
		}

		if (supplyGroup != null)
		{
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, ammo: true, fuelVehicles: false, repairVehicles: false));
		}

		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, heavyVehicles: true, lightVehicles: true, tankDestoyers: true, artillery: true, aa: false, sig: false));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}

	/// <summary>
	/// Creates all six groups empty. Every later callback dereferences them without null checks, so
	/// this must run before any objective or reinforcement callback.
	/// </summary>
	protected override void OnServerStart()
	{
		player1_obj1_forestInfantry = CreateTestControlGroup();

		player1AllInfantry = CreateTestControlGroup();

		player1AllCombatVehicles = CreateTestControlGroup();

		player1AllSupply = CreateTestControlGroup();

		player1_obj2_infantrySquad = CreateTestControlGroup();

		player1All = CreateTestControlGroup();
	}

	protected override void OnServerUpdate()
	{
	}

	/// <summary>
	/// Dispatches on the objective logic's runtime type, compared as the string from
	/// Type.ToString(), which includes any namespace. Several if blocks are tested, but each
	/// compares against a different name, so at most one branch runs.
	/// </summary>
	internal override void OnObjectiveCreated(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "Addon3_FI02_Mannerheim_OBJ1")
		{
			objState = ObjectiveState.Objective_1;

			// Only mortar and sniper units are taken from each resupply group. The rest of that
			// group stays unassigned until OnRepairDone loads it into trenches.
			List<ServerUnit> command1Group = new List<ServerUnit>(GetUnitGroup("G_obj1_player1_resupplyArea_1_1").units.Where(u => u.prototype == fin_mortar || u.prototype == fin_sniper).ToList());
			SeparateUnitsToControlGroups(command1Group, player1_obj1_forestInfantry, null, null, null);

			List<ServerUnit> command2Group = new List<ServerUnit>(GetUnitGroup("G_obj1_player1_resupplyArea_2_6").units.Where(u => u.prototype == fin_mortar || u.prototype == fin_sniper).ToList());
			SeparateUnitsToControlGroups(command2Group, player1_obj1_forestInfantry, null, null, null);

			//Move infantry squad to forest
			MoveToPoint(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_moveTo_1").position, false, null, null);

			//Move all other initial units to hills
			MoveToPoint(GetUnitGroup("G_player1_Starter").units, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate
			{
				//Refill Infantry Support Weapon ammo
				List<ServerUnit> supportgunners = new List<ServerUnit>(player1_obj1_forestInfantry.units.Where(u => u.prototype.ammoBullet > 0 && u.state.resources.ammoBullet < 0.5f || u.prototype.ammoHE > 0 && u.state.resources.ammoHE < 0.5f).ToList());
				// Runs after the starter group arrives. A forest unit qualifies when a nonzero
				// capacity for bullets or HE has its current value below 0.5. Because && binds
				// tighter than ||, each ammo type is checked against its own capacity.
				for (int i = 0; i < supportgunners.Count; i++)
				{
					ServerUnit supGunner = supportgunners[i];

					UnitCommand command = new UnitCommand(UnitCommandType.AmmoSelfSupply);
					// Splits the gunners between two supply units by index. With 5 gunners,
					// Count/2 is 2, so indices 0 to 2 use _2 and indices 3 and 4 use _1. With a
					// single gunner, index 0 ≤ 0 uses _2.
					command.targetUnit = GetUnitGroup("G_player1_Starter").GetUnitByName(i <= supportgunners.Count / 2 ? "FIN_supply_Latil_autoTest_2" : "FIN_supply_Latil_autoTest_1");
					AddTestCommand(supGunner, command, false);
				}

				//Get tank manager
				ServerUnit tank1 = GetUnitByName("FIN_BT7M_autoTest_Tank1");
				// The tanks are looked up by global name, while the repair crew is searched only
				// inside the starter group.
				ServerUnit tank2 = GetUnitByName("FIN_T-26_model33_autoTest_Tank2");
				ServerUnit repairCrew = GetUnitGroup("G_player1_Starter").GetUnitByName("FIN_repair_Latil");

				//Load tank refillers in
				LoadUnitsIntoUnit(GetUnitGroup("G_player1_Starter").units.Where(u => u.name.Contains("autoTest_Tank1")).ToList(), tank1, false);
				// Starter units whose names carry a tank's tag are loaded into that tank before
				// the repairs are queued.
				LoadUnitsIntoUnit(GetUnitGroup("G_player1_Starter").units.Where(u => u.name.Contains("autoTest_Tank2")).ToList(), tank2, false);

				//Add repair command
				UnitCommand repair1 = new UnitCommand(UnitCommandType.Repair);
				repair1.targetUnit = tank1;
				UnitCommand repair2 = new UnitCommand(UnitCommandType.Repair);
				repair2.targetUnit = tank2;

				// Only the second repair reports completion. Because repair2 is queued behind
				// repair1, OnRepairDone starts once the whole repair queue has finished.
				repair2.CompletionDelegate += OnRepairDone;

				// The first command is passed false and the second true, the same pattern used
				// wherever several commands are chained for one unit.
				AddTestCommand(repairCrew, repair1, false);
				AddTestCommand(repairCrew, repair2, true);
            }, 0f);
		}

		if (objName == "Addon3_FI02_Mannerheim_OBJ2")
		{
			objState = ObjectiveState.Objective_2;

			// Handles the case where the reinforcement arrived first. Otherwise
			// OnUnitGroupReceivedForPlayer starts the sequence when the group lands.
			if (obj2ReinforcementReceived)
			{
				//if not, then wait until second reinforcement unit group arrives

				HandleSecondObjectiveReinforcement(GetUnitGroup("G_player1_obj2_Reinforcement_1"));
			}
		}

		if (objName == "Addon3_FI02_Mannerheim_OBJ3")
		{
			objState = ObjectiveState.Objective_3;

			// The objective 3 opening reuses the objective 2 squad, attack-moving it to moveTo_31
			// and then to moveTo_29.
			AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_31").position, false, null, delegate
			{
				AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_29").position, false, null, null);
			});
		}
	}

	/// <summary>
	/// Clears the five objective-1 groups, but not the objective 2 squad, so later phases refill
	/// them from scratch. The reinforcement's infantry then joins the squad, gets medkit users, and
	/// runs moveTo_2, moveTo_3 and back to moveTo_2 before the EASY_OBJ2 chain begins.
	/// </summary>
	void HandleSecondObjectiveReinforcement(UnitGroup reinforcementGroup)
    {
		player1_obj1_forestInfantry.ClearUnits();
		player1AllCombatVehicles.ClearUnits();
		player1AllSupply.ClearUnits();
		player1AllInfantry.ClearUnits();
		player1All.ClearUnits();

		SeparateUnitsToControlGroups(reinforcementGroup.units, player1_obj2_infantrySquad, null, null, null);
		AddMedkitUsers(player1_obj2_infantrySquad.units);

		AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate
		{
			MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_3").position, false, null, delegate
			{
				MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate
				{
					EASY_OBJ2_firstMovesCompleted();
				});
			});
		});
	}

	/// <summary>
	/// Attack-moves the squad to moveTo_14, walks it back to moveTo_2, then hands over to
	/// EASY_OBJ2_SecondMovesCompleted.
	/// </summary>
	void EASY_OBJ2_firstMovesCompleted()
    {
        AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_14").position, false, null, delegate
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate
            {
                EASY_OBJ2_SecondMovesCompleted();
            }, 10);
        });
    }

    /// <summary>
    /// Attack-moves the squad to moveTo_3, then runs formation moves to moveTo_10 and moveTo_9
    /// before the third step.
    /// </summary>
    void EASY_OBJ2_SecondMovesCompleted()
    {
        AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_3").position, false, null, delegate
        {
            AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate
            {
                MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, delegate
                {
                    EASY_OBJ2_thirdMovesCompleted();
                });
            }, 10);
        });
    }

    /// <summary>
    /// Ends the EASY chain at moveTo_13 with no further callback. Objective 3 movement starts from
    /// OnObjectiveCreated instead.
    /// </summary>
    void EASY_OBJ2_thirdMovesCompleted()
    {
        MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, delegate
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_13").position, false, null, null);
        }, 15);
    }

    /// <summary>
    /// Begins a longer objective 2 route that passes through OBJ2_SecondMovesCompleted,
    /// OBJ2_ThridMovesCompleted, OBJ2_FourthMovesCompleted and OBJ2_FithMovesCompleted. Each step
    /// starts only from the previous step's completion delegate.
    /// </summary>
    void OBJ2_FirstMovesCompleted()
	{
		AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_14"), 6, false, null, delegate
		{
			AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_4"), 6, false, null, delegate
			{
				MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate
				{
					OBJ2_SecondMovesCompleted();
				}, 10);
			}, 5);
		}, 5);
	}

	void OBJ2_SecondMovesCompleted()
	{
		MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_3"), 6, false, null, delegate
		{
			AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, delegate
			{
				AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_6").position, false, null, delegate
				{
					OBJ2_ThridMovesCompleted();
				});
			}, 10);
		}, 10);
	}

	/// <summary>
	/// Goes out to moveTo_15, then shuttles between moveTo_7 and moveTo_8 before regrouping at
	/// moveTo_10.
	/// </summary>
	void OBJ2_ThridMovesCompleted()
	{
		AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_15"), 6, false, null, delegate
		{
			MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_7").position, false, null, delegate
			{
				AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_8").position, false, null, delegate
				{
					AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_7").position, false, null, delegate
					{
						MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_10"), 6, false, delegate
						{
							OBJ2_FourthMovesCompleted();
						}, null, 10);
					});
				});
			});
		}, 5);
	}

	void OBJ2_FourthMovesCompleted()
	{
		MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_9").position, false, null, delegate
		{
			MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null,delegate
			{
				OBJ2_FithMovesCompleted();
			}, 10);
		});
    }

	/// <summary>
	/// Final leg through moveTo_11, moveTo_12 and moveTo_13, finishing with an attack-move to
	/// moveTo_31.
	/// </summary>
	void OBJ2_FithMovesCompleted()
	{
		MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_11").position, false, null, delegate
		{
			MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_12").position, false, null, delegate
			{
				MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_13").position, false, delegate 
				{
					AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_31").position, false, null, null);
				});
			});
		});
	}

	/// <summary>
	/// Signature matches the repair command's CompletionDelegate. Fills the vehicle and supply
	/// groups from the starter group and resupply area 1_2, runs a supply pass, and 120 later
	/// deploys the right flank and puts the remaining infantry into trenches.
	/// </summary>
	void OnRepairDone(ServerUnit executor, UnitCommand ucmd)
    {
		SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Starter").units, null, player1AllCombatVehicles, player1AllSupply, null);
		SeparateUnitsToControlGroups(GetUnitGroup("G_obj1_player1_resupplyArea_1_2").units, null, player1AllCombatVehicles, null, null);

		// Copied so that adding the area 2_1 units extends only the supply targets, not
		// player1AllCombatVehicles.
		List<ServerUnit> supportTarget = new List<ServerUnit>(player1AllCombatVehicles.units);
		supportTarget.AddRange(GetUnitGroup("G_obj1_player1_resupplyArea_2_1").units);

		StartSupplyOperation(supportTarget, player1AllSupply.units, true, true, 0.5f, 1f, 0.1f, 1f, null);
		
		DelayCall(120, delegate ()
		{
			MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_obj1_RightTank"), 2, false, null, null);
			MoveToPointWithFormation(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_obj1_RightInfantry"), 6, false, null, null);

			// Starter infantry were never put into a group, so they are collected here directly
			// and sent to trench 1_6.
			List<ServerUnit> infantryFromStarter = GetInfantryFromList(GetUnitGroup("G_player1_Starter").units);
			LoadUnitsIntoUnit(infantryFromStarter, GetUnitByName("Trench_obj1_resupplyArea_1_6"), false);

            // Skips the area 2_6 mortar and sniper units already taken into the forest group, so
            // only the rest go into trench 2_2.
            List<ServerUnit> infantryFromArea = new List<ServerUnit>(GetUnitGroup("G_obj1_player1_resupplyArea_2_6").units.Where(u => !player1_obj1_forestInfantry.units.Contains(u)).ToList());
			LoadUnitsIntoUnit(infantryFromArea, GetUnitByName("Trench_obj1_resupplyArea_2_2"), false);
		});
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		// Checked before the phase branches. If this group arrives during objective 2, the
		// Objective_2 branch below also runs for it and adds its infantry to the squad again.
		if (reinforcementGroup.name == "G_player1_obj2_Reinforcement_1")
		{
			obj2ReinforcementReceived = true;
			//Start command

			if (objState == ObjectiveState.Objective_2)
			{
				HandleSecondObjectiveReinforcement(reinforcementGroup);
			}
		}

		if (objState == ObjectiveState.Objective_1)
		{
			// The first objective-1 reinforcement adds its vehicles to the combat group and sends
			// its infantry into trench 2_1.
			if (reinforcementGroup.name == "G_player1_obj1_Reinforcement_1")
			{
				//first spawn is 6 km blocking tanks
				SeparateUnitsToControlGroups(reinforcementGroup.units, null, player1AllCombatVehicles, null, null);

				LoadUnitsIntoUnit(reinforcementGroup.units.Where(u => u.IsInfantry()).ToList(), GetUnitByName("Trench_obj1_resupplyArea_2_1"), false);
			}
			else if (reinforcementGroup.name == "G_player1_obj1_Reinforcement_2")
			{
				//second spawn is 1 km attacking tanks + rifle squad to back up mortar
				SeparateUnitsToControlGroups(reinforcementGroup.units, player1_obj1_forestInfantry, player1AllCombatVehicles, null, null);

				// Units just added to the forest group that are not mortar or sniper are pulled
				// back out and sent to trench 1_4, leaving the group with mortar and sniper units
				// only.
				List<ServerUnit> supportSection = new List<ServerUnit>(player1_obj1_forestInfantry.units.Where(u => u.prototype != fin_mortar && u.prototype != fin_sniper).ToList());
				player1_obj1_forestInfantry.RemoveUnits(supportSection);

				LoadUnitsIntoUnit(supportSection, GetUnitByName("Trench_obj1_resupplyArea_1_4"), false);
			}
		}
		else if (objState == ObjectiveState.Objective_2)
		{
			// Any other group arriving in objective 2 reinforces the squad.
			SeparateUnitsToControlGroups(reinforcementGroup.units, player1_obj2_infantrySquad, null, null, null);
			AddMedkitUsers(player1_obj2_infantrySquad.units);
		}
		else if (objState == ObjectiveState.Objective_3)
		{
			// The nested delays fix the order: hatches open and passengers unload first, crews
			// unload 2 later, and sorting into groups happens 1 after that.
			OpenHatches(reinforcementGroup.units);
			UnloadPassengers(reinforcementGroup.units, false);

			DelayCall(2, delegate ()
			{
				UnloadCrewFromTransporters(reinforcementGroup.units, false);

				DelayCall(1, delegate ()
				{
					SeparateUnitsToControlGroups(reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);

					AddMedkitUsers(player1AllInfantry.units);

					// Grenade target prototypes are registered before grenadiers are assigned from
					// the freshly sorted infantry.
					List<UnitPrototype> grenadeTargets = new List<UnitPrototype>();
					grenadeTargets.Add(su_bt7);
					grenadeTargets.Add(su_t26);
					grenadeTargets.Add(kv_1);
					AddGrenadeTargetPrototype(grenadeTargets);
					AddGrenadiers(player1AllInfantry.units);

					OBJ3_MoveToFirstBunkers();
				});
			});
		}
	}

	/// <summary>
	/// tmg is a snapshot of player1All plus the supply units, taken when this method is called. The
	/// route runs moveTo_16, 17, 18 and 19, then the infantry alone go on to 20 and 21, and the
	/// rescue operation starts from there.
	/// </summary>
	void OBJ3_MoveToFirstBunkers()
	{
		List<ServerUnit> tmg = new List<ServerUnit>(player1All.units);
		tmg.AddRange(player1AllSupply.units);
        AttackMoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_16"), 6, false, null, delegate //CenterLocation
        {
			AttackMoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_17"), 6, false, null, delegate //LeftLocation
			{
				AttackMoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_18"), 6, false, null, delegate //RightLocation
				{
					AttackMoveToPoint(tmg, GetLocation("L_autoTest_moveTo_19").position, false, null, delegate //ReturnLocation
					{
                        AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_20").position, false, null, delegate //Baseline
                        {
							AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_21").position, false, null, delegate
							{
								InitRescueOperaton();
							}, 20);
						}, 20);
					}, 20);
				}, 30);
			}, 15);
		}, 20);
	}

	/// <summary>
	/// Takes the last eight entries of player1AllInfantry by position, so the list must hold at
	/// least eight units or the List indexer throws. For example, with 20 units, index 19 is the
	/// repair crew, 18 the tow driver, 17 and 16 the tank 1 crew, 15 and 14 the tank 2 crew, and 13
	/// and 12 the tank 3 crew.
	/// </summary>
	void InitRescueOperaton()
	{
		ServerUnit rescueVehicle = GetUnitByName("SU_Recovery_Voroshilovets_autoTest_rescue");
		ServerUnit repairVehicle = GetUnitByName("SU_repair_autoTest_repair");
		ServerUnit repairCrew = player1AllInfantry.units[player1AllInfantry.units.Count - 1];
		ServerUnit towTruckDriver = player1AllInfantry.units[player1AllInfantry.units.Count - 2];
		ServerUnit tank1Crewman1 = player1AllInfantry.units[player1AllInfantry.units.Count - 3];
		ServerUnit tank1Crewman2 = player1AllInfantry.units[player1AllInfantry.units.Count - 4];
		ServerUnit tank2Crewman1 = player1AllInfantry.units[player1AllInfantry.units.Count - 5];
		ServerUnit tank2Crewman2 = player1AllInfantry.units[player1AllInfantry.units.Count - 6];
		ServerUnit tank3Crewman1 = player1AllInfantry.units[player1AllInfantry.units.Count - 7];
		ServerUnit tank3Crewman2 = player1AllInfantry.units[player1AllInfantry.units.Count - 8];

		// Crew go into the repair and rescue vehicles first, then into the three tanks below.
		LoadUnitIntoUnit(repairCrew, repairVehicle, false);
		LoadUnitIntoUnit(towTruckDriver, rescueVehicle, false);
		
		List<ServerUnit> repairableTanks = new List<ServerUnit>();

		repairableTanks.Add(tank1Crewman1);
		repairableTanks.Add(tank1Crewman2);

		LoadUnitsIntoUnit(repairableTanks, GetUnitByName("SU_T-26_model33_autoTest_rescue_1"), false);

		// A new list is built for each tank instead of clearing the old one, so the list already
		// passed to LoadUnitsIntoUnit is left unchanged.
		repairableTanks = new List<ServerUnit>();

		repairableTanks.Add(tank2Crewman1);
		repairableTanks.Add(tank2Crewman2);

		LoadUnitsIntoUnit(repairableTanks, GetUnitByName("SU_BT7M_autoTest_rescue_2"), false);

		repairableTanks = new List<ServerUnit>();

		repairableTanks.Add(tank3Crewman1);
		repairableTanks.Add(tank3Crewman2);

		LoadUnitsIntoUnit(repairableTanks, GetUnitByName("SU_T-26_model33_autoTest_rescue_3"), false);

		// After 20, the three crewed tanks join the combat and all groups. The repair vehicle then
		// queues a repair on the rescue vehicle, followed by repairs on tanks 1 and 2 only.
		DelayCall(20, delegate ()
		{
			List<ServerUnit> repairableGroup = new List<ServerUnit>
			{
				GetUnitByName("SU_T-26_model33_autoTest_rescue_1"),
				GetUnitByName("SU_BT7M_autoTest_rescue_2"),
				GetUnitByName("SU_T-26_model33_autoTest_rescue_3")
			};

			SeparateUnitsToControlGroups(repairableGroup, null, player1AllCombatVehicles, null, player1All);

			UnitCommand rescueMoveRepairVehicle = new UnitCommand(UnitCommandType.Repair);
			rescueMoveRepairVehicle.targetUnit = rescueVehicle;

			UnitCommand rescue1RepairVehicle = new UnitCommand(UnitCommandType.Repair);
			rescue1RepairVehicle.targetUnit = GetUnitByName("SU_T-26_model33_autoTest_rescue_1");

			UnitCommand rescue2RepairVehicle = new UnitCommand(UnitCommandType.Repair);
			rescue2RepairVehicle.targetUnit = GetUnitByName("SU_BT7M_autoTest_rescue_2");

			AddTestCommand(repairVehicle, rescueMoveRepairVehicle, false);
			AddTestCommand(repairVehicle, rescue1RepairVehicle, true);
			AddTestCommand(repairVehicle, rescue2RepairVehicle, true);

			DelayCall(45, delegate ()
			{
				// After 45 more, the repair vehicle moves to moveTo_28. Fifteen later it receives
				// a KV-1 repair passed with false, unlike the queued repairs above.
				MoveToPoint(repairVehicle, GetLocation("L_autoTest_moveTo_28").position, false);

				DelayCall(15, delegate ()
				{
					UnitCommand rescue4RepairVehicle = new UnitCommand(UnitCommandType.Repair);
					rescue4RepairVehicle.targetUnit = GetUnitByName("SU_KV-1_autoTest_rescue_4");
					AddTestCommand(repairVehicle, rescue4RepairVehicle, false);
				});

				//Add rescue down command
				UnitCommand towCommand1 = new UnitCommand(UnitCommandType.RequestRescueTow);
				towCommand1.targetUnit = GetUnitByName("SU_T-26_model33_autoTest_rescue_1");
				UnitCommand moveToPoint1 = new UnitCommand(UnitCommandType.MoveToPoint);
				moveToPoint1.targetPoint = GetLocation("L_autoTest_moveTo_22").position;
				UnitCommand unTow1 = new UnitCommand(UnitCommandType.RescueUnTow);

				UnitCommand towCommand2 = new UnitCommand(UnitCommandType.RequestRescueTow);
				towCommand2.targetUnit = GetUnitByName("SU_BT7M_autoTest_rescue_2");
				UnitCommand moveToPoint2 = new UnitCommand(UnitCommandType.MoveToPoint);
				moveToPoint2.targetPoint = GetLocation("L_autoTest_moveTo_22").position;
				UnitCommand unTow2 = new UnitCommand(UnitCommandType.RescueUnTow);

				UnitCommand towCommand3 = new UnitCommand(UnitCommandType.RequestRescueTow);
				towCommand3.targetUnit = GetUnitByName("SU_T-26_model33_autoTest_rescue_3");
				UnitCommand moveToPoint3 = new UnitCommand(UnitCommandType.MoveToPoint);
				moveToPoint3.targetPoint = GetLocation("L_autoTest_moveTo_22").position;
				UnitCommand unTow3 = new UnitCommand(UnitCommandType.RescueUnTow);

				// The rescue vehicle gets nine commands: a tow, a move to moveTo_22 and an untow
				// for each tank in turn. Only the first is passed false.
				AddTestCommand(rescueVehicle, towCommand1, false);
				AddTestCommand(rescueVehicle, moveToPoint1, true);
				AddTestCommand(rescueVehicle, unTow1, true);

				AddTestCommand(rescueVehicle, towCommand2, true);
				AddTestCommand(rescueVehicle, moveToPoint2, true);
				AddTestCommand(rescueVehicle, unTow2, true);

				AddTestCommand(rescueVehicle, towCommand3, true);
				AddTestCommand(rescueVehicle, moveToPoint3, true);
				AddTestCommand(rescueVehicle, unTow3, true);

				DelayCall(180, delegate
				{
					// After 180, vehicles are resupplied and the infantry and vehicles push on
					// toward the bunkers.
					StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units, true, true, 0.9f, 1f, 0.9f, 1f, null);
					EndRescueOperation();
				});
			});
		});
	}

	/// <summary>
	/// Infantry attack-move to moveTo_35 and clear visible mines, while vehicles follow to
	/// moveTo_23 15 later. Further progress comes from OnMarkerDestroyed.
	/// </summary>
	void EndRescueOperation()
	{
		AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_35").position, false, null, delegate
		{
			AttackVisibleMinesInRange(player1AllInfantry.units);
		});

		DelayCall(15, delegate ()
		{
			AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_23").position, false, null, null);
		});
    }

	/// <summary>
	/// Runs an infantry chain and a vehicle chain at the same time. Each chain sets its own flag on
	/// arrival and checks the other's. For example, if vehicles reach moveTo_29 first,
	/// vehiclesArrived becomes true but nothing else happens; when infantry later reach moveTo_33,
	/// they see that flag and launch the shared advance to moveTo_25.
	/// </summary>
	void StartEngagingOnSecondTarget()
	{
		AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_29").position, false, null, delegate
		{
			// Merges the objective 2 squad into player1AllInfantry and player1All once the
			// infantry reach moveTo_29.
			SeparateUnitsToControlGroups(player1_obj2_infantrySquad.units, player1AllInfantry, null, null, player1All);

			// Only rifle-subtype infantry advance to moveTo_32, while the whole infantry group
			// then clears mines there.
			AttackMoveToPoint(player1AllInfantry.units.Where(u => u.prototype.subtype == Subtype.Rifle).ToList(), GetLocation("L_autoTest_moveTo_32").position, false, null, delegate
			{
				AttackVisibleMinesInRange(player1AllInfantry.units);

				DelayCall(15, delegate ()
				{
					MoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_34").position, false, null, delegate
					{
						AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_33").position, false, null, delegate //infantry arrived
						{
							infantryArrived = true;

							if (vehiclesArrived)
							{
								//Objective 3 target - move to bunker searching points
								AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_25").position, false, null, delegate //infantry arrived
								{
									// The search runs only if the left camp is still standing when
									// the infantry arrive.
									if (!obj3LeftCampDestroyed)
									{
										SearchOnLocation(player1AllInfantry.units, GetLocation("L_Autotest_Searchloc_1"));
									}
								}, 30);

								DelayCall(10, delegate ()
								{
									AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_25").position, false, null, null);
								});
							}
						}, 10);
					});
				});
			}, 10);
		}, 10);

		AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_24").position, false, null, delegate
		{
			AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_29").position, false, null, delegate
			{
				vehiclesArrived = true;

				if (infantryArrived)
				{
					//Objective 3 target - move to bunker searching points
					AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_25").position, false, null, delegate //infantry arrived
					{
						if (!obj3LeftCampDestroyed)
						{
							SearchOnLocation(player1AllInfantry.units, GetLocation("L_Autotest_Searchloc_1"));
						}
					}, 30);

					DelayCall(10, delegate ()
					{
						AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_25").position, false, null, null);
					});
				}
			}, 15);

		}, 30);
	}

	/// <summary>
	/// Set by OnMarkerDestroyed and read inside completion delegates, so a search is skipped for a
	/// camp destroyed while units were still moving.
	/// </summary>
	bool obj3LeftCampDestroyed = false;
	bool obj3RightCampDestroyed = false;

	/// <summary>
	/// Never reset, so the advance to moveTo_25 is launched by whichever chain arrives second.
	/// </summary>
	bool infantryArrived = false;
	bool vehiclesArrived = false;

	/// <summary>
	/// Acts only in objective 3. A destroyed marker is identified by comparing its position with
	/// location positions using Unity's Vector3 equality, which allows only very small differences.
	/// </summary>
	internal override void OnMarkerDestroyed(Marker marker)
	{
		if (objState == ObjectiveState.Objective_3)
		{
			if (marker.position == GetLocation("L_obj3_leftBunker").position)
			{
				//Assign KV-1 crew for rescue vehicle !!!THIS IS WRONG LOCATION, BUT KV-1 DOESN'T HAVE BUILDING AVAILABLE THAT IS IN WORKING CONDITION!!!!
				ServerUnit tank1Crewman1 = player1AllInfantry.units[player1AllInfantry.units.Count - 1];
				// Uses the same tail-index scheme as InitRescueOperaton, so the last two infantry
				// units become the KV-1 crew and the list needs at least two entries.
				ServerUnit tank1Crewman2 = player1AllInfantry.units[player1AllInfantry.units.Count - 2];

                List<ServerUnit> tanktransport = new List<ServerUnit>();
				tanktransport.Add(tank1Crewman1);
				tanktransport.Add(tank1Crewman2);

				LoadUnitsIntoUnit(tanktransport, GetUnitByName("SU_KV-1_autoTest_rescue_4"), false);

				//Call rescue down!
				ServerUnit rescueVehicle = GetUnitByName("SU_Recovery_Voroshilovets_autoTest_rescue");

				// The rescue vehicle tows the KV-1 to moveTo_30 and releases it, queued as one
				// tow, move and untow sequence.
				UnitCommand towCommand = new UnitCommand(UnitCommandType.RequestRescueTow);
				towCommand.targetUnit = GetUnitByName("SU_KV-1_autoTest_rescue_4");
				UnitCommand moveToPoint = new UnitCommand(UnitCommandType.MoveToPoint);
				moveToPoint.targetPoint = GetLocation("L_autoTest_moveTo_30").position;
				UnitCommand unTow = new UnitCommand(UnitCommandType.RescueUnTow);

				AddTestCommand(rescueVehicle, towCommand, false);
				AddTestCommand(rescueVehicle, moveToPoint, true);
				AddTestCommand(rescueVehicle, unTow, true);

				DelayCall(45, delegate ()
				{
					// After 45, the KV-1 joins the combat and all groups and is resupplied with
					// the others. StartEngagingOnSecondTarget starts 45 after that.
					SeparateUnitsToControlGroups(new List<ServerUnit>() { GetUnitByName("SU_KV-1_autoTest_rescue_4") }, null, player1AllCombatVehicles, null, player1All);
					StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units, true, true, 0.9f, 1f, 0.9f, 1f, null);

					DelayCall(45, StartEngagingOnSecondTarget);
				});
			}
			else if (marker.position == GetLocation("L_obj3_leftTarget").position)
			{
				// After the left target falls, vehicles and infantry move together to moveTo_26
				// and moveTo_27. They then search the right camp's location if it has not been
				// destroyed yet.
				obj3LeftCampDestroyed = true;

				//Move all vehicles to second first infantry location and infantry to search points

				List<ServerUnit> secondLocationGroup = new List<ServerUnit>();
				secondLocationGroup.AddRange(player1AllCombatVehicles.units);
				secondLocationGroup.AddRange(player1AllInfantry.units);
				AttackMoveToPoint(secondLocationGroup, GetLocation("L_autoTest_moveTo_26").position, false, null, delegate
				{
					AttackMoveToPoint(secondLocationGroup, GetLocation("L_autoTest_moveTo_27").position, false, null, delegate
					{
						if (!obj3RightCampDestroyed)
						{
							//Objective 3 target - move to bunker searching points
							SearchOnLocation(player1AllInfantry.units, GetLocation("L_Autotest_Searchloc_2"));
						}
					}, 30);
				}, 30);
			}
			else if (marker.position == GetLocation("L_obj3_rightTarget").position)
			{
				// Only records the kill. The flag suppresses the search at moveTo_27 if this
				// happens first.
				obj3RightCampDestroyed = true;
			}
		}
	}

	/// <summary>
	/// Once ignoredWarningsLeft reaches 0, a warning at either attack-prepare position moves the
	/// vehicles and forest infantry to the matching flank. Warnings at other positions do nothing.
	/// </summary>
	internal override void OnMinimapMarkerOccured(MinimapWarningType type, Vector3 pos)
	{
		if (type == MinimapWarningType.Artillery && ignoredWarningsLeft > 0)
        {
			ignoredWarningsLeft--;
        }

		if (ignoredWarningsLeft == 0)
        {
			if (pos == GetLocation("L_obj1_rightAttackPrepare_1").position)
			{
				MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_obj1_RightTank"), 2, false, null, null);
				MoveToPointWithFormation(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_obj1_RightInfantry"), 2, false, null, null);
			}
			else if (pos == GetLocation("L_obj1_leftAttackPrepare_1").position)
			{
				MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_obj1_LeftTank"), 6, false, null, null);
				MoveToPointWithFormation(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_obj1_LeftInfantry"), 2, false, null, null);
			}
        }
	}
}
