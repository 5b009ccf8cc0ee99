using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The results screen at the end of a mission: victory or defeat, the score and the stars the
/// mission has earned. Its buttons restart the mission or go back to the main menu.
/// </summary>
public class ResultsMenuUI : MonoBehaviourSingleton<ResultsMenuUI>
{
	public GameObject panel;
	public Text title;
	public Text scoreText;
	public GameObject[] stars;
	public GameObject continueButton;
	public GameObject continueControllerButton;

	internal bool isActive;
	MetaGame.GameState shownState;

	internal void ClientStart()
	{
		isActive = false;
		panel.SetActive(false);
	}

	/// <summary>
	/// Shows the result; a victory shows the stars the profile holds for the mission (the easy mode
	/// stars when the mission was played easy).
	/// </summary>
	internal void Show(MetaGame.GameState gameState, bool isEasyMode)
	{
		shownState = gameState;
		isActive = true;
		panel.SetActive(true);
		MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
		bool victory = gameState == MetaGame.GameState.Victory;
		if (title)
		{
			title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(gameState.ToString());
		}
		if (scoreText)
		{
			scoreText.text = MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore().ToString();
		}
		PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
		int starCount = 0;
		if (victory)
		{
			starCount = isEasyMode ? profile.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].silverStar : profile.GetNormalStar();
		}
		for (int i = 0; i < stars.Length; i++)
		{
			stars[i].SetActive(i < starCount);
		}
		UpdateControllerState();
	}

	internal void ClientUpdate()
	{
		if (isActive && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Joystick1Button0)))
		{
			Continue();
		}
	}

	/// <summary>
	/// Back to the main menu; the continue button calls this.
	/// </summary>
	public void Continue()
	{
		Hide();
		MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent();
	}

	/// <summary>
	/// Plays the mission again; the restart button calls this.
	/// </summary>
	public void Restart()
	{
		Hide();
		MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent();
	}

	internal void LevelExit()
	{
		Hide();
	}

	internal void UpdateControllerState()
	{
		bool controller = MonoBehaviourSingleton<Controller>.instance.isControllerMode;
		if (continueButton)
		{
			continueButton.SetActive(!controller);
		}
		if (continueControllerButton)
		{
			continueControllerButton.SetActive(controller);
		}
	}

	void Hide()
	{
		isActive = false;
		panel.SetActive(false);
		if (MetaGameSingleton<CommonUI>.instance.currentPanel == panel)
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
		}
	}
}
