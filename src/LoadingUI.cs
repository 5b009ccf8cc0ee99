using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The loading screen of the "Loading" scene: shows the mission's title and description and the
/// load progress, and once the level is loaded waits for the player to press space, click or press
/// the controller's confirm button. A saved game continues without waiting for a key.
/// </summary>
public class LoadingUI : MonoBehaviourSingleton<LoadingUI>
{
	public Text missionTitle;
	public Text missionDescription;
	public Slider progressBar;
	public GameObject pressSpaceText;

	/// <summary>
	/// Set while the level loads, and a saved game with it.
	/// </summary>
	internal bool loadSavedGame;
	/// <summary>
	/// Set when the player dismissed the loading screen.
	/// </summary>
	internal bool isSpaceDown;

	bool wasLoadingSavedGame;

	void Start()
	{
		MetaGame metaGame = MetaGameSingleton<MetaGame>.instance;
		// On the way back from a level the loading screen leads on to the menu: the campaign's after a
		// campaign mission (the main menu reopens it), else the main menu.
		if (metaGame.gameState == MetaGame.GameState.BackToMainMenu)
		{
			metaGame.SetState(MetaGame.GetMissionCampaign(metaGame.currentMission) != null ? MetaGame.GameState.CampaignMenu : MetaGame.GameState.MainMenu);
		}
		string mission = metaGame.currentMission.ToString();
		if (missionTitle)
		{
			missionTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(mission + "_Title");
		}
		if (missionDescription)
		{
			missionDescription.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(mission + "_Desc");
		}
	}

	void Update()
	{
		float progress = MetaGameSingleton<MetaGame>.instance.loadProgress;
		if (progressBar)
		{
			progressBar.value = progress;
		}
		wasLoadingSavedGame |= MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame;
		bool loaded = progress >= 1f && !loadSavedGame;
		if (pressSpaceText)
		{
			pressSpaceText.SetActive(loaded && !wasLoadingSavedGame);
		}
		if (loaded && (wasLoadingSavedGame || Input.GetKeyDown(KeyCode.Space) || Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Joystick1Button0)))
		{
			isSpaceDown = true;
		}
	}
}
