/*
 * Scripted autotest for one mission that plays the player's side. When the server starts it looks
 * up named locations, groups and units. Each time an objective is created, it matches the
 * objective's logic type by name and queues unit orders, mostly through DelayCall timers. These
 * orders load infantry into the house, nest, guns and trenches, tow and untow guns, make attack
 * moves and call air strikes. The trench slot counters are shared by several objective handlers
 * and by ArrivedSouth, so which trench a unit gets depends on the order in which those handlers
 * ran.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AL06Test : MissionTest
{
	/// <summary>
	/// Prototypes are compared by reference. In ArrivedSouth only rifle and SMG units are placed as
	/// gun crews. In objective 6, bazooka units walk to bazookaCampLoc instead of entering a
	/// trench.
	/// </summary>
	public UnitPrototype rifleProto;

	public UnitPrototype smgProto;

	public UnitPrototype bazookaProto;

	/// <summary>
	/// The recon group is ordered around in objectives 4, 5, 7 and 8 and in the GoSouth chain, so
	/// those orders can overlap in time.
	/// </summary>
	private UnitGroup reconGroup;

	private UnitGroup campfireGroup;

	private ServerUnit reconGuy;

	private ServerUnit house;

	private ServerUnit mgNest;

	private ServerUnit atGun1;

	private ServerUnit atGun2;

	private ServerUnit atGun3;

	private ServerUnit trench1A;

	private ServerUnit trench1B;

	private ServerUnit trench2;

	private ServerUnit trench3;

	private ServerUnit trench4;

	private ServerUnit trench7;

	private ServerUnit trench8;

	private ServerUnit ht1;

	private ServerUnit ht2;

	private ServerUnit ht3;

	private ServerUnit supplyTruck;

	private Location reconAmLoc;

	private Location bazookaCampLoc;

	private bool wasUpdate;

	/// <summary>
	/// These count the slots this class thinks are still free. They are decremented only by this
	/// class's own load orders, never refilled, and the trench's real occupancy is not read back.
	/// </summary>
	private int spaceInTrench1A = 12;

	private int spaceInTrench1B = 11;

	private int spaceInTrench2 = 10;

	private int spaceInTrench3 = 10;

	private int spaceInTrench4 = 10;

	private int spaceInTrench7 = 10;

	private int spaceInTrench8 = 10;

	protected override void OnServerStart()
	{
		// Every field used by OnObjectiveCreated and the GoSouth chain is filled here, so this
		// must run before any objective is created.
		reconAmLoc = GetLocation("L_test_reconAM");
		bazookaCampLoc = GetLocation("L_test_bazooka");
		reconGroup = GetUnitGroup("G_recon_team");
		campfireGroup = GetUnitGroup("G_aroundCampfire");
		reconGuy = GetUnitByName("US_reconSoldier");
		house = GetUnitByName("observationpost");
		mgNest = GetUnitByName("US_MGnestAtStart");
		atGun1 = GetUnitByName("US_76mm_M5_1");
		atGun2 = GetUnitByName("US_76mm_M5_2");
		atGun3 = GetUnitByName("US_76mm_M5_3");
		ht1 = GetUnitByName("US_halftrack_1");
		ht2 = GetUnitByName("US_halftrack_2");
		ht3 = GetUnitByName("US_halftrack_3");
		supplyTruck = GetUnitByName("US_supplyTruck01");
		trench1A = GetUnitByName("Trench 1a");
		trench1B = GetUnitByName("Trench 1b");
		trench2 = GetUnitByName("Trench 2");
		trench3 = GetUnitByName("Trench 3");
		trench4 = GetUnitByName("Trench 4");
		trench7 = GetUnitByName("Trench 7");
		trench8 = GetUnitByName("Trench 8");
	}

	protected override void OnServerUpdate()
	{
		if (!wasUpdate)
		{
			wasUpdate = true;
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		// Type.ToString returns the full type name, including any namespace, so each branch
		// matches only an objective logic type whose full name is exactly that string.
		if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj1")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-1 lett!-----------\n");
			// The unit is set to Defensive before it enters the house. Objective 4 later switches
			// it to Offensive and moves it into the MG nest.
			reconGuy.state.behaviour = UnitState.Behaviour.Defensive;
			LoadUnitIntoUnit(reconGuy, house, synchCall: false);
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj2")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-2 lett!-----------\n");
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj3")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-3 lett!-----------\n");
			// Unloading the house with a target point sends the occupant toward L_test_runBack
			// instead of leaving it at the door.
			UnitCommand c = new UnitCommand(UnitCommandType.UnloadAllUnit);
			c.targetPoint = GetLocation("L_test_runBack").position;
			UnitCommand command = c;
			AddTestCommand(house, command, synchCall: false);
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj4")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-4 lett!-----------\n");
			// The group's attack move and the recon soldier's move into the nest are issued
			// together and without waiting (synchCall false).
			AttackMoveToPointWithFormation(reconGroup.units, reconAmLoc, 1, synchCall: false);
			reconGuy.state.behaviour = UnitState.Behaviour.Offensive;
			LoadUnitIntoUnit(reconGuy, mgNest, synchCall: false);
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj5")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-5 lett!-----------\n");
			UnitCommand command2 = new UnitCommand(UnitCommandType.UnloadAllUnit);
			// The 1-second delay gives the nest unload time before the group is moved. GoSouth1 is
			// passed as the last argument, starting the chain GoSouth1, GoSouth2, GoSouth3,
			// ArrivedSouth, in which each step hands the next method to its own MoveToPoint.
			AddTestCommand(mgNest, command2, synchCall: false);
			DelayCall(1f, delegate
			{
				MoveToPoint(reconGroup.units, GetLocation("L_test_runForest").position, synchCall: false, null, GoSouth1);
			});
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj6")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-6 lett!-----------\n");
			// The group's units are copied now, when the objective is created. The delayed loop
			// then iterates this copy, so changes to the group's own list caused by loading do not
			// affect the iteration.
			List<ServerUnit> tempUnitList = new List<ServerUnit>(campfireGroup.units);
			DelayCall(1f, delegate
			{
				foreach (ServerUnit item in tempUnitList)
				{
					// Non-bazooka units fill Trench 1b, then 1a, then go to south3. Example: with
					// 25 such units and untouched counters, 11 go to 1b, 12 go to 1a and 2 go to
					// south3. If ArrivedSouth ran first, fewer reach 1a.
					if (item.prototype == bazookaProto)
					{
						MoveToPoint(item, bazookaCampLoc.position, synchCall: false);
					}
					else if (spaceInTrench1B > 0)
					{
						spaceInTrench1B--;
						LoadUnitIntoUnit(item, trench1B, synchCall: false);
					}
					else if (spaceInTrench1A > 0)
					{
						spaceInTrench1A--;
						LoadUnitIntoUnit(item, trench1A, synchCall: false);
					}
					else
					{
						MoveToPoint(item, GetLocation("L_test_south3").position, synchCall: false);
					}
				}
				// The same list is reused for each halftrack, so each formation move gets a single
				// unit.
				tempUnitList.Clear();
				tempUnitList.Add(ht1);
				MoveToPointWithFormation(tempUnitList, GetLocation("L_test_ht1"), 6, synchCall: false);
				tempUnitList.Clear();
				tempUnitList.Add(ht2);
				MoveToPointWithFormation(tempUnitList, GetLocation("L_test_ht2"), 6, synchCall: false);
				tempUnitList.Clear();
				tempUnitList.Add(ht3);
				MoveToPointWithFormation(tempUnitList, GetLocation("L_test_ht3"), 6, synchCall: false);
			});
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj7")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-7 lett! (3xtow)-----------\n");
			// Timeline after objective 7: at 25 s the tows are requested and trenches 1a/1b are
			// emptied, at 27 s the infantry attack-moves, at 45 s the halftracks attack-move, and
			// at 55 s the truck moves.
			DelayCall(25f, delegate
			{
				UnitCommand c2 = new UnitCommand(UnitCommandType.RequestTow);
				c2.targetUnit = ht1;
				UnitCommand command3 = c2;
				AddTestCommand(atGun1, command3, synchCall: false);
				c2 = new UnitCommand(UnitCommandType.RequestTow);
				c2.targetUnit = ht2;
				command3 = c2;
				AddTestCommand(atGun2, command3, synchCall: false);
				c2 = new UnitCommand(UnitCommandType.RequestTow);
				c2.targetUnit = ht3;
				command3 = c2;
				AddTestCommand(atGun3, command3, synchCall: false);
				// One UnloadAllUnit command object is passed to both trenches.
				command3 = new UnitCommand(UnitCommandType.UnloadAllUnit);
				AddTestCommand(trench1A, command3, synchCall: false);
				AddTestCommand(trench1B, command3, synchCall: false);
			});
			DelayCall(27f, delegate
			{
				AttackMoveToPoint(campfireGroup.units, GetLocation("L_test_campersObj7a").position, synchCall: false);
				AttackMoveToPoint(reconGroup.units, GetLocation("L_test_campersObj7b").position, synchCall: false);
			});
			DelayCall(45f, delegate
			{
				AttackMoveToPoint(new List<ServerUnit>
				{
					ht1,
					ht2,
					ht3
				}, GetLocation("L_test_atGunsObj7").position, synchCall: false);
			});
			DelayCall(55f, delegate
			{
				MoveToPoint(supplyTruck, GetLocation("L_mainForce").position, synchCall: false);
			});
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj8")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-8 lett!-----------\n");
			DelayCall(2f, delegate
			{
				// Order in the list sets priority: campfire units first, then right infantry, then
				// recon. These fill trench 4, then 3, then 2, up to 30 slots in total. Any units
				// left over get no order here.
				List<ServerUnit> list = new List<ServerUnit>(campfireGroup.units);
				list.AddRange(GetUnitGroup("G_rightInfantry").units);
				list.AddRange(reconGroup.units);
				foreach (ServerUnit item2 in list)
				{
					if (spaceInTrench4 > 0)
					{
						spaceInTrench4--;
						LoadUnitIntoUnit(item2, trench4, synchCall: false);
					}
					else if (spaceInTrench3 > 0)
					{
						spaceInTrench3--;
						LoadUnitIntoUnit(item2, trench3, synchCall: false);
					}
					else if (spaceInTrench2 > 0)
					{
						spaceInTrench2--;
						LoadUnitIntoUnit(item2, trench2, synchCall: false);
					}
				}
				MoveToPointWithFormation(GetUnitGroup("G_rightTanks").units, GetLocation("L_test_tanksObj8"), 6, synchCall: false);
			});
			// Untow is sent 20 s after the objective, long after the 2-second trench and tank
			// orders.
			DelayCall(20f, delegate
			{
				UnitCommand command4 = new UnitCommand(UnitCommandType.UnTow);
				AddTestCommand(ht1, command4, synchCall: false);
				AddTestCommand(ht2, command4, synchCall: false);
				AddTestCommand(ht3, command4, synchCall: false);
			});
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj9")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-9 lett!-----------\n");
			DelayCall(2f, delegate
			{
				// Left infantry fills trench 8, then trench 7, up to 20 units. Units beyond that
				// get no order.
				List<ServerUnit> list2 = new List<ServerUnit>(GetUnitGroup("G_leftInfantry").units);
				foreach (ServerUnit item3 in list2)
				{
					if (spaceInTrench8 > 0)
					{
						spaceInTrench8--;
						LoadUnitIntoUnit(item3, trench8, synchCall: false);
					}
					else if (spaceInTrench7 > 0)
					{
						spaceInTrench7--;
						LoadUnitIntoUnit(item3, trench7, synchCall: false);
					}
				}
			});
		}
		else if (obj.objectiveLogic.GetType().ToString() == "AL06_Obj10")
		{
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-10 lett!-----------\n");
			DelayCall(2f, delegate
			{
				// At 2 s all five right and left trenches are emptied. The 4-second sweep then
				// finds the unloaded infantry among the active units.
				UnitCommand command5 = new UnitCommand(UnitCommandType.UnloadAllUnit);
				AddTestCommand(trench2, command5, synchCall: false);
				AddTestCommand(trench3, command5, synchCall: false);
				AddTestCommand(trench4, command5, synchCall: false);
				AddTestCommand(trench7, command5, synchCall: false);
				AddTestCommand(trench8, command5, synchCall: false);
			});
			DelayCall(4f, delegate
			{
				// The list is indexed with Count read on every pass. Each living, undestroyed Blue
				// unit gets its own attack move to the reserve base.
				for (int i = 0; i < MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i++)
				{
					ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
					if (serverUnit.state.player == Player.Blue && !serverUnit.isDead && !serverUnit.isDestroyed)
					{
						AttackMoveToPoint(serverUnit, GetLocation("L_reserveBase").position, synchCall: false);
					}
				}
			});
			DelayCall(30f, delegate
			{
				// Three tactical bomber strikes hit L_reserveBase, 4 seconds apart, starting 30 s
				// after the objective.
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_reserveBase"));
			});
			DelayCall(34f, delegate
			{
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_reserveBase"));
			});
			DelayCall(38f, delegate
			{
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_reserveBase"));
			});
		}
	}

	private void GoSouth1(UnitGroup ug)
	{
		// The recon group waits 29 s at the forest before starting the first southward leg.
		DelayCall(29f, delegate
		{
			MoveToPoint(reconGroup.units, GetLocation("L_test_south1").position, synchCall: false, null, GoSouth2);
		});
	}

	private void GoSouth2(UnitGroup ug)
	{
		MoveToPoint(reconGroup.units, GetLocation("L_test_south2").position, synchCall: false, null, GoSouth3);
	}

	private void GoSouth3(UnitGroup ug)
	{
		MoveToPoint(reconGroup.units, GetLocation("L_test_south3").position, synchCall: false, null, ArrivedSouth);
	}

	private void ArrivedSouth(UnitGroup ug)
	{
		// Each of the three AT guns takes at most 2 rifle or SMG units. Example: with 7 such
		// units, 2 go to gun 1, 2 to gun 2, 2 to gun 3 and the 7th goes to Trench 1a.
		int num = 2;
		int num2 = 2;
		int num3 = 2;
		List<ServerUnit> list = new List<ServerUnit>(reconGroup.units);
		foreach (ServerUnit item in list)
		{
			if (item.prototype == rifleProto || item.prototype == smgProto)
			{
				if (0 < num)
				{
					num--;
					LoadUnitIntoUnit(item, atGun1, synchCall: false);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + "gun1-be loaded unit:" + item.name + "\n");
				}
				else if (0 < num2)
				{
					num2--;
					LoadUnitIntoUnit(item, atGun2, synchCall: false);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + "gun2-be loaded unit:" + item.name + "\n");
				}
				else if (0 < num3)
				{
					num3--;
					LoadUnitIntoUnit(item, atGun3, synchCall: false);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + "gun3-be loaded unit:" + item.name + "\n");
				}
				else
				{
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + "smg/rifle unit, de nem kell már atgun-ba, megy a trench A-ba:" + item.name + "\n");
					// Unlike objective 6, this path decrements spaceInTrench1A without checking it
					// first. Every unit placed here therefore lowers the count that objective 6
					// later reads.
					spaceInTrench1A--;
					LoadUnitIntoUnit(item, trench1A, synchCall: false);
				}
			}
			else
			{
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + "NEM smg/rifle unit, megy a trench A-ba:" + item.name + "\n");
				spaceInTrench1A--;
				LoadUnitIntoUnit(item, trench1A, synchCall: false);
			}
		}
	}
}
