/*
 * Runs one scripted mission from setup to victory. OnStart sets the date, star thresholds, teams,
 * nations and countries, and two mine operations. In the first challenge it swaps the player's
 * ground vehicles for crewmen, then hands the player's groups to Player3, loads Finnish snipers
 * into towers, builds the train and starts the intro. The intro moves forward through location
 * triggers, named timers and chatter endings, and it finishes by creating both objectives. Each
 * server frame ticks the mine operations, and each second ticks the reserve manager. Unit and
 * group events are forwarded to both. Two completed objectives lead to the closing chatter, and
 * its end calls RatingsAndVictory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Addon3_SU03_Mannerheim : Mission
{
	// internal because referenced by objective classes
	internal ulong serverFrameCount;
	/// <summary>
	/// Whole seconds since the mission started, one added per serverFPS frames; every multiple of 5
	/// triggers the reserve visibility update.
	/// </summary>
	private ulong missionTimerSec;

	/// <summary>
	/// Not read by the code shown here.
	/// </summary>
	public TrainSetup trainSetup;
	/// <summary>
	/// Cars in coupling order with the locomotive at index 0; indexes 3 and 5 are the flat cars
	/// that carry units, and index 0 is the car checked at the train stop and erased when the intro
	/// ends.
	/// </summary>
	private List<ServerUnit> trainUnits;
	/// <summary>
	/// The "P_Cutscene_TrainIn" spline, used both to couple the cars and to drive the locomotive;
	/// it stays null if no spline has that key.
	/// </summary>
	private SplineData trainSplineData;

	/// <summary>
	/// When the "cmd_reinf" chatter ends, a non-null group here produces one minimap warning at the
	/// center of its units and is then cleared.
	/// </summary>
	internal UnitGroup actualReinforcementUnits;

	/// <summary>
	/// The two rifleman prototypes are compared in SetExtraEquipmentForUnitGroup to choose between
	/// an AT grenade and a grenade; fin_sniper is spawned beside each tower.
	/// </summary>
	public UnitPrototype fin_elite_rifleman;
	public UnitPrototype fin_rifleman;
	public UnitPrototype fin_sniper;

	/// <summary>
	/// su_crewman replaces ground vehicles in the first challenge; a unit with either tower
	/// prototype gets a sniper loaded into it at start.
	/// </summary>
	public UnitPrototype su_crewman;
	public UnitPrototype tower_01;
	public UnitPrototype tower_02;

	// how many objectives have been completed so far
	internal int objectivesCompleted;

	private Addon3_SU03_ReserveManager reserveManager;

	/// <summary>
	/// Each is updated every server frame and told of every unit death.
	/// </summary>
	internal MineOperation mineOperation1;
	internal MineOperation mineOperation2;

	// set when the intro cutscene is skipped, so its opening chatter does not start the rest of it
	private bool cutsceneSkipped;



	// =======================
	// ===== START OF MISSION
	// =======================
	internal override void OnStart()
	{
		year = 1944;
		month = 6;


		// scoring thresholds
		secondStarThreshold = 70000;
		thirdStarThreshold = 85000;


		// FIN Reserves: initialize reserve manager
		reserveManager = new Addon3_SU03_ReserveManager();


		// create minespot mining mission operations
		mineOperation1 = new MineOperation(
			GetUnitByName("MinerTruck_1"),
			GetUnitByName("Miner_1"),
			"P_minePath_1",
			25,
			GetLocation("L_mineOperation_Fallback_1"));

		// Built the same way as the first operation, using the second truck, miner, path and
		// fallback location.
		mineOperation2 = new MineOperation(
			GetUnitByName("MinerTruck_2"),
			GetUnitByName("Miner_2"),
			"P_minePath_2",
			25,
			GetLocation("L_mineOperation_Fallback_2"));



		// ======== define teams ========
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		// Player2, the Finnish AI, stands alone on Team2; the three Soviet players share Team1.
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);


		// ======== define nations ========
		SetPlayerNation(PlayerId.Player1, Nation.Russian);
		SetPlayerNation(PlayerId.Player2, Nation.German); // player 2 is the Finnish AI
		SetPlayerNation(PlayerId.Player3, Nation.Russian);
		SetPlayerNation(PlayerId.Player4, Nation.Russian);


		// ======== define countries ========
		SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player2, Country.Finland); // player 2 is the Finnish AI
		SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player4, Country.SovietUnion);


		reserveManager.OnStart();

		// initialize extra units and alterations
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			// Vehicle replacement must run before the next loop, because that loop moves these
			// groups to Player3 and the Player1 filter here would then match nothing.
			foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup.GetActiveUnitCount() > 0 && unitGroup.GetPlayerID() == PlayerId.Player1 && !unitGroup.name.Contains("Cutscene"))
				{
					ReplaceGroundVehciles(unitGroup);
				}
			}
		}
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();


		// ======== update unit players ========
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount() > 0 && unitGroup.GetPlayerID() == PlayerId.Player1 && !unitGroup.name.Contains("Cutscene"))
			{
				// From here on the player's starting groups belong to Player3, which is why
				// StartCutscene's walk-in fires the Player3 trigger at L_Cutscene_StartingUnits;
				// cutscene groups and empty groups stay with Player1.
				SetPlayerForUnitGroup(unitGroup, PlayerId.Player3);

				// hide all reinforcements
				if (unitGroup.name.Contains("Reinforcement"))
					unitGroup.ShowUnitGroup(false);
			}
		}

		// setup challenge teams, unit loading
		for (int i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; i--)
		{
			// The index counts down from the count taken at the start, so any unit added at the
			// end of the list while the loop runs is not visited.
			ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];

			if (unit.prototype == tower_01 || unit.prototype == tower_02)
			{
				// Spawns a Player2 sniper 5 units along world x from the tower and orders it to
				// load into that tower.
				ServerUnit loader = CreateUnit(fin_sniper, unit.ServerPosition + new Vector3(5, 0, 0), PlayerId.Player2);

				UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
				cmd.targetUnit = unit;

				loader.ExecuteCommand(cmd);
			}
		}


        // ======== initialize train ========
        InitTrain();


        // ======== start cutscene ========
        StartCutscene();
	}


	// -----------------------------------
	// ----- REPLACE VEHICLES
	// -----------------------------------
	void ReplaceGroundVehciles(UnitGroup unitGroup)
	{
		// Only "G_player1_Other" and reinforcement groups get crewmen. Each ground vehicle yields
		// up to four, and the cap counts across the whole group: 10 for reinforcement groups, 16
		// otherwise. Example with cap 16 and five vehicles: the first four vehicles visited give 4
		// crewmen each, which is 16, so the fifth gives none but is still removed.
		if (unitGroup.name == "G_player1_Other" || unitGroup.name.Contains("Reinforcement"))
		{
			int maxVehiclesToCreate = unitGroup.name.Contains("Reinforcement") ? 10 : 16;
			int createdVehicles = 0;

			// Walks from the end of the list; a count taken first means crewmen that SetUnitGroup
			// appends to this group are not visited again.
			for (int i = unitGroup.units.Count - 1; i >= 0; i--)
			{
				ServerUnit unit = unitGroup.units[i];
				PlayerId unitPlayer = unit.state.player;
				Quaternion unitRotation = unit.ServerRotation;

				if (unit.IsGroundVehicle())
				{
					Vector3 position;

					if (createdVehicles < maxVehiclesToCreate)
					{
						// Subtracting (-0.75, 0, 1) places the crewman at +0.75 x and -1 z from
						// the vehicle; the four slots are the world-axis corners (±0.75, ±1), and
						// the vehicle's rotation only sets the direction each crewman faces.
						position = unit.ServerPosition - new Vector3(-0.75f, 0, 1f);
						SetUnitGroup(CreateUnit(su_crewman, position, unitRotation, unitPlayer), unitGroup.name);
						createdVehicles++;
					}

					if (createdVehicles < maxVehiclesToCreate)
					{
						position = unit.ServerPosition - new Vector3(0.75f, 0, 1f);
						SetUnitGroup(CreateUnit(su_crewman, position, unitRotation, unitPlayer), unitGroup.name);
						createdVehicles++;
					}

					if (createdVehicles < maxVehiclesToCreate)
					{
						position = unit.ServerPosition - new Vector3(-0.75f, 0, -1f);
						SetUnitGroup(CreateUnit(su_crewman, position, unitRotation, unitPlayer), unitGroup.name);
						createdVehicles++;
					}

					if (createdVehicles < maxVehiclesToCreate)
					{
						position = unit.ServerPosition - new Vector3(0.75f, 0, -1f);
						SetUnitGroup(CreateUnit(su_crewman, position, unitRotation, unitPlayer), unitGroup.name);
						createdVehicles++;
					}

					// The vehicle is removed whether or not the cap left room for any crewmen.
					RemoveUnit(unit);
				}
			}
		}
		else
		{
			// remove all ground vehicles of other groups
			for (int i = unitGroup.units.Count - 1; i >= 0; i--)
			{
				ServerUnit unit = unitGroup.units[i];
				if (unit.IsGroundVehicle())
				{
					RemoveUnit(unit);
				}
			}
		}
	}


	// =====================
	// ===== SkipCutscene
	// =====================
	void SkipCutscene()
	{
		// Jumps the intro to its end state: it hides cutscene locations and groups, removes
		// cutscene units, puts the player groups at their starting spots, starts the station
		// patrol and plays the opening lines.
		Debug.Log("Skipping cutscene!");
		// Must be set before the chatters below, because the end of the first one is checked
		// against this flag in OnChatterEnded.
		cutsceneSkipped = true;

		// clean up
		foreach (Location loc in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
		{
			if (loc.locationName.Contains("Cutscene"))
			{
				DisableLocation(loc.locationName);
			}
		}
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("Cutscene"))
			{
				unitGroup.ShowUnitGroup(false);
			}
		}
		for (int i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; i--)
		{
			ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if (unit.name.Contains("Cutscene"))
			{
				RemoveUnit(unit);
			}
		}


		// G_player1_Other lands where StartCutscene would have walked it.
		TeleportGroupInFormation("G_player1_Core", "L_obj1_starterLoc_Path");
		TeleportGroupInFormation("G_player1_Other", "L_obj1_starterLoc");
		// The same patrol that CutsceneStartTrain starts when the intro plays through.
		MoveOnPath("G_obj2_trainStation_7", "P_patrolPath_2", MoveMode.Patrol);


		// init starter chatter
		MissionChatter(Portrait.FIN_Commander, "addon3_su03_cmdr01_start");
		MissionChatter(Portrait.FIN_Commander, "addon3_su03_cmdr02_start");
		MissionChatter(Portrait.FIN_Commander, "addon3_su03_cmdr03_start");
	}


	/// <summary>
	/// Only Player2 groups change. Elite ground vehicles get one smoke grenade and a repair kit,
	/// the two Finnish rifle prototypes get an AT grenade or a grenade, and SMG infantry get a
	/// panzerfaust. Because the values are assigned rather than added, calling this twice does not
	/// stack them.
	/// </summary>
	public void SetExtraEquipmentForUnitGroup(UnitGroup unitGroup)
	{
		if (unitGroup.GetPlayerID() != PlayerId.Player2)
			return;
		
		foreach (ServerUnit unit in unitGroup.units)
		{
			if (unit.IsGroundVehicle())
			{
				if (unit.state.elite)
				{
					unit.state.resources.smokeGrenade = 1;
					unit.state.resources.repairkit = true;
				}
			}
			else if (unit.IsInfantry())
			{
				if (unit.prototype.subtype == Subtype.Rifle)
				{
					if (unit.prototype == fin_elite_rifleman)
						unit.state.resources.grenadeAT = 1;

					if (unit.prototype == fin_rifleman)
						unit.state.resources.grenade = 1;
				}
				else if (unit.prototype.subtype == Subtype.SMG)
				{
					unit.state.resources.panzerfaust = 1;
				}
			}
		}
	}



	// =====================
	// ===== CUTSCENE
	// =====================
	void StartCutscene()
	{
		// Zooms to 0 at once and walks the player groups in; the rest of the intro waits for a
		// Player3 unit to reach L_Cutscene_StartingUnits.
		Debug.Log("Starting cutscene!");
		EnableCameraCutsceneMode();
		cutsceneCamera.ZoomTo(0, 0);
		MoveToLocation("G_player1_Other", "L_obj1_starterLoc", MoveMode.EdgeWalk);
		MoveOnPath("G_player1_Core", "P_CorePath_In", MoveMode.EdgeWalk);
	}


	// =====================
	// ===== RECOVER TOWED
	// =====================
	bool TowAndRescue(ServerUnit recoveryUnit, ServerUnit unitToRecover, Location towTo, Location returnTo)
	{
		// Returns false and issues no command if either unit is null, dead or destroyed, or if the
		// recovery unit is neutral. Otherwise it issues the tow request at once and then queues
		// three commands: move to towTo, untow, and move to returnTo. It returns true.
		if (recoveryUnit == null || recoveryUnit.isDead || recoveryUnit.IsNeutral() || recoveryUnit.isDestroyed)
			return false;

		// only work on things that actually exist
		if (unitToRecover == null || unitToRecover.isDead || unitToRecover.isDestroyed)
			return false;

		UnitCommand cmd;
		cmd = new UnitCommand(UnitCommandType.RequestRescueTow);
		cmd.targetUnit = unitToRecover;
		recoveryUnit.ExecuteCommand(cmd);

		cmd = new UnitCommand(UnitCommandType.MoveToPoint);
		cmd.targetPoint = towTo.position;
		cmd.flags |= CommandFlags.QueueCommand;
		recoveryUnit.ExecuteCommand(cmd, false);

		cmd = new UnitCommand(UnitCommandType.RescueUnTow);
		cmd.flags |= CommandFlags.QueueCommand;
		recoveryUnit.ExecuteCommand(cmd, false);

		cmd = new UnitCommand(UnitCommandType.MoveToPoint);
		cmd.targetPoint = returnTo.position;
		cmd.flags |= CommandFlags.QueueCommand;
		recoveryUnit.ExecuteCommand(cmd, false);


		return true;
	}


	void StartRecoveryOperation()
	{
		// Indexes units 0 to 2 directly, so the recovery group needs at least three units.
		UnitGroup towingGroup = GetUnitGroup("G_recoveryTeam_1");

		AttackMoveToLocation("G_sentinelSwamp", "L_obj1_reconPlaneTo_1", MoveMode.Normal);

		bool tow1 = TowAndRescue(towingGroup.units[0], GetUnitByName("towRequest_0"), GetLocation("L_obj1_recovery_towTo_0"), GetLocation("L_obj1_recovery_endLoc_0"));
		bool tow2 = TowAndRescue(towingGroup.units[1], GetUnitByName("towRequest_1"), GetLocation("L_obj1_recovery_towTo_1"), GetLocation("L_obj1_recovery_endLoc_1"));
		bool tow3 = TowAndRescue(towingGroup.units[2], GetUnitByName("towRequest_2"), GetLocation("L_obj1_recovery_towTo_2"), GetLocation("L_obj1_recovery_endLoc_2"));
		// Scheduled before the early return, so the seeing points are hidden again one second
		// later even when no tow started.
		DelayCall(1f, () =>
		{
			GetUnitGroup("G_seeingPointsForTowing").ShowUnitGroup(false);
		});

		// Air support and the tac bomber timer happen only when at least one of the three tows was
		// issued.
		if (!tow1 && !tow2 && !tow3)
			return;

		// Each player gets one recon plane and uses it at once; the tac bomber follows 30 seconds
		// later through t_TACBOMBERCALL.
		AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
		AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);

		CallAirStrike(AircraftType.Recon, "L_obj1_reconPlaneTo_1", PlayerId.Player3);
		CallAirStrike(AircraftType.Recon, "L_obj1_reconPlaneTo_2", PlayerId.Player4);

		StartTimer("t_TACBOMBERCALL", 30);
	}


	/// <summary>
	/// Aircraft never fire triggers. Each branch disables its own location, so it runs at most
	/// once.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.GetUnitType() == UnitType.Aircraft)
			return;

		if (unit.state.player == PlayerId.Player1 && locationName == "L_obj1_recoveryOperation")
		{
			DisableLocation("L_obj1_recoveryOperation");
			StartTimer("t_STARTRECOVERYOPERATION", 10f);

			MissionChatter(Portrait.SU_Sergeant, "addon3_su03_srgnt01");
			MissionChatter(Portrait.SU_Pilot, "addon3_su03_pilot01", 3f);
		}
		else if (unit.state.player == PlayerId.Player3 && locationName == "L_Cutscene_StartingUnits")
		{
			DisableLocation("L_Cutscene_StartingUnits");
			cutsceneCamera.MoveOnPath("P_Cutscene_FollowUnits_1", 0f, 10f);
			StartTimer("t_CUTSCENE_CHATTERS_1", 3); // commander 1
		}
		else if (unit == trainUnits[0] && locationName == "L_Cutscene_TrainStop")
		{
			DisableLocation("L_Cutscene_TrainStop");
			StartTimer("t_CUTSCENE_ENDCUTSCENE", 5f);
		}
	}


	// =====================
	// ===== TRAIN
	// =====================
	private void InitTrain()
	{
		trainUnits = new List<ServerUnit>();
	 	// Scans the keys for the train spline and stops at the first match.
	 	foreach (string splineKey in MonoBehaviourSingleton<GameLogic>.instance.splines.Keys)
        {
            if (splineKey == "P_Cutscene_TrainIn")
            {
                trainSplineData = MonoBehaviourSingleton<GameLogic>.instance.splines[splineKey];
                break;
            }
        }

        trainUnits.Add(GetUnitByName("Cutscene_Train_Locomotive"));
        trainUnits.Add(GetUnitByName("Cutscene_Train_Coalcar"));
        trainUnits.Add(GetUnitByName("Cutscene_Train_Tanker_1"));
        trainUnits.Add(GetUnitByName("Cutscene_Train_Conflat_1"));
        trainUnits.Add(GetUnitByName("Cutscene_Train_Tanker_2"));
        trainUnits.Add(GetUnitByName("Cutscene_Train_Conflat_2"));


        // Starting at 1 couples each car to the one ahead of it, so six cars need five couplings,
        // starting with the coal car to the locomotive.
        for (int i = 1; i < trainUnits.Count; i++)
        {
            ServerUnit current = trainUnits[i];
            ServerUnit last = trainUnits[i - 1];
            Player.AttachTrainSegment(current, last, trainSplineData);
        }


        // Loads one unit onto each flat car.
        trainUnits[3].cargoManager.StoreUnit(GetUnitByName("Cutscene_Storeunit_1"), true);
        trainUnits[5].cargoManager.StoreUnit(GetUnitByName("Cutscene_Storeunit_2"), true);
    }



    // start train
    void CutsceneStartTrain()
    {
    	// Only the locomotive is given FollowSpline; the other cars follow through the couplings
    	// made in InitTrain.
    	UnitCommand cmd = new UnitCommand(UnitCommandType.FollowSpline);
        cmd.spline = trainSplineData;

        MoveOnPath("G_obj2_trainStation_7", "P_patrolPath_2", MoveMode.Patrol);
        MoveOnPath("G_Cutscene_5", "P_Cutscene_Transport_1");


        trainUnits[0].ExecuteCommand(cmd);
    } 



	// =====================
	// ===== UPDATE LOOP
	// =====================
    protected override void OnServerUpdate()
	{
		// Mine operations run every frame. The reserve manager runs once per serverFPS frames, and
		// visibility is updated at seconds 5, 10, 15 and so on.
		serverFrameCount++;

		mineOperation1.Update(serverFrameCount);
		mineOperation2.Update(serverFrameCount);

		// slow update
		// this updates every sec!
		if (serverFrameCount % GameLogic.serverFPS == 0)
		{
			// Because the counter is reset at every multiple, the check above is in effect true
			// only when it equals serverFPS.
			serverFrameCount = 0;
			missionTimerSec++;

			reserveManager.OnUpdate();

			// update clustered visibility every 5sec
			if (missionTimerSec % 5 == 0)
				reserveManager.UpdateVisibility();
		}
	}





	// =====================
	// ===== EVENT HOOKS
	// =====================
	internal override void OnUnitDied(ServerUnit unit)
	{
		// deal with reserves
		reserveManager.OnUnitDied(unit);

		// Both mine operations see every death, not only their own units.
		mineOperation1.OnUnitDied(unit);
		mineOperation2.OnUnitDied(unit);
	}

	internal override void OnUnitGroupFinishedHelping(UnitGroup helperGroup)
	{
		// deal with reserves
		reserveManager.OnUnitGroupFinishedHelping(helperGroup);
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		// deal with reserves
		reserveManager.OnUnitGroupWipedOut(unitGroup);
	}

	internal override void OnUnitGroupCalledAirSupport(UnitGroup callerGroup)
	{
		// deal with reserves
		reserveManager.OnDefenseGroupCalledForAirSupport(callerGroup);

		Debug.Log($"{callerGroup.name} has called for air support!");
	}

	internal override void OnAirCalled(ServerUnit unit)
	{
		// deal with reserves
		reserveManager.OnAirCalled(unit);
	}



	// =====================
	// ===== CUTSCENE HELPERS
	// =====================
	void CutsceneCameraZoomOutAndIn(float transitionTime)
	{
	 	// Zooms out to 1 over the first half and back to 0 over the second; for example, 5 seconds
	 	// gives 2.5 seconds each way.
	 	cutsceneCamera.ZoomTo(1f, transitionTime / 2, () => {
	 		cutsceneCamera.ZoomTo(0f, transitionTime / 2);
	 	});
	}


	// =====================
	// ===== TIMER EVENTS
	// =====================
	internal override void OnTimerEnded(string timerName)
	{
		// ===== CUTSCENE TIMERS ====
		// ==========================
		if (timerName == "t_CUTSCENE_CHATTERS_1")
		{
			// When this line ends, OnChatterEnded starts the Mannerheim line shot 2 seconds later
			// unless the intro was skipped.
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr01_start");
		}
		else if (timerName == "t_CUTSCENE_CHATTERS_2")
		{
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr03_start");
		}
		else if (timerName == "t_CUTSCENE_CHATTERS_3")
		{
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr02_start");
		}
		else if (timerName == "t_CUTSCENE_STARTMANNERHEIMLINE")
		{
			// Each later camera path starts inside the second callback of the one before, so the
			// shots run one after another. The train starts at the third level, and chatter 2
			// comes 2 seconds after the camera begins following it.
			CutsceneCameraZoomOutAndIn(5f);

			// G_Cutscene_4 is fortified 3 seconds into this shot.
			StartTimer("t_CUTSCENE_FORFITYFRONT", 3);


			cutsceneCamera.MoveOnPath("P_Cutscene_MannerheimLine_1", 5f, 5f, () => { // camera start
			// ======== CUTSCENE START ========

				StartTimer("t_CUTSCENE_CHATTERS_3", 2); // commander 2


				cutsceneCamera.ZoomTo(1f, 10);


				ServerUnit tower = GetUnitGroup("G_Cutscene_7").GetUnitByName("Cutscene_Tower");
				ServerUnit toTow = GetUnitGroup("G_Cutscene_7").GetUnitByName("Cutscene_Towed");

				UnitCommand cmd;
				cmd = new UnitCommand(UnitCommandType.RequestRescueTow);
				cmd.targetUnit = toTow;

				// When the tow request completes, the towing unit drives to the removal spot.
				cmd.CompletionDelegate += delegate (ServerUnit attacker, UnitCommand completedUnitCommand) {
					  MoveToLocation(tower, "L_Cutscene_RunningEnemyRemove_4");
				};

				tower.ExecuteCommand(cmd);
			
			

			}, () => {
			// ======== CUTSCENE FOLLOW 1 ========

				MoveToLocation("G_Cutscene_1", "L_Cutscene_RunningEnemyRemove");
				MoveToLocation("G_Cutscene_2", "L_Cutscene_RunningEnemyRemove_2");


				cutsceneCamera.MoveOnPath("P_Cutscene_MannerheimLine_2", 0f, 8f, () => {

					MoveToLocation("G_Cutscene_3", "L_Cutscene_RunningEnemyRemove_3");

				}, () => {
				// ======== CUTSCENE FOLLOW 2 ========
					cutsceneCamera.MoveOnPath("P_Cutscene_MannerheimLine_3", 0f, 2.5f, () => {
						cutsceneCamera.TurnTo(-10f, 2.5f);

					}, () => {
					// ======== CUTSCENE FOLLOW 3 ========
						CutsceneStartTrain();

						cutsceneCamera.TurnTo(-50f, 15f);
						cutsceneCamera.MoveOnPath("P_Cutscene_GoToTrain", 0f, 5f, () => {
							cutsceneCamera.ZoomTo(0f, 5f);
						}, () => {
							cutsceneCamera.MoveOnPath("P_Cutscene_FollowTrain", 0f, 15f);
							cutsceneCamera.ZoomTo(0.25f, 10f);
							StartTimer("t_CUTSCENE_CHATTERS_2", 2f);
						});
					});
				});
			});

		}
		// ===== OTHER TIMERS =======
		// ==========================
		else if (timerName == "t_CREATEOBJECTIVES")
		{
			// create both objectives at the beginning
			CreateObjective<Addon3_SU03_Mannerheim_OBJ1>("addon3_su03_obj1");
			CreateObjective<Addon3_SU03_Mannerheim_OBJ2>("addon3_su03_obj2");
		}
		else if (timerName == "t_STARTRECOVERYOPERATION")
		{
			// Enable necessary unit groups
			GetUnitGroup("G_seeingPointsForTowing").ShowUnitGroup(true);

			// The seeing points show first, the recovery starts 1 second later, and
			// StartRecoveryOperation hides them again 1 second after that.
			DelayCall(1, StartRecoveryOperation);
		}
		else if (timerName == "t_TACBOMBERCALL") {
			AddAirSupport(PlayerId.Player4, AircraftType.TacBomber, 1, 1);
			CallAirStrike(AircraftType.TacBomber, "L_obj1_reconPlaneTo_3", PlayerId.Player4);

		}
		else if (timerName == "t_CUTSCENE_ENDCUTSCENE") {
			OnCutsceneEnded();
		}
		else if (timerName == "t_CUTSCENE_FORFITYFRONT") {
			foreach (ServerUnit unit in GetUnitGroup("G_Cutscene_4").units) {
				unit.state.isFortified = true;
			}
		}
	}



	// =====================
	// ===== OBJ HELPERS
	// =====================
	void OnCutsceneEnded()
	{
		// Pans to the center of the player's Core and Other units over 5 seconds while zooming to
		// 1 and turning to 0. On arrival it hides the cutscene groups, erases the locomotive,
		// leaves cutscene mode and schedules the objectives.
		float transitionTime = 5f;
		// A new list copies the Core group's units, so AddRange does not change the group's own
		// list.
		List<ServerUnit> playerUnits = new List<ServerUnit>(GetUnitGroup("G_player1_Core").units);
		playerUnits.AddRange(GetUnitGroup("G_player1_Other").units);
		
		cutsceneCamera.MoveToPoint(MissionHelper.GetUnitsCenter(playerUnits), transitionTime, () => {
		// camera end
			// cleanup
			foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup.name.Contains("Cutscene"))
				{
					unitGroup.ShowUnitGroup(false);
				}
			}

			trainUnits[0].ExecuteCommand(new UnitCommand(UnitCommandType.EraseSelf));

			DisableCameraCutsceneMode();
			StartTimer("t_CREATEOBJECTIVES", 1.5f);
		});
		cutsceneCamera.ZoomTo(1f, transitionTime);
		cutsceneCamera.TurnTo(0f, transitionTime);
	}

	internal void OnObjectiveCompleted(Objective objective)
	{
		// The second completion plays the end line in place of the objective's own line, and that
		// line's end triggers victory in OnChatterEnded.
		objectivesCompleted++;

		if (objectivesCompleted == 2)
		{
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr06_end");
		}
		else {
			// Type.ToString gives the full type name, so these comparisons match the bare class
			// names only while those classes have no namespace.
			string objCode = objective.objectiveLogic.GetType().ToString();

			if (objCode == "Addon3_SU03_Mannerheim_OBJ1")
			{
				MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr04");
			}
			else if (objCode == "Addon3_SU03_Mannerheim_OBJ2")
			{
				MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr05");
			}
		}
	}



	// =====================
	// ===== OTHER
	// =====================
	internal override void OnChatterEnded()
	{
		// Picks the action from the code of the chatter that just finished.
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		
		// this serves as a sync mechanism between client/server in MP
		if (chatterCode == "cmd_reinf")
		{
			if (actualReinforcementUnits != null)
			{
				// send minimap notification
				SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(actualReinforcementUnits.units));
				// Cleared so that each assigned group produces only one warning.
				actualReinforcementUnits = null;
			}
		}
		else if (chatterCode == "addon3_su03_cmdr06_end"){
			// Reached only after the end line from OnObjectiveCompleted, so victory follows the
			// second completed objective.
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
		else if (chatterCode == "addon3_su03_cmdr01_start" && !cutsceneSkipped) {
			// When the opening commander line ends, the Mannerheim line camera sequence starts 2
			// seconds later, unless the cutscene was skipped.
			StartTimer("t_CUTSCENE_STARTMANNERHEIMLINE", 2f);
		}
	}
}
