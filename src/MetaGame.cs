/*
 * Holds meta-game state that lives across scenes: the current mission, campaign and pack, pause,
 * focus and audio handling, and the loading of missions, save games and mods. Game flow runs as a
 * coroutine state machine: NextState uses reflection to start the private coroutine named after
 * gameState, and each state coroutine waits until other code changes gameState through SetState,
 * then calls NextState again. Scene loading goes through LoadLevelAdditive, which swaps in the
 * Loading scene, loads the mission additively, applies any pending save and waits for the player
 * before unpausing. QuitToTitleScreen destroys the meta-game singletons and returns to the title
 * scene.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MetaGame : MetaGameSingleton<MetaGame>
{
	public SurfaceTypes surfaceTypes;
	public TerrainEffectTable terrainEffectTable;

	public string startSceneName;
	public DebugMainMenu debugMainMenu;

	internal bool spaceHit;
	internal float loadProgress;
    internal bool isApplicationInFocus = true;
    internal CampaignPack campaignPack;
    internal Campaign currentCampagin;
	internal Missions _currentMission;
	internal ChallengeType currentChallenge;

	internal bool isServerStartDisabled;
	internal bool showDiary;
	internal bool showGeneraMenu;

	internal SaveGameSerializer.LoadParam loadParam;
	internal bool chatEnabled = true;

    bool wasPausedBeforeMenu;
	bool wasPausedBeforeLostFocus;
    float audioListenerVolumeBeforLostFocus = 1.0f;
    internal string modPath;
    internal string modName;
	internal string modSceneName;
	internal string replayName;	

	/// <summary>
	/// NextState finds the coroutine to run by looking up a non-public instance method whose name
	/// equals the member's name, so these names and the state methods below are paired by spelling.
	/// </summary>
	public enum GameState
	{
		MainMenu,
		CampaignMenu,
		CreateGame,
		ConnectToServer,
		GamePlay,
		Briefing,
		InGameMenu,
		Victory,
		Defeat,
		BackToMainMenu,
		MainMenuDebug,
	}

	internal GameState gameState { get; private set; }
	internal bool isPaused { get; private set; }	
	/// <summary>
	/// Assigning a mission clears the three mod fields, so IsModActive becomes false and
	/// StartLoading falls back to the mission's own scene; a mod scene therefore has to be set
	/// after the mission.
	/// </summary>
	internal Missions currentMission
	{
		get
		{
			return _currentMission;
		}
		set
		{
			_currentMission = value;			
			modPath = string.Empty;
			modName = string.Empty;
            modSceneName = string.Empty;
		}
	}

    public bool IsLoadingAdditive { get; private set; }

	internal bool debugMainMenuEnabled;	
	
    /// <summary>
    /// None when no AutoTestSystem instance exists; any other value skips the wait for space on the
    /// loading screen and disables pause on focus loss.
    /// </summary>
    internal AutoTestState autoTestState
    {
        get { return MetaGameSingleton<AutoTestSystem>.instance ? MetaGameSingleton<AutoTestSystem>.instance.state : AutoTestState.None; }
    }

    protected override void OnAwake()
	{
		PathManager.Initialize();
	}

	void OnEnable()
	{}

	/// <summary>
	/// Chooses the first state: the debug menu, or in the editor the main menu or gameplay
	/// depending on which scene is open; in a build it loads MainMenu or the configured start
	/// scene. If fonts need a reload, it returns before the state machine is started.
	/// </summary>
	void Start()
	{
        // Limits the Unity logger to error-level messages, so the Debug.Log traces in this class
        // no longer appear.
        Debug.unityLogger.filterLogType = LogType.Error;

        MetaGameSingleton<PlayerProfile>.instance.InitGeneral();
		MonoBehaviourSingleton<Localization>.instance.ResetLanguage();

        if (MonoBehaviourSingleton<SettingsUI>.instance.ReloadFontsAndMetaGameIfNeeded(true))
		{
			return;
		}

		if (debugMainMenuEnabled)
		{			
			debugMainMenu.gameObject.SetActive(true);
			debugMainMenu.enabled = true;

			SetState(GameState.MainMenuDebug);				
		}
		else if (Application.isEditor)
		{
			string activeScene = SceneManager.GetActiveScene().name;

			if(activeScene == "MetaGame" || activeScene == "MainMenu" || activeScene.StartsWith("TitleMenu"))
			{                
                SetState(GameState.MainMenu);
			}
			else
			{
				SetState(GameState.GamePlay);			
			}
		}
		else
		{
			// An empty startSceneName means a normal main-menu start; any other name is loaded as
			// a mission through the additive loader.
			if(startSceneName.Length == 0)
			{
				SceneManager.LoadScene("MainMenu");
			}
			else
			{
				StartCoroutine(LoadLevelAdditive(startSceneName));
			}
		}
		// The coroutine started just above runs up to its first yield immediately and has already
		// set GamePlay; on the plain MainMenu path gameState still holds its default, MainMenu.
		NextState();
	}

	internal void OnAfterReloadFontsAndMetaGame()
	{
		MonoBehaviourSingleton<Localization>.instance.ResetLanguage();

		// When started from the meta-game, the state machine is restarted at MainMenu; otherwise
		// the MainMenu scene is loaded directly and the in-game UI is hidden.
		if (CommonUI.fromMetaGameStart)
		{
			SetState(GameState.MainMenu);
			NextState();
		}
		else 
		{
			SceneManager.LoadScene("MainMenu");
			MetaGameSingleton<InGameUI>.instance.ShowUI(false);
		}
	}

	internal void OnApplicationFocus(bool hasFocus)
	{
		// Auto-pause applies only during gameplay after the player has left the loading screen
		// (spaceHit), with GameLogic initialized, the setting enabled and no auto test running.
		var pauseGame = gameState == GameState.GamePlay && MetaGameSingleton<MetaGame>.instance.spaceHit && (MonoBehaviourSingleton<GameLogic>.instance) && MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded && GameplaySettings.pauseOnFocusLostEnabled && autoTestState == AutoTestState.None;

		if (pauseGame)
		{
			if (hasFocus)
			{
				if (GameplaySettings.resumeOnFocusGainedEnabled)
				{
					if(!wasPausedBeforeLostFocus)
						ResumeGame();
				}
			}
			else 
			{
				// Remembers whether the game was already paused, so that regaining focus does not
				// resume a game the player paused on purpose.
				wasPausedBeforeLostFocus = isPaused;
				PauseGame();
			}
		}

        if (hasFocus)
        {
            AudioListener.volume = audioListenerVolumeBeforLostFocus;
        }
        else
        {
			// The volume is saved even when sound keeps playing in the background, so regaining
			// focus always restores this value.
			audioListenerVolumeBeforLostFocus = AudioListener.volume;

			if (SoundSettings.playSoundInBackground == false)
				AudioListener.volume = 0.0f;
        }
        isApplicationInFocus = hasFocus;
	}

	void Update()
	{
	}

	/// <summary>
	/// Pausing is skipped in a multiplayer game with another player connected (unless
	/// inMultiplayerToo is set), when there is no InGameUI, or during GameLogic's countdown.
	/// </summary>
	internal void PauseGame(bool inMultiplayerToo = false)
	{
		if ((!inMultiplayerToo && Multiplayer.instance.IsMultiplayerGame && Multiplayer.instance.IsAnotherPlayerConnected) || InGameUI.instance == null)
			return;
        if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
            return;
		isPaused = true;
		Time.timeScale = 0;
		AudioListener.pause = true;	
	}
	/// <summary>
	/// Does not pause here; it queues an OnPauseGameEvent in GameLogic that carries the flag.
	/// </summary>
	internal void ServerPauseGame(bool inMultiplayerToo = false)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnPauseGameEvent(inMultiplayerToo));
	}

	internal void ResumeGame()
	{
		isPaused = false;
		Time.timeScale = 1;
		AudioListener.pause = false;
	}

	internal void SetState(GameState state)
	{
		gameState = state;
    }
	#region Load
	internal void LoadGame(String fileName)
	{
        SaveGameSerializer.LoadParamFilename param = new SaveGameSerializer.LoadParamFilename();
        param.filename = GameLogic.GetSaveGameFilePath(fileName);
        LoadGame(param);
	}

	internal void LoadGame(byte[] bytes)
	{
		SaveGameSerializer.LoadParamBytes param = new SaveGameSerializer.LoadParamBytes();
		param.bytes = bytes;
        LoadGame(param);
	}

    internal void LoadGame(SaveGameSerializer.LoadParam loadParam)
	{
		string missionNameStr = string.Empty;
		// Reads the save's version and the scene name it was saved from; that scene name is also
		// parsed as a Missions name.
		loadParam.version = loadParam.GetVersionAndSceneName(ref missionNameStr);

		// If the name does not parse, the exception is swallowed, AL01 is used for the campaign
		// lookup, and loading still uses the raw scene name; missions from DI02_1 onward refresh
		// add-on availability first.
		Missions mission = Missions.AL01;
		try
		{
			mission = (Missions)(Enum.Parse(typeof(Missions), missionNameStr));

			if (mission >= Missions.DI02_1)
				MetaGameSingleton<PlayerProfile>.instance.UpdateAddonAvailability();
		}
		catch
		{
		}

		currentCampagin = GetMissionCampaign(mission) ?? Campaign.German;
		campaignPack = GetMissionCampaignPack(mission);

		// Storing loadParam makes IsLoadingSaveGame true; LoadLevelAdditive applies it after the
		// scene has loaded and then clears it.
		this.loadParam = loadParam;
		StartCoroutine(LoadLevelAdditive(missionNameStr));
	}

	internal bool IsLoadingSaveGame { get { return loadParam != null; } }
	#endregion

	#region Mod
	internal bool IsModActive()
	{
		return !string.IsNullOrEmpty(modSceneName);
    }
	#endregion

	#region Loading
	/// <summary>
	/// An active mod scene takes priority; otherwise the scene name is the current mission's enum
	/// name.
	/// </summary>
	internal void StartLoading()
	{
		if (IsModActive())
		{
			StartLoading(modSceneName);
		}
		else
		{
			StartCoroutine(LoadLevelAdditive(currentMission.ToString()));
		}
	}

	internal void LoadMission(Missions mission)
	{
		currentMission = mission;

		currentCampagin = GetMissionCampaign(mission) ?? Campaign.German;
		campaignPack = GetMissionCampaignPack(mission);
		StartLoading();
    }


    /// <summary>
    /// Maps a mission to its campaign by enum range, so it depends on the declaration order of
    /// Missions. The checks run top to bottom and the first match wins; null means no range
    /// matched, and callers here treat that as German.
    /// </summary>
    public static Campaign? GetMissionCampaign(Missions mission)
    {
        if (mission >= Missions.DI02_1 && mission <= Missions.DI02_2)
            return Campaign.DunkirkAllied;

        if (mission >= Missions.DI03_1 && mission <= Missions.DI03_2)
            return Campaign.DunkirkGerman;

        if (mission >= Missions.PW01 && mission <= Missions.PW05)
            return Campaign.PacificJapan;

        if (mission >= Missions.PW06 && mission <= Missions.PW10)
            return Campaign.PacificUs;

        if (mission >= Missions.FP01 && mission <= Missions.FP03)
            return Campaign.FinlandFinn;

        if (mission >= Missions.FP04 && mission <= Missions.FP06)
            return Campaign.FinlandSoviet;

        if (mission >= Missions.SC01 && mission <= Missions.SC03)
            return Campaign.AfricaAxis;

        if (mission >= Missions.SC04 && mission <= Missions.SC06)
            return Campaign.AfricaAllied;

        // && binds tighter than ||, so this matches AL01 through AL07 or CH1 through CH3.
        if (mission >= Missions.AL01 && mission <= Missions.AL07 || mission >= Missions.CH1 && mission <= Missions.CH3)
            return Campaign.Allied;

        if (mission >= Missions.SO01 && mission <= Missions.SO07)
            return Campaign.Soviet;

        if (mission >= Missions.GE01 && mission <= Missions.GE07)
            return Campaign.German;

        return null;
    }

    /// <summary>
    /// Missions with no campaign fall back to German, and together with the base campaigns they
    /// land in the default BaseGame branch.
    /// </summary>
    internal static CampaignPack GetMissionCampaignPack(Missions mission)
    {
        Campaign campaign = GetMissionCampaign(mission) ?? Campaign.German;

        switch(campaign)
        {
            case Campaign.DunkirkGerman:
            case Campaign.DunkirkAllied:
                return CampaignPack.Addon1;
            case Campaign.PacificJapan:
            case Campaign.PacificUs:
                return CampaignPack.Addon2;
            case Campaign.FinlandFinn:
            case Campaign.FinlandSoviet:
                return CampaignPack.Addon3;
            case Campaign.AfricaAxis:
            case Campaign.AfricaAllied:
                return CampaignPack.Addon4;
            default:
                return CampaignPack.BaseGame;
        }
    }

    internal void StartLoading(string mapName)
	{
		StartCoroutine(LoadLevelAdditive(mapName));
	}

	/// <summary>
	/// Waits one frame at a time until Unity has released unreferenced assets, then forces a full
	/// garbage collection and waits for pending finalizers.
	/// </summary>
	internal IEnumerator UnloadUnusedAssets()
	{
		AsyncOperation async = Resources.UnloadUnusedAssets();

		while (async.isDone == false)
		{
			yield return 0;
		}

		System.GC.Collect();
		System.GC.WaitForPendingFinalizers();
	}

	/// <summary>
	/// The order matters: exit the old level, switch to the Loading scene (added beside the debug
	/// menu, otherwise replacing everything), free memory, load the mission additively, then make
	/// it the active scene so new objects are created in it.
	/// </summary>
	IEnumerator LoadLevelAdditive(string sceneName)
	{
        IsLoadingAdditive =true;
		spaceHit = false;

		Debug.Log(">>>>> LoadLevelAdditive: " + sceneName);
		if (MonoBehaviourSingleton<GameLogic>.instance)
		{
			MonoBehaviourSingleton<GameLogic>.instance.LevelExit();
		}

		// Set before the first yield, so a caller that calls NextState right after StartCoroutine
		// already sees GamePlay.
		SetState(GameState.GamePlay);
		yield return 0;
		yield return 0;

		if (debugMainMenuEnabled)
		{
			SceneManager.LoadScene("Loading", LoadSceneMode.Additive);

			yield return 0;
			yield return 0;

			SceneManager.SetActiveScene(MonoBehaviourSingleton<LoadingUI>.instance.gameObject.scene);
		}
		else
		{
			SceneManager.LoadScene("Loading");
		}

		yield return 0;
		yield return 0;

		yield return StartCoroutine(UnloadUnusedAssets());

		isServerStartDisabled = true;

		// ResumeGame restores timeScale 1, then isPaused and the audio pause are turned back on,
		// so the scene loads at normal time scale while the game counts as paused and silent until
		// the player continues.
		ResumeGame();
		isPaused = true;
		AudioListener.pause = true;

		MonoBehaviourSingleton<LoadingUI>.instance.loadSavedGame = true;

		AsyncOperation async = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
		while (async.isDone == false)
		{
			// The last progress value read inside this loop can be below 1, which is why
			// loadProgress is set to 1 explicitly after activation.
			loadProgress = async.progress;
			yield return 0;
		}

		yield return StartCoroutine(UnloadUnusedAssets());

		isServerStartDisabled = false;

		SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));

		yield return 0;
		yield return 0;

		loadProgress = 1.0f;
		// Custom maps and loaded save games skip the in-game intro panel.
		bool needIngameIntro = !MonoBehaviourSingleton<GameLogic>.instance.isCustomMap;
		if (IsLoadingSaveGame)
		{
            yield return StartCoroutine(MonoBehaviourSingleton<GameLogic>.instance.LoadGame(loadParam));
			loadParam = null;
			needIngameIntro = false;
		}

		yield return 0;
		yield return 0;

		MonoBehaviourSingleton<LoadingUI>.instance.loadSavedGame = false;

		MetaGameSingleton<InGameUI>.instance.initialized = false;

		// Holds until the player presses space on the loading screen; it stops waiting at once if
		// the LoadingUI is gone or an auto test is running.
		while (MonoBehaviourSingleton<LoadingUI>.instance && MonoBehaviourSingleton<LoadingUI>.instance.isSpaceDown == false && (autoTestState == AutoTestState.None))
			yield return 0;

		spaceHit = true;

        if (needIngameIntro)
        {
            MetaGameSingleton<InGameUI>.instance.ingameIntroPanel.SetActive(true);
        }

        isPaused = false;
		AudioListener.pause = false;

        yield return 0;
        yield return 0;

        loadProgress = 0.0f;

		if (MonoBehaviourSingleton<LoadingUI>.instance)
		{
            yield return SceneManager.UnloadSceneAsync("Loading");
		}

        yield return StartCoroutine(UnloadUnusedAssets());

		Debug.Log(">>>>>");
		Debug.Log("Level Load and Asset Unload Completed");
		Debug.Log(">>>>>");

        // Stays true through the whole sequence, including the wait for space and the final asset
        // unload.
        IsLoadingAdditive = false;

		if (autoTestState != AutoTestState.None)
		{
			MetaGameSingleton<AutoTestSystem>.instance.RunAutoTest();
		}
    }

	/// <summary>
	/// Loads a scene in single mode but holds back its activation while a BriefingUI exists and has
	/// not started the game, reporting progress in the meantime.
	/// </summary>
	IEnumerator LoadLevel(string sceneName)
	{
		AsyncOperation async = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
		async.allowSceneActivation = false;

		while (MonoBehaviourSingleton<BriefingUI>.instance && !MonoBehaviourSingleton<BriefingUI>.instance.gameStarted)
		{
			loadProgress = async.progress;
			yield return 0;
		}

		// As after an additive load, the in-game UI starts afresh on the level that switches in.
		MetaGameSingleton<InGameUI>.instance.initialized = false;
		async.allowSceneActivation = true;

		while (async.isDone == false)
		{
			yield return 0;
		}

		loadProgress = 0;
		yield return 0;
	}
	#endregion

	#region Quit
    /// <summary>
    /// Set by QuitToTitleScreen and never cleared in this class.
    /// </summary>
    public static bool isQuittingToTitle;
    /// <summary>
    /// Destroys the meta-game singletons, including this MetaGame, restores timeScale 1 in case the
    /// game was paused, and replaces all scenes with TitleMenu.
    /// </summary>
    public static void QuitToTitleScreen()
	{
        isQuittingToTitle = true;
        MetaGameSingleton<MetaGame>.instance.DestroyImmediate();
        MetaGameSingleton<CommonUI>.instance.DestroyImmediate();
        MetaGameSingleton<Platform>.instance.DestroyImmediate();
        MetaGameSingleton<PlayerProfile>.instance.DestroyImmediate();
        MetaGameSingleton<Settings>.instance.DestroyImmediate();
        MetaGameSingleton<InGameUI>.instance.DestroyImmediate();
        Time.timeScale = 1;
        TitleUI.TitleUIEnded = true;
        SceneManager.LoadScene("TitleMenu", LoadSceneMode.Single);
	}
	public static IEnumerator QuitToTitleScreenOnFrameEnd()
	{
		// Defers the quit until the current frame has finished rendering.
		yield return new WaitForEndOfFrame();
		QuitToTitleScreen();
	}
	#endregion

	#region State machine
	/// <summary>
	/// Invoking the method only builds the IEnumerator, which StartCoroutine then runs; each state
	/// coroutine ends by calling this method, which carries the flow from one state to the next.
	/// </summary>
	internal void NextState()
	{
		string methodName = gameState.ToString();
		var method = GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
		StartCoroutine((IEnumerator)method.Invoke(this, null));
	}

	/// <summary>
	/// Loads MainMenu if it is not already active, unloads any title scene still open, hides the
	/// in-game UI, then idles until the state changes.
	/// </summary>
	IEnumerator MainMenu()
	{
		Debug.Log("MainMenu: Enter\n");
        if (SceneManager.GetActiveScene().name != "MainMenu")
        {
	        AsyncOperation async = SceneManager.LoadSceneAsync("MainMenu");
	        
	        while (async.isDone == false)
	        {
	            yield return 0;
	        }
        }
        if (MonoBehaviourSingleton<TitleUI>.instance)
		{
            yield return SceneManager.UnloadSceneAsync(MonoBehaviourSingleton<TitleUI>.instance.gameObject.scene);
		}
		if (MonoBehaviourSingleton<TitleUINoVideos>.instance)
		{
            yield return SceneManager.UnloadSceneAsync(MonoBehaviourSingleton<TitleUINoVideos>.instance.gameObject.scene);
		}
		

		MetaGameSingleton<InGameUI>.instance.ShowUI(false);

		while (gameState == GameState.MainMenu)
		{
			yield return 0;
		}

		Debug.Log("MainMenu: Exit\n");

		NextState();
	}

	IEnumerator CreateGame()
	{
		while (gameState == GameState.CreateGame)
		{
			yield return 0;
		}

		NextState();
	}

	IEnumerator CampaignMenu()
	{
        // Unlike MainMenu, this loads synchronously and does not wait for the load to finish.
        if(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu")
        {
		UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
        }

		MetaGameSingleton<InGameUI>.instance.ShowUI(false);

		while (gameState == GameState.CampaignMenu)
		{
			yield return 0;
		}

		NextState();
	}

	/// <summary>
	/// Leaves the level through the Loading scene, frees assets and resumes time so the menu runs
	/// unpaused; replayName is cleared only after the state moves on.
	/// </summary>
	IEnumerator BackToMainMenu()
	{
		MonoBehaviourSingleton<GameLogic>.instance.LevelExit();

		SceneManager.LoadScene("Loading");

		yield return 0;
		yield return 0;
		yield return StartCoroutine(UnloadUnusedAssets());

		ResumeGame();

		Debug.Log("<<<<<");
		Debug.Log("Unloading Level and Assets Completed");
		Debug.Log("<<<<<");

		while (gameState == GameState.BackToMainMenu)
		{
			yield return 0;
		}

		loadProgress = 0;
        replayName = string.Empty;
        NextState();
	}

	IEnumerator ConnectToServer()
	{
		while (gameState == GameState.ConnectToServer)
		{
			yield return 0;
		}

		NextState();
	}

	IEnumerator GamePlay()
	{
		Debug.Log("GamePlay: Enter\n");

		// A mission that is still streaming delays things by only one frame; the real wait is for
		// InGameUI and GameLogic to exist.
		float progress = Application.GetStreamProgressForLevel(currentMission.ToString());
		if (progress < 1)
		{
			yield return 0;
		}

		while (InGameUI.instance == null || MonoBehaviourSingleton<GameLogic>.instance == null)
		{
			yield return 0;
		}

		MetaGameSingleton<InGameUI>.instance.ShowUI(true);

		while (gameState == GameState.GamePlay)
		{
			yield return 0;
		}

		Debug.Log("GamePlay: Exit\n");

		NextState();
	}

	IEnumerator InGameMenu()
	{
		// On exit, the pause state from before the menu is restored: a game that was already
		// paused stays paused.
		wasPausedBeforeMenu = isPaused;
		PauseGame();

		while (gameState == GameState.InGameMenu)
		{
			yield return 0;
		}

		if (wasPausedBeforeMenu == false)
			ResumeGame();

		NextState();
	}

	IEnumerator Briefing()
	{
		// Waits 15 frames before replacing the scene with Briefing.
		int fadeCounter = 15;
		while (fadeCounter-- > 0)
		{
			yield return 0;
		}

		SceneManager.LoadScene("Briefing");

		while (gameState == GameState.Briefing)
		{
			yield return 0;
		}

		NextState();
	}

	IEnumerator Defeat()
	{
		// Passing true pauses even in a multiplayer game with another player connected.
		PauseGame(true);

		while (gameState == GameState.Defeat)
		{
			yield return 0;
		}

		NextState();
	}

	IEnumerator Victory()
	{
		PauseGame(true);

		while (gameState == GameState.Victory)
		{
			yield return 0;
		}

		NextState();
	}
	#endregion
}
