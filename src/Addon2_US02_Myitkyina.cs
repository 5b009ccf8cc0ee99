/*
 * Sets up the mission. OnStart sets teams, nations, countries and star thresholds, hides the enemy
 * groups of later objectives, collects the hidden cave units and starts an opening camera cutscene
 * run by timers. In challenge modes other than First, Player2 infantry whose names contain "_CHM"
 * are put into one group and switched off. OnServerUpdate keeps a seconds clock. One second after
 * the title delay it queues four commander lines, and the end of the last one creates Obj1. Each
 * second it also checks whether Player1 can see any cave, which plays a voice line once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Addon2_US02_Myitkyina : Mission
{
	/// <summary>
	/// Counts frames within the current second, and is reset to 0 each time it reaches serverFPS.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// Whole seconds of server time since the mission started.
	/// </summary>
	internal ulong missionTimerSec;

	/// <summary>
	/// Number of cave units looked up, named JP_HiddenCave_0 through JP_HiddenCave_8.
	/// </summary>
	private int caveCount = 9;

	/// <summary>
	/// List index equals the name suffix. Obj1 unloads caves by these indexes.
	/// </summary>
	internal List<ServerUnit> hiddenCaveList = new List<ServerUnit>();

	private bool caveFoundVo;

	internal override void OnStart()
	{
		// Player defeat stays off until Obj1's OnStart turns it back on.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		this.secondStarThreshold = 13000;
		this.thirdStarThreshold = 15000;
		this.year = 1944;
		this.month = 4;
		this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		this.SetPlayerNation(PlayerId.Player1, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player2, Nation.German);
		this.SetPlayerNation(PlayerId.Player3, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player4, Nation.Allied);
		this.SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player2, Country.Japan);
		this.SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);
		// The reinforcement group belongs to Player3 until Obj2 hands it to Player1 when it
		// arrives.
		this.SetPlayerForUnitGroup("G_player1_Reinf_1", PlayerId.Player3);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		List<ServerUnit> list = new List<ServerUnit>();
		if (this.GetCurrentChallenge() != ChallengeType.First)
		{
			Debug.Log("CHALLENGE MODE");
			using (List<ServerUnit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ServerUnit current = enumerator.Current;
					if (current != null && current.isActive && current.GetUnitType() == UnitType.Infantry && current.state.player == PlayerId.Player2 && current.name.Contains("_CHM"))
					{
						list.Add(current);
					}
				}
			}
			// Collected first and changed in a second pass, so SetUnitGroup and SetActive never
			// run while activeServerUnits is being enumerated.
			using (List<ServerUnit>.Enumerator enumerator2 = list.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					ServerUnit current2 = enumerator2.Current;
					this.SetUnitGroup(current2, "G_P2_CHM");
					current2.SetActive(false);
				}
			}
		}
		this.ShowUnitGroup("G_P2_Obj2_ValleyFort", false);
		this.ShowUnitGroup("G_P2_Obj2_TownDefenses", false);
		this.ShowUnitGroup("G_P2_Obj2_TownHelper", false);
		this.ShowUnitGroup("G_P2_Obj2_TownHelper_2", false);
		this.ShowUnitGroup("G_P2_Obj3_AirportHelper", false);
		this.ShowUnitGroup("G_P2_Obj3_AirportDefenses", false);
		this.MoveToLocation("G_player1_Core", "Loc_starter", MoveMode.EdgeWalk, null, -1);
		for (int i = 0; i < this.caveCount; i++)
		{
			this.hiddenCaveList.Add(this.GetUnitByName("JP_HiddenCave_" + i));
		}
		this.StartCutscene();
	}

	/// <summary>
	/// The camera follows P_cutscene_camera for 15 seconds. The timers turn it at 0.1s for 11
	/// seconds, zoom it at 14.1s for 6 seconds and end cutscene mode at 22.1s.
	/// </summary>
	private void StartCutscene()
	{
		this.EnableCameraCutsceneMode();
		this.cutsceneCamera.TurnTo(115f, 0f, null);
		this.cutsceneCamera.ZoomTo(0f, 0f, null);
		this.cutsceneCamera.MoveOnPath("P_cutscene_camera", 0f, 15f, null, null);
		base.StartTimer("t_CUTSCENE_PART1", 0.1f, null);
	}

	internal override void OnTimerEnded(string timerName)
	{
		if (timerName == "t_CUTSCENE_PART1")
		{
			this.cutsceneCamera.TurnTo(0f, 11f, null);
			base.StartTimer("t_CUTSCENE_PART2", 14f, null);
			base.StartTimer("t_CUTSCENE_END", 22f, null);
		}
		if (timerName == "t_CUTSCENE_PART2")
		{
			this.cutsceneCamera.ZoomTo(1f, 6f, null);
		}
		if (timerName == "t_CUTSCENE_END")
		{
			this.DisableCameraCutsceneMode();
		}
	}

	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1uL;
		// The rest of the method runs once every serverFPS frames, which is once per second of
		// server time.
		if (this.serverFrameCount % GameLogic.serverFPS != 0uL)
		{
			return;
		}
		this.serverFrameCount = 0uL;
		this.missionTimerSec += 1uL;
		// Equals the target only once, so the four opening lines are queued a single time. For
		// example, with a titleDelaySec of 3 they start at second 4.
		if (this.missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 1uL)
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
		}
		// The inner test also stops two caves seen in the same second from both playing the line.
		if (!this.caveFoundVo)
		{
			using (List<ServerUnit>.Enumerator enumerator = this.hiddenCaveList.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ServerUnit current = enumerator.Current;
					if (current.IsVisible(PlayerId.Player1) && !this.caveFoundVo)
					{
						this.caveFoundVo = true;
						this.MissionChatter(Portrait.USMC_Rifle, "a2_us02_soldier01", 0f, 2f, MissionVoiceMode.Normal);
						this.MissionChatter(Portrait.USMC_Sergeant, "a2_us02_sergeant01", 0f, 2f, MissionVoiceMode.Normal);
					}
				}
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Only the end of the fourth opening line starts Obj1.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr04")
		{
			this.CreateObjective<Addon2_US02_Myitkyina_Obj1>("a2_us02_obj1", new object[0]);
		}
	}
}
