using System;
using System.IO;
using UnityEngine;
using Xunit;

// The campaign/mission and save jobs as the start program joins them: the host's scene table builds
// "MetaGame", the game loads a mission scene by name, and the engine's frame loop runs it. The maps'
// own content (units, groups, locations) is not here, so the full run uses the test map DinoTest.
public class MissionJobsTests : IDisposable
{
	public MissionJobsTests()
	{
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", Path.Combine(Path.GetTempPath(), "missions-" + Guid.NewGuid().ToString("N")));
		Boot();
	}

	static void Boot()
	{
		EngineLoop.Reset();
		EngineLoop.sceneBuilder = Scenes.Build;
		EngineLoop.LoadFirstScene("MetaGame");
		EngineLoop.Run(30);
	}

	// Destroying the scene's GameLogic stops its server thread.
	public void Dispose() { EngineLoop.Reset(); }

	// Frames paced to the wall clock (the server steps 20 times a second by the clock) until done.
	static bool RunUntil(Func<bool> done) => MenuJobsTests.RunUntil(done);

	static bool Started() => GameLogic.instance != null && GameLogic.instance.initializedSucceeded;

	// The test map under the chosen campaign mission, with the server stepped on the main thread.
	internal static void PlayTestMap(Missions mission)
	{
		MetaGame.instance.currentMission = mission;
		MetaGame.instance.StartLoading("DinoTest");
		// The player dismisses the loading screen once it asks for Space.
		Assert.True(RunUntil(() => LoadingUI.instance && LoadingUI.instance.pressSpaceText.activeSelf));
		EngineLoop.SetKey(KeyCode.Space, true);
		EngineLoop.Frame();
		EngineLoop.SetKey(KeyCode.Space, false);
		Assert.True(RunUntil(Started));
		GameLogic.instance.SwitchMultiThreadedUpdate();
	}

