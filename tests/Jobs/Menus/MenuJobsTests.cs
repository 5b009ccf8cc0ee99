using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The menu jobs as the start program joins them (host/Program.cs): the host's scene table builds the
// first scene "MetaGame" and the engine's frame loop runs the game until its main menu is up.
public class MenuJobsTests
{
	// Starts the program with the player's data (prefs, profile) in the given folder, or a fresh one.
	internal static string StartGame(string dataPath = null, int frames = 30)
	{
		// The settings live in static fields: a new process starts from their defaults.
		if (Settings != null)
		{
			Settings.ResetToDefaults(false, false);
		}
		EngineLoop.Reset();
		dataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "menus-" + Guid.NewGuid().ToString("N"));
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", dataPath);
		EngineLoop.sceneBuilder = Scenes.Build;
		EngineLoop.LoadFirstScene("MetaGame");
		EngineLoop.Run(frames);
		return dataPath;
	}

	static MainMenuUI Menu => MonoBehaviourSingleton<MainMenuUI>.instance;
	static SettingsUI Settings => MonoBehaviourSingleton<SettingsUI>.instance;
	static PlayerProfile Profile => MetaGameSingleton<PlayerProfile>.instance;
	static SettingsUI.SettingItem MasterVolume => SettingsUI.settingsArray[(int)SettingsUI.SettingType.MasterVolume];

	// The shown main-menu button of that entry, or null.
	static Button MenuButton(MenuType type)
	{
		MenuButtonUI ui = Menu.GetComponentsInChildren<MenuButtonUI>().FirstOrDefault(b => b.buttonType == (int)type);
		return ui == null ? null : ui.GetComponent<Button>();
	}

	static void Click(Button button)
	{
		button.onClick.Invoke();
		EngineLoop.Frame();
	}

	// Frames paced to the wall clock (a game's server steps by the clock), each followed by eachFrame,
	// until done or maxFrames have run; whether done. A met done is not asked again.
	internal static bool RunUntil(Func<bool> done, int maxFrames = 2000, int sleepMilliseconds = 5, Action eachFrame = null)
	{
		for (int i = 0; i < maxFrames; i++)
		{
			if (done())
			{
				return true;
			}
			EngineLoop.Frame();
			eachFrame?.Invoke();
			Thread.Sleep(sleepMilliseconds);
		}
		return done();
	}

	// A key typed for one frame, as the host feeds the console's keys.
	internal static void Press(KeyCode key)
	{
		EngineLoop.SetKey(key, true);
		EngineLoop.Frame();
		EngineLoop.SetKey(key, false);
		EngineLoop.Frame();
	}

	// From the start (at the campaign entries) back to the top level, then a page of the settings
	// submenu.
	static void OpenSettingsPage(MenuType page)
	{
		Click(Menu.mainMenuPanel.backButton.GetComponent<Button>());
		Click(MenuButton(MenuType.Settings));
		Click(MenuButton(page));
	}

	// The achievement system as a mission's end finds it: started, with the mission's statistics, and
	// with Steam's stats saying that nothing is earned yet (without the Steam client it stays off and
	// counts every achievement as earned).
	static AchievementSystem StartAchievements()
	{
		AchievementSystem system = MetaGameSingleton<AchievementSystem>.instance;
		Assert.False(system.initialized);
		system.Initialize();
		Assert.All(system.achievements, a => Assert.True(a.achieved));
		Array.ForEach(system.achievements, a => a.achieved = false);
		new GameObject("GameLogic").AddComponent<StatisticsSystem>();
		return system;
	}

	static void PlayTheGermanCampaign()
	{
		foreach (Missions mission in Enum.GetValues(typeof(Missions)).Cast<Missions>().Where(m => MetaGame.GetMissionCampaign(m) == Campaign.German && !GameParams.IsBonusMission(m)))
		{
			MetaGameSingleton<MetaGame>.instance.currentMission = mission;
			Profile.SetProgress(1, 100, false);
		}
	}

	static bool Achieved(AchievementSystem.AchievementID id) => MetaGameSingleton<AchievementSystem>.instance.achievements[(int)id].achieved;

	[Fact]
	public void TheGameReachesTheMainMenuWhoseSettingsButtonOpensTheSettingsSubmenu()
	{
		StartGame();
		Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
		Assert.Equal(MetaGame.GameState.MainMenu, MetaGameSingleton<MetaGame>.instance.gameState);
		// A fresh game's current mission is the first, the tutorial GE01: the menu opens at the
		// campaign entries, as after the tutorial.
		Assert.NotNull(MenuButton(MenuType.GermanCampaign));

		Click(Menu.mainMenuPanel.backButton.GetComponent<Button>());
		Assert.Null(MenuButton(MenuType.GermanCampaign));
		Click(MenuButton(MenuType.Settings));
		Assert.Null(MenuButton(MenuType.Skirmish));
		Click(MenuButton(MenuType.Sound));
		Assert.True(Settings.isActive);
		Assert.True(Settings.settingsPanel.sound.activeSelf);
		Assert.Same(Settings.settingsPanel.panel, MetaGameSingleton<CommonUI>.instance.currentPanel);
	}

	[Fact]
	public void AVolumeAcceptedOnTheSoundPageIsSavedAndReadBackAfterARestart()
	{
		string data = StartGame();
		OpenSettingsPage(MenuType.Sound);
		MasterVolume.slider.slider.value = 0.25f;
		Press(KeyCode.Return);
		Assert.False(Settings.isActive);
		Assert.Equal(0.25f, PlayerPrefs.GetFloat("MasterVolume"));

		// The restarted game reads the saved file.
		string copy = data + "-restart";
		Directory.CreateDirectory(copy);
		File.Copy(Path.Combine(data, "PlayerPrefs.txt"), Path.Combine(copy, "PlayerPrefs.txt"));
		StartGame(copy);
		Assert.Equal(0.25f, MasterVolume.value);
	}

	[Fact]
	public void BackUndoesTheOpenPagesUnsavedChangeAndAPageOpensOnlyAfterTheStartDelay()
	{
		StartGame(frames: 3);
		OpenSettingsPage(MenuType.Sound);
		Assert.False(Settings.isActive);

		EngineLoop.Run(10);
		Click(MenuButton(MenuType.Sound));
		Press(KeyCode.Return);
		Click(MenuButton(MenuType.Sound));
		// The page selects its first item, the master volume, and the left arrow lowers it.
		Press(KeyCode.LeftArrow);
		Assert.Equal(0.95f, MasterVolume.value, 3);
		Press(KeyCode.Escape);
		Assert.False(Settings.isActive);
		Assert.Equal(1f, MasterVolume.value);
		Assert.Equal(1f, PlayerPrefs.GetFloat("MasterVolume"));
	}

	[Fact]
	public void CompletingEveryGermanMissionUnlocksTheGermanCampaignAchievementOnceTheSystemIsUpAndItsPackActive()
	{
		StartGame();
		PlayTheGermanCampaign();
		MetaGameSingleton<AchievementSystem>.instance.OnCampaignMissionCompleted();
		Assert.Equal(0, MetaGameSingleton<AchievementSystem>.instance.missionsCompletedInTheGermanCampaign);

		AchievementSystem system = StartAchievements();
		MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.Addon1;
		system.OnCampaignMissionCompleted();
		Assert.Equal(7, system.missionsCompletedInTheGermanCampaign);
		Assert.False(Achieved(AchievementSystem.AchievementID.CompleteTheGermanCampaign));
		Assert.True(Achieved(AchievementSystem.AchievementID.Complete5MissionsWithATankCommander));

		MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.BaseGame;
		system.OnCampaignMissionCompleted();
		Assert.True(Achieved(AchievementSystem.AchievementID.CompleteTheGermanCampaign));
		Assert.False(Achieved(AchievementSystem.AchievementID.CompleteTheSovietCampaign));
	}

	[Fact]
	public void SevenMissionsWithATankCommanderUnlockItsFiveMissionAchievementButNoneOfTheTwentyOneMissionOnes()
	{
		StartGame();
		PlayTheGermanCampaign();
		AchievementSystem system = StartAchievements();
		system.OnCampaignMissionCompleted();
		Assert.Equal(7, system.missionsCompletedWithTankCommander);
		Assert.True(Achieved(AchievementSystem.AchievementID.Complete5MissionsWithATankCommander));
		Assert.False(Achieved(AchievementSystem.AchievementID.Complete21MissionsWithATankCommander));
		Assert.False(Achieved(AchievementSystem.AchievementID.Complete21MissionsWithAnInfantryCommander));
		Assert.False(Achieved(AchievementSystem.AchievementID.Complete21MissionsWithASupportCommander));
	}
}

// A test class whose every test starts the program in a fresh data folder, removed afterwards.
public abstract class StartedGameTests : IDisposable
{
	readonly string data = MenuJobsTests.StartGame();

	public void Dispose()
	{
		EngineLoop.Reset();
		if (Directory.Exists(data))
		{
			Directory.Delete(data, true);
		}
	}
}
