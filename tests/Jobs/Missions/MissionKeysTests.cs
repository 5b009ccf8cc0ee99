using System;
using System.IO;
using UnityEngine;
using Xunit;

// A mission by keys, as the start program feeds them: the test map from the start, its in-game menu,
// a save from the save page, quitting to the main menu and loading the save back; a quick save and load.
public class MissionKeysTests : IDisposable
{
	public MissionKeysTests()
	{
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", Path.Combine(Path.GetTempPath(), "missionkeys-" + Guid.NewGuid().ToString("N")));
		EngineLoop.Reset();
		EngineLoop.sceneBuilder = Scenes.Build;
		Scenes.startSceneName = "DinoTest";
		EngineLoop.LoadFirstScene("MetaGame");
		Scenes.startSceneName = "";
	}

	public void Dispose() { EngineLoop.Reset(); }

	// Frames paced to the wall clock until done (the server steps by the clock), at most 2000.
	static void RunUntil(Func<bool> done) => Assert.True(MenuJobsTests.RunUntil(done));

	static void Press(KeyCode key, int times = 1)
	{
		for (int i = 0; i < times; i++)
		{
			EngineLoop.SetKey(key, true);
			EngineLoop.Frame();
			EngineLoop.SetKey(key, false);
			EngineLoop.Frame();
		}
	}

	static bool Playing() => LoadingUI.instance == null && GameLogic.instance != null && GameLogic.instance.initializedSucceeded;

	// Through the loading screen (Space, where it waits for it) into the map's play.
	static void PlayOn()
	{
		RunUntil(() => Playing() || LoadingUI.instance != null && MetaGame.instance.loadProgress >= 1f && !LoadingUI.instance.loadSavedGame);
		Press(KeyCode.Space);
		RunUntil(() => Playing() && !MetaGame.instance.IsLoadingAdditive);
	}

	static MetaGame.GameState State => MetaGame.instance.gameState;

	[Fact]
	public void TheTestMapIsSavedQuitAndLoadedBackByKeys()
	{
		PlayOn();
		Press(KeyCode.Escape);
		Assert.Equal(MetaGame.GameState.InGameMenu, State);
		Press(KeyCode.DownArrow, 2);
		Press(KeyCode.Return);
		Press(KeyCode.Return);
		Assert.Single(SaveGameSerializer.GetSavedGameInfos());
		Press(KeyCode.Escape);
		Assert.Equal(MetaGame.GameState.GamePlay, State);
		Press(KeyCode.Space);
		Assert.True(MetaGame.instance.isPaused);
		Press(KeyCode.Space);

		// Quit: the in-game menu's last entry, then the message box's Yes.
		Press(KeyCode.Escape);
		Press(KeyCode.DownArrow, 6);
		Press(KeyCode.Return, 2);
		RunUntil(() => MainMenuUI.instance != null && MainMenuUI.instance.isActiveAndEnabled);
		Assert.Equal(MetaGame.GameState.MainMenu, State);

		// The main menu's load button opens the load page on the save; down to Accept.
		RunUntil(() => { MainMenuUI.instance.OpenLoadMenu(); return LoadSaveUI2.instance.isActive; });
		Assert.Same(LoadSaveUI2.instance.list, MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject.transform.parent);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		PlayOn();
		Assert.Equal("DinoTest", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
		Assert.Equal(MetaGame.GameState.GamePlay, State);
		Press(KeyCode.Escape);
		Assert.Equal(MetaGame.GameState.InGameMenu, State);
	}

	[Fact]
	public void TheQuickSaveKeySavesAndTheQuickLoadKeyLoadsItBack()
	{
		PlayOn();
		CameraControl.instance.position = new Kite.Vec2(120, -80);
		Press(KeyCode.F7);
		CameraControl.instance.position = new Kite.Vec2(0, 0);
		GameLogic saved = GameLogic.instance;
		Press(KeyCode.F9);
		Assert.False(MonoBehaviourSingleton<MessageBoxUI>.instance.isActive);
		RunUntil(() => GameLogic.instance != saved && Playing() && !MetaGame.instance.IsLoadingSaveGame);
		Assert.Equal(MetaGame.GameState.GamePlay, State);
		// The camera is back where it was saved (it eases a little in the frames around the keys).
		Assert.True(Kite.Vec2.Distance(CameraControl.instance.position, new Kite.Vec2(120, -80)) < 0.5f);
	}
}
