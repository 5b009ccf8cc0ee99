using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The commander page of the campaign menu: the player picks the campaign's commander, sees the
/// skills the commander has and starts the chosen mission. It also keeps the skill icons and the
/// localization keys of the skill descriptions, by SkillType, for the multiplayer lobby.
/// </summary>
public class GeneralPanelUI : MonoBehaviourSingleton<GeneralPanelUI>
{
	public GameObject panel;
	public Toggle[] generalToggles;
	public Image[] skillImages;
	public string skillIconsPath = "UI/Skills";

	/// <summary>
	/// The description key of each skill, by SkillType value: the skill's name and "Desc".
	/// </summary>
	internal string[] skillsDescriptionArray;
	/// <summary>
	/// The pushed skill icons by skill name.
	/// </summary>
	internal Dictionary<string, Sprite> skillPushedIcons = new Dictionary<string, Sprite>();
	internal Dictionary<string, Sprite> skillIcons = new Dictionary<string, Sprite>();

	internal void ClientStart()
	{
		Array skills = Enum.GetValues(typeof(SkillType));
		skillsDescriptionArray = new string[skills.Length];
		for (int i = 0; i < skills.Length; i++)
		{
			skillsDescriptionArray[i] = skills.GetValue(i) + "Desc";
		}
		skillIcons.Clear();
		skillPushedIcons.Clear();
		foreach (Sprite sprite in Resources.LoadAll<Sprite>(skillIconsPath))
		{
			if (sprite.name.EndsWith("_pushed"))
			{
				skillPushedIcons[sprite.name.Substring(0, sprite.name.Length - "_pushed".Length)] = sprite;
			}
			else
			{
				skillIcons[sprite.name] = sprite;
			}
		}
		panel.SetActive(false);
	}

	internal void OpenGeneralPanel()
	{
		panel.SetActive(true);
		MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
		UpdateGeneralPanel();
	}

	/// <summary>
	/// Shows the campaign's chosen commander and the skills the profile has unlocked for it.
	/// </summary>
	internal void UpdateGeneralPanel()
	{
		PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
		int general = (int)profile.GetSelectedGeneral();
		for (int i = 0; i < generalToggles.Length; i++)
		{
			generalToggles[i].isOn = i == general;
		}
		for (int i = 0; i < skillImages.Length && i < profile.activeSkills.Length; i++)
		{
			string skill = ((SkillType)i).ToString();
			Dictionary<string, Sprite> icons = profile.activeSkills[i] > 0 ? skillPushedIcons : skillIcons;
			Sprite sprite;
			if (icons.TryGetValue(skill, out sprite))
			{
				skillImages[i].sprite = sprite;
			}
		}
	}

	/// <summary>
	/// A commander's toggle calls this with the GeneralType value.
	/// </summary>
	public void SelectGeneral(int general)
	{
		MetaGameSingleton<PlayerProfile>.instance.SetGeneral((GeneralType)general);
		UpdateGeneralPanel();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	/// <summary>
	/// Goes on to the chosen mission's briefing with the chosen commander; the start button calls this.
	/// </summary>
	public void StartMission()
	{
		MetaGameSingleton<PlayerProfile>.instance.Save();
		panel.SetActive(false);
		MetaGameSingleton<CommonUI>.instance.currentPanel = null;
		MonoBehaviourSingleton<MainMenuUI>.instance.Play();
	}

	/// <summary>
	/// While the page is open: Escape goes back, Return starts.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		else if (Input.GetKeyDown(KeyCode.Return))
		{
			StartMission();
		}
	}

	/// <summary>
	/// Back to the campaign map; the back button calls this.
	/// </summary>
	public void Back()
	{
		panel.SetActive(false);
		MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}
}
