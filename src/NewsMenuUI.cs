/*
 * Builds the main menu news panel from one NewsPrototype, listing its items from last to first.
 * Items with no text, or with store restrictions that apply in the player's region, are skipped.
 * ClientStart builds the list once and asks RemoteSettings for the NewsEnabled flag; when the flag
 * arrives, the panel may open itself for a news version not yet seen. Update shows or hides the
 * news button from that flag every frame, and each opening refreshes the texts of the existing
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.UI;

public class NewsMenuUI : MonoBehaviourSingleton<NewsMenuUI>
{
	public GameObject newsButton;

	public GameObject newsPS4Touchpad;

	public GameObject newsXBoxButton;

	public GameObject panel;

	public GameObject listItemPrefab;

	public GameObject listItemPrefabLarge;

	public GameObject listBox;

	public GameObject listBoxGrid;

	public Scrollbar scrollbar;

	public NewsPrototype prototype;

	public NewsPrototype prototypePS4;

	public NewsPrototype prototypePS4Japan;

	public NewsPrototype prototypeXBox;

	public GameObject subText;

	internal bool isActive;

	internal bool newsEnabled;

	private List<GameObject> news = new List<GameObject>();

	/// <summary>
	/// Subscribes before forcing the update so the callback is not missed; newsEnabled stays false,
	/// and no news button shows, until the callback runs.
	/// </summary>
	internal void ClientStart()
	{
		InitListBox();
		RemoteSettings.Updated += RemoteSettingsUpdated;
		RemoteSettings.ForceUpdate();
		panel.gameObject.transform.Find("NewsList").gameObject.SetActive(true);
	}

	private void RemoteSettingsUpdated()
	{
		newsEnabled = RemoteSettings.GetBool("NewsEnabled", false);
		CheckAutoOpen();
	}

	/// <summary>
	/// Opens at most once per news version. The profile's version is stored in PlayerPrefs (default
	/// 0) before opening, and nothing opens while another panel is current.
	/// </summary>
	public void CheckAutoOpen()
	{
		float lastNewsVersion = PlayerPrefs.GetFloat("LastNewsVersion", 0f);
		if (newsEnabled && MetaGameSingleton<CommonUI>.instance.currentPanel == null && lastNewsVersion != MetaGameSingleton<PlayerProfile>.instance.newsVersion)
		{
			PlayerPrefs.SetFloat("LastNewsVersion", MetaGameSingleton<PlayerProfile>.instance.newsVersion);
			PlayerPrefs.Save();
			OnClick();
		}
	}

	/// <summary>
	/// Sends an analytics custom event named after AnalyticsType.General, with one entry keyed by
	/// NewsButtonPressed.
	/// </summary>
	public void OnClick()
	{
		MonoBehaviourSingleton<MainMenuUI>.instance.DeselectSocialButtons();
		SetActive(true);
		string eventName = AnalyticsType.General.ToString();
		Dictionary<string, object> eventData = new Dictionary<string, object>();
		eventData.Add(AnalyticsSubType.NewsButtonPressed.ToString(), "NewsButtonPressed");
		Analytics.CustomEvent(eventName, eventData);
	}

	/// <summary>
	/// Opening refreshes the item texts first, then registers the panel as current and clears the
	/// UI selection; closing returns to the main menu.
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
		UpdateText();
		MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
		panel.GetComponent<Animator>().Play("FadeIn");
		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
	}

	private NewsPrototype GetPrototype()
	{
		return prototype;
	}

	/// <summary>
	/// Rewrites texts on existing items only and creates none, so InitListBox must already have run
	/// with the same prototype.
	/// </summary>
	internal void UpdateText()
	{
		// itemIndex walks the created items in the order InitListBox made them; both loops must run
		// backwards and apply the same skip test, or texts land on the wrong items.
		int itemIndex = 0;
		NewsPrototype newsPrototype = GetPrototype();
		for (int newsIndex = newsPrototype.news.Length - 1; newsIndex >= 0; newsIndex--)
		{
			string title = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[newsIndex].title);
			string description = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[newsIndex].description);
			if (!ShouldSkipItem(newsPrototype.news[newsIndex]))
			{
				news[itemIndex].gameObject.transform.Find("Title").GetComponent<Text>().text = title;
				news[itemIndex].gameObject.transform.Find("Description").GetComponent<Text>().text = description;
				itemIndex++;
			}
		}
	}

	internal void InitListBox()
	{
		NewsPrototype newsPrototype = GetPrototype();
		for (int newsIndex = newsPrototype.news.Length - 1; newsIndex >= 0; newsIndex--)
		{
			string title = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[newsIndex].title);
			string description = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[newsIndex].description);
			if (!ShouldSkipItem(newsPrototype.news[newsIndex]))
			{
				CreatePrefab(title, description, newsPrototype.news[newsIndex].image, newsPrototype.news[newsIndex].isLarge);
			}
		}
		StartCoroutine(InitNextFrame());
	}

	/// <summary>
	/// A text counts as empty when it is null, empty or a single space, and an item is skipped only
	/// when both texts are empty, e.g. title ' ' with description null. Store restrictions are
	/// checked only when the array has entries.
	/// </summary>
	private bool ShouldSkipItem(NewsPrototype.NewsItem item)
	{
		if ((string.IsNullOrEmpty(item.title) || item.title == " ") && (string.IsNullOrEmpty(item.description) || item.description == " "))
		{
			return true;
		}
		if (item.storeRestrictions != null && item.storeRestrictions.Length > 0 && MetaGameSingleton<Platform>.instance.IsRegionRestricted(item.storeRestrictions))
		{
			return true;
		}
		return false;
	}

	private IEnumerator InitNextFrame()
	{
		yield return 0;
		yield return 0;
		scrollbar.value = 1f;
	}

	private void CreatePrefab(string title, string description, Sprite sprite, bool isLarge)
	{
		GameObject listItem;
		if (isLarge)
		{
			listItem = UnityEngine.Object.Instantiate(listItemPrefabLarge);
		}
		else
		{
			listItem = UnityEngine.Object.Instantiate(listItemPrefab);
		}
		listItem.transform.SetParent(listBoxGrid.transform);
		// SetParent keeps the world transform by default, which can change the local scale, so the
		// scale is reset to 1 afterwards.
		listItem.transform.localScale = new Vector3(1f, 1f, 1f);
		listItem.gameObject.transform.Find("Image").GetComponent<Image>().sprite = sprite;
		listItem.gameObject.transform.Find("Title").GetComponent<Text>().text = title;
		listItem.gameObject.transform.Find("Description").GetComponent<Text>().text = description;
		news.Add(listItem);
	}

	/// <summary>
	/// Closes the panel, gives focus back to the main menu buttons and flags the next UI update to
	/// be skipped.
	/// </summary>
	public void Back()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		SetActive(false);
		MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(base.gameObject);
	}

	/// <summary>
	/// Recomputed every frame. The news button needs newsEnabled and the main menu; the Xbox prompt
	/// also needs controller mode; the sub text needs newsEnabled without controller mode; the PS4
	/// touchpad prompt is always hidden.
	/// </summary>
	private void Update()
	{
		newsButton.SetActive(newsEnabled && MonoBehaviourSingleton<MainMenuUI>.instance.isInMainMenu);
		subText.SetActive(newsEnabled && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
		newsPS4Touchpad.SetActive(false);
		newsXBoxButton.SetActive(newsEnabled && MonoBehaviourSingleton<MainMenuUI>.instance.isInMainMenu && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
	}

	/// <summary>
	/// In controller mode, the left stick and the D-pad each move the scrollbar by 0.05 times their
	/// axis per frame, e.g. both at full deflection add 0.1.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			scrollbar.value += Input.GetAxis("VerticalLS") * 0.05f;
			scrollbar.value += Input.GetAxis("DPadY") * 0.05f;
		}
	}
}