	[Fact]
	public void ChoosingACampaignMissionLoadsItsSceneAndStartsItsMission()
	{
		MetaGame.instance.LoadMission(Missions.AL05);
		Assert.True(RunUntil(() => Mission.instance is AL05 && Mission.instance.cutsceneCamera != null));
		Assert.Equal(Campaign.Allied, MetaGame.instance.currentCampagin);
		Assert.Equal(MetaGame.GameState.GamePlay, MetaGame.instance.gameState);
		Assert.Equal("AL05", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
	}

	[Fact]
	public void StartingFromTheBriefingSwitchesInTheMissionScene()
	{
		MetaGame.instance.currentMission = Missions.GE04;
		MainMenuUI.instance.Play();
		Assert.True(RunUntil(() => BriefingUI.instance != null && MetaGame.instance.loadProgress >= 0.9f));
		Assert.Null(Mission.instance);
		BriefingUI.instance.StartGame();
		Assert.True(RunUntil(() => Mission.instance is GE04));
		Assert.Equal("GE04", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
	}

	[Fact]
	public void WinningAMissionRecordsItsStarAndWhoWonIt()
	{
		PlayTestMap(Missions.GE02);
		Assert.Equal(0, PlayerProfile.instance.GetEarnedStar(Missions.GE02));
		Mission.instance.AddCommand("win", () => MissionHelper.instance.RatingsAndVictory());
		Assert.True(RunUntil(() => PlayerProfile.instance.GetEarnedStar(Missions.GE02) == 1));
		Assert.True(PlayerProfile.instance.missionProgress[(int)Missions.GE02].isCompletedWithGeneral[(int)PlayerProfile.instance.GetSelectedGeneral()]);
	}

	[Fact]
	public void ASavedGameLoadsBackIntoItsMapWithTheSameState()
	{
		PlayTestMap(Missions.GE01);
		CameraControl.instance.position = new Kite.Vec2(120, -80);
		GameLogic.instance.SaveGame("slot");
		Assert.Contains(SaveGameSerializer.GetSavedGameInfos(), info => info.mission == "GE01" && info.version != "incompatible");
		CameraControl.instance.position = new Kite.Vec2(0, 0);
		GameLogic old = GameLogic.instance;

		MetaGame.instance.LoadGame("slot");
		Assert.True(RunUntil(() => GameLogic.instance != old && Started() && !MetaGame.instance.IsLoadingSaveGame));
		Assert.Equal("DinoTest", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
		Assert.Equal(Missions.GE01, MetaGame.instance.currentMission);
		Assert.Equal(new Kite.Vec2(120, -80), CameraControl.instance.position);
	}

	// A mission script's cutscene zoom and turn whose end falls between two server steps (0.05 s
	// apart) end on their targets.
	[Fact]
	public void ACutsceneZoomAndTurnEndOnTheirTargets()
	{
		PlayTestMap(Missions.GE01);
		Mission mission = Mission.instance;
		bool zoomed = false, turned = false;
		mission.AddCommand("cutscene", () =>
		{
			mission.EnableCameraCutsceneMode();
			mission.cutsceneCamera.ZoomTo(0f, 0.125f, () => zoomed = true);
			mission.cutsceneCamera.TurnTo(90f, 0.125f, () => turned = true);
		});
		Assert.True(RunUntil(() => zoomed && turned));
		Assert.Equal(0f, mission.cutsceneCamera.zoom);
		Assert.Equal(90f, mission.cutsceneCamera.angle);
	}

	// AL05's last objective takes two steps, G_p2_Def5 wiped and its four other defence groups
	// wiped: G_p2_Def5 wiped first, with every line heard, does not yet win the mission.
	[Fact]
	public void AL05sLastObjectiveWinsOnlyOnceAllItsDefenceGroupsAreWiped()
	{
		PlayTestMap(Missions.AL05);
		Mission mission = Mission.instance;
		bool heard = false;
		void WipeAndHear(params string[] groups) => mission.AddCommand("wipe", () =>
		{
			foreach (string name in groups)
			{
				UnitGroup group = new GameObject(name).AddComponent<UnitGroup>();
				group.name = name;
				mission.UnitGroupWipedOut(group);
			}
			// Each line heard to its end, as the interface reports it.
			while (MissionHelper.instance.missionChatterUsed)
			{
				mission.ChatterEnded();
			}
			heard = true;
		});
		mission.AddCommand("objective", () => mission.CreateObjective<AL05_Obj4>("al05_obj4"));
		WipeAndHear("G_p2_Def5");
		Assert.True(RunUntil(() => heard));
		EngineLoop.Run(5);
		Assert.Equal(0, PlayerProfile.instance.GetEarnedStar(Missions.AL05));

		WipeAndHear("G_p2_Def4", "G_p2_DamDef1", "G_p2_DamDef2", "G_p2_DamDef3");
		Assert.True(RunUntil(() => PlayerProfile.instance.GetEarnedStar(Missions.AL05) == 1));
	}

	// ---- rules the jobs rest on ----

	[Fact]
	public void AMissionKeepsItsBestStarsAndEasyModeOnlyEarnsSilver()
	{
		PlayerProfile profile = PlayerProfile.instance;
		MetaGame.instance.currentMission = Missions.SU03;
		profile.SetProgress(3, 100, false);
		profile.SetProgress(1, 50, false);
		profile.SetProgress(2, 10, true);
		Assert.Equal(3, profile.GetNormalStar(Missions.SU03));
		Assert.Equal(2, profile.GetSilverStar());
		Assert.Equal(100, profile.missionProgress[(int)Missions.SU03].bestScore);
		Assert.True(profile.IsChallengeModeUnlocked());
	}

	[Fact]
	public void CampaignProgressOutlastsARestart()
	{
		MetaGame.instance.currentMission = Missions.AL02;
		PlayerProfile before = PlayerProfile.instance;
		before.SetProgress(2, 10, false);
		Boot();
		Assert.NotSame(before, PlayerProfile.instance);
		Assert.Equal(2, PlayerProfile.instance.GetEarnedStar(Missions.AL02));
	}

	[Fact]
	public void ASaveHeaderOfAnotherVersionOrAnUnknownMissionReadsAsIncompatible()
	{
		Assert.NotNull(Header("GE01", "v1,15.7"));
		Assert.Null(Header("GE01", "v1.07.3"));
		Assert.Null(Header("XX01", "v1.10.0"));
	}

	static SaveGameSerializer.SavedGameInfo Header(string mission, string version)
	{
		MemoryStream stream = new MemoryStream();
		new SaveGameSerializer.SavedGameInfo { mission = mission, difficulty = "Normal", version = version, screenshot = new byte[0] }.Serialize(new BinaryWriter(stream));
		stream.Position = 0;
		return SaveGameSerializer.SavedGameInfo.Deserialize(new BinaryReader(stream));
	}
}
