/*
 * Runs a scripted amphibious landing mission, from its opening cutscene through a chain of
 * objectives. OnStart sets up teams, caches boats, trucks, cannons and enemy groups, hides groups
 * for later and starts the cutscene. OnServerUpdate turns server frames into whole seconds and
 * polls boat unloading each second. Chatter-end callbacks and named timers then step the camera,
 * three naval salvos and the hand-back of control. The objective classes hand off one to the next,
 * and they drive the mission through the shared fields p3LandingState, cdCanStart and
 * serverFrameCount.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon2_US01_Guadalcanal : Mission
{
	// Init state variables
	internal bool cdCanStart = false;
	/// <summary>
	/// Incremented on every server update and reset to zero each time it reaches serverFPS; Obj4
	/// reads it so its countdown ticks in step with the mission's seconds.
	/// </summary>
	internal ulong serverFrameCount = 0;

	/// <summary>
	/// Built in OnStart as FollowSpline commands over the three P_takeOff splines.
	/// </summary>
	internal UnitCommand cmdFspline1;
	internal UnitCommand cmdFspline2;
	internal UnitCommand cmdFspline3;
	/// <summary>
	/// 0 is idle and Obj3 sets 1 to request the truck landing; 2 means unload orders were issued;
	/// it then gains one per emptied boat, so with six boats it ends at 8, which falls outside the
	/// polling range.
	/// </summary>
	internal int p3LandingState = 0;
	/// <summary>
	/// Fetched in OnStart and again in InitAfterLoad; the B variants are hidden at start.
	/// </summary>
	internal UnitGroup obj7Att1;
	internal UnitGroup obj7Att2;
	internal UnitGroup obj7Att3;
	internal UnitGroup obj7Att4;
	internal UnitGroup obj7Att5;
	internal UnitGroup obj7Att1B;
	internal UnitGroup obj7Att2B;
	internal UnitGroup obj7Att3B;
	internal UnitGroup obj7Att4B;
	internal UnitGroup obj7Att5B;
	/// <summary>
	/// On the first challenge each group walks to the first unit of its matching obj7 group and is
	/// merged into it 20 seconds later.
	/// </summary>
	private UnitGroup obj7Banzai1;
	private UnitGroup obj7Banzai2;
	private UnitGroup obj7Banzai3;
	private UnitGroup obj7Banzai4;
	private UnitGroup obj7Banzai5;
	private SplineData runSpline1;
	private SplineData runSpline2;
	private SplineData runSpline3;

	/// <summary>
	/// Whole seconds since start, derived from the frame counter rather than wall time.
	/// </summary>
	private ulong missionTimerSec = 0ul;
	/// <summary>
	/// 1 after OnStart, 2 once the title delay passes and the first line plays, 3 once that line
	/// ends; the checks on it stop later chatter from replaying the camera steps.
	/// </summary>
	private int startState = 0;
	/// <summary>
	/// Sizes three parallel arrays; index i links boat i, truck i, stateTruck i and the location
	/// suffix i.
	/// </summary>
	private const int P3BoatNumber = 6;
	private readonly ServerUnit[] navalCannon = new ServerUnit[8];
	private readonly ServerUnit[] boat = new ServerUnit[P3BoatNumber];
	private readonly ServerUnit[] truck = new ServerUnit[P3BoatNumber];
	/// <summary>
	/// Per-pair progress: 0 not started, 1 unload ordered, 2 boat emptied and both units sent away.
	/// </summary>
	private readonly int[] stateTruck = new int[P3BoatNumber];

	// automated test mode variables
	private ServerUnit coreBoatCam = null;
	private ServerUnit coreBoatR1 = null;
	private ServerUnit coreBoatR2 = null;
	private ServerUnit coreBoatL1 = null;
	private ServerUnit coreBoatL2 = null;
	private ServerUnit coreBoatBl = null;
	private ServerUnit commanderBoatInf = null;
	private ServerUnit commanderBoatTank = null;
	private ServerUnit commanderBoatSupp = null;
	private ServerUnit skillBoatElite = null;
	/// <summary>
	/// landingBoats shrinks as boats lose their passengers, while landingBoatsCargo keeps every
	/// carried unit so it can be handed to the test.
	/// </summary>
	private List<ServerUnit> landingBoats = null;
	private List<ServerUnit> landingBoatsCargo = null;
	private bool mainForceArrivedAtBecah = false;

	/// <summary>
	/// The as cast yields null when the singleton is another test type, which makes the autotest
	/// conditions false.
	/// </summary>
	private Addon2_US01_Guadalcanal_MissionTest missionTest
	{
		get
		{
			return MonoBehaviourSingleton<MissionTest>.instance as Addon2_US01_Guadalcanal_MissionTest;
		}
	}

	internal override void OnStart()
	{
		Debug.Log(string.Format("<color=white>Script: '{0}', General: {1}, Challenge: {2}, Easy mode: {3}.</color>\n", this, MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral(), MetaGameSingleton<MetaGame>.instance.currentChallenge, MonoBehaviourSingleton<GameLogic>.instance.isEasyMode));
		year = 1942;
		month = 3;
		secondStarThreshold = 20700;
		thirdStarThreshold = 23000;
		startState = 1;
		// Players 1, 3 and 4 share Team1, so the boats and core group later handed to Player3 stay
		// on the player's side.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerNation(PlayerId.Player4, Nation.Allied);
		SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player2, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);

		landingBoats = new List<ServerUnit>();
		landingBoatsCargo = new List<ServerUnit>();
		coreBoatCam = GetUnitByName("US_LCM3_pacific_cam");
		coreBoatR1 = GetUnitByName("US_LCVP_pacific_R1");
		coreBoatR2 = GetUnitByName("US_LCM3_pacific_R2");
		coreBoatL1 = GetUnitByName("US_LCVP_pacific_L1");
		coreBoatL2 = GetUnitByName("US_LCM3_pacific_L2");
		coreBoatBl = GetUnitByName("US_LCM3_pacific_BL");
		commanderBoatInf = GetUnitByName("US_LCVP_pacific_inf");
		commanderBoatTank = GetUnitByName("US_LCM3_pacific_tank");
		commanderBoatSupp = GetUnitByName("US_LCM3_pacific_support");
		skillBoatElite = GetUnitByName("US_LCVP_pacific_eliteSkill");

		obj7Att1 = GetUnitGroup("G_JP_obj7_1");
		obj7Att1B = GetUnitGroup("G_JP_obj7_1b");
		obj7Att2 = GetUnitGroup("G_JP_obj7_2");
		obj7Att2B = GetUnitGroup("G_JP_obj7_2b");
		obj7Att3 = GetUnitGroup("G_JP_obj7_3");
		obj7Att3B = GetUnitGroup("G_JP_obj7_3b");
		obj7Att4 = GetUnitGroup("G_JP_obj7_4");
		obj7Att4B = GetUnitGroup("G_JP_obj7_4b");
		obj7Att5 = GetUnitGroup("G_JP_obj7_5");
		obj7Att5B = GetUnitGroup("G_JP_obj7_5b");

		obj7Banzai1 = GetUnitGroup("G_JP_obj7_banzai1");
		obj7Banzai2 = GetUnitGroup("G_JP_obj7_banzai2");
		obj7Banzai3 = GetUnitGroup("G_JP_obj7_banzai3");
		obj7Banzai4 = GetUnitGroup("G_JP_obj7_banzai4");
		obj7Banzai5 = GetUnitGroup("G_JP_obj7_banzai5");

		// Only eight boats are registered here; the tank and support boats are not part of the
		// test's arrival check.
		if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && missionTest)
		{
			AddCargoBoatToList(coreBoatCam);
			AddCargoBoatToList(coreBoatR1);
			AddCargoBoatToList(coreBoatR2);
			AddCargoBoatToList(coreBoatL1);
			AddCargoBoatToList(coreBoatL2);
			AddCargoBoatToList(coreBoatBl);
			AddCargoBoatToList(commanderBoatInf);
			AddCargoBoatToList(skillBoatElite);
		}

		// Hidden until needed; Obj3 shows G_forwardRecon and G_p3trucksLanding.
		ShowUnitGroup("G_forwardRecon", false);
		ShowUnitGroup("G_JP_endBand", false);
		ShowUnitGroup("G_airplanes_onGround", false);
		ShowUnitGroup("G_volt_JP", false);
		ShowUnitGroup("G_volt_US", false);
		ShowUnitGroup("G_allyObj71", false);
		ShowUnitGroup("G_allyObj72", false);
		ShowUnitGroup("G_JP_obj5_1", false);
		ShowUnitGroup("G_JP_obj5_2", false);
		ShowUnitGroup("G_JP_obj5_3", false);
		ShowUnitGroup("G_JP_obj5_4", false);
		ShowUnitGroup("G_JP_obj5_banzai1", false);
		ShowUnitGroup("G_JP_obj5_banzai2", false);
		ShowUnitGroup("G_JP_obj5_banzai3", false);
		ShowUnitGroup("G_JP_obj5_banzai4", false);
		ShowUnitGroup("G_JP_obj7_1b", false);
		ShowUnitGroup("G_JP_obj7_2b", false);
		ShowUnitGroup("G_JP_obj7_3b", false);
		ShowUnitGroup("G_JP_obj7_4b", false);
		ShowUnitGroup("G_JP_obj7_5b", false);
		ShowUnitGroup("G_obj6attackers", false);
		ShowUnitGroup("G_workaround", false);

		// Boat and truck are paired by suffix, e.g. i=3 gives US_LCM3_pacificTruck3 and
		// US_transport_def3.
		for (int i = 0; i < P3BoatNumber; i++)
		{
			boat[i] = GetUnitByName("US_LCM3_pacificTruck" + i);
			truck[i] = GetUnitByName("US_transport_def" + i);
			stateTruck[i] = 0;
		}
		ShowUnitGroup("G_p3trucksLanding", false);

		runSpline1 = GameObject.Find("P_takeOff1").GetComponent<Spline>().data;
		runSpline2 = GameObject.Find("P_takeOff2").GetComponent<Spline>().data;
		runSpline3 = GameObject.Find("P_takeOff3").GetComponent<Spline>().data;
		cmdFspline1 = new UnitCommand(UnitCommandType.FollowSpline) { spline = runSpline1 };
		cmdFspline2 = new UnitCommand(UnitCommandType.FollowSpline) { spline = runSpline2 };
		cmdFspline3 = new UnitCommand(UnitCommandType.FollowSpline) { spline = runSpline3 };

		// Eight cannons, OffMapCannon0 to OffMapCannon7, filling the array exactly.
		for (int k = 0; k <= 7; k++)
		{
			navalCannon[k] = GetUnitByName("OffMapCannon" + k);
		}

		// call for cutscene in mission
		EnableCameraCutsceneMode();
		// The camera follows the camera boat until the title delay passes and it turns again.
		cutsceneCamera.TurnTo(-60f, 0.5f, null);
		cutsceneCamera.FollowUnit(coreBoatCam, 0.5f, null);
	}

	/// <summary>
	/// Positions in the crew list from the crew number onward count as passengers, e.g. a crew
	/// number of 2 with 7 crew units adds indices 2 to 6; all cargo units are added as well.
	/// </summary>
	private void AddCargoBoatToList(ServerUnit unit)
	{
		landingBoats.Add(unit);
		for (int i = unit.GetCrewNumber(); i < unit.crewManager.units.Count; i++)
		{
			landingBoatsCargo.Add(unit.crewManager.units[i]);
		}
		landingBoatsCargo.AddRange(unit.cargoManager.units);
	}

	/// <summary>
	/// Scheduled 20 seconds after second 1 on the first challenge only; it merges the banzai groups
	/// into the attack groups and then hides all ten groups.
	/// </summary>
	private void DelayedInit()
	{
		MoveUnitsToAnotherGroup(obj7Banzai1, obj7Att1);
		MoveUnitsToAnotherGroup(obj7Banzai2, obj7Att2);
		MoveUnitsToAnotherGroup(obj7Banzai3, obj7Att3);
		MoveUnitsToAnotherGroup(obj7Banzai4, obj7Att4);
		MoveUnitsToAnotherGroup(obj7Banzai5, obj7Att5);

		ShowUnitGroup("G_JP_obj7_1", false);
		ShowUnitGroup("G_JP_obj7_2", false);
		ShowUnitGroup("G_JP_obj7_3", false);
		ShowUnitGroup("G_JP_obj7_4", false);
		ShowUnitGroup("G_JP_obj7_5", false);

		ShowUnitGroup("G_JP_obj7_banzai1", false);
		ShowUnitGroup("G_JP_obj7_banzai2", false);
		ShowUnitGroup("G_JP_obj7_banzai3", false);
		ShowUnitGroup("G_JP_obj7_banzai4", false);
		ShowUnitGroup("G_JP_obj7_banzai5", false);
	}

	protected override void OnServerUpdate()
	{
		// With a serverFPS of, say, 10, the block runs on every tenth update, and resetting the
		// counter keeps the modulo test comparing small values.
		serverFrameCount += 1ul;
		if (serverFrameCount % GameLogic.serverFPS == 0ul)
		{
			serverFrameCount = 0ul;
			missionTimerSec += 1ul;

			// processing startState 1
			if (missionTimerSec == 1ul)
			{
				// On the first challenge the obj5 banzai groups merge at once, while the obj7 ones
				// walk first; each obj7 attack group must hold at least one unit for units[0].
				if (GetCurrentChallenge() == ChallengeType.First)
				{

					MoveUnitsToAnotherGroup("G_JP_obj5_banzai1", "G_JP_obj5_1");
					MoveUnitsToAnotherGroup("G_JP_obj5_banzai2", "G_JP_obj5_2");
					MoveUnitsToAnotherGroup("G_JP_obj5_banzai3", "G_JP_obj5_3");
					MoveUnitsToAnotherGroup("G_JP_obj5_banzai4", "G_JP_obj5_4");
					MoveToPoint(obj7Banzai1, obj7Att1.units[0].ServerPosition, MoveMode.EdgeWalk, null);
					MoveToPoint(obj7Banzai2, obj7Att2.units[0].ServerPosition, MoveMode.EdgeWalk, null);
					MoveToPoint(obj7Banzai3, obj7Att3.units[0].ServerPosition, MoveMode.EdgeWalk, null);
					MoveToPoint(obj7Banzai4, obj7Att4.units[0].ServerPosition, MoveMode.EdgeWalk, null);
					MoveToPoint(obj7Banzai5, obj7Att5.units[0].ServerPosition, MoveMode.EdgeWalk, null);
					DelayCall(20f, DelayedInit);
				}
				// The core group stays with Player3 for the cutscene and goes back to Player1 when
				// endCutsceneTimer fires.
				SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
				MoveToLocation("G_player1_Core", "L_destLCM", MoveMode.EdgeWalk, null, -1);
			}

			// With a title delay of 5, this fires at second 6; the startState check keeps it to a
			// single run.
			if (missionTimerSec == (MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 1ul) && startState == 1)
			{
				startState = 2;
				cutsceneCamera.TurnTo(0f, 4f, null);
				MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr01", 0f, 2f, MissionVoiceMode.Radio);
			}

			// Runs once: each boat is ordered to unload at L_p3truckLand plus its index, and it is
			// marked for polling.
			if (p3LandingState == 1)
			{
				p3LandingState = 2;
				for (int i = 0; i < P3BoatNumber; i++)
				{
					ServerUnit serverUnit = boat[i];
					UnitCommand p3BoatUnload = new UnitCommand(UnitCommandType.UnloadToPoint)
					{
						targetPoint = GetLocation("L_p3truckLand" + i).position
					};
					serverUnit.ExecuteCommand(p3BoatUnload, true);
					stateTruck[i] = 1;
				}
			}
			// Polls while the state is between 2 and 7; because a boat's stateTruck moves to 2,
			// each boat is counted once, and the sixth empty boat raises the state to 8.
			if (1 < p3LandingState && p3LandingState < (1 + P3BoatNumber + 1))
			{
				for (int i = 0; i < P3BoatNumber; i++)
				{
					if (stateTruck[i] == 1 && boat[i].cargoManager.units.Count == 0)
					{
						stateTruck[i] = 2;
						p3LandingState += 1;
						{
							// Copied into locals so each completion delegate removes its own truck
							// or boat, not the last pair in the loop.
							ServerUnit actTruck = truck[i];
							ServerUnit actBoat = boat[i];

							this.MoveOnPath(actTruck, "P_trucksIn", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
							{
								RemoveUnit(actTruck);
							});

							MoveToLocation(actBoat, "L_p3boatOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
							{
								RemoveUnit(actBoat);
							});
						}
					}
				}
			}

			if (!mainForceArrivedAtBecah && MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && missionTest)
			{
				// Walks backwards so that removing a boat does not skip the next one; a boat
				// leaves the list once it carries no passengers.
				for (int i = landingBoats.Count - 1; i >= 0; --i)
				{
					var u = landingBoats[i];
					if (!u.crewManager.HasPassengers())
					{
						landingBoats.Remove(u);
					}
				}
				// Once every registered boat is empty, the test is notified one time with all the
				// carried units, and the flag blocks any repeat.
				if (landingBoats.Count <= 0)
				{
					mainForceArrivedAtBecah = true;
					missionTest.OnMainForceArrivedAtBeach(landingBoatsCargo);
				}
			}

			// player1 boats movement out of the map after unloading
			if (coreBoatCam.state.player == 0 && coreBoatCam.cargoManager.units.Count == 0 &&
			    coreBoatCam.crewManager.units.Count <= coreBoatCam.prototype.crewNumber)
			{
				coreBoatCam.state.player = PlayerId.Player3;
				MoveToLocation(coreBoatCam, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(coreBoatCam);
				});
			}
			if (coreBoatR1.state.player == 0 && coreBoatR1.cargoManager.units.Count == 0 &&
			    coreBoatR1.crewManager.units.Count <= coreBoatR1.prototype.crewNumber)
			{
				coreBoatR1.state.player = PlayerId.Player3;
				MoveToLocation(coreBoatR1, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(coreBoatR1);
				});
			}
			if (coreBoatR2.state.player == 0 && coreBoatR2.cargoManager.units.Count == 0 &&
			    coreBoatR2.crewManager.units.Count <= coreBoatR2.prototype.crewNumber)
			{
				coreBoatR2.state.player = PlayerId.Player3;
				MoveToLocation(coreBoatR2, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(coreBoatR2);
				});
			}
			if (coreBoatL1.state.player == 0 && coreBoatL1.cargoManager.units.Count == 0 &&
			    coreBoatL1.crewManager.units.Count <= coreBoatL1.prototype.crewNumber)
			{
				coreBoatL1.state.player = PlayerId.Player3;
				MoveToLocation(coreBoatL1, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(coreBoatL1);
				});
			}
			if (coreBoatL2.state.player == 0 && coreBoatL2.cargoManager.units.Count == 0 &&
			    coreBoatL2.crewManager.units.Count <= coreBoatL2.prototype.crewNumber)
			{
				coreBoatL2.state.player = PlayerId.Player3;
				MoveToLocation(coreBoatL2, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(coreBoatL2);
				});
			}
			if (coreBoatBl.state.player == 0 && coreBoatBl.cargoManager.units.Count == 0 &&
			    coreBoatBl.crewManager.units.Count <= coreBoatBl.prototype.crewNumber)
			{
				coreBoatBl.state.player = PlayerId.Player3;
				MoveToLocation(coreBoatBl, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(coreBoatBl);
				});
			}
			if (commanderBoatInf.state.player == 0 && commanderBoatInf.cargoManager.units.Count == 0 &&
			    commanderBoatInf.crewManager.units.Count <= commanderBoatInf.prototype.crewNumber)
			{
				commanderBoatInf.state.player = PlayerId.Player3;
				MoveToLocation(commanderBoatInf, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(commanderBoatInf);
				});
			}
			if (commanderBoatTank.state.player == 0 && commanderBoatTank.cargoManager.units.Count == 0 &&
			    commanderBoatTank.crewManager.units.Count <= commanderBoatTank.prototype.crewNumber)
			{
				commanderBoatTank.state.player = PlayerId.Player3;
				MoveToLocation(commanderBoatTank, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(commanderBoatTank);
				});
			}
			if (commanderBoatSupp.state.player == 0 && commanderBoatSupp.cargoManager.units.Count == 0 &&
			    commanderBoatSupp.crewManager.units.Count <= commanderBoatSupp.prototype.crewNumber)
			{
				commanderBoatSupp.state.player = PlayerId.Player3;
				MoveToLocation(commanderBoatSupp, "L_p1boatsMoveOut", MoveMode.EdgeWalk,
					delegate (ServerUnit u, UnitCommand c)
					{
						RemoveUnit(commanderBoatSupp);
					});
			}
			if (skillBoatElite.state.player == 0 && skillBoatElite.cargoManager.units.Count == 0 &&
			    skillBoatElite.crewManager.units.Count <= skillBoatElite.prototype.crewNumber)
			{
				skillBoatElite.state.player = PlayerId.Player3;
				MoveToLocation(skillBoatElite, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
				{
					RemoveUnit(skillBoatElite);
				});
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Only the end of the first commander line advances the cutscene; moving to 3 makes the
		// end of the next line do nothing here.
		if (startState == 2)
		{
			startState = 3;
			cutsceneCamera.TeleportTo(GetLocation("L_camStart").position, 0f, 1f, CamAtStart);
		}
	}

	/// <summary>
	/// Runs when the teleport finishes: it starts an 11 second camera move and the second line,
	/// fires the first salvo at L_navarBombard0 to 7, and arms the next salvo.
	/// </summary>
	private void CamAtStart()
	{
		cutsceneCamera.MoveToPoint(GetLocation("L_camToBeach").position, 11f, null);
		MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr02", 0f, 2f, MissionVoiceMode.Radio);

		//1: barrage all
		for (int i = 0; i <= 7; i++)
		{
			AttackGroundToLocation(navalCannon[i], "L_navarBombard" + i);
		}
		StartTimer("SecondBarrageTimer", 4f, null);
	}

	/// <summary>
	/// The salvos step target indices by 8, so cannon 3 fires at L_navarBombard3, then 11, then 19;
	/// after the third, the guns stop 3 seconds later and the camera cuts at 8.
	/// </summary>
	internal override void OnTimerEnded(string timerString)
	{
		if (timerString == "SecondBarrageTimer")
		{
			//2: barrage all
			for (int i = 0; i <= 7; i++)
			{
				int j = i + 8;
				AttackGroundToLocation(navalCannon[i], "L_navarBombard" + j);
			}
			StartTimer("ThirdBarrageTimer", 5f, null);
		}
		else if (timerString == "ThirdBarrageTimer")
		{
			//3: barrage all
			for (int i = 0; i <= 7; i++)
			{
				int j = i + (8 * 2);
				AttackGroundToLocation(navalCannon[i], "L_navarBombard" + j);
			}
			StartTimer("stopBarrageTimer", 3f, null);
			StartTimer("camCutTimer", 8f, null);
		}
		else if (timerString == "stopBarrageTimer")
		{
			// stop all ship
			for (int i = 0; i <= 7; i++)
			{
				StopUnit(navalCannon[i]);
			}
		}
		else if (timerString == "camCutTimer")
		{
			cutsceneCamera.TeleportTo(GetLocation("L_destLCM").position, 0f, 1f, CamBackAtP1);
		}
		else if (timerString == "endCutsceneTimer")
		{
			// Ending the cutscene creates the first objective and gives the core group back to
			// Player1.
			DisableCameraCutsceneMode();

			this.CreateObjective<Addon2_US01_Guadalcanal_Obj1>("a2_us01_obj1");
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
		}
	}

	private void CamBackAtP1()
	{
		StartTimer("endCutsceneTimer", 2f, null);
	}

	internal override void OnUnitGroupRetreated(UnitGroup retreatedGroup)
	{
		// When one of the three roller patrols retreats, its first unit unloads everything it
		// carries, all standing.
		if (retreatedGroup.name == "G_rollerPatrol1" || retreatedGroup.name == "G_rollerPatrol2" ||
		    retreatedGroup.name == "G_rollerPatrol3")
		{
			if (retreatedGroup.units[0] != null)
			{
				retreatedGroup.units[0].crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
			}
		}
	}

	/// <summary>
	/// Re-fetches the ten obj7 group references after load; the other cached references are not
	/// re-fetched here.
	/// </summary>
	internal override void InitAfterLoad()
	{
		obj7Att1 = GetUnitGroup("G_JP_obj7_1");
		obj7Att1B = GetUnitGroup("G_JP_obj7_1b");
		obj7Att2 = GetUnitGroup("G_JP_obj7_2");
		obj7Att2B = GetUnitGroup("G_JP_obj7_2b");
		obj7Att3 = GetUnitGroup("G_JP_obj7_3");
		obj7Att3B = GetUnitGroup("G_JP_obj7_3b");
		obj7Att4 = GetUnitGroup("G_JP_obj7_4");
		obj7Att4B = GetUnitGroup("G_JP_obj7_4b");
		obj7Att5 = GetUnitGroup("G_JP_obj7_5");
		obj7Att5B = GetUnitGroup("G_JP_obj7_5b");
	}
}

/// <summary>
/// State 1 is waiting, 2 is reached, 3 is the sergeant line, 4 is handed on; a player-0 unit
/// entering any of the three locations completes it.
/// </summary>
public class Addon2_US01_Guadalcanal_Obj1 : ObjectiveLogic
{
	// method area
	public override void OnStart()
	{
		stateObj1 = 1;
		markerObj1 = objective.AddMarker("L_obj1a", MarkerType.Attack, MarkerSize.Large);
	}
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// secondary objective
		if (unit.state.player == 0)
		{
			// Disabling all four locations at once makes this secondary line play a single time.
			if (locationName == "L_unbarked_1" || locationName == "L_unbarked_2" || locationName == "L_unbarked_3" ||
			    locationName == "L_unbarked_4")
			{
				//disable all locations
				DisableLocation("L_unbarked_1");
				DisableLocation("L_unbarked_2");
				DisableLocation("L_unbarked_3");
				DisableLocation("L_unbarked_4");

				MissionChatter(Portrait.USMC_Rifle, "a2_us01_sldB_02", 0f, 2f, MissionVoiceMode.Normal);
			}
		}

		//objective1
		if (stateObj1 == 1 && unit.state.player == 0)
		{
			if (locationName == "L_obj1a" || locationName == "L_obj1b" || locationName == "L_obj1c")
			{
				stateObj1 = 2;
				DisableLocation("L_obj1a");
				DisableLocation("L_obj1b");
				DisableLocation("L_obj1c");
				markerObj1.Destroy();

				SetObjectiveSuccess();
				MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_01", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	/// <summary>
	/// Success line end leads to the sergeant line, whose end creates Obj2 and destroys this
	/// objective.
	/// </summary>
	public override void OnChatterEnded()
	{
		if (stateObj1 == 2)
		{
			stateObj1 = 3;
			MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt03", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj1 == 3)
		{
			stateObj1 = 4;
			this.CreateObjective<Addon2_US01_Guadalcanal_Obj2>("a2_us01_obj2");
			DestroyObjective();
		}
	}

	// data storage area
	private int stateObj1;
	private Marker markerObj1;
}

/// <summary>
/// Succeeds when G_airfJapans is wiped out, then plays three lines in turn before creating Obj3.
/// </summary>
public class Addon2_US01_Guadalcanal_Obj2 : ObjectiveLogic
{
	// method area
	public override void OnStart()
	{
		stateObj2 = 1;
		markerObj2 = objective.AddMarker("L_obj2", MarkerType.Normal, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (stateObj2 == 1)
		{
			if (wipedGroup.name == "G_airfJapans")
			{
				stateObj2 = 2;
				markerObj2.Destroy();
				SetObjectiveSuccess();
				MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_02", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj2 == 2)
		{
			stateObj2 = 3;
			MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt04", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj2 == 3)
		{
			stateObj2 = 4;
			MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr03", 0f, 2f, MissionVoiceMode.Radio);
		}
		else if (stateObj2 == 4)
		{
			stateObj2 = 5;
			this.CreateObjective<Addon2_US01_Guadalcanal_Obj3>("a2_us01_obj3");
			DestroyObjective();
		}
	}

	// data storage area
	private int stateObj2;
	private Marker markerObj2;
}

/// <summary>
/// Reveals the recon and truck groups, starts the mission's truck landing by setting state 1, and
/// raises the level limits; wiping G_forwardRecon completes it.
/// </summary>
public class Addon2_US01_Guadalcanal_Obj3 : ObjectiveLogic
{
	// method area
	public override void OnStart()
	{
		stateObj3 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_US01_Guadalcanal;
		ShowUnitGroup("G_forwardRecon", true);
		ShowUnitGroup("G_p3trucksLanding", true);
		m.p3LandingState = 1;
		markerObj3 = objective.AddMarker("L_obj3", MarkerType.Normal, MarkerSize.Large);
		IncreaseLevelLimits();
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (stateObj3 == 1)
		{
			if (wipedGroup.name == "G_forwardRecon")
			{
				stateObj3 = 2;
				markerObj3.Destroy();
				SetObjectiveSuccess();
				MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt05", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj3 == 2)
		{
			// Obj4 is created here while this objective is still active for one more line.
			stateObj3 = 3;
			MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_03", 0f, 2f, MissionVoiceMode.Normal);
			this.CreateObjective<Addon2_US01_Guadalcanal_Obj4>("a2_us01_obj4");
		}
		else if (stateObj3 == 3)
		{
			stateObj3 = 4;
			MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt06", 0f, 2f, MissionVoiceMode.Normal);
			// Set as sgt06 begins, so Obj4's countdown runs during that line.
			m.cdCanStart = true;
			DestroyObjective();
		}
	}

	// data storage area
	private int stateObj3;
	private Marker markerObj3;
	private Addon2_US01_Guadalcanal m;
}

public class Addon2_US01_Guadalcanal_Obj4 : ObjectiveLogic
{
	// method area
	public override void OnStart()
	{
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_US01_Guadalcanal;
		markerObj4 = objective.AddMarker("L_obj4", MarkerType.Normal, MarkerSize.Large);
	}

	/// <summary>
	/// Ticks when the mission's counter is a multiple of serverFPS, zero included, and the flag is
	/// set; it shows the value and then decrements, so the text reads 30 down to 1 and the
	/// thirtieth tick reaches 0 and creates Obj5.
	/// </summary>
	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % GameLogic.serverFPS == 0ul && m.cdCanStart)
		{
			UpdateObjectiveText("a2_us01_obj4_timer", countdown);
			countdown -= 1;
			if (countdown == 0)
			{
				markerObj4.Destroy();
				DeleteObjective();
				m.cdCanStart = false;
				this.CreateObjective<Addon2_US01_Guadalcanal_Obj5>("a2_us01_obj5");
				DestroyObjective();
			}
		}
	}

	// data storage area
	private int countdown = 30; // for obj4
	private Marker markerObj4;
	private Addon2_US01_Guadalcanal m;
}
