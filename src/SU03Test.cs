/*
 * Runs a scripted, automated playthrough of the SU03 mission for one player, using MissionTest
 * callbacks. Unit groups that arrive are matched by name, sorted into lasting TestControlGroups
 * and sent through chains of moves, waits and attacks, where each completion callback starts the
 * next step. Objective creation and destruction advance objState, and OnMarkerDestroyed reacts
 * only while that state is Objective3 or Objective4. The obj4Marker flags are written by marker
 * events and read by delayed callbacks in the reinforcement and marker handlers, which use them to
 * decide whether infantry still need to search an area.
 */
using System.Collections.Generic;

public class SU03Test : MissionTest
{
    /// <summary>
    /// Mission phase as tracked by the objective handlers. It starts at Start, the default value.
    /// It moves to Objective1 or Objective3 when SU03_Obj1 or SU03_Obj3 is created, to Objective2
    /// twenty seconds after SU03_Obj1 is destroyed, and to Objective4 when SU03_Obj3 is destroyed.
    /// </summary>
    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4
    }

	/// <summary>
	/// The south and north groups hold the two starter forces until SU03_Obj1 falls. Their units
	/// are then merged into player1Infantry, player1CombatVehicles and player1All, and the three
	/// groups are disbanded.
	/// </summary>
	TestControlGroup player1SouthAll;
	TestControlGroup player1SouthInfantry;
	TestControlGroup player1NorthAll;
	TestControlGroup player1All;
	TestControlGroup player1Infantry;
	TestControlGroup player1CombatVehicles;
	TestControlGroup player1Supply;

	/// <summary>
	/// Set on the first air support callback so that only one bomber strike is called.
	/// </summary>
	bool bombersSent = false;
	/// <summary>
	/// Becomes true the first time a marker appears inside L_obj4_hall1_1 and is never reset. It
	/// unlocks the hallway branch of OnMarkerDestroyed.
	/// </summary>
	bool hallMarkersCreated = false;
	/// <summary>
	/// Each flag records that the hallway marker at the matching location was destroyed. Delayed
	/// search callbacks check the next flag in line and skip their search once that marker is gone.
	/// </summary>
	bool obj4Marker1Destroyed = false;
	bool obj4Marker2Destroyed = false;
	bool obj4Marker3Destroyed = false;
	bool obj4Marker4Destroyed = false;
	/// <summary>
	/// Public prototypes set from outside the class and used here only as grenade target
	/// prototypes.
	/// </summary>
	public UnitPrototype pzivd;
 	public UnitPrototype pzivg;
	public UnitPrototype pziiibunker;
	ObjectiveState objState;

	/// <summary>
	/// Must run before any reinforcement arrives, because every handler adds units to these groups;
	/// OnServerStart calls it first.
	/// </summary>
	void InitControlGroups()
    {
		player1SouthAll = CreateTestControlGroup();
		player1SouthInfantry = CreateTestControlGroup();
		player1NorthAll = CreateTestControlGroup();
		player1All = CreateTestControlGroup();
		player1Infantry = CreateTestControlGroup();
		player1CombatVehicles = CreateTestControlGroup();
		player1Supply = CreateTestControlGroup();
	}

	/// <summary>
	/// Copies units from the list into whichever target groups are non-null. Infantry also become
	/// medkit users, and the all-combat group gets both combat vehicles and infantry but not
	/// support units. A unit can therefore sit in two groups at once; for example, an infantry
	/// squad passed with both an infantry group and an all-combat group lands in each. Both vehicle
	/// branches use the same filter flags, so the vehicle group and the all-combat group receive
	/// the same vehicles.
	/// </summary>
	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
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
		if (supplyGroup != null)
		{
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, false, false));
		}
		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}

	protected override void OnServerStart()
	{
		InitControlGroups();
	}

	/// <summary>
	/// Names are compared exactly, and each branch checks a different name, so at most one branch
	/// runs for an arriving group. A group with any other name is ignored.
	/// </summary>
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_leftStarter_infantry")
		{
			List<ServerUnit> units_ = reinforcementGroup.units;
			TestControlGroup infantryGroup_ = player1SouthInfantry;
			TestControlGroup allCombatGroup_ = player1SouthAll;

			// The left starter is split only into south infantry and south all; no vehicle or
			// supply group is passed.
			SeparateUnitsToControlGroups(units_, infantryGroup_, null, null, allCombatGroup_);

			// The infantry walk to the first point; twenty seconds after they arrive, the whole
			// south force attack-moves to moveTo_2.
			MoveToPoint(player1SouthInfantry.units, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate (UnitGroup a)
			{
				DelayCall(20.0f, delegate ()
				{
					AttackMoveToPoint(player1SouthAll.units, GetLocation("L_autoTest_moveTo_2").position, false);
				});
			});
		}

		if (reinforcementGroup.name == "G_player1_rightStarter_infantry")
		{
			List<ServerUnit> units_ = reinforcementGroup.units;
			TestControlGroup infantryGroup_ = null;
			TestControlGroup combatVehicleGroup_ = null;
			TestControlGroup supplyGroup_ = null;
			TestControlGroup allCombatGroup_ = player1NorthAll;

			SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, supplyGroup_, allCombatGroup_);

			// Grenadiers are assigned from the north force, and the bunker prototype is the only
			// grenade target at this stage.
			AddGrenadiers(player1NorthAll.units);
			List<UnitPrototype> grenadeTargetPrototypes = new List<UnitPrototype>();
			grenadeTargetPrototypes.Add(pziiibunker);//, von hartmann
			AddGrenadeTargetPrototype(grenadeTargetPrototypes);

			// The attack-move to moveTo_2 starts only after the force reaches moveTo_16.
			AttackMoveToPoint(player1NorthAll.units, GetLocation("L_autoTest_moveTo_16").position, false, null, delegate (UnitGroup a)
			{
				AttackMoveToPoint(player1NorthAll.units, GetLocation("L_autoTest_moveTo_2").position, false);
			});
		}

		if (reinforcementGroup.name == "G_player1_Core")
		{
			// Passengers are unloaded and hatches opened at once, towed units are unhitched one
			// frame later, and sorting waits a further second. The groups receive whatever units
			// the core group lists at that point.
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);
			DelayCallNextFrame(delegate () {
				UnHitchTowedUnits(reinforcementGroup.units, false);
				DelayCall(1.0f, delegate () {
					List<ServerUnit> units_ = reinforcementGroup.units;
					TestControlGroup infantryGroup_ = player1Infantry;
					TestControlGroup combatVehicleGroup_ = player1CombatVehicles;
					TestControlGroup supplyGroup_ = player1Supply;
					TestControlGroup allCombatGroup_ = player1All;

					SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, supplyGroup_, allCombatGroup_);

					// Infantry first attack visible mines in range; ten seconds later the whole
					// force attack-moves in formation to moveTo_2.
					AttackVisibleMinesInRange(player1Infantry.units);

					DelayCall(10.0f, delegate ()
					{
						AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate (UnitGroup a)
						{
							// Forty seconds after the force arrives at moveTo_2, supply units go
							// to moveTo_2 and then moveTo_5, while the combat force heads straight
							// to moveTo_5.
							DelayCall(40.0f, delegate ()
							{
								MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup b)
								{
									MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_5").position, false);
								});
								MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_5").position, false, null, delegate (UnitGroup c)
								{
								// Thirty seconds after the combat force reaches moveTo_5,
								// grenadiers are refreshed with three target prototypes and the
								// force attack-moves to moveTo_6.
								DelayCall(30.0f, delegate ()
								{
									AddGrenadiers(player1Infantry.units);
									List<UnitPrototype> grenadeTargetPrototypes = new List<UnitPrototype>();
									grenadeTargetPrototypes.Add(pziiibunker);//, von hartmann
									grenadeTargetPrototypes.Add(pzivd);//,elephant
									grenadeTargetPrototypes.Add(pzivg);//,Mark IV
									AddGrenadeTargetPrototype(grenadeTargetPrototypes);

										AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_6").position, false);
									});
								});
							});
						});
					});
				});
			});
		}

		if (reinforcementGroup.name == "G_player1_Reinforcement_1")
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			// This group walks as a whole to moveTo_2 and then moveTo_5, and is sorted twenty
			// seconds after the second arrival.
			DelayCall(1.0f, delegate () {
				MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup a)
				{
					MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_5").position, false, null, delegate (UnitGroup b)
					{
						DelayCall(20.0f, delegate ()
						{
							List<ServerUnit> units_ = reinforcementGroup.units;
							TestControlGroup infantryGroup_ = player1Infantry;
							TestControlGroup combatVehicleGroup_ = player1CombatVehicles;
							TestControlGroup supplyGroup_ = player1Supply;
							TestControlGroup allCombatGroup_ = player1All;

							SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, supplyGroup_, allCombatGroup_);

							// The supply group resupplies the combat vehicles for 60.0f * 2 = 120
							// seconds, and then all supply operations are stopped.
							StartSupplyOperation(player1CombatVehicles.units, player1Supply.units, true, true, 0.2f, 0.6f, 0.2f, 0.6f);

							DelayCall(60.0f * 2, delegate ()
							{
								StopAllSupplyOperations();

								AddGrenadiers(player1Infantry.units);
								List<UnitPrototype> grenadeTargetPrototypes = new List<UnitPrototype>();
								grenadeTargetPrototypes.Add(pziiibunker);//, von hartmann
								grenadeTargetPrototypes.Add(pzivd);//,elephant
								grenadeTargetPrototypes.Add(pzivg);//,Mark IV
								AddGrenadeTargetPrototype(grenadeTargetPrototypes);

								AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_12").position, false, null, delegate (UnitGroup i)
								{
									DelayCall(20.0f, delegate ()
									{
									// Infantry search searchLoc_2 only if the first hallway marker
									// has not been destroyed by then.
									if (!obj4Marker1Destroyed)
									{
										SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_2"));
									}
									});
								});
							});
						});
					});
				});
			});
		}
	}

	/// <summary>
	/// Calls a heavy bomber strike at L_autoTest_HeavyBomber_1 whatever aircraft type, reserve or
	/// supply is reported, and only on the first call.
	/// </summary>
	internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
	{
		if (!bombersSent)
        {
			bombersSent = true;
			CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_HeavyBomber_1"));
		}
	}

	internal override void OnObjectiveDestroyed(Objective obj)
	{
		// Objectives are identified by the runtime type name of their logic object.
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "SU03_Obj1")
		{
			// Twenty seconds after SU03_Obj1 falls, the south and north forces are merged into the
			// main groups, the starter groups are disbanded and grenade targeting stops. The
			// merged force then attack-moves to moveTo_3 and, ten seconds after arriving, on to
			// moveTo_4.
			DelayCall(20.0f, delegate () {

				objState = ObjectiveState.Objective2;
				List<ServerUnit> units_ = player1SouthAll.units;
				TestControlGroup infantryGroup_ = player1Infantry;
				TestControlGroup combatVehicleGroup_ = player1CombatVehicles;
				TestControlGroup allCombatGroup_ = player1All;

				SeparateUnitsToControlGroups(units_, infantryGroup_, combatVehicleGroup_, null, allCombatGroup_);

				// The variables are reassigned, but by position player1Infantry still fills the
				// infantry slot and player1All the all-combat slot, so the north units are sorted
				// the same way as the south ones.
				units_ = player1NorthAll.units;
				allCombatGroup_ = player1Infantry;
				combatVehicleGroup_ = player1CombatVehicles;
				infantryGroup_ = player1All;

				SeparateUnitsToControlGroups(units_, allCombatGroup_, combatVehicleGroup_, null, infantryGroup_);

				// Disbanding comes after both sorts, because the sorts read the units of
				// player1SouthAll and player1NorthAll.
				DisbandTestControlGroup(player1SouthAll);
				DisbandTestControlGroup(player1SouthInfantry);
				DisbandTestControlGroup(player1NorthAll);

				StopGrenadeTargetSearch();

				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_3").position, false, null, delegate (UnitGroup a) {
					DelayCall(10.0f, delegate ()
					{
						AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_4").position, false);
					});
				});
			});
		}

		if (objName == "SU03_Obj3")
		{
			objState = ObjectiveState.Objective4;
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "SU03_Obj1")
		{
			objState = ObjectiveState.Objective1;
		}

		if (objName == "SU03_Obj3")
		{
			objState = ObjectiveState.Objective3;
		}
	}

	/// <summary>
	/// Only a marker whose position lies inside L_obj4_hall1_1 sets the flag; markers elsewhere are
	/// ignored.
	/// </summary>
	internal override void OnMarkerCreated(Marker marker)
	{
		//Oliko hall
		if (GetLocation("L_obj4_hall1_1").IsInLocation(marker.position))
        {
			hallMarkersCreated = true;
		};
	}
	
	internal override void OnMarkerDestroyed(Marker marker)
	{
		// Markers destroyed before SU03_Obj3 is created are ignored. In the else-if chain the
		// first location that contains the marker decides the action, so the hallway checks are
		// reached only for markers outside all five obj3 locations.
		if (objState == ObjectiveState.Objective3 || objState == ObjectiveState.Objective4)
		{
			//Marker 1. Move to left bank.
			if (GetLocation("L_obj3_rightBank").IsInLocation(marker.position))
            {
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_7").position, false, null, null);
			}

			//Marker 2. Move to right back.
			else if (GetLocation("L_obj3_rightBack").IsInLocation(marker.position))
            {
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_8").position, false, null, null);
			}

			//Marker 3. Move to left back ja enter hallway
			else if (GetLocation("L_obj3_leftBack").IsInLocation(marker.position))
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_9").position, false, null, null);
			}

			//Marker 4. Move to enter hallway or continue move to left back
			else if (GetLocation("L_obj3_leftBank").IsInLocation(marker.position))
			{
				// At the left bank, combat vehicles pull back in formation to moveTo_5, while
				// infantry stop grenade targeting and attack-move to moveTo_10.
				MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_5"), 4, false, null, null, 0.0f);

				StopGrenadeTargetSearch();
				AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_10").position, false);
			}

			//Enter hall way
			else if (GetLocation("L_obj3_enterHall").IsInLocation(marker.position))
			{
				MoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_5").position, false);
			}

			//Hallway markers
			else if (hallMarkersCreated)
			{
				//Move to next hallway marker
				if (GetLocation("L_obj4_hall1_1").IsInLocation(marker.position))
				{
					// The force attack-moves on to moveTo_13; twenty seconds after it arrives,
					// infantry search searchLoc_1 unless the second hallway marker is already
					// destroyed.
					obj4Marker1Destroyed = true;

					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_13").position, false, null, delegate (UnitGroup a) {
						DelayCall(20.0f, delegate ()
						{
						if (!obj4Marker2Destroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_1"));
							}
						});
					});
				}
				//Move to end
				else if (GetLocation("L_obj4_hall1_2").IsInLocation(marker.position))
				{
					// The same pattern runs one step further: the force goes to moveTo_14, and
					// infantry search searchLoc_3 only while the third marker still stands.
					obj4Marker2Destroyed = true;

					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_14").position, false, null, delegate (UnitGroup a) {
						DelayCall(20.0f, delegate ()
						{
						if (!obj4Marker3Destroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_3"));
							}
						});
					});
				}

				//Leave hallway
				else if (GetLocation("L_obj4_hall2_1").IsInLocation(marker.position))
                {
					// The force goes to moveTo_15, and infantry search searchLoc_4 only while the
					// fourth marker still stands.
					obj4Marker3Destroyed = true;

					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_15").position, false, null, delegate (UnitGroup a) {
						DelayCall(20.0f, delegate ()
						{
						if (!obj4Marker4Destroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_4"));
							}
						});
					});
				}
				else if (GetLocation("L_obj4_hall2_2").IsInLocation(marker.position))
				{
					// The last hallway marker only sets its flag, which cancels the pending search
					// of searchLoc_4.
					obj4Marker4Destroyed = true;
				}
			}
		}
	}
}
