using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The mission page of the campaign menu: the chosen mission's title, description and stars, the
/// choice between the normal and the easy mode, and the start of the mission. Next leads on to the
/// commander page before the mission starts.
/// </summary>
public class MissionMenuUI : MonoBehaviourSingleton<MissionMenuUI>
{
	[Serializable]
	public struct MissionPanel
	{
		public GameObject panel;
		public Text title;
		public Text description;
		public GameObject[] stars;
		public Toggle easyMode;
	}

	public MissionPanel mission;

	internal void ClientStart()
	{
		Show(false);
	}

	// The page shows and hides by its canvas group, which MainMenuUI reads: a hidden page takes no keys.
	void Show(bool shown)
	{
		CanvasGroup group = mission.panel.GetComponent<CanvasGroup>();
		group.alpha = shown ? 1f : 0f;
		group.interactable = shown;
	}

	/// <summary>
	/// Shows the mission; a name that is no mission leaves the page as it was.
	/// </summary>
	internal void SelectMission(string missionName)
	{
		Missions selectedMission;
		if (!Enum.TryParse(missionName, out selectedMission))
		{
			return;
		}
		Localization localization = MonoBehaviourSingleton<Localization>.instance;
		mission.title.text = localization.GetLocalizedText(missionName + "_Title");
		mission.description.text = localization.GetLocalizedText(missionName + "_Desc");
		PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
		int starCount = profile.GetEarnedStar(selectedMission);
		for (int i = 0; i < mission.stars.Length; i++)
		{
			mission.stars[i].SetActive(i < starCount);
		}
		if (mission.easyMode)
		{
			mission.easyMode.isOn = profile.missionProgress[(int)selectedMission].easyModeSelected;
		}
		Show(true);
		MetaGameSingleton<CommonUI>.instance.currentPanel = mission.panel;
	}

	/// <summary>
	/// On from the mission to the commander page; the next button calls this.
	/// </summary>
	public void Next()
	{
		if (mission.easyMode)
		{
			MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected = mission.easyMode.isOn;
		}
		Hide();
		MonoBehaviourSingleton<GeneralPanelUI>.instance.OpenGeneralPanel();
	}

	/// <summary>
	/// Back to the campaign map; the back button calls this.
	/// </summary>
	public void Back()
	{
		Hide();
		MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
	}

	/// <summary>
	/// While the page is open: Escape goes back, Return goes on.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		else if (Input.GetKeyDown(KeyCode.Return))
		{
			Next();
		}
	}

	void Hide()
	{
		Show(false);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}
}
