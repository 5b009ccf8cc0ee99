using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The mission briefing shown while the mission scene loads in the background; the scene switches
/// in once the player starts the game.
/// </summary>
public class BriefingUI : MonoBehaviourSingleton<BriefingUI>
{
	public Text title;
	public Text description;
	public GameObject startButton;
	public GameObject startControllerButton;

	internal bool gameStarted;

	void Start()
	{
		string mission = MetaGameSingleton<MetaGame>.instance.currentMission.ToString();
		if (title)
		{
			title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(mission + "_Title");
		}
		if (description)
		{
			description.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(mission + "_Desc");
		}
		UpdateControllerState();
		// The mission scene loads behind the briefing and switches in once the game is started.
		MetaGameSingleton<MetaGame>.instance.StartCoroutine("LoadLevel", mission);
	}

	/// <summary>
	/// The start button of the briefing calls this.
	/// </summary>
	public void StartGame()
	{
		gameStarted = true;
		MetaGameSingleton<InGameUI>.instance.FinishBriefing();
	}

	/// <summary>
	/// Shows the start button for the input in use.
	/// </summary>
	internal void UpdateControllerState()
	{
		bool controller = MonoBehaviourSingleton<Controller>.instance && MonoBehaviourSingleton<Controller>.instance.isControllerMode;
		if (startButton)
		{
			startButton.SetActive(!controller);
		}
		if (startControllerButton)
		{
			startControllerButton.SetActive(controller);
		}
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Joystick1Button0))
		{
			StartGame();
		}
	}
}
