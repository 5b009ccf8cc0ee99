using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The save and load page: lists the saved games, newest first, with their mission and date. In
/// save mode the player saves into a new slot or over the chosen one; in load mode the chosen game
/// is loaded.
/// </summary>
public class LoadSaveUI2 : MonoBehaviourSingleton<LoadSaveUI2>
{
	internal enum Mode
	{
		Save,
		Load
	}

	public GameObject panel;
	public Transform list;
	public GameObject itemPrefab;
	public Text title;
	public GameObject newSaveButton;

	internal bool isActive;
	internal Mode mode;

	List<SaveGameSerializer.SavedGameInfo> savedGames = new List<SaveGameSerializer.SavedGameInfo>();
	List<GameObject> items = new List<GameObject>();
	int selected = -1;

	internal void Init(Mode mode)
	{
		this.mode = mode;
		isActive = true;
		panel.SetActive(true);
		// The open panel is the page's own object, which CommonUI sends ClientUpdate.
		MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
		if (title)
		{
			title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(mode.ToString());
		}
		if (newSaveButton)
		{
			newSaveButton.SetActive(mode == Mode.Save);
		}
		savedGames = SaveGameSerializer.GetSavedGameInfos();
		savedGames.Reverse();
		foreach (GameObject item in items)
		{
			Destroy(item);
		}
		items.Clear();
		for (int i = 0; i < savedGames.Count; i++)
		{
			GameObject item = Instantiate(itemPrefab);
			item.transform.SetParent(list, false);
			Text text = item.GetComponentInChildren<Text>();
			if (text)
			{
				text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(savedGames[i].mission + "_Title") + "  " + savedGames[i].date.ToLocalTime().ToString("g");
			}
			int index = i;
			Button button = item.GetComponent<Button>();
			if (button)
			{
				button.onClick.AddListener(() => Select(index));
			}
			items.Add(item);
		}
		selected = savedGames.Count > 0 ? 0 : -1;
		// The page opens on its new-save entry when saving, else on the chosen game.
		GameObject first = mode == Mode.Save ? newSaveButton : selected >= 0 ? items[selected] : null;
		if (first)
		{
			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(first);
		}
	}

	public void Select(int index)
	{
		selected = index;
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	/// <summary>
	/// Saves into a new slot; the new save button calls this.
	/// </summary>
	public void SaveNew()
	{
		MonoBehaviourSingleton<GameLogic>.instance.SaveGame(SaveGameSerializer.GetNewLoadParam());
		Close();
	}

	/// <summary>
	/// Saves over or loads the chosen game; the accept button calls this.
	/// </summary>
	public void Accept()
	{
		if (selected < 0 || selected >= savedGames.Count)
		{
			return;
		}
		SaveGameSerializer.LoadParam loadParam = savedGames[selected].loadParam;
		Close();
		if (mode == Mode.Save)
		{
			MonoBehaviourSingleton<GameLogic>.instance.SaveGame(loadParam);
		}
		else
		{
			MetaGameSingleton<MetaGame>.instance.LoadGame(loadParam);
		}
	}

	/// <summary>
	/// Closes the page; the back button calls this.
	/// </summary>
	public void Back()
	{
		Close();
	}

	/// <summary>
	/// While the page is open: Escape goes back.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
	}

	/// <summary>
	/// In a game the in-game menu takes over again (and closes itself once a load leaves it).
	/// </summary>
	void Close()
	{
		isActive = false;
		panel.SetActive(false);
		if (MetaGameSingleton<CommonUI>.instance.currentPanel == gameObject)
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
		}
		if (MonoBehaviourSingleton<InGameMenuUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
		{
			MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
		}
	}
}
