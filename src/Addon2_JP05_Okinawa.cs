/*
 * Runs the opening of a ground mission. OnStart looks up the attack, reinforcement and support
 * groups, hides most of them and puts the camera in cutscene mode. OnServerUpdate counts whole
 * seconds: at second 1 it hands the allied and front groups to Player3, and one second after the
 * title delay it starts a scripted intro. startState then moves from 1 to 7 through chatter
 * endings and named timers while the core group stays with Player3. At 7 the camera is released,
 * Player1 gets the core group and the first objective begins.
 */
using UnityEngine;

public class Addon2_JP05_Okinawa : Mission
{
	internal ulong serverFrameCount;

	internal UnitGroup usVanguardGroup;
	internal UnitGroup add1Group;
	internal UnitGroup add2Group;

	internal UnitGroup attGroupObj31;
	internal UnitGroup attGroupObj32;
	internal UnitGroup attGroupObj33;
	internal UnitGroup attGroupObj34;
	internal UnitGroup attGroupObj35;

	internal UnitGroup attOnAlliesGroup1;
	internal UnitGroup attOnAlliesGroup2;

	internal UnitGroup supportMarines;

	internal UnitGroup gAttObj61;
	internal UnitGroup gAttObj62;
	internal UnitGroup gAttObj63;
	internal UnitGroup gAttObj64;
	internal UnitGroup gAttObj65;
	internal UnitGroup gAttObj66;

	/// <summary>
	/// Filled in OnStart with G_reinfObj30 through G_reinfObj33, since the index is appended to the
	/// name; each group is handed to Player3 and hidden at second 1.
	/// </summary>
	internal readonly UnitGroup[] groupObj3Reinf = new UnitGroup[4];

	internal int obj6AttackDelay = 40;

	private ulong missionTimerSec;
	
	private UnitGroup coreGroup;
	internal Location hillLoc;
	internal Location supportLoc;
	
	/// <summary>
	/// Intro step: 1 is set in OnStart, 2 at the title delay, 3 and 4 on chatter ends, 6 by the
	/// lastInstructions timer and 7 when that chatter ends; step 5 has no chatter branch and waits
	/// on the usTalkOver timer.
	/// </summary>
	private int startState;

	internal override void OnStart()
	{
		year = 1945;
		month = 4;

		secondStarThreshold = 22800;
		thirdStarThreshold = 28500;
		
		startState = 1;

		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);

