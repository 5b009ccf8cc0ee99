/*
 * Runs a scripted, automated playthrough of the SU04 mission for one player, using MissionTest
 * callbacks. The core group is fetched one frame after server start and sorted into infantry,
 * combat vehicle, support and all-combat groups, with a supply operation running. Later groups
 * walk to the centre of player1All and are merged into the same groups. Objective creation sets
 * objState, which the marker handlers read to choose the flank that both infantry and vehicles
 * attack. For the sixth objective, marker destructions advance an attack-move chain through
 * L_obj6a, L_obj6b and L_obj6c, and flags decide whether infantry search an area on arrival.
 */
using System.Linq;
using System.Collections.Generic;

public class SU04Test : MissionTest
{
    /// <summary>
    /// Set only by OnObjectiveCreated, with one value for each of SU04_Obj1 to SU04_Obj6. It stays
    /// at Start until the first objective is created.
    /// </summary>
    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4,
        Objective5,
        Objective6
    }

    TestControlGroup player1CombatVehicles;
	TestControlGroup player1Infantry;
	TestControlGroup player1All;
	TestControlGroup player1Support;
	ObjectiveState objState;

	/// <summary>
	/// Public prototypes set from outside the class; all six are registered as grenade targets when
	/// SU04_Obj1 is created.
	/// </summary>
	public UnitPrototype ge_pzivg;
	public UnitPrototype ge_tiger;
	public UnitPrototype ge_pziiim;
	public UnitPrototype ge_panther;
	public UnitPrototype ge_pzivd;
	public UnitPrototype ge_ferdinand;

	/// <summary>
	/// Set when the marker at L_obj6a, L_obj6b or L_obj6c is destroyed. Arrival callbacks check
	/// them so that infantry skip a search once the next marker is gone.
	/// </summary>
	bool obj6firstMarkerDestroyed = false;
	bool obj6secondMarkerDestroyed = false;
	bool obj6thirdMarkerDestroyed = false;

	/// <summary>
	/// Location names that send the attack to the left, middle or right flank when a marker is
	/// created inside them during Objective1 to Objective3.
	/// </summary>
	private List<string> leftAttackLocationNames = new List<string> { "L_obj1_2", "L_obj2_1" };
	private List<string> middleAttackLocationNames = new List<string> { "L_obj1_3", "L_obj2_3", "L_obj3_1" };
	private List<string> righttackLocationNames = new List<string> { "L_obj1_1", "L_obj2_2", "L_obj3_2", "L_obj4_1" };

	void InitControlGroups()
    {
		player1CombatVehicles = CreateTestControlGroup();
		player1Infantry = CreateTestControlGroup();
		player1Support = CreateTestControlGroup();
		player1All = CreateTestControlGroup();
	}

	/// <summary>
	/// The groups are created at once. The core group lookup waits one frame, and sorting waits a
	/// further second after unloading and opening hatches.
	/// </summary>
	protected override void OnServerStart()
	{
		InitControlGroups();

		DelayCallNextFrame(delegate () {
			UnitGroup reinforcementGroup = GetUnitGroup("G_player1_Core");

			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			DelayCall(1.0f, delegate () {
				List<ServerUnit> units_ = reinforcementGroup.units;
				TestControlGroup infantryGroup_ = player1Infantry;
				TestControlGroup combatVehicleGroup_ = player1CombatVehicles;
				TestControlGroup supplyGroup_ = player1Support;
				TestControlGroup allCombatGroup_ = player1All;

				// The tank slot is passed null, so tanks reach a group only through the combat
				// vehicle filter.
				SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, null, supplyGroup_, allCombatGroup_);

				AddGrenadiers(player1Infantry.units);
				// Support units resupply the combat vehicles using the 0.8 and 0.9 values, the
				// same values used when HandleFrontReinforcement restarts the operation.
				StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.8f, 0.9f, 0.8f, 0.9f);
			});
		});
	}


	/// <summary>
	/// Adds units from the list to each non-null target group. Infantry also become medkit users,
	/// and the all-combat group gets combat vehicles and infantry but not support units or a
	/// separate tank selection. A unit can end up in several groups at once.
	/// </summary>
	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup tankGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
		if (infantryGroup != null)
		{
			infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
			AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
		}

		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
		}

		if (tankGroup != null)
		{
			tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
		}

		if (supplyGroup != null)
		{
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, true, false));
		}

		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}

	/// <summary>
	/// Each name match sets objState; Obj1 also registers grenade targets, and Obj6 also starts the
	/// attack chain.
	/// </summary>
	internal override void OnObjectiveCreated(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "SU04_Obj1")
		{
			objState = ObjectiveState.Objective1;

			List<UnitPrototype> grenadeTargetPrototypes = new List<UnitPrototype>();
			grenadeTargetPrototypes.Add(ge_pziiim);//von hartmann
			grenadeTargetPrototypes.Add(ge_pzivg);//Mark IV
			grenadeTargetPrototypes.Add(ge_panther);//Panther
			grenadeTargetPrototypes.Add(ge_tiger);//Tiger/ Sturm tiger
			grenadeTargetPrototypes.Add(ge_pzivd);//Elephant
			grenadeTargetPrototypes.Add(ge_ferdinand);//Elefant does give grenade points
			AddGrenadeTargetPrototype(grenadeTargetPrototypes);
		}

		if (objName == "SU04_Obj2")
		{
			objState = ObjectiveState.Objective2;
		}
		if (objName == "SU04_Obj3")
		{
			objState = ObjectiveState.Objective3;
		}
		if (objName == "SU04_Obj4")
		{
			objState = ObjectiveState.Objective4;
		}
		if (objName == "SU04_Obj5")
		{
			objState = ObjectiveState.Objective5;
		}
		if (objName == "SU04_Obj6")
		{
			objState = ObjectiveState.Objective6;

			// The trailing 30f argument is passed through to AttackMoveToPoint. On arrival,
			// infantry search searchLoc_3 unless the L_obj6a marker has already been destroyed.
			AttackMoveToPoint(player1All.units, GetLocation("L_obj6a").position, false, null, delegate (UnitGroup a) {
				if (!obj6firstMarkerDestroyed)
				{
					SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_3"));
				}
			}, 30f);
		}
	}

	/// <summary>
	/// Groups that arrive before Objective2 send only their infantry; later groups send every unit.
	/// </summary>
	void HandleFrontReinforcement(UnitGroup reinforcementGroup)
	{
		if (objState == ObjectiveState.Objective1 || objState == ObjectiveState.Start)
		{
			// The centre of player1All is computed when each MoveToPoint is issued. The second
			// move therefore targets the centre as it stands after the first arrival, following a
			// force that may have moved on.
			MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup a)
			{
				MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup b)
				{
					List<ServerUnit> units_ = reinforcementGroup.units;
					TestControlGroup infantryGroup_ = player1Infantry;
					TestControlGroup allCombatGroup_ = player1All;

					// Only the infantry and all-combat slots are filled, so vehicles in an early
					// group are not added to any group here.
					SeparateUnitsToControlGroups(units_, infantryGroup_, null, null, null, allCombatGroup_);

					AddGrenadiers(player1Infantry.units);
				});
			});
		}
		else
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			DelayCall(1.0f, delegate () {
				// One second after unloading, towed anti-tank and AA units get an UnloadAllUnit
				// command; a second later the whole group moves.
				AddTestCommand(reinforcementGroup.units.Where(u => u.prototype.subtype == Subtype.TowedAntiTank || u.prototype.subtype == Subtype.AA).ToList(), new UnitCommand(UnitCommandType.UnloadAllUnit));

				DelayCall(1.0f, delegate () {
					MoveToPoint(reinforcementGroup.units, GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup a)
					{
						MoveToPoint(reinforcementGroup.units, GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup b)
						{
							List<ServerUnit> units_ = reinforcementGroup.units;
							TestControlGroup infantryGroup_ = player1Infantry;
							TestControlGroup combatVehicleGroup_ = player1CombatVehicles;
							TestControlGroup supplyGroup_ = player1Support;
							TestControlGroup allCombatGroup_ = player1All;

							SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, null, supplyGroup_, allCombatGroup_);

							AddGrenadiers(player1Infantry.units);
							// The running supply operation is stopped and restarted so that it
							// covers the groups as they stand after this sort.
							StopAllSupplyOperations();
							StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.8f, 0.9f, 0.8f, 0.9f);
						});
					});
				});
			});
		}
	}

	internal override void OnMarkerCreated(Marker marker)
	{
		// Objective1 to Objective3 choose a flank from the location lists, Objective4 reacts only
		// to L_obj4_1, and in any other state new markers are ignored.
		if (objState == ObjectiveState.Objective1 || objState == ObjectiveState.Objective2 || objState == ObjectiveState.Objective3)
		{
			// The location search runs one frame later. It walks every location that contains the
			// marker, in the order the collection yields them, skips those not in any list, and
			// stops at the first listed one. That match sends infantry and vehicles to that
			// flank's two points.
			DelayCallNextFrame(() =>
			{
				foreach (Location location in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
				{
					if (location.IsInLocation(marker.position))
					{
						if (leftAttackLocationNames.Contains(location.locationName))
						{
							AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_left_infantry"), 6, false);
							AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_left_tanks"), 6, false);
							break;
						}
						else if (middleAttackLocationNames.Contains(location.locationName))
						{
							AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_middle_infantry"), 6, false);
							AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_middle_tanks"), 6, false);
							break;
						}
						else if (righttackLocationNames.Contains(location.locationName))
						{
							AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_right_infantry"), 6, false);
							AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_right_tanks"), 6, false);
							break;
						}
					}
				}
			});
		}
		else if (objState == ObjectiveState.Objective4)
		{
			if (GetLocation("L_obj4_1").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_right_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_right_tanks"), 6, false);
			}
		}
	}

	internal override void OnMarkerDestroyed(Marker marker)
	{
		// Destroyed markers redirect the attack. In Objective3 the L_obj3_2 marker sends the force
		// left; in Objective4, L_obj4_1 sends it left and L_obj4_2 sends it to the middle.
		if (objState == ObjectiveState.Objective3)
		{
			if (GetLocation("L_obj3_2").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_left_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_left_tanks"), 6, false);
			}
		}
		else if (objState == ObjectiveState.Objective4)
		{
			if (GetLocation("L_obj4_1").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_left_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_left_tanks"), 6, false);
			}
			else if (GetLocation("L_obj4_2").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_middle_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_middle_tanks"), 6, false);
			}
		}
		else if (objState == ObjectiveState.Objective6)
		{
			// Each destroyed obj6 marker sets its flag and pushes player1All on to the next one.
			// Infantry search on arrival only while that next marker still stands.
			if (GetLocation("L_obj6a").IsInLocation(marker.position))
			{
				obj6firstMarkerDestroyed = true;

				AttackMoveToPoint(player1All.units, GetLocation("L_obj6b").position, false, null, delegate (UnitGroup a) {
					if (!obj6secondMarkerDestroyed)
					{
						SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_1"));
					}
				}, 30f);
			}
			else if (GetLocation("L_obj6b").IsInLocation(marker.position))
			{
				obj6secondMarkerDestroyed = true;

				AttackMoveToPoint(player1All.units, GetLocation("L_obj6c").position, false, null, delegate (UnitGroup a) {
					if (!obj6thirdMarkerDestroyed)
					{
						SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_2"));
					}
				}, 30f);
			}
			else if (GetLocation("L_obj6c").IsInLocation(marker.position))
			{
				// The last marker only sets its flag, which cancels the pending search at
				// searchLoc_2.
				obj6thirdMarkerDestroyed = true;
			}
		}
	}

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
		// Contains is case-sensitive, so only names with a lowercase "reinf" take this path; every
		// other group goes to HandleFrontReinforcement.
		if (reinforcementGroup.name.Contains("reinf"))
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			DelayCall(1.0f, delegate () {
				// Unlike HandleFrontReinforcement, this path makes a single move to the centre of
				// player1All before sorting.
				MoveToPoint(reinforcementGroup.units, GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup a)
				{
					List<ServerUnit> units_ = reinforcementGroup.units;
					TestControlGroup infantryGroup_ = player1Infantry;
					TestControlGroup combatVehicleGroup_ = player1CombatVehicles;
					TestControlGroup supplyGroup_ = player1Support;
					TestControlGroup allCombatGroup_ = player1All;

					SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, null, supplyGroup_, allCombatGroup_);

					AddGrenadiers(player1Infantry.units);
				});
			});
		}
		else
        {
			HandleFrontReinforcement(reinforcementGroup);
        }
    }
}
