using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The controls layout pages: the pictures of the controller layouts and the list of keyboard
/// bindings. Clicking a binding waits for the next key, which then takes the command (a command
/// that held the key loses it). Accept keeps the bindings in the profile, Back restores them.
/// </summary>
public class LayoutsUI : MonoBehaviourSingleton<LayoutsUI>
{
	public GameObject panel;
	public GameObject controllerLayout;
	public GameObject wirelessControllerLayout;
	public GameObject keyboardLayout;
	public Transform keybindingList;
	public GameObject keybindingItemPrefab;
	public Text exampleText;

	internal bool isActive;
	internal bool ListeningForInput { get; private set; }
	internal KeyboardCommand SelectedKeyboardCommand { get; private set; } = KeyboardCommand.None;

	List<LayoutKeybindingButton> items = new List<LayoutKeybindingButton>();

	internal void SetActive(bool state, MenuType menuType)
	{
		isActive = state;
		panel.SetActive(state);
		ListeningForInput = false;
		SelectedKeyboardCommand = KeyboardCommand.None;
		if (!state)
		{
			if (MetaGameSingleton<CommonUI>.instance.currentPanel == gameObject)
			{
				MetaGameSingleton<CommonUI>.instance.currentPanel = null;
			}
			return;
		}
		// The open panel is the page's own object, which CommonUI sends ClientUpdate.
		MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
		controllerLayout.SetActive(menuType == MenuType.ControllerLayout);
		wirelessControllerLayout.SetActive(menuType == MenuType.WirelessControllerLayout);
		keyboardLayout.SetActive(menuType == MenuType.MouseAndKeyboard);
		if (menuType == MenuType.MouseAndKeyboard)
		{
			KeyboardLayoutSchemes.StoreOriginalSettings();
			BuildList();
		}
		UpdateExamples(KeyboardCommand.None);
	}

	void BuildList()
	{
		foreach (LayoutKeybindingButton item in items)
		{
			Destroy(item.gameObject);
		}
		items.Clear();
		foreach (KeyboardCommand command in KeyboardLayoutSchemes.GetKeyBindingsWithoutFactory().Keys)
		{
			GameObject go = Instantiate(keybindingItemPrefab);
			go.transform.SetParent(keybindingList, false);
			LayoutKeybindingButton item = go.GetComponent<LayoutKeybindingButton>();
			item.Init(command, this, go);
			items.Add(item);
		}
		// The first binding takes the selection, as the settings pages select their first item.
		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(items.Count > 0 ? items[0].gameObject : null);
	}

	/// <summary>
	/// A binding was clicked: its command waits for a key.
	/// </summary>
	internal void OnClickKey(GameObject item)
	{
		SelectedKeyboardCommand = item.GetComponent<LayoutKeybindingButton>().KeyboardCommand;
		ListeningForInput = true;
		Refresh();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	/// <summary>
	/// Shows what the command does; None clears the text.
	/// </summary>
	internal void UpdateExamples(KeyboardCommand command)
	{
		if (exampleText)
		{
			exampleText.text = command == KeyboardCommand.None ? string.Empty : KeyboardLayoutSchemes.GetCommandNameByKeyboardCommand(command);
		}
	}

	void Refresh()
	{
		foreach (LayoutKeybindingButton item in items)
		{
			item.UpdateVisualisation();
		}
	}

	void Update()
	{
		if (!isActive || !ListeningForInput)
		{
			return;
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			StopListening();
			return;
		}
		foreach (KeyCode key in KeyboardLayoutSchemes.keyCodesAndLocalisationKeys.Keys)
		{
			if (!KeyboardLayoutSchemes.unbindableKeys.Contains(key) && Input.GetKeyDown(key))
			{
				KeyboardLayoutSchemes.SetKeyBindOverrideExisting(SelectedKeyboardCommand, key);
				StopListening();
				return;
			}
		}
	}

	/// <summary>
	/// While the page is open and waits for no key: Escape goes back.
	/// </summary>
	internal void ClientUpdate()
	{
		if (!ListeningForInput && Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
	}

	void StopListening()
	{
		ListeningForInput = false;
		SelectedKeyboardCommand = KeyboardCommand.None;
		Refresh();
	}

	/// <summary>
	/// Keeps the bindings; the accept button calls this.
	/// </summary>
	public void Accept()
	{
		MetaGameSingleton<PlayerProfile>.instance.Save();
		Close();
	}

	/// <summary>
	/// Restores the bindings the page opened with; the back button calls this.
	/// </summary>
	public void Back()
	{
		if (keyboardLayout.activeSelf)
		{
			KeyboardLayoutSchemes.ResetOriginalSettings();
		}
		Close();
	}

	void Close()
	{
		SetActive(false, MenuType.MouseAndKeyboard);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		if (MonoBehaviourSingleton<InGameMenuUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
		{
			MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
		}
		else if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainSubMenu();
		}
	}
}
