using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the tutorial hints and popups that a mission starts, and reports the player's actions for
/// the current hint to the mission through the command queue. A popup pauses the game and blocks
/// the rest of the in-game input until it is closed; closing it reports TutorialPopupEnded.
/// </summary>
public class TutorialSystemUI : MonoBehaviourSingleton<TutorialSystemUI>
{
	public GameObject hintPanel;
	public Text hintText;
	public RectTransform tutorialPopup;
	public Text popupText;
	public Image popupImage;

	internal TutorialType currentTutorial;
	/// <summary>
	/// The name of the location that a camera hint leads to.
	/// </summary>
	internal string param;
	internal bool eventSent;
	internal bool isCameraLocked;
	internal bool isGameInputLocked;
	internal bool isPopupActive;

	bool isTutorialActive;
	bool hardcore;
	float hideTime;
	bool pausedByPopup;

	internal void OnStartTutorialEvent(TutorialType type, bool hardcore, string param, float time)
	{
		currentTutorial = type;
		this.hardcore = hardcore;
		this.param = param;
		eventSent = false;
		isTutorialActive = true;
		hideTime = time > 0f ? Time.unscaledTime + time : 0f;
		if (hintText)
		{
			hintText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(type.ToString());
		}
		if (hintPanel)
		{
			hintPanel.SetActive(true);
		}
	}

	internal void OnStopTutorialEvent()
	{
		isTutorialActive = false;
		if (hintPanel)
		{
			hintPanel.SetActive(false);
		}
	}

	internal void OnStartTutorialPopupEvent(string text, string fileName)
	{
		isPopupActive = true;
		if (popupText)
		{
			popupText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
		}
		if (popupImage)
		{
			popupImage.sprite = Resources.Load<Sprite>("UI/Tutorial/" + fileName);
		}
		if (tutorialPopup)
		{
			tutorialPopup.gameObject.SetActive(true);
			MetaGameSingleton<CommonUI>.instance.currentPanel = tutorialPopup.gameObject;
		}
		pausedByPopup = !MetaGameSingleton<MetaGame>.instance.isPaused;
		if (pausedByPopup)
		{
			MetaGameSingleton<MetaGame>.instance.PauseGame();
		}
	}

	/// <summary>
	/// Closes the popup (its button calls this) and tells the mission.
	/// </summary>
	public void ClosePopup()
	{
		if (!isPopupActive)
		{
			return;
		}
		HidePopup();
		SendEvent(TutorialType.TutorialPopupEnded, true);
	}

	void HidePopup()
	{
		isPopupActive = false;
		if (tutorialPopup)
		{
			tutorialPopup.gameObject.SetActive(false);
			if (MetaGameSingleton<CommonUI>.instance.currentPanel == tutorialPopup.gameObject)
			{
				MetaGameSingleton<CommonUI>.instance.currentPanel = null;
			}
		}
		if (pausedByPopup)
		{
			MetaGameSingleton<MetaGame>.instance.ResumeGame();
			pausedByPopup = false;
		}
	}

	/// <summary>
	/// Reports a player action to the mission. Without anyTutorial only an action for the current
	/// hint counts, once; with it the action is reported whatever hint is shown.
	/// </summary>
	internal void SendEvent(TutorialType type, bool anyTutorial = false)
	{
		bool isCurrent = isTutorialActive && type == currentTutorial;
		if (!anyTutorial && (!isCurrent || eventSent))
		{
			return;
		}
		if (isCurrent)
		{
			eventSent = true;
		}
		MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TutorialEvent, (int)type);
	}

	/// <summary>
	/// Commands are restricted while the game input is locked by a tutorial.
	/// </summary>
	internal bool IsCommandRestricted(UnitCommandType command)
	{
		return isGameInputLocked && command != UnitCommandType.Default;
	}

	/// <summary>
	/// Whether the shown hint waits for the player to select a unit; no hint of the game's
	/// missions does (the naval selection hint goes through UpdateNavalSelectionTutorial).
	/// </summary>
	internal bool IsUnitSelectionTutorial()
	{
		return false;
	}

	/// <summary>
	/// Whether the shown hint waits for the player to select several units; no hint of the game's
	/// missions does.
	/// </summary>
	internal bool IsUnitMultiSelectionTutorial()
	{
		return false;
	}

	/// <summary>
	/// Unloading is off while a skill hint that is about the hatch waits for the player.
	/// </summary>
	internal bool IsUnloadDisabled()
	{
		return isTutorialActive && !eventSent && hardcore && currentTutorial == TutorialType.TipSkillHardcoreNoHatch;
	}

	/// <summary>
	/// While the naval selection hint is shown, selecting a destroyer, cruiser or carrier reports
	/// the tip for that ship class.
	/// </summary>
	internal void UpdateNavalSelectionTutorial()
	{
		if (!isTutorialActive || eventSent || currentTutorial != TutorialType.TipNavalSelect)
		{
			return;
		}
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			WatercraftType watercraftType = unit.prototype.watercraftType;
			if (watercraftType == WatercraftType.Destroyer || watercraftType == WatercraftType.Cruiser || watercraftType == WatercraftType.AircraftCarrier)
			{
				eventSent = true;
				SendEvent(watercraftType == WatercraftType.Destroyer ? TutorialType.TipSelectDestroyer : watercraftType == WatercraftType.Cruiser ? TutorialType.TipSelectCrusier : TutorialType.TipSelectCarrier, true);
				return;
			}
		}
	}

	internal void ClientUpdate()
	{
		if (isTutorialActive && hideTime > 0f && Time.unscaledTime >= hideTime)
		{
			OnStopTutorialEvent();
		}
		if (isPopupActive && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape)))
		{
			ClosePopup();
		}
	}

	internal void HideAll()
	{
		OnStopTutorialEvent();
		if (isPopupActive)
		{
			HidePopup();
		}
		isCameraLocked = false;
		isGameInputLocked = false;
	}
}
