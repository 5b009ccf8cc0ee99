/*
 * Drives the campaign mission-select panel: it shows the backgrounds and top bars of the current
 * campaign, locks or unlocks each mission button from the player's stars, draws earned stars and
 * oak leaves, and wires controller navigation between the playable buttons. SetAtive(true)
 * triggers UpdateCampaignPanel, which lazily builds the per-pack medal table and walks every child
 * of the panel. Back, SelectMission and OpenGeneralPanel act only while CommonUI's current panel
 * is this panel. Each of the three remembers the selected button in lastSelectedMissionObject so
 * that reopening can select it again. ClientUpdate polls Escape and the d-pad and stick axes each
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CampaignMenuUI : MonoBehaviourSingleton<CampaignMenuUI>
{
	/// <summary>
	/// Inspector-assigned references. Each faction has a medal sprite for playable missions and an
	/// Unavaliable sprite for locked ones.
	/// </summary>
	[Serializable]
	public struct CampaignPanel
	{
		public GameObject panel;

		public Image selectedHero;

		public Text allStar;

		public GameObject topBar;

		public Button backButton;

		public Sprite missionMedalGermanTutorial;

		public Sprite missionMedalGerman;

		public Sprite missionMedalGermanUnavaliable;

		public Sprite missionMedalAllied;

		public Sprite missionMedalAlliedUnavaliable;

		public Sprite missionMedalRussian;

		public Sprite missionMedalRussianUnavaliable;

		public Sprite missionMedalUS;

		public Sprite missionMedalUSUnavaliable;

		public Sprite missionMedalJapanise;

		public Sprite missionMedalJapaniseUnavaliable;

		public Sprite missionMedalFinnish;

		public Sprite missionMedalFinnishUnavaliable;

		public Sprite missionMedalAfricaAxis;

		public Sprite missionMedalAfricaAxisUnavaliable;

		public Sprite missionMedalAfricaAllied;

		public Sprite missionMedalAfricaAlliedUnavaliable;

		public GameObject navigate;
	}

	/// <summary>
	/// Pairs a panel child's name with the one campaign in which that child is shown.
	/// </summary>
	private struct CampaignUIItemCondition
	{
		internal Campaign campaign;

		internal bool CheckCondition(Campaign campaign)
		{
			return this.campaign == campaign;
		}
	}

	/// <summary>
	/// One side of a campaign pack. Mission button names starting with nameStub get these medal
	/// sprites, and the side's campaign decides which buttons join navigation.
	/// </summary>
	private struct MissionButtonInfo
	{
		internal string nameStub;

		internal Campaign campaign;

		internal Sprite available;

		internal Sprite unavailable;
	}

	/// <summary>
	/// Orders buttons by ascending anchored x, so index 0 is the leftmost button.
	/// </summary>
	private class ButtonHorizontalComparer : IComparer<Button>
	{
		public int Compare(Button button, Button otherButton)
		{
			float x = button.GetComponent<RectTransform>().anchoredPosition.x;
			return x.CompareTo(otherButton.GetComponent<RectTransform>().anchoredPosition.x);
		}
	}

	/// <summary>
	/// Orders buttons by ascending anchored y, so index 0 is the lowest button.
	/// </summary>
	private class ButtonVerticalComparer : IComparer<Button>
	{
		public int Compare(Button button, Button otherButton)
		{
			float y = button.GetComponent<RectTransform>().anchoredPosition.y;
			return y.CompareTo(otherButton.GetComponent<RectTransform>().anchoredPosition.y);
		}
	}

	public CampaignPanel campaignPanel;

	internal bool isActive;

	/// <summary>
	/// Button to select again when the panel reopens. It is captured whenever focus leaves the
	/// panel.
	/// </summary>
	private GameObject lastSelectedMissionObject;

	/// <summary>
	/// Set while a d-pad or stick axis is held, so each push plays the click sound once.
	/// </summary>
	private bool lockSelect;

	/// <summary>
	/// Built on first use by InitMissionButtons and indexed by the CampaignPack integer value. It
	/// cannot be a field initializer, because the entries read sprites from campaignPanel.
	/// </summary>
	private MissionButtonInfo[][] missionButtons;

	/// <summary>
	/// Panel children with these names are shown only when currentCampagin equals the mapped
	/// campaign. Several names may map to one campaign, as the Finland backgrounds and top bars do.
	/// Children not listed here are left as they are.
	/// </summary>
	private Dictionary<string, CampaignUIItemCondition> itemConditions = new Dictionary<string, CampaignUIItemCondition>
	{
		{
			"BackgroundGerman",
			new CampaignUIItemCondition
			{
				campaign = Campaign.German
			}
		},
		{
			"BackgroundAllied",
			new CampaignUIItemCondition
			{
				campaign = Campaign.Allied
			}
		},
		{
			"BackgroundRussian",
			new CampaignUIItemCondition
			{
				campaign = Campaign.Soviet
			}
		},
		{
			"BackgroundDunkirkGerman",
			new CampaignUIItemCondition
			{
				campaign = Campaign.DunkirkGerman
			}
		},
		{
			"BackgroundDunkirkAllied",
			new CampaignUIItemCondition
			{
				campaign = Campaign.DunkirkAllied
			}
		},
		{
			"BackgroundFinlandRussian",
			new CampaignUIItemCondition
			{
				campaign = Campaign.FinlandSoviet
			}
		},
		{
			"BackgroundFinlandFinnish",
			new CampaignUIItemCondition
			{
				campaign = Campaign.FinlandFinn
			}
		},
		{
			"TopbarFinlandRussian",
			new CampaignUIItemCondition
			{
				campaign = Campaign.FinlandSoviet
			}
		},
		{
			"TopbarFinlandFinnish",
			new CampaignUIItemCondition
			{
				campaign = Campaign.FinlandFinn
			}
		},
		{
			"BackgroundAfricaAxis",
			new CampaignUIItemCondition
			{
				campaign = Campaign.AfricaAxis
			}
		},
		{
			"BackgroundAfricaAllied",
			new CampaignUIItemCondition
			{
				campaign = Campaign.AfricaAllied
			}
		},
		{
			"BackgroundPacificJapan",
			new CampaignUIItemCondition
			{
				campaign = Campaign.PacificJapan
			}
		},
		{
			"BackgroundPacificUS",
			new CampaignUIItemCondition
			{
				campaign = Campaign.PacificUs
			}
		}
	};

	/// <summary>
	/// Opening missions of each side, indexed like missionButtons by pack. They are never locked by
	/// the previous mission's stars.
	/// </summary>
	private string[][] firstLevels = new string[5][]
	{
		new string[3]
		{
			"GE01",
			"AL01",
			"SU01"
		},
		new string[2]
		{
			"Addon1_GE01",
			"Addon1_AL01"
		},
		new string[2]
		{
			"Addon2_JP01_Wake",
			"Addon2_US01_Guadalcanal"
		},
		new string[2]
		{
			"Addon3_FI01_Suomussalmi",
			"Addon3_SU01_Suomussalmi"
		},
		new string[2]
		{
			"Addon4_AX01_Sidi",
			"Addon4_AL01_Sidi"
		}
	};

	internal void ClientStart()
	{
	}

	internal void SetAtive(bool state)
	{
		// Activation refreshes the panel every time it is called, even if the panel is already
		// active. The fade animation below plays only on a real state change.
		if (state)
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = campaignPanel.panel;
			UpdateCampaignPanel();
			if ((bool)lastSelectedMissionObject)
			{
				lastSelectedMissionObject.GetComponent<Button>().Select();
			}
			MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.quitToTitleButtonController.SetActive(false);
		}
		if (isActive != state)
		{
			isActive = state;
			if (!isActive)
			{
				campaignPanel.panel.GetComponent<Animator>().Play("FadeOut");
				// Remembers the focused button at deactivation, so SetAtive(true) can select it
				// again.
				lastSelectedMissionObject = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
			}
			else
			{
				campaignPanel.panel.GetComponent<Animator>().Play("FadeIn");
			}
		}
	}

	public void Back()
	{
		// Ignored unless this panel is CommonUI's current panel, so Escape or clicks meant for
		// another panel do nothing here.
		if (!(MetaGameSingleton<CommonUI>.instance.currentPanel != campaignPanel.panel))
		{
			SetAtive(false);
			// Cleared after SetAtive(false) has stored the selection, so the next opening does not
			// restore focus to a stale button.
			lastSelectedMissionObject = null;
			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
			MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
			MonoBehaviourSingleton<MainMenuUI>.instance.SelectSinglePlayer(false);
			// Pack 0 is the base game and goes to single player. Any other pack goes back to its
			// DLC campaign entry.
			if ((int)MetaGameSingleton<MetaGame>.instance.campaignPack == 0)
			{
				MonoBehaviourSingleton<MainMenuUI>.instance.SelectSinglePlayer(false);
			}
			else
			{
				MonoBehaviourSingleton<MainMenuUI>.instance.SelectDLCCampaign(MetaGameSingleton<MetaGame>.instance.campaignPack, false);
			}
			MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
			MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		}
	}

	public void SelectMission(string missionName)
	{
		// An empty name is ignored. If no Missions value's name matches, currentMission keeps its
		// old value, but MissionMenuUI still receives the name.
		if (!(MetaGameSingleton<CommonUI>.instance.currentPanel != campaignPanel.panel) && missionName.Length != 0)
		{
			// Linear search of the enum by name. The finally block disposes the enumerator the way
			// a foreach would.
			Array values = Enum.GetValues(typeof(Missions));
			IEnumerator enumerator = values.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					Missions mission = (Missions)enumerator.Current;
					if (missionName == mission.ToString())
					{
						MetaGameSingleton<MetaGame>.instance.currentMission = mission;
						break;
					}
				}
			}
			finally
			{
				IDisposable disposable = enumerator as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			// Focus is stored and then cleared, so this panel loses selection while the mission
			// menu is open.
			lastSelectedMissionObject = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
			MonoBehaviourSingleton<MissionMenuUI>.instance.SelectMission(missionName);
			MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		}
	}

	public void OpenGeneralPanel()
	{
		if (!(MetaGameSingleton<CommonUI>.instance.currentPanel != campaignPanel.panel))
		{
			// Same focus handoff as SelectMission before the general panel opens.
			lastSelectedMissionObject = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
			MonoBehaviourSingleton<GeneralPanelUI>.instance.OpenGeneralPanel();
		}
	}

	private void InitMissionButtons()
	{
		// Built only once. Later calls reuse the same arrays, so sprites reassigned in
		// campaignPanel afterwards are not picked up.
		if (missionButtons == null)
		{
			missionButtons = new MissionButtonInfo[5][]
			{
				new MissionButtonInfo[3]
				{
					new MissionButtonInfo
					{
						// Each inner array lists the sides of one pack. Matching is by prefix and
						// stops at the first hit, so each stub must not be a prefix of another
						// side's mission names in the same pack.
						nameStub = "GE",
						campaign = Campaign.German,
						available = campaignPanel.missionMedalGerman,
						unavailable = campaignPanel.missionMedalGermanUnavaliable
					},
					new MissionButtonInfo
					{
						nameStub = "AL",
						campaign = Campaign.Allied,
						available = campaignPanel.missionMedalAllied,
						unavailable = campaignPanel.missionMedalAlliedUnavaliable
					},
					new MissionButtonInfo
					{
						nameStub = "SU",
						campaign = Campaign.Soviet,
						available = campaignPanel.missionMedalRussian,
						unavailable = campaignPanel.missionMedalRussianUnavaliable
					}
				},
				new MissionButtonInfo[2]
				{
					new MissionButtonInfo
					{
						nameStub = "Addon1_GE",
						campaign = Campaign.DunkirkGerman,
						available = campaignPanel.missionMedalGerman,
						unavailable = campaignPanel.missionMedalGermanUnavaliable
					},
					new MissionButtonInfo
					{
						nameStub = "Addon1_AL",
						campaign = Campaign.DunkirkAllied,
						available = campaignPanel.missionMedalAllied,
						unavailable = campaignPanel.missionMedalAlliedUnavaliable
					}
				},
				new MissionButtonInfo[2]
				{
					new MissionButtonInfo
					{
						nameStub = "Addon2_JP",
						campaign = Campaign.PacificJapan,
						available = campaignPanel.missionMedalJapanise,
						unavailable = campaignPanel.missionMedalJapaniseUnavaliable
					},
					new MissionButtonInfo
					{
						nameStub = "Addon2_US",
						campaign = Campaign.PacificUs,
						available = campaignPanel.missionMedalUS,
						unavailable = campaignPanel.missionMedalUSUnavaliable
					}
				},
				new MissionButtonInfo[2]
				{
					new MissionButtonInfo
					{
						nameStub = "Addon3_FI",
						campaign = Campaign.FinlandFinn,
						available = campaignPanel.missionMedalFinnish,
						unavailable = campaignPanel.missionMedalFinnishUnavaliable
					},
					new MissionButtonInfo
					{
						nameStub = "Addon3_SU",
						campaign = Campaign.FinlandSoviet,
						available = campaignPanel.missionMedalRussian,
						unavailable = campaignPanel.missionMedalRussianUnavaliable
					}
				},
				new MissionButtonInfo[2]
				{
					new MissionButtonInfo
					{
						nameStub = "Addon4_AX",
						campaign = Campaign.AfricaAxis,
						available = campaignPanel.missionMedalAfricaAxis,
						unavailable = campaignPanel.missionMedalAfricaAxisUnavaliable
					},
					new MissionButtonInfo
					{
						nameStub = "Addon4_AL",
						campaign = Campaign.AfricaAllied,
						available = campaignPanel.missionMedalAfricaAllied,
						unavailable = campaignPanel.missionMedalAfricaAlliedUnavaliable
					}
				}
			};
		}
	}

	/// <summary>
	/// Returns true when a button does not belong to the given pack. For pack 0, only names
	/// starting with GE, AL or SU belong: "AL03" belongs, "Addon1_AL03" does not. For other packs,
	/// the name must start with addonName, which the caller passes as the pack's enum name.
	/// </summary>
	internal bool SkipInactivePack(string buttonName, CampaignPack campaignPack, string addonName)
	{
		return (int)campaignPack == 0 ? (!buttonName.StartsWith("GE") && !buttonName.StartsWith("AL") && !buttonName.StartsWith("SU")) : (!buttonName.StartsWith(addonName));
	}

	internal void UpdateCampaignPanel()
	{
		InitMissionButtons();
		CampaignPack campaignPack = MetaGameSingleton<MetaGame>.instance.campaignPack;
		MissionButtonInfo[] packButtons = missionButtons[(int)campaignPack];
		string campaignPackName = campaignPack.ToString();
		// Includes inactive children, so hidden mission buttons and star images are still updated.
		List<RectTransform> rectTransforms = campaignPanel.panel.GetComponentsInChildren<RectTransform>(true).ToList();
		List<Button> campaignButtons = new List<Button>();
		foreach (RectTransform item in rectTransforms)
		{
			CampaignUIItemCondition condition = default(CampaignUIItemCondition);
			if (itemConditions.TryGetValue(item.name, out condition))
			{
				item.gameObject.SetActive(condition.CheckCondition(MetaGameSingleton<MetaGame>.instance.currentCampagin));
			}
			// Mission i is the i-th value from Enum.GetValues, which is ordered by underlying
			// value. Only the first maxMission values are checked against the child's name.
			for (int i = 0; i < MetaGameSingleton<PlayerProfile>.instance.maxMission; i++)
			{
				string missionName = Enum.GetValues(typeof(Missions)).GetValue(i).ToString();
				if (!(item.name == missionName))
				{
					continue;
				}
				if (SkipInactivePack(missionName, campaignPack, campaignPackName))
				{
					// Buttons of other packs are disabled, but their sprite and stars are still
					// updated below.
					item.GetComponent<Button>().enabled = false;
				}
				else if (!firstLevels[(int)campaignPack].Contains(item.name) && MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(i - 1) == 0)
				{
					item.GetComponent<Button>().enabled = false;
					MissionButtonInfo[] buttonInfos = packButtons;
					for (int j = 0; j < buttonInfos.Length; j++)
					{
						MissionButtonInfo missionButtonInfo = buttonInfos[j];
						if (missionName.StartsWith(missionButtonInfo.nameStub))
						{
							// The locked medal comes from the first side whose stub prefixes the
							// name, for example "Addon1_GE03" matches "Addon1_GE".
							item.Find("Image").GetComponent<Image>().sprite = missionButtonInfo.unavailable;
							break;
						}
					}
				}
				else
				{
					MissionButtonInfo[] buttonInfos = packButtons;
					foreach (MissionButtonInfo missionButtonInfo in buttonInfos)
					{
						if (missionName.StartsWith(missionButtonInfo.nameStub))
						{
							item.Find("Image").GetComponent<Image>().sprite = missionButtonInfo.available;
							// Only unlocked buttons of the current campaign take part in the
							// navigation wiring below.
							if (MetaGameSingleton<MetaGame>.instance.currentCampagin == missionButtonInfo.campaign)
							{
								campaignButtons.Add(item.GetComponent<Button>());
							}
							break;
						}
					}
					item.GetComponent<Button>().enabled = true;
				}
				// Stars are drawn per child in hierarchy order. For example, with earned 3 and
				// normal 2, Star slots 0 and 1 show and slot 2 hides, while SilverStar slot 2
				// shows and slots 0 and 1 hide. Silver stars thus fill the slots after the normal
				// count.
				List<RectTransform> children = item.GetComponentsInChildren<RectTransform>(true).ToList();
				int starIndex = 0;
				int silverStarIndex = 0;
				int earnedStar = MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(i);
				int normalStar = MetaGameSingleton<PlayerProfile>.instance.GetNormalStar(i);
				foreach (RectTransform child in children)
				{
					if (child.name.StartsWith("Star"))
					{
						if (starIndex < earnedStar && starIndex < normalStar)
						{
							child.gameObject.SetActive(true);
						}
						else
						{
							child.gameObject.SetActive(false);
						}
						starIndex++;
					}
					else if (child.name.StartsWith("SilverStar"))
					{
						if (silverStarIndex < earnedStar && silverStarIndex >= normalStar)
						{
							child.gameObject.SetActive(true);
						}
						else
						{
							child.gameObject.SetActive(false);
						}
						silverStarIndex++;
					}
					// OakSilver children are always hidden. OakGold children follow the mission's
					// challenge1 flag.
					if (child.name.Contains("OakSilver"))
					{
						child.gameObject.SetActive(false);
					}
					if (child.name.Contains("OakGold"))
					{
						if (MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].challenge1)
						{
							child.gameObject.SetActive(true);
						}
						else
						{
							child.gameObject.SetActive(false);
						}
					}
				}
			}
		}
		// With zero or one campaign button, navigation is left as it was.
		if (campaignButtons.Count > 1)
		{
			ButtonHorizontalComparer comparer = new ButtonHorizontalComparer();
			campaignButtons.Sort(comparer);
			if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode)
			{
				int i = 0;
				for (int count = campaignButtons.Count; i < count; i++)
				{
					Navigation navigation = default(Navigation);
					if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode)
					{
						// Outside controller mode, the buttons get no automatic navigation.
						navigation.mode = Navigation.Mode.None;
						campaignButtons[i].navigation = navigation;
					}
				}
			}
			else
			{
				// Left and right wrap in x order. With three buttons from left to right, button 0
				// goes left to 2 and right to 1.
				for (int j = 0; j < campaignButtons.Count; j++)
				{
					Navigation navigation2 = default(Navigation);
					int previous = j - 1;
					if (previous < 0)
					{
						previous = campaignButtons.Count - 1;
					}
					int next = j + 1;
					if (next > campaignButtons.Count - 1)
					{
						next = 0;
					}
					navigation2.mode = Navigation.Mode.Explicit;
					navigation2.selectOnLeft = campaignButtons[previous];
					navigation2.selectOnRight = campaignButtons[next];
					campaignButtons[j].navigation = navigation2;
				}
				ButtonVerticalComparer comparer2 = new ButtonVerticalComparer();
				// The list is re-sorted by y. The left and right targets are copied from each
				// button's current navigation, because assigning a new Navigation struct replaces
				// every field.
				campaignButtons.Sort(comparer2);
				int k = 0;
				for (int count2 = campaignButtons.Count; k < count2; k++)
				{
					Navigation navigation3 = default(Navigation);
					navigation3.selectOnLeft = campaignButtons[k].navigation.selectOnLeft;
					navigation3.selectOnRight = campaignButtons[k].navigation.selectOnRight;
					// Up is the next higher button (larger y) and down the next lower, both
					// wrapping at the ends.
					int up = k + 1;
					if (up > campaignButtons.Count - 1)
					{
						up = 0;
					}
					int down = k - 1;
					if (down < 0)
					{
						down = campaignButtons.Count - 1;
					}
					navigation3.mode = Navigation.Mode.Explicit;
					navigation3.selectOnUp = campaignButtons[up];
					navigation3.selectOnDown = campaignButtons[down];
					campaignButtons[k].navigation = navigation3;
				}
			}
		}
		// Star counter shown as available over maximum stars.
		campaignPanel.allStar.text = MetaGameSingleton<PlayerProfile>.instance.GetAvaliableStars() + " / " + MetaGameSingleton<PlayerProfile>.instance.GetMaxStars();
		// The localization key is the campaign's enum name followed by "Campaign", for example
		// German becomes "GermanCampaign".
		campaignPanel.topBar.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(MetaGameSingleton<MetaGame>.instance.currentCampagin + "Campaign");
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		// The navigation hint is visible only in controller mode.
		campaignPanel.navigate.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
		float dPadX = Input.GetAxis("DPadX");
		float dPadY = Input.GetAxis("DPadY");
		float horizontalStick = Input.GetAxis("HorizontalLS");
		// The lock is released only when all three axes read exactly zero. Until then, further
		// movement plays no sound.
		if (lockSelect)
		{
			if (dPadX == 0f && dPadY == 0f && horizontalStick == 0f)
			{
				lockSelect = false;
			}
		}
		else if (dPadX > 0f || dPadY > 0f || horizontalStick > 0f)
		{
			MetaGameSingleton<CommonUI>.instance.PlayClickSound();
			lockSelect = true;
		}
		else if (dPadX < 0f || dPadY < 0f || horizontalStick < 0f)
		{
			MetaGameSingleton<CommonUI>.instance.PlayClickSound();
			lockSelect = true;
		}
	}
}
