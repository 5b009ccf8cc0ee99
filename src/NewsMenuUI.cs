using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.UI;

/// <summary>
/// News panel whose visibility is switched remotely; it opens itself once per news version and logs
/// each opening to analytics.
/// </summary>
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

	internal void ClientStart()
	{
		InitListBox();
		RemoteSettings.Updated += RemoteSettingsUpdated;
		// Fetches remote settings now instead of waiting; RemoteSettingsUpdated fires when they
		// arrive and may open the panel.
		RemoteSettings.ForceUpdate();
		panel.gameObject.transform.Find("NewsList").gameObject.SetActive(true);
	}

	private void RemoteSettingsUpdated()
	{
		// Defaults to off, so news stays hidden until the remote setting says otherwise.
		newsEnabled = RemoteSettings.GetBool("NewsEnabled", false);
		CheckAutoOpen();
	}

	public void CheckAutoOpen()
	{
		float @float = PlayerPrefs.GetFloat("LastNewsVersion", 0f);
		// Auto-opens only when no other panel is showing and the stored version differs from the
		// profile's; any difference, older or newer, counts.
		if (newsEnabled && MetaGameSingleton<CommonUI>.instance.currentPanel == null && @float != MetaGameSingleton<PlayerProfile>.instance.newsVersion)
		{
			// The version is saved before opening so a crash or repeat update cannot open the
			// panel twice for the same version.
			PlayerPrefs.SetFloat("LastNewsVersion", MetaGameSingleton<PlayerProfile>.instance.newsVersion);
			PlayerPrefs.Save();
			OnClick();
		}
	}

	public void OnClick()
	{
		MonoBehaviourSingleton<MainMenuUI>.instance.DeselectSocialButtons();
		SetActive(true);
		string text = AnalyticsType.General.ToString();
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary.Add(AnalyticsSubType.NewsButtonPressed.ToString(), "NewsButtonPressed");
		// Every opening is logged, including automatic ones from CheckAutoOpen.
		Analytics.CustomEvent(text, dictionary);
	}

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

	internal void UpdateText()
	{
		// num walks the created items in the order InitListBox made them; both loops must run
		// backwards and apply the same skip test, or texts land on the wrong items.
		int num = 0;
		NewsPrototype newsPrototype = GetPrototype();
		// Items are listed from last to first, so the newest entry in the prototype shows at the
		// top.
		for (int num2 = newsPrototype.news.Length - 1; num2 >= 0; num2--)
		{
			string localizedText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[num2].title);
			string localizedText2 = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[num2].description);
			if (!ShouldSkipItem(newsPrototype.news[num2]))
			{
				news[num].gameObject.transform.Find("Title").GetComponent<Text>().text = localizedText;
				news[num].gameObject.transform.Find("Description").GetComponent<Text>().text = localizedText2;
				num++;
			}
		}
	}

	internal void InitListBox()
	{
		NewsPrototype newsPrototype = GetPrototype();
		for (int num = newsPrototype.news.Length - 1; num >= 0; num--)
		{
			string localizedText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[num].title);
			string localizedText2 = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(newsPrototype.news[num].description);
			if (!ShouldSkipItem(newsPrototype.news[num]))
			{
				CreatePrefab(localizedText, localizedText2, newsPrototype.news[num].image, newsPrototype.news[num].isLarge);
			}
		}
		StartCoroutine(InitNextFrame());
	}

	private bool ShouldSkipItem(NewsPrototype.NewsItem item)
	{
		// An item is dropped only when title and description are both empty, null or a single
		// space.
		if ((string.IsNullOrEmpty(item.title) || item.title == " ") && (string.IsNullOrEmpty(item.description) || item.description == " "))
		{
			return true;
		}
		// A null or empty restriction list means no region check.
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
		GameObject gameObject;
		if (isLarge)
		{
			gameObject = UnityEngine.Object.Instantiate(listItemPrefabLarge);
		}
		else
		{
			gameObject = UnityEngine.Object.Instantiate(listItemPrefab);
		}
		gameObject.transform.SetParent(listBoxGrid.transform);
		// Reparenting can change scale under a scaled canvas, so the scale is forced back to 1.
		gameObject.transform.localScale = new Vector3(1f, 1f, 1f);
		gameObject.gameObject.transform.Find("Image").GetComponent<Image>().sprite = sprite;
		gameObject.gameObject.transform.Find("Title").GetComponent<Text>().text = title;
		gameObject.gameObject.transform.Find("Description").GetComponent<Text>().text = description;
		news.Add(gameObject);
	}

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

	private void Update()
	{
		// Runs every frame so the button follows the remote flag and the menu state without extra
		// events.
		newsButton.SetActive(newsEnabled && MonoBehaviourSingleton<MainMenuUI>.instance.isInMainMenu);
		subText.SetActive(newsEnabled && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
		newsPS4Touchpad.SetActive(false);
		newsXBoxButton.SetActive(newsEnabled && MonoBehaviourSingleton<MainMenuUI>.instance.isInMainMenu && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			// The left stick and d-pad each add up to 0.05 per frame.
			scrollbar.value += Input.GetAxis("VerticalLS") * 0.05f;
			scrollbar.value += Input.GetAxis("DPadY") * 0.05f;
		}
	}
}