		SetPlayerCountry(PlayerId.Player1, Country.Japan);
		SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player3, Country.Japan);

		coreGroup = GetUnitGroup("G_player1_Core");

		usVanguardGroup = GetUnitGroup("G_US_vanguard");

		add1Group = GetUnitGroup("G_US_OBJ1_add1");
		add2Group = GetUnitGroup("G_US_OBJ1_add2");
		ShowUnitGroup(add1Group, false);
		ShowUnitGroup(add2Group, false);

		// OBJ3
		attOnAlliesGroup1 = GetUnitGroup("G_att_on_allies1");
		attOnAlliesGroup2 = GetUnitGroup("G_att_on_allies2");
		ShowUnitGroup(attOnAlliesGroup1, false);
		ShowUnitGroup(attOnAlliesGroup2, false);

		hillLoc = GetLocation("L_obj2_hill");

		attGroupObj31 = GetUnitGroup("G_attObj3_1");
		attGroupObj32 = GetUnitGroup("G_attObj3_2");
		attGroupObj33 = GetUnitGroup("G_attObj3_3");
		attGroupObj34 = GetUnitGroup("G_attObj3_4");
		attGroupObj35 = GetUnitGroup("G_attObj3_5");

		ShowUnitGroup(attGroupObj31, false);
		ShowUnitGroup(attGroupObj32, false);
		ShowUnitGroup(attGroupObj33, false);
		ShowUnitGroup(attGroupObj34, false);
		ShowUnitGroup(attGroupObj35, false);

		supportLoc = GetLocation("L_US_support");

		supportMarines = GetUnitGroup("G_USsupports");
		ShowUnitGroup(supportMarines, false);

		// OBJ6
		gAttObj61 = GetUnitGroup("G_attObj6_1");
		gAttObj62 = GetUnitGroup("G_attObj6_2");
		gAttObj63 = GetUnitGroup("G_attObj6_3");
		gAttObj64 = GetUnitGroup("G_attObj6_4");
		gAttObj65 = GetUnitGroup("G_attObj6_5");
		gAttObj66 = GetUnitGroup("G_attObj6_6");
		ShowUnitGroup(gAttObj61, false);
		ShowUnitGroup(gAttObj62, false);
		ShowUnitGroup(gAttObj63, false);
		ShowUnitGroup(gAttObj64, false);
		ShowUnitGroup(gAttObj65, false);
		ShowUnitGroup(gAttObj66, false);

		for (int i = 0; i < 4; ++i)
		{
			groupObj3Reinf[i] = GetUnitGroup("G_reinfObj3" + i);
		}

		EnableCameraCutsceneMode();
		cutsceneCamera.isAllEnemyUnitVisible = true;
		cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
		cutsceneCamera.TeleportTo(GetLocation("L_camPlayerUnits").position, 0f, 0.2f);

		// Shotgunner groups stay hidden here; in the First challenge their units are moved into
		// the obj6 attack groups at second 1.
		ShowUnitGroup("G_attObj6shotgunners1", false);
		ShowUnitGroup("G_attObj6shotgunners3", false);
		ShowUnitGroup("G_attObj6shotgunners5", false);
	}
	
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % GameLogic.serverFPS == 0)
		{
			serverFrameCount = 0;
			missionTimerSec++;

			// This block runs before the title check below, so even with a titleDelaySec of 0 the
			// groups are handed over before startState leaves 1.
			if (missionTimerSec == 1)
			{
				if (GetCurrentChallenge() == ChallengeType.First)
				{
					MoveUnitsToAnotherGroup("G_attObj6shotgunners1", "G_attObj6_1");
					MoveUnitsToAnotherGroup("G_attObj6shotgunners3", "G_attObj6_3");
					MoveUnitsToAnotherGroup("G_attObj6shotgunners5", "G_attObj6_5");
					
				}
				SetPlayerForUnitGroup("G_allyObj3", PlayerId.Player3);
				SetPlayerForUnitGroup("G_allyObj6", PlayerId.Player3);

				SetPlayerForUnitGroup("G_jp_front1a", PlayerId.Player3);
				SetPlayerForUnitGroup("G_jp_front1b", PlayerId.Player3);
				SetPlayerForUnitGroup("G_jp_front1c", PlayerId.Player3);
				SetPlayerForUnitGroup("G_jp_front2", PlayerId.Player3);

				// reinf
				for (int i = 0; i < 4; ++i)
				{
					SetPlayerForUnitGroup(groupObj3Reinf[i], PlayerId.Player3);
					ShowUnitGroup(groupObj3Reinf[i], false);
				}

				// set core
				if (startState == 1)
				{
					// The core group goes to Player3 for the intro, so it is out of Player1's
					// hands until startState reaches 7.
					SetPlayerForUnitGroup(coreGroup, PlayerId.Player3);
				}
			}

			// Fires once, because the seconds counter is tested for equality and startState moves
			// on to 2.
			if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 1 && startState == 1)
			{
				startState = 2;
				MissionChatter(Portrait.JP_Commander, "a2_jp05_cmdr01", 0, 2, MissionVoiceMode.Radio);

				cutsceneCamera.ZoomTo(1f, 9f);

				// trigger US
				MoveToLocation("G_US_vanguard", "L_US_in");
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Each chatter end advances one step; endings at steps 1, 5 and 7 do nothing.
		if (startState == 2)
		{
			startState = 3;
			MissionChatter(Portrait.JP_Commander, "a2_jp05_cmdr02", 0, 2, MissionVoiceMode.Radio);

		}
		else if (startState == 3)
		{
			startState = 4;

			cutsceneCamera.TeleportTo(GetLocation("L_US_in").position, -15f, 1f);
			StartTimer("usStartsTalking", 3f);
			
		}
		else if (startState == 4)
		{
			startState = 5;
		
			// The GI_B line and the usTalkOver timer run side by side; the timer, not the end of
			// this line, leads to step 6.
			MissionChatter(Portrait.USMC_Rifle, "a2_jp05_GI_B", 0, 2);

			StartTimer("usTalkOver", 5f);
		}
		else if (startState == 6)
		{
			startState = 7;

			DisableCameraCutsceneMode();

			// Control of the core group returns to Player1 only here, after the intro.
			SetPlayerForUnitGroup(coreGroup, PlayerId.Player1);

			CreateObjective<Addon2_JP05_Okinawa_Obj1>("a2_jp05_obj1");

		}
	}

	internal override void OnTimerEnded(string timerString)
	{
		// Timers chain the middle of the intro: usStartsTalking plays GI_A after 3 s, and
		// usTalkOver brings the camera back and starts lastInstructions, which sets step 6 and
		// queues the last commander line.
		if (timerString == "usStartsTalking")
		{
			cutsceneCamera.ZoomTo(0.3f, 8f);
			MissionChatter(Portrait.USMC_Sergeant, "a2_jp05_GI_A", 3.0f, 2);
		}
		else if (timerString == "usTalkOver")
		{
			cutsceneCamera.TeleportTo(GetLocation("L_camPlayerUnits").position, -15f, 0.2f);
			StartTimer("lastInstructions", 3);
		}
		else if (timerString == "lastInstructions")
		{
			startState = 6;
			MissionChatter(Portrait.JP_Commander, "a2_jp05_cmdr03", 0, 2, MissionVoiceMode.Radio);
			cutsceneCamera.ZoomTo(1f, 5f);
		}
	}
}
