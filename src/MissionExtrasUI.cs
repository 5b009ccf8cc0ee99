/*
 * Runs the mission extras menu: first a list of missions whose extras the player has unlocked,
 * then the extras of the chosen mission. Choosing an extra shows its description, plays its voice
 * clip and loops its video. SetActive builds the mission list and enters SelectMission. OnSelect
 * either moves into SelectExtra, which rebuilds the extras list for the chosen mission, or plays
 * the chosen extra. Back steps from extras to missions, or closes the menu. Button lists and data
 * lists are kept in step by index, and state decides which list ClientUpdate drives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class MissionExtrasUI : MonoBehaviourSingleton<MissionExtrasUI>
{
	public enum MEState
	{
		SelectMission,
		SelectExtra
	}

	/// <summary>
	/// One extra entry: fileName is the movie asset path, and soundFileName is the description key,
	/// which is reused as the voice clip name.
	/// </summary>
	private class Extra
	{
		internal string text;

		internal string fileName;

		internal string soundFileName;

		internal string desc;
	}

	public AudioSource source;

	public GameObject panel;

	public GameObject listItemPrefab;

	public GameObject extraListBoxGrid;

	public Scrollbar extraScrollbar;

	public Text extraScrollbarTitle;

	public GameObject missionListBox;

	public GameObject missionListBoxGrid;

	public Scrollbar missionScrollbar;

	public Text missionScrollbarTitle;

	public Text text;

	public Scrollbar textScrollbar;

	public Image image;

	internal bool isActive;

	private MEState state;

	private RawImage movieImage;

	private VideoPlayer videoPlayer;

	/// <summary>
	/// Shared by both button-creating methods and never reset, so each new button's navigation is
	/// linked to whatever button was created last, in either list.
	/// </summary>
	private Toggle lastCreated;

	private List<Toggle> extraButtons = new List<Toggle>();

	private List<Toggle> missionButtons = new List<Toggle>();

	/// <summary>
	/// Indexes into missions and missionButtons, not into the Missions enum; -1 means no mission is
	/// chosen.
	/// </summary>
	private int currentSelectedMissionItem = -1;

	private int currentSelectedExtraItem = -1;

	private List<Missions> missions = new List<Missions>();

	private List<Extra> extras = new List<Extra>();

	protected override void OnAwake()
	{
		movieImage = panel.transform.Find("Movie").GetComponent<RawImage>();
		videoPlayer = panel.transform.Find("Movie").GetComponent<VideoPlayer>();
		// Fills the video target texture with black, so the movie area starts black before any
		// clip plays.
		Graphics.Blit(Texture2D.blackTexture, videoPlayer.targetTexture);
	}

	internal void ClientStart()
	{
	}

	/// <summary>
	/// Opening resets the mission choice before rebuilding the list. Closing returns to the main
	/// menu and fades out without clearing the lists.
	/// </summary>
	internal void SetActive(bool state)
	{
		isActive = state;
		if (!isActive)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
			panel.GetComponent<Animator>().Play("FadeOut");
			return;
		}
		MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
		panel.GetComponent<Animator>().Play("FadeIn");
		currentSelectedMissionItem = -1;
		InitMissionListBox();
		SetState(MEState.SelectMission);
		missionScrollbarTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("MissionExtras").ToUpper();
	}

	private void ClearMissionListBox()
	{
		// Includes inactive children so hidden buttons are destroyed too; Destroy takes effect at
		// frame end, but the tracking lists are emptied at once.
		missionButtons = missionListBoxGrid.GetComponentsInChildren<Toggle>(true).ToList();
		foreach (Toggle missionButton in missionButtons)
		{
			UnityEngine.Object.Destroy(missionButton.gameObject);
		}
		missionButtons.Clear();
		missions.Clear();
	}

	/// <summary>
	/// True when some mission among values 0 to 21 has extras, has not had them visited, and was
	/// completed with at least one general.
	/// </summary>
	internal bool HasAnyExtraContent()
	{
		for (int i = 0; i <= 21; i++)
		{
			if (HasExtraContent((Missions)i) && !MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].extraContentWasVisited)
			{
				for (int j = 0; j < MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral.Length; j++)
				{
					if (MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral[j])
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// A mission counts as having extras only when the localization table holds
	/// '&lt;Mission&gt;_Extra01_Name'.
	/// </summary>
	internal bool HasExtraContent(Missions mission)
	{
		string key = mission.ToString() + "_Extra01_Name";
		return MonoBehaviourSingleton<Localization>.instance.ContainsKey(key);
	}

	internal void InitMissionListBox()
	{
		ClearMissionListBox();
		// buttonIndex counts only the listed missions, so button index i maps to missions[i], not to the
		// Missions value.
		int buttonIndex = 0;
		for (int i = 0; i <= 21; i++)
		{
			if (!HasExtraContent((Missions)i))
			{
				continue;
			}
			// A mission is listed once it has been completed with any general; missions that have
			// extras but no completion are left out.
			bool isCompleted = false;
			for (int j = 0; j < MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral.Length; j++)
			{
				if (MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral[j])
				{
					isCompleted = true;
					break;
				}
			}
			if (isCompleted)
			{
				string title = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(((Missions)i).ToString() + "_Title").ToUpper();
				CreateMissionButton(buttonIndex++, title, (Missions)i);
			}
		}
		StartCoroutine(InitMissionNextFrame());
	}

	private void ClearExtraListBox()
	{
		extraButtons = extraListBoxGrid.GetComponentsInChildren<Toggle>(true).ToList();
		foreach (Toggle extraButton in extraButtons)
		{
			UnityEngine.Object.Destroy(extraButton.gameObject);
		}
		extraButtons.Clear();
		extras.Clear();
	}

	internal void InitExtraListBox()
	{
		ClearExtraListBox();
		// currentSelectedMissionItem must already be a valid index into missions; OnSelect sets it
		// before SetState leads here.
		string missionName = missions[currentSelectedMissionItem].ToString();
		for (int i = 0; i < 10; i++)
		{
			// Keys are built as '<Mission>_Extra0<n>_Name' and '<Mission>_Extra0<n>_Desc', with n
			// = i + 1.
			string extraKey = missionName + "_Extra0" + (i + 1);
			string key = extraKey + "_Name";
			string key2 = extraKey + "_Desc";
			if (MonoBehaviourSingleton<Localization>.instance.ContainsKey(key))
			{
				Extra extra = new Extra();
				// The display text is the localized name followed by its number, e.g. the name
				// 'Intro' with i = 2 gives 'Intro3'.
				extra.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(key) + (i + 1);
				extra.desc = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(key2);
				extra.soundFileName = key2;
				extra.fileName = "Assets/Movies/Extras/" + extraKey + ".mp4";
				CreateExtraButton(i, extra.text.ToUpper());
				extras.Add(extra);
			}
		}
		StartCoroutine(InitExtraNextFrame());
	}

	/// <summary>
	/// Waits two frames so the newly created buttons are laid out before the scrollbar is set to 1;
	/// the extra and text versions below work the same way.
	/// </summary>
	private IEnumerator InitMissionNextFrame()
	{
		yield return 0;
		yield return 0;
		missionScrollbar.value = 1f;
	}

	private IEnumerator InitExtraNextFrame()
	{
		yield return 0;
		yield return 0;
		extraScrollbar.value = 1f;
	}

	private IEnumerator InitTextNextFrame()
	{
		yield return 0;
		yield return 0;
		textScrollbar.value = 1f;
	}

	private void PlayExtraVoice()
	{
		// The description key doubles as the clip name, so the voice is looked up under
		// 'Extras/<Mission>_Extra0<n>_Desc' in the menu voice language.
		string soundFileName = extras[currentSelectedExtraItem].soundFileName;
		string menuVoiceLanguage = LanguageSettings.menuVoiceLanguage;
		string path = "Extras/" + soundFileName;
		AudioClip audioClip = VoiceLibrary.LoadAudioClip(menuVoiceLanguage, path, VoiceLibrary.VoiceSubset.Extras, MetaGameSingleton<MetaGame>.instance.campaignPack);
		// A missing clip only logs a warning; the description and video are still shown.
		if (!audioClip)
		{
			Debug.LogWarning(">>>> Extra voice " + soundFileName + " not found at " + path + " in " + menuVoiceLanguage);
		}
		else
		{
			source.clip = audioClip;
			source.Play();
			source.loop = false;
		}
	}

	private void CreateExtraButton(int index, string name)
	{
		GameObject gameObject = UnityEngine.Object.Instantiate(listItemPrefab);
		gameObject.transform.SetParent(extraListBoxGrid.transform);
		gameObject.GetComponent<LoadListItem>().Init(index, name, base.gameObject);
		Toggle component = gameObject.GetComponent<Toggle>();
		extraButtons.Add(component);
		// Links controller navigation from the previously created button to this one.
		MenuButtonUI.SetNavigation(lastCreated, component);
		lastCreated = component;
		component.gameObject.transform.Find("warningstar").gameObject.SetActive(false);
	}

	private void CreateMissionButton(int index, string name, Missions mission)
	{
		GameObject gameObject = UnityEngine.Object.Instantiate(listItemPrefab);
		gameObject.transform.SetParent(missionListBoxGrid.transform);
		gameObject.GetComponent<LoadListItem>().Init(index, name, base.gameObject);
		Toggle component = gameObject.GetComponent<Toggle>();
		missionButtons.Add(component);
		MenuButtonUI.SetNavigation(lastCreated, component);
		lastCreated = component;
		missions.Add(mission);
		// The star marks missions whose extras have not been visited yet; OnSelect hides it when
		// the mission is opened.
		component.gameObject.transform.Find("warningstar").gameObject.SetActive(!MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)mission].extraContentWasVisited);
	}

	/// <summary>
	/// Every switch hides the movie and empties the description, and entering SelectExtra rebuilds
	/// the extras list from currentSelectedMissionItem. In controller mode the first button of the
	/// shown list gets focus, if there is one.
	/// </summary>
	private void SetState(MEState state)
	{
		this.state = state;
		movieImage.enabled = false;
		text.enabled = state == MEState.SelectExtra;
		text.text = string.Empty;
		missionListBox.SetActive(state == MEState.SelectMission);
		if (state == MEState.SelectExtra)
		{
			InitExtraListBox();
		}
		if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			return;
		}
		switch (state)
		{
		case MEState.SelectMission:
			if (missionButtons.Count > 0)
			{
				missionButtons[0].Select();
			}
			break;
		case MEState.SelectExtra:
			if (extraButtons.Count > 0)
			{
				extraButtons[0].Select();
			}
			break;
		}
	}

	/// <summary>
	/// Enables the movie image only after the player reports prepared, plus two more frames.
	/// </summary>
	private IEnumerator EnableImage()
	{
		while (!videoPlayer.isPrepared)
		{
			yield return 0;
		}
		yield return 0;
		yield return 0;
		movieImage.enabled = true;
	}

	/// <summary>
	/// Escape leads here as well. From extras it returns to the mission list, clears the extras and
	/// stops the video. From missions it closes the menu, reopens single player selection and flags
	/// the next UI update to be skipped.
	/// </summary>
	public void Back()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		source.Stop();
		switch (state)
		{
		case MEState.SelectMission:
			SetActive(false);
			MonoBehaviourSingleton<MainMenuUI>.instance.SelectSinglePlayer(false);
			MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
			break;
		case MEState.SelectExtra:
			SetState(MEState.SelectMission);
			ClearExtraListBox();
			extraScrollbarTitle.text = string.Empty;
			if (videoPlayer.isPlaying)
			{
				videoPlayer.Stop();
			}
			break;
		}
	}

	internal void OnSelect(int index)
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		source.Stop();
		switch (state)
		{
		case MEState.SelectMission:
		{
			// Must be set before SetState below, because entering SelectExtra builds the extras
			// list from it.
			currentSelectedMissionItem = index;
			for (int j = 0; j < missionButtons.Count; j++)
			{
				missionButtons[j].isOn = j == index;
			}
			// An out-of-range index only updates the toggles and leaves the state unchanged.
			if (currentSelectedMissionItem < 0 || currentSelectedMissionItem >= missionButtons.Count)
			{
				break;
			}
			SetState(MEState.SelectExtra);
			string localizedText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missions[currentSelectedMissionItem].ToString() + "_Title");
			extraScrollbarTitle.text = localizedText.ToUpper();
			// Records the visit in the profile, then hides the star on this button to match.
			MetaGameSingleton<PlayerProfile>.instance.SetExtraContentVisited(missions[currentSelectedMissionItem]);
			missionButtons[index].gameObject.transform.Find("warningstar").gameObject.SetActive(false);
			break;
		}
		case MEState.SelectExtra:
		{
			StartCoroutine(EnableImage());
			currentSelectedExtraItem = index;
			text.text = extras[currentSelectedExtraItem].desc;
			StartCoroutine(InitTextNextFrame());
			Extra extra = extras[index];
			PlayExtraVoice();
			if (videoPlayer.isPlaying)
			{
				videoPlayer.Stop();
			}
			VideoClip videoClip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, extra.fileName);
			// When no clip loads, the previous video has already been stopped, so nothing plays.
			if ((bool)videoClip)
			{
				videoPlayer.clip = videoClip;
				videoPlayer.isLooping = true;
				// Routes the video's first audio track into the same AudioSource the voice clip
				// uses.
				videoPlayer.SetTargetAudioSource(0, source);
				videoPlayer.Play();
			}
			for (int i = 0; i < extraButtons.Count; i++)
			{
				extraButtons[i].isOn = i == index;
			}
			break;
		}
		}
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(base.gameObject);
	}

	/// <summary>
	/// Runs the menu's input each frame. Only the visible items of the active list get their own
	/// update. The mouse wheel scrolls the mission list in SelectMission and the description text
	/// in SelectExtra. In SelectExtra the right stick also scrolls the text by a tenth of its axis,
	/// and a positive axis lowers the value.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		switch (state)
		{
		case MEState.SelectMission:
			foreach (Toggle missionButton in missionButtons)
			{
				if (missionButton.gameObject.activeSelf)
				{
					missionButton.GetComponent<LoadListItem>().ClientUpdate();
				}
			}
			missionScrollbar.value += Input.GetAxis("Mouse ScrollWheel");
			break;
		case MEState.SelectExtra:
			foreach (Toggle extraButton in extraButtons)
			{
				if (extraButton.gameObject.activeSelf)
				{
					extraButton.GetComponent<LoadListItem>().ClientUpdate();
				}
			}
			textScrollbar.value += Input.GetAxis("Mouse ScrollWheel");
			textScrollbar.value -= Input.GetAxis("VerticalRS") * 0.1f;
			break;
		}
	}
}
