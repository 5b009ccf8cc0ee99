// Part of the host: the scene table (EngineLoop.sceneBuilder). For each scene the game loads by name it
// builds the root objects with the game's components, as the designers' scenes and prefabs hold them;
// then SceneFiller fills their serialized fields. Classes are named, and found by reflection over the
// game's assembly, so a class that is missing only leaves its component out (with a warning).
//   MetaGame            the game's first scene: the MetaGame prefab (MetaGame, the event system, a camera
//                       tagged MainCamera), the meta-game singletons, the shared UI (CommonUI and what
//                       it holds) and the in-game UI (InGameUI and its panels), Multiplayer
//   TitleMenu(NoVideos) the title component and the MetaGame prefab again (the game quits to the title
//                       after destroying its meta-game singletons, and the title rebuilds them)
//   MainMenu            MainMenuUI and the menu panels it opens; the multiplayer menu's lobby slots and buttons
//                       wired as the prefab wires them, and its list of the (blank) multiplayer generals
//   Loading, Briefing   LoadingUI, BriefingUI
//   a mission           the scene is named after the mission (a Missions value, or a mission class):
//                       the GameLogic prefab (GameLogic, TerrainManager, ... ), the camera rig, the sun,
//                       a terrain, and "Design" with the mission's own class (the class named like the scene;
//                       MP for a multiplayer map without one) and its helper; the level's data blank (a
//                       surface and block map sized to the terrain, one default weather, the bundled
//                       voice library with its class defaults, blank unit prototypes that move and fire)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static class Scenes
{
	internal static string startSceneName = "";
	internal static string refused;
	internal static readonly Assembly game = Assembly.Load("Game");
	static readonly Assembly stubs = typeof(GameObject).Assembly;
	static readonly string[] namespaces = { "", "UnityEngine.", "UnityEngine.UI.", "UnityEngine.EventSystems.", "UnityEngine.Video.", "Steamworks.", "Code.MainMenu." };
	static readonly List<Component> built = new List<Component>();

	// Parts of the designers' hierarchies that the game's code reaches by name or by GetComponent on an
	// object a field holds: per class, "path:Component,..." below its object ("{A,B}/x" stands for A/x
	// and B/x; a path under "Prefabs/" is a template the game copies). The child of a field is named
	// after the field ("mainMenuPanel.panel" is "MainMenuPanel/Panel").
	static readonly Dictionary<string, string[]> parts = new Dictionary<string, string[]>
	{
		["MainMenuUI"] = new[]
		{
			"MainMenuPanel/{BackgroundNeutral,BackgroundGerman,BackgroundSoviet,BackgroundAllied,BackgroundBritish,BackgroundFinn,BackgroundJapan}:RectTransform,VideoPlayer,Animator",
			"MainMenuPanel/ButtonPanel:Animator", "MainMenuPanel/{BackButton,ModButton,LoadButton}:Image,Button,MenuButton",
			"MainMenuPanel/WelcomeMessage/WelcomeBackground/UIContainer/TextContent/WelcomeURL:Text",
		},
		["CampaignMenuUI"] = new[] { ":Animator,CanvasGroup", "CampaignPanel/TopBar/Text:Text", "CampaignPanel/BackButton:Image,Button,MenuButton" },
		["BonusMissionsUI"] = new[]
		{
			":Animator,CanvasGroup", "ListBoxGrid", "{StartGameButton,Back}:Image,Button,MenuButton", "ListBox/Scrollbar:Scrollbar",
			"Prefabs/ListBoxPrefab:LoadListItem,Toggle", "Prefabs/ListBoxPrefab/{Text:Text,Selected}",
		},
		["SelectDLC"] = new[] { ":Animator,CanvasGroup", "Panel/{BuyButton,BuyButtonController}/Text:Text" },
		["MessageBoxUI"] = new[] { ":Animator,CanvasGroup", "Panel/{BackButton,AcceptButton,BackControllerButton,AcceptControllerButton}/Text:Text" },
		["InGameUI"] = new[]
		{
			"MessagePanel/Text:Text",
			// The mission chatter panel: the speaker's portrait and the line.
			"MissionChatterPanel/{Hero:Image,Text:Text}",
			// The command panel's twenty slots, each named after its DefaultCommandButtonType value.
			"CommandPanel/{Button00,Button01,Button02,Button03,Button04,Button05,Button06,Button07,Button08,Button09,Button10,Button11,Button12,Button13,Button14,Button15S,Button16S,Button17S,Button18S,Button19S}:Image,Toggle",
			"CommandPanel/{Button00,Button01,Button02,Button03,Button04,Button05,Button06,Button07,Button08,Button09,Button10,Button11,Button12,Button13,Button14,Button15S,Button16S,Button17S,Button18S,Button19S}/{Text,NumBack/NumText,PriceBack/PriceText,CapBack/CapText}:Text",
			"CommandPanel/{Button00,Button01,Button02,Button03,Button04,Button05,Button06,Button07,Button08,Button09,Button10,Button11,Button12,Button13,Button14,Button15S,Button16S,Button17S,Button18S,Button19S}/{Image,Pressed,Cooldown}:Image",
			// Its support tabs, one per AircraftType value in order, each with the image that flashes when that support arrives.
			"CommandPanel/SupportTabs/{Tab0,Tab1,Tab2,Tab3,Tab4,Tab5,Tab6,Tab7}/FlashImage:Image,Animator",
			// The multiplayer panel's eight player rows, each with its starter icon and name.
			"MultiPanel/{Player1,Player2,Player3,Player4,Player5,Player6,Player7,Player8}:Image",
			"MultiPanel/{Player1,Player2,Player3,Player4,Player5,Player6,Player7,Player8}/{Image:Image,Text:Text}",
		},
		// The save and load page: in its panel the new-save entry over the list of saved games, the accept and back buttons; the list's entry.
		["LoadSaveUI2"] = new[] { "Panel/NewSaveButton:Image,Button", "Panel/List", "Panel/{AcceptButton,BackButton}:Image,Button", "Prefabs/ItemPrefab:Image,Button", "Prefabs/ItemPrefab/Text:Text" },
		// The controls page's key-binding entry, with the bound key's "Key" text and the highlight shown while it waits for a key; its panel's accept and back buttons.
		["LayoutsUI"] = new[] { "Prefabs/KeybindingItemPrefab:Image,Button,LayoutKeybindingListItem", "Prefabs/KeybindingItemPrefab/{Key:Text,Highlight:Image}", "Panel/{AcceptButton,BackButton}:Image,Button" },
		["InGameMenuUI"] = new[] { "BackgroundShadow", "BackButton:Image,Button,MenuButton" },
		["MultiplayerUI"] = new[]
		{
			":Animator,CanvasGroup", "{StartGameButton,ReadyButton,NotReadyButton,CreateServerButton,CreateButton,Back}:Image,Button,MenuButton",
			"StartGameButtonController:ControllerMenuButton", "ChatPanel:MultiplayerMenuChatUI", "LobbyPanel/ServerList/Scrollbar:Scrollbar",
			"{Region,GameSettings/GameTypePanelController,GameSettings/TimeUntilDefeatPanelController,GameSettings/TimeUntilCaptureZeppelinPanelController}:Dropdown",
			"{Region,GameSettings/GameTypePanelController,GameSettings/TimeUntilDefeatPanelController,GameSettings/TimeUntilCaptureZeppelinPanelController}/SelectDropdown:Image",
			"Region/Template/Viewport/Content", "GameSettings/InputField:InputField", "GameSettings/InputField/PasswordSelected:Image",
			"Prefabs/ListBoxPrefab:LoadListItem,Toggle", "Prefabs/ListBoxPrefab/{Text:Text,Selected}",
			"QuickMatchPanel/GeneralsList:HorizontalLayoutGroup,ContentSizeFitter", "QuickMatchPanel/Prefabs/GeneralButtonTemplate:Image,Toggle,EventTrigger",
			"QuickMatchPanel/Prefabs/GeneralButtonTemplate/ImagePushed:Image",
		},
		["MultiplayerMenuChatUI"] = new[]
		{
			"Background/ChatList/ListBox/Grid", "Background/ChatList/Scrollbar:Scrollbar", "Background/ChatInput/Target:Text", "Background/InputField:InputField",
			"Prefabs/ListBoxPrefab:Text",
		},
		["MissionMenuUI"] = new[] { ":Animator,CanvasGroup" },
		["MissionExtrasUI"] = new[] { ":Animator,CanvasGroup", "Movie:RawImage,VideoPlayer" },
		["NewsMenuUI"] = new[] { ":Animator,CanvasGroup", "NewsList", "Prefabs/{ListItemPrefab,ListItemPrefabLarge}/{Image:Image,Title:Text,Description:Text}" },
		["GlobalChatUI"] = new[]
		{
			"Background/{ChatList,UserList}/ListBox/Grid", "Background/ChatList/Scrollbar:Scrollbar",
			"Background/ChatInput/Target:Text", "Background/InputField:InputField", "Anim", ":Animator,CanvasGroup", "Prefabs/ListBoxPrefab:Text",
		},
		["InGameChatUI"] = new[] { "Background/ChatList/ListBox/Grid", "Background/ChatList/Scrollbar:Scrollbar", "Background/ChatInput/Target:Text", "Background/InputField:InputField", "Prefabs/ListBoxPrefab:Text" },
		["SettingsUI"] = new[]
		{
			":Animator,CanvasGroup", "BackgroundShadow",
			"Prefabs/Slider:SliderUI,Toggle", "Prefabs/ListBox:ListBoxUI,Toggle", "Prefabs/{Slider,ListBox}/Name:Text",
			"SettingsPanel/{Gameplay,Control,Graphics,Language,Sound,Debug}/Panel/Grid",
			"SettingsPanel/{Gameplay,Control,Graphics,Language,Sound,Debug}/Scrollbar:Scrollbar",
			"SettingsPanel/{BackButton,AcceptButton,BackControllerButton,AcceptControllerButton}/Text:Text",
		},
	};

	internal static bool Build(string scene)
	{
		built.Clear();
		switch (scene)
		{
			case "MetaGame":
				Set(MetaGamePrefab(), "MetaGame", "startSceneName", startSceneName);
				Root("Multiplayer", "Multiplayer", "GlobalChat");
				EngineLoop.bundleScenes = BundleScenes;
				break;
			case "TitleMenu":
			case "TitleMenuNoVideos":
				Root(scene, "RectTransform", "Canvas", scene == "TitleMenu" ? "TitleUI" : "TitleUINoVideos");
				MetaGamePrefab();
				break;
			case "MainMenu":
				MainMenu();
				break;
			case "Loading":
				Root("Loading", "RectTransform", "Canvas", "LoadingUI");
				break;
			case "Briefing":
				Root("Briefing", "RectTransform", "Canvas", "BriefingUI");
				break;
			default:
				if (!Mission(scene))
				{
					return false;
				}
				break;
		}
		foreach (Component component in built.ToArray())
		{
			SceneFiller.Fill(component);
		}
		return true;
	}

	static GameObject MetaGamePrefab()
	{
		GameObject metaGame = Root("MetaGame", "MetaGame", "AssetBundleManager", "SteamManager");
		Path(metaGame, "EventSystem", "EventSystem", "StandaloneInputModule", "PS4InputModule");
		Path(metaGame, "Main Camera", "Camera", "AudioListener", "MainCamera").tag = "MainCamera";
		// The debug main menu's options (the skirmish test's mode, a fixed seed), switched off until MetaGame.Start turns it on.
		((Behaviour)Path(metaGame, "DebugMainMenu", "DebugMainMenu").GetComponent("DebugMainMenu")).enabled = false;
		Root("PlayerProfile", "PlayerProfile");
		Root("Settings", "Settings");
		Root("Platform", "Platform");
		Root("AchievementSystem", "AchievementSystem");
		Root("LeaderboardSystem", "LeaderboardSystem");
		Root("AutoTestSystem", "AutoTestSystem");
		MusicChannels(Root("MenuMusicLogic", "MenuMusicLogic"), "MenuMusicChannel", -1);
		MusicChannels(Root("MusicLogic", "MusicLogic"), "MusicChannel", 3);
		GameObject commonUI = Root("CommonUI", "RectTransform", "Canvas", "CommonUI");
		foreach (string name in new[] { "Localization", "Controller", "SettingsUI", "MessageBoxUI", "LoadSaveUI", "LoadSaveUI2", "LayoutsUI" })
		{
			Path(commonUI, name, name);
		}
		// The panels that CommonUI sends ClientUpdate to are the objects of the components that have it.
		Set(Path(commonUI, "SettingsUI"), "SettingsUI", "settingsPanel.panel", Path(commonUI, "SettingsUI"));
		Set(Path(commonUI, "MessageBoxUI"), "MessageBoxUI", "panel.panel", Path(commonUI, "MessageBoxUI"));
		// The save and controls pages hold what they show in their panel, hidden until the game opens the page.
		PagePanel(Path(commonUI, "LoadSaveUI2"), "LoadSaveUI2", "newSaveButton", "list", "title");
		PagePanel(Path(commonUI, "LayoutsUI"), "LayoutsUI", "controllerLayout", "wirelessControllerLayout", "keyboardLayout", "keybindingList", "exampleText");
		// The message box's buttons answer it (MessageBoxUI.Accept and Back), as the prefab wires them.
		MessageBoxUI box = Path(commonUI, "MessageBoxUI").GetComponent<MessageBoxUI>();
		foreach (string button in new[] { "BackButton", "AcceptButton", "BackControllerButton", "AcceptControllerButton" })
		{
			Path(commonUI, "MessageBoxUI/Panel/" + button, "Image", "Button").GetComponent<Button>().onClick.AddListener(button.StartsWith("Accept") ? box.Accept : box.Back);
		}
		Fades(commonUI, "SettingsUI", "MessageBoxUI");
		// The controls page's accept and back buttons call the page, as the prefab wires them.
		LayoutsUI layouts = Path(commonUI, "LayoutsUI").GetComponent<LayoutsUI>();
		Path(commonUI, "LayoutsUI/Panel/AcceptButton").GetComponent<Button>().onClick.AddListener(layouts.Accept);
		Path(commonUI, "LayoutsUI/Panel/BackButton").GetComponent<Button>().onClick.AddListener(layouts.Back);
		// The save and load page's buttons call the page as the prefab wires them.
		LoadSaveUI2 saveLoad = Path(commonUI, "LoadSaveUI2").GetComponent<LoadSaveUI2>();
		foreach ((string button, UnityAction action) in new (string, UnityAction)[] { ("NewSaveButton", saveLoad.SaveNew), ("AcceptButton", saveLoad.Accept), ("BackButton", saveLoad.Back) })
		{
			Path(commonUI, "LoadSaveUI2/Panel/" + button).GetComponent<Button>().onClick.AddListener(action);
		}
		// The earlier save page is not opened by the game: its panel stays hidden. The settings pages wait
		// hidden until SettingsUI shows one.
		Path(commonUI, "LoadSaveUI/Panel").SetActive(false);
		foreach (string page in new[] { "Gameplay", "Control", "Graphics", "Language", "Sound", "Debug" })
		{
			Path(commonUI, "SettingsUI/SettingsPanel/" + page).SetActive(false);
		}
		GameObject inGameUI = Root("InGameUI", "RectTransform", "Canvas", "InGameUI");
		// The in-game UI shows and hides its own canvas (InGameUI.ShowUI): hidden in the menus.
		Set(inGameUI, "InGameUI", "canvas", inGameUI.GetComponent<Canvas>());
		// The in-game menu is its own panel (CommonUI sends ClientUpdate to it), hidden until the game opens it.
		GameObject gameMenu = Path(inGameUI, "GameMenuPanel", "InGameMenuUI");
		MenuButtons(Path(gameMenu, "Menu"), 6);
		Set(gameMenu, "InGameMenuUI", "panel", gameMenu);
		Path(gameMenu, "BackButton").GetComponent<Button>().onClick.AddListener(gameMenu.GetComponent<InGameMenuUI>().Back);
		gameMenu.SetActive(false);
		// Its first entry is what the event system selects while nothing else is (the keys then move from it).
		metaGame.GetComponentInChildren<UnityEngine.EventSystems.EventSystem>().firstSelectedGameObject = Path(gameMenu, "Menu/Button0");
		// The minimap stands in the screen's lower right corner (a cursor over it steers the minimap, not the game).
		Path(inGameUI, "MinimapPanel", "MiniMap").transform.localPosition = new Vector3(Screen.width - 100, 100, 0);
		// The intro panel (with its background image) waits hidden until the game shows it (MetaGame.LoadLevelAdditive).
		Path(inGameUI, "IngameIntroPanel", "IngameIntroUI", "Image").SetActive(false);
		// The box that a multiplayer game shows while it waits for the other side's data waits hidden too (it blocks the pointer).
		Path(inGameUI, "WaitingForDataMessageBox").SetActive(false);
		// The multiplayer timer's text stands in the panel that the game shows and hides with the timer.
		Set(inGameUI, "InGameUI", "multiplayerGameState", Path(inGameUI, "MultiplayerGameStatePanel/MultiplayerGameState", "Text").GetComponent<Text>());
		foreach (string name in new[] { "ResultsMenuUI", "InfoPanelUI", "CommandPanelPS4UI", "PiePanelUI", "DPadPanelPS4UI", "ObjectiveUI", "TutorialSystemUI", "MinimapHelpRequestUI", "ControlGroupUI", "SelectionBox", "SelectionCircle", "UIColorPalettes", "EventSystemUI", "InGameChatUI" })
		{
			Path(inGameUI, name, name);
		}
		// The pie panel waits hidden until the controller's shoulder button opens it.
		Path(inGameUI, "PiePanelUI/Panel").SetActive(false);
		// The drag box waits switched off until GameInput starts a selection drag.
		((Behaviour)inGameUI.transform.Find("SelectionBox").GetComponent("SelectionBox")).enabled = false;
		// Blank cursor art, one 32-pixel image per cursor state, for the mouse and the pad.
		InGameUI ui = inGameUI.GetComponent<InGameUI>();
		int cursorCount = Enum.GetNames(typeof(InGameUI.CursorState)).Length;
		ui.cursors = new Texture2D[cursorCount];
		ui.cursorsPS4 = new Texture2D[cursorCount];
		for (int i = 0; i < cursorCount; i++)
		{
			ui.cursors[i] = new Texture2D(32, 32);
			ui.cursorsPS4[i] = new Texture2D(32, 32);
		}
		// Blank starter icons next to the players' names: own, own team, enemy (four-colour mode), one per slot (nine-colour mode).
		ui.fourColorModeStarters = new Sprite[3];
		ui.nineColorModeStarters = new Sprite[8];
		// Blank marker art of the air strike being aimed, one per aircraft type (COUNT included): a material with a blank texture.
		ui.airStrikeMarkers = new InGameUI.AircraftMarker[(int)AircraftType.COUNT + 1];
		for (int i = 0; i < ui.airStrikeMarkers.Length; i++)
		{
			ui.airStrikeMarkers[i] = new InGameUI.AircraftMarker { marker = new Material(Shader.Find("Standard")) { name = "AirStrikeMarker", mainTexture = new Texture2D(64, 64) }, stageMarkers = new Material[0] };
		}
		return metaGame;
	}

	// The music players' channels: one child per channel mode, each with its audio source and clip
	// (the channel at stinger, if any, also plays the stingers through a SoundContainer).
	static void MusicChannels(GameObject logic, string channelClass, int stinger)
	{
		Type channel = TypeOf(channelClass);
		FieldInfo mode = channel?.GetField("channelMode");
		if (mode == null)
		{
			return;
		}
		for (int i = 0; i < Enum.GetNames(mode.FieldType).Length - 1; i++)
		{
			GameObject go = Path(logic, Enum.GetName(mode.FieldType, i), "AudioSource", channelClass);
			if (i == stinger)
			{
				Add(go, "SoundContainer");
			}
			mode.SetValue(go.GetComponent(channel), Enum.ToObject(mode.FieldType, i));
			go.GetComponent<AudioSource>().clip = new AudioClip { name = go.name };
		}
	}

	static void MainMenu()
	{
		GameObject menu = Root("MainMenu", "RectTransform", "Canvas", "MainMenuUI");
		MenuButtons(Path(menu, "MainMenuPanel/Panel/Menu"), 10);
		Path(menu, "MainMenuPanel/QuitButton", "Image", "Button", "MenuButton");
		// The back button returns to the top-level entries (MainMenuUI.Back) while no page is open, as the
		// menu's update calls Back; the mod, load and quit buttons are menu entries (MainMenuUI.OnClick of their MenuType).
		MainMenuUI ui = menu.GetComponent<MainMenuUI>();
		Path(menu, "MainMenuPanel/BackButton").GetComponent<Button>().onClick.AddListener(() => { if (MetaGameSingleton<CommonUI>.instance.currentPanel == null) ui.Back(); });
		foreach ((string button, MenuType type) in new[] { ("ModButton", MenuType.Mods), ("LoadButton", MenuType.Load), ("QuitButton", MenuType.Quit) })
		{
			Path(menu, "MainMenuPanel/" + button).GetComponent<Button>().onClick.AddListener(() => ui.OnClick((int)type));
		}
		foreach (string name in new[] { "CampaignMenuUI", "MissionMenuUI", "GeneralPanelUI", "DiaryMenuUI", "MissionExtrasUI", "NewsMenuUI", "BonusMissionsUI", "MultiplayerUI", "GlobalChatUI", "SelectDLC", "ModsUI", "CreditsUI", "MainMenuDebugUI" })
		{
			Path(menu, name, name);
		}
		// The panels that CommonUI sends ClientUpdate to are the objects of the components that have it;
		// the pages the game opens itself start hidden.
		Set(Path(menu, "SelectDLC"), "SelectDLC", "panel.panel", Path(menu, "SelectDLC"));
		Set(Path(menu, "MissionExtrasUI"), "MissionExtrasUI", "panel", Path(menu, "MissionExtrasUI"));
		Set(Path(menu, "CampaignMenuUI"), "CampaignMenuUI", "campaignPanel.panel", Path(menu, "CampaignMenuUI"));
		Set(Path(menu, "MissionMenuUI"), "MissionMenuUI", "mission.panel", Path(menu, "MissionMenuUI"));
		Set(Path(menu, "GeneralPanelUI"), "GeneralPanelUI", "panel", Path(menu, "GeneralPanelUI"));
		// The commander page's toggles, by GeneralType value, in one group, each labelled and calling SelectGeneral
		// with its value as it goes on; None (0) is no campaign's commander and stays hidden.
		string[] generals = { "None", "Infantry", "Tank", "Support" };
		Toggle[] generalToggles = new Toggle[generals.Length];
		GeneralPanelUI generalPanel = Path(menu, "GeneralPanelUI", "ToggleGroup").GetComponent<GeneralPanelUI>();
		for (int i = 0; i < generals.Length; i++)
		{
			int general = i;
			generalToggles[i] = Path(menu, "GeneralPanelUI/" + generals[i], "Toggle").GetComponent<Toggle>();
			Path(generalToggles[i].gameObject, "Label", "Text").GetComponent<Text>().text = generals[i];
			generalToggles[i].transform.localPosition = new Vector3(100 * i, 0, 0);
			generalToggles[i].onValueChanged.AddListener(on => { if (on) generalPanel.SelectGeneral(general); });
			Set(generalToggles[i].gameObject, "Toggle", "m_Group", generalPanel.GetComponent<ToggleGroup>());
		}
		generalToggles[0].gameObject.SetActive(false);
		Set(Path(menu, "GeneralPanelUI"), "GeneralPanelUI", "generalToggles", generalToggles);
		Set(Path(menu, "NewsMenuUI"), "NewsMenuUI", "panel", Path(menu, "NewsMenuUI"));
		// The news button (shown while the remote setting NewsEnabled is on), to the right of the menu entries
		// and outside the page it opens; the page's news, blank designer data: one item with a title.
		GameObject newsButton = Path(menu, "MainMenuPanel/NewsButton", "Image", "Button", "MenuButton");
		Set(Path(menu, "NewsMenuUI"), "NewsMenuUI", "newsButton", newsButton);
		newsButton.transform.localPosition = new Vector3(100, 0, 0);
		Path(newsButton, "Text", "Text").GetComponent<Text>().text = "News";
		newsButton.GetComponent<Button>().onClick.AddListener(menu.GetComponentInChildren<NewsMenuUI>().OnClick);
		NewsPrototype news = ScriptableObject.CreateInstance<NewsPrototype>();
		news.news = new[] { new NewsPrototype.NewsItem { title = "News", description = "" } };
		Set(Path(menu, "NewsMenuUI"), "NewsMenuUI", "prototype", news);
		// A page of the main menu: its panel, with the back button calling Back.
		foreach (string name in new[] { "DiaryMenuUI", "ModsUI", "CreditsUI" })
		{
			Component page = Path(menu, name).GetComponent(TypeOf(name));
			Path(menu, name + "/Panel/BackButton", "Image", "Button", "MenuButton").GetComponent<Button>().onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), page, "Back"));
			Path(menu, name + "/Panel").SetActive(false);
		}
		CampaignButtons(menu.transform.Find("CampaignMenuUI").gameObject, ui);
		BonusMissionsUI bonus = menu.GetComponentInChildren<BonusMissionsUI>();
		// Its start and back buttons below the mission list.
		Path(menu, "BonusMissionsUI/StartGameButton").GetComponent<Button>().onClick.AddListener(bonus.StartGame);
		Path(menu, "BonusMissionsUI/Back").GetComponent<Button>().onClick.AddListener(bonus.Back);
		// The multiplayer menu's deck grid (in its deck, hidden until the menu shows it, below the menu's
		// own entries so the keys go on past it): a row of 16 skill slots over a row of 16 unit slots,
		// each with its count badge.
		Path(menu, "MultiplayerUI/Deck").SetActive(false);
		Path(menu, "MultiplayerUI/Deck").transform.localPosition = new Vector3(0, -1000, 0);
		GameObject[] icons = new GameObject[32];
		for (int i = 0; i < icons.Length; i++)
		{
			icons[i] = Path(menu, "MultiplayerUI/Deck/Icon" + i, "Image", "Toggle");
			icons[i].transform.localPosition = new Vector3(i % 16 * 60, -(i / 16) * 60, 0);
			Path(icons[i], "NumBack/Text", "Text");
		}
		Set(menu.transform.Find("MultiplayerUI").gameObject, "MultiplayerUI", "deckIcons", icons);
		Set(menu.transform.Find("MultiplayerUI").gameObject, "MultiplayerUI", "multiplayerGeneralsUIInfo", MultiplayerGeneralsUI());
		LobbySlots(menu.transform.Find("MultiplayerUI").gameObject);
		LobbySettings(menu.transform.Find("MultiplayerUI").gameObject);
		// The quick-match page holds its generals list, and its template lies in an inactive prefabs holder.
		Set(Path(menu, "MultiplayerUI"), "MultiplayerUI", "quickMatchPanel.panel", Path(menu, "MultiplayerUI/QuickMatchPanel"));
		Path(menu, "MultiplayerUI/QuickMatchPanel/Prefabs").SetActive(false);
		Fades(menu, "CampaignMenuUI", "BonusMissionsUI", "SelectDLC", "MultiplayerUI", "MissionExtrasUI", "NewsMenuUI", "GlobalChatUI");
		// The add-on offer's buttons call the page, as the prefab wires them.
		SelectDLC offer = Path(menu, "SelectDLC").GetComponent<SelectDLC>();
		Path(menu, "SelectDLC/Panel/BackButton", "Image", "Button").GetComponent<Button>().onClick.AddListener(offer.Back);
		Path(menu, "SelectDLC/Panel/BuyButton", "Image", "Button").GetComponent<Button>().onClick.AddListener(offer.Buy);
	}

	// A page's panel, its child "Panel", hidden; the named fields' objects (named after the fields) stand in it.
	static void PagePanel(GameObject page, string className, params string[] fields)
	{
		GameObject panel = Path(page, "Panel");
		Set(page, className, "panel", panel);
		foreach (string field in fields)
		{
			GameObject child = Path(panel, SceneFiller.Capital(field));
			Type type = TypeOf(className).GetField(field).FieldType;
			Set(page, className, field, type == typeof(GameObject) ? child : type == typeof(Transform) ? child.transform : child.GetComponent(type) ?? child.AddComponent(type));
		}
		panel.SetActive(false);
	}

	// The pages' fades, blank designer data: one controller whose FadeIn and CampaignSetActive show a page
	// (its CanvasGroup seen and interactable) and FadeOut hides it; the pages start hidden, as the game opens them.
	static void Fades(GameObject root, params string[] pages)
	{
		RuntimeAnimatorController fade = new RuntimeAnimatorController { animationClips = new[] { Fade("FadeIn", 1f), Fade("CampaignSetActive", 1f), Fade("FadeOut", 0f) } };
		foreach (string page in pages)
		{
			GameObject panel = root.transform.Find(page).gameObject;
			panel.GetComponent<Animator>().runtimeAnimatorController = fade;
			fade.animationClips[2].SampleAnimation(panel, 0f);
		}
	}

	static AnimationClip Fade(string name, float shown)
	{
		AnimationClip clip = new AnimationClip { name = name };
		foreach (string property in new[] { "m_Alpha", "m_Interactable" })
		{
			clip.SetCurve("", typeof(CanvasGroup), property, new AnimationCurve { keys = new[] { new Keyframe(0f, shown) } });
		}
		return clip;
	}

	// The campaign map (CampaignMenuUI.campaignPanel): its back button, and a button per campaign mission,
	// named after it, with its medal "Image", calling MainMenuUI.SelectMission with its name; placed in a
	// row per campaign to the right of the menu entries, on its campaign's background (which the map
	// shows for the chosen campaign alone).
	static void CampaignButtons(GameObject panel, MainMenuUI ui)
	{
		CampaignMenuUI campaign = panel.GetComponent<CampaignMenuUI>();
		GameObject back = Path(panel, "CampaignPanel/BackButton");
		back.GetComponent<Button>().onClick.AddListener(campaign.Back);
		back.transform.localPosition = new Vector3(-200, 0, 0);
		int[] count = new int[Enum.GetValues(typeof(Campaign)).Length];
		foreach (Missions mission in Enum.GetValues(typeof(Missions)))
		{
			Campaign? side = MetaGame.GetMissionCampaign(mission);
			if (side != null && !GameParams.IsBonusMission(mission))
			{
				string name = mission.ToString();
				GameObject button = Path(panel, CampaignBackground(campaign, side.Value) + "/" + name, "Image", "Button");
				Path(button, "Image", "Image");
				button.GetComponent<Button>().onClick.AddListener(() => ui.SelectMission(name));
				button.transform.localPosition = new Vector3(200 + 100 * count[(int)side]++, -100 * (int)side, 0);
			}
		}
	}

	// A campaign's background on the map, as the map's own table of its items names it.
	static string CampaignBackground(CampaignMenuUI campaign, Campaign side)
	{
		foreach (DictionaryEntry item in (IDictionary)typeof(CampaignMenuUI).GetField("itemConditions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(campaign))
		{
			if (((string)item.Key).StartsWith("Background") && (Campaign)item.Value.GetType().GetField("campaign", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(item.Value) == side)
			{
				return (string)item.Key;
			}
		}
		return null;
	}

	// The lobby's eight player slots (MultiplayerUI.createGamePanel), a row each: the player with its
	// portrait, the ready mark, the swap toggle, the select button, the player and general dropdowns
	// (with their list templates and selection frames) and the ping with its text and indicator. As the
	// prefab wires them, a slot's dropdowns call SetNameDropdown/SetTypeDropdown with the slot, its swap
	// toggle's click SelectSwap, its select button SelectSwapButton, and the menu's buttons their actions.
	static void LobbySlots(GameObject ui)
	{
		Code.MainMenu.MultiplayerUI menu = ui.GetComponent<Code.MainMenu.MultiplayerUI>();
		foreach ((string button, UnityAction action) in new (string, UnityAction)[] { ("StartGameButton", menu.StartGame), ("CreateServerButton", menu.CreateServer),
			("CreateButton", menu.Create), ("Back", menu.Back), ("ReadyButton", () => menu.SetReady(true)), ("NotReadyButton", () => menu.SetReady(false)) })
		{
			Path(ui, button).GetComponent<Button>().onClick.AddListener(action);
		}
		const int count = 8;
		var players = new GameObject[count]; var ready = new GameObject[count]; var ping = new GameObject[count];
		var swapButtons = new Toggle[count]; var selectButtons = new Button[count];
		var playerDropdowns = new Dropdown[count]; var generalDropdowns = new Dropdown[count];
		for (int i = 0; i < count; i++)
		{
			GameObject row = Path(ui, "CreateGamePanel/Panel/Slot" + i);
			players[i] = Path(row, "Player");
			Path(players[i], "HeroButton", "Image");
			ready[i] = Path(row, "Ready");
			swapButtons[i] = Path(row, "SwapButton", "Image", "Toggle", "EventTrigger").GetComponent<Toggle>();
			Path(swapButtons[i].gameObject, "ImagePushed", "Image");
			Path(swapButtons[i].gameObject, "ImageSelected", "Image");
			selectButtons[i] = Path(row, "SelectButton", "Image", "Button").GetComponent<Button>();
			playerDropdowns[i] = Path(row, "PlayerDropdown", "Dropdown").GetComponent<Dropdown>();
			generalDropdowns[i] = Path(row, "GeneralDropdown", "Dropdown").GetComponent<Dropdown>();
			int slot = i;
			// A click on the swap toggle marks its slot, or swaps it with the marked one; the select button
			// does so for a pad.
			var swap = new UnityEngine.EventSystems.EventTrigger.Entry();
			swap.callback.AddListener(data => menu.SelectSwap(slot));
			swapButtons[i].GetComponent<UnityEngine.EventSystems.EventTrigger>().triggers.Add(swap);
			selectButtons[i].onClick.AddListener(menu.SelectSwapButton);
			playerDropdowns[i].onValueChanged.AddListener(value => menu.SetNameDropdown(slot));
			generalDropdowns[i].onValueChanged.AddListener(value => menu.SetTypeDropdown(slot));
			foreach (Dropdown dropdown in new[] { playerDropdowns[i], generalDropdowns[i] })
			{
				Path(dropdown.gameObject, "SelectDropdown", "Image");
				Path(dropdown.gameObject, "Template/Viewport/Content/Item/Item Label", "Text");
			}
			ping[i] = Path(row, "Ping");
			Path(ping[i], "Text", "Text");
			Path(ping[i], "Indicator", "Image");
		}
		Set(ui, "MultiplayerUI", "createGamePanel.players", players);
		Set(ui, "MultiplayerUI", "createGamePanel.ready", ready);
		Set(ui, "MultiplayerUI", "createGamePanel.ping", ping);
		Set(ui, "MultiplayerUI", "createGamePanel.swapButtons", swapButtons);
		Set(ui, "MultiplayerUI", "createGamePanel.selectButtons", selectButtons);
		Set(ui, "MultiplayerUI", "createGamePanel.playerDropdowns", playerDropdowns);
		Set(ui, "MultiplayerUI", "createGamePanel.generalDropdowns", generalDropdowns);
		Set(ui, "MultiplayerUI", "createGamePanel.pingIndicators", new Sprite[3]);
	}

	// The game settings of the map page and the room (MultiplayerUI.gameSettings): the game type's and the
	// time limits' arrows, a button each in its panel calling the page's step, and the pad's dropdowns
	// calling the page with their choice, as the prefab wires them.
	static void LobbySettings(GameObject ui)
	{
		Code.MainMenu.MultiplayerUI menu = ui.GetComponent<Code.MainMenu.MultiplayerUI>();
		foreach ((string panel, string arrow, UnityAction step) in new (string, string, UnityAction)[]
		{
			("GameTypePanel", "gameTypeArrowLeft", menu.GameTypeSelectLeft), ("GameTypePanel", "gameTypeArrowRight", menu.GameTypeSelectRight),
			("TimeUntilDefeatPanel", "timeUntilDefeatArrowLeft", menu.TimeUntilDefeatSelectLeft), ("TimeUntilDefeatPanel", "timeUntilDefeatArrowRight", menu.TimeUntilDefeatSelectRight),
			("TimeUntilCaptureZeppelinPanel", "timeUntilCaptureZeppelintArrowLeft", menu.TimeUntilCaptureZeppelinSelectLeft),
			("TimeUntilCaptureZeppelinPanel", "timeUntilCaptureZeppelinArrowRight", menu.TimeUntilCaptureZeppelinSelectRight),
		})
		{
			GameObject button = Path(ui, "GameSettings/" + panel + "/" + SceneFiller.Capital(arrow), "Image", "Button");
			button.GetComponent<Button>().onClick.AddListener(step);
			Set(ui, "MultiplayerUI", "gameSettings." + arrow, button);
		}
		foreach ((string dropdown, UnityAction pick) in new (string, UnityAction)[] { ("GameTypePanelController", menu.SelectGameTypeDropdown),
			("TimeUntilDefeatPanelController", menu.SelectTimeUntilDefeatPanelDropdown), ("TimeUntilCaptureZeppelinPanelController", menu.SelectTimeUntilCaptureZeppelinPanelDropdown) })
		{
			Path(ui, "GameSettings/" + dropdown).GetComponent<Dropdown>().onValueChanged.AddListener(value => pick());
		}
	}

	// A menu's buttons (as many as its longest list of entries): each a Button with a MenuButtonUI and
	// its "Text" with the hidden "warningstar" badge, the button's click listener calling
	// MenuButtonUI.OnClick as the prefab wires it.
	static void MenuButtons(GameObject menu, int count)
	{
		Type buttonClass = TypeOf("MenuButtonUI");
		for (int i = 0; i < count && buttonClass != null; i++)
		{
			GameObject button = Path(menu, "Button" + i, "Image", "Button", "MenuButtonUI");
			Path(button, "Text", "Text");
			Path(button, "Text/warningstar", "Image").SetActive(false);
			Component ui = button.GetComponent(buttonClass);
			button.GetComponent<Button>().onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), ui, "OnClick"));
		}
	}

	static bool Mission(string scene)
	{
		// An add-on's mission is built only when the game's own check, as its menus ask it, shows the
		// add-on playable (its bundle installed; none is here).
		CampaignPack pack = Pack(scene);
		PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
		if (pack > CampaignPack.BaseGame && pack < CampaignPack.COUNT)
		{
			profile?.UpdateAddonAvailability();
			PlayerProfile.AddonVisibilityState state = profile ? profile.GetAddonState((int)pack) : PlayerProfile.AddonVisibilityState.Unavailable;
			if (state != PlayerProfile.AddonVisibilityState.Playable)
			{
				refused = scene + " is a mission of " + pack + ", which the game's add-on check shows as " + state + ", not playable: its scene is not built";
				Debug.LogError("host: " + refused);
				return false;
			}
		}
		Type missions = TypeOf("Missions");
		Type mission = TypeOf("Mission");
		Type own = TypeOf(scene);
		bool isMissionClass = own != null && mission != null && mission.IsAssignableFrom(own);
		if (!isMissionClass && !(missions != null && Enum.IsDefined(missions, scene)))
		{
			return false;
		}
		string missionClass = isMissionClass ? scene : scene.StartsWith("MP") && TypeOf("MP") != null ? "MP" : "Mission";
		GameObject gameLogic = Root("GameLogic", "GameLogic", "LevelLimits", "TerrainManager", "VisibilitySystem", "VoiceSystem", "MissionHelper", "CommandQueue",
			"SkillSystem", "GameInput", "EffectSystem", "SoundPool", "ClientFireManager", "TrackMarkManager", "UnitRangeFeedbackManager", "DecalManager",
			"WeatherControl");
		// The play area: LevelLimits needs at least one rectangle; one with its defaults (1000 x 1000).
		Type rect = TypeOf("LevelLimits")?.GetNestedType("LevelRect");
		if (rect != null)
		{
			Array limits = Array.CreateInstance(rect, 1);
			limits.SetValue(Activator.CreateInstance(rect), 0);
			Set(gameLogic, "LevelLimits", "limits", limits);
		}
		GameObject rig = Root("Camera", "CameraControl");
		GameObject camera = Path(rig, "Target/Main Camera", "Camera", "MainCamera");
		camera.tag = "MainCamera";
		Set(rig, "CameraControl", "mainCamera", camera.GetComponent<Camera>());
		Set(rig, "CameraControl", "mainCamera3D", Path(rig, "Target/Main Camera/Camera3D", "Camera", "KitePostProcessing").GetComponent<Camera>());
		Path(rig, "Target/Listener", "AudioListener");
		Root("Sunlight", "Light", "Sunlight");
		// The ground: a terrain with the engine's default terrain data (the map's own data is not here).
		GameObject ground = Root("Terrain", "Terrain", "BoxCollider");
		TerrainData terrainData = ground.GetComponent<Terrain>().terrainData = new TerrainData { name = scene };
		// Its collider on the Terrain layer, which the pointer's ray meets (GameInput.RayCast), blank: flat
		// as the blank heights, over the map area that the game centres on the origin (surface map, level limits).
		ground.layer = LayerMask.NameToLayer("Terrain");
		ground.GetComponent<BoxCollider>().size = new Vector3(terrainData.size.x, 0f, terrainData.size.z);
		// The surface table (MetaGame.surfaceTypes) is an asset: loading it runs its deserialization
		// callback, which builds the table's lookup by terrain type.
		UnityEngine.Object metaGame = UnityEngine.Object.FindObjectOfType(TypeOf("MetaGame"));
		(metaGame?.GetType().GetField("surfaceTypes")?.GetValue(metaGame) as ISerializationCallbackReceiver)?.OnAfterDeserialize();
		GameObject design = Root("Design", missionClass);
		if (TypeOf(scene + "_Helper") != null)
		{
			Add(design, scene + "_Helper");
		}
		// A multiplayer map's start points, one per player slot on a ring inside the play area: the
		// ground start (where the camera opens) and the air start (where the player's air support comes
		// from), placed before the location reads its place.
		for (int i = 1; scene.StartsWith("MP") && i <= 8; i++)
		{
			Vector3 place = Quaternion.AngleAxis(i * 45f, Vector3.up) * new Vector3(200f, 0f, 0f) + new Vector3(250f, 0f, 250f);
			Path(design, "L_p" + i + "_Starter").transform.position = place;
			Add(Path(design, "L_p" + i + "_Starter"), "Location");
			Path(design, "P" + i + "_AirStartLocation").transform.position = place * 1.5f;
			Add(Path(design, "P" + i + "_AirStartLocation"), "Location");
		}
		// The test map's air start for its player, to whom its mission gives tac bombers (DinoTest.OnStart),
		// blank: 400 m south of the map's centre.
		if (scene == "DinoTest")
		{
			Path(design, "P1_AirStartLocation").transform.position = new Vector3(0f, 0f, -400f);
			Add(Path(design, "P1_AirStartLocation"), "Location");
		}
		// The level's data, made once the scene's fields are filled (the steps read the assets they name).
		foreach (Component component in built.ToArray())
		{
			SceneFiller.Fill(component);
		}
		BakeSurfaceMap(gameLogic);
		BundleAsset("VoiceLibrary");
		gameLogic.GetComponent<GameLogic>().multiplayerPrototype = MultiplayerData();
		// The camera's blank handling: an arrow key typed at the console (down for one frame) pans it 5 m at
		// the default sensitivity (one half).
		gameLogic.GetComponent<GameLogic>().feedbackPrototype.cameraParams.keyboardPanSpeed = 600f;
		BlankUnitPrototypes();
		// The level's weather: one setup with its defaults and blank sky art (a skybox material and its
		// baked cubemap; the map's own setups are not here).
		Component weather = gameLogic.GetComponent(TypeOf("WeatherControl") ?? typeof(Transform));
		System.Collections.IList setups = weather?.GetType().GetField("weatherSetups").GetValue(weather) as System.Collections.IList;
		if (setups != null && setups.Count == 0)
		{
			object setup = Activator.CreateInstance(setups.GetType().GetGenericArguments()[0]);
			setup.GetType().GetField("skyboxMaterial")?.SetValue(setup, new Material(Shader.Find("Skybox/Cubemap")) { name = "Skybox" });
			setup.GetType().GetField("skyboxCubemap")?.SetValue(setup, new Texture2D(1, 1) { name = "SkyboxCubemap" });
			(setup as ISerializationCallbackReceiver)?.OnAfterDeserialize();
			setups.Add(setup);
		}
		return true;
	}

	// The campaign pack of a mission scene, as the game's tables give it (the base game for a scene that
	// is no Missions value).
	static CampaignPack Pack(string scene)
	{
		CampaignPack pack = CampaignPack.BaseGame;
		if (Enum.TryParse(scene, out Missions asked) && !GameParams.missionAvailability.TryGetValue(asked, out pack))
		{
			pack = MetaGame.GetMissionCampaignPack(asked);
		}
		return pack;
	}

	// The scenes of the game's bundle of base-game scenes (AssetBundleManager's BaseScenes, the bundle
	// that PlayerProfile names for the base game), shipped beside the host as an empty file: the host's
	// blank data, the base game's missions that this table builds, each path the scene's name. Null for
	// any other bundle: the stand-in engine loads none.
	static string[] BundleScenes(string bundle)
	{
		return bundle == AssetBundleManager.GetAssetBundleName(AssetBundleManager.AssetBundleNames.BaseScenes).ToLowerInvariant()
			? Array.FindAll(Enum.GetNames(typeof(Missions)), scene => Pack(scene) == CampaignPack.BaseGame) : null;
	}

	// The map's baked data (TerrainManager.surfaceMapAsset, which the level editor bakes from the map):
	// blank, made by the game's own steps for this terrain: the surface map sized to it and a free
	// block map, and an empty effect map (the map's own data is not here).
	static void BakeSurfaceMap(GameObject gameLogic)
	{
		Type type = TypeOf("TerrainManager");
		Component terrainManager = type == null ? null : gameLogic.GetComponent(type);
		if (terrainManager == null)
		{
			return;
		}
		const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		type.GetMethod("PrepareTerrain", any).Invoke(terrainManager, null);
		type.GetMethod("PrepareSurfaceMap", any).Invoke(terrainManager, null);
		object asset = type.GetField("surfaceMapAsset", any).GetValue(terrainManager);
		asset.GetType().GetField("blockMap").SetValue(asset, type.GetMethod("CreateBlockmap", any).Invoke(terrainManager, new object[] { false }));
		// The map's effect map, blank: four layer weights per cell of the terrain's alphamap.
		object effects = type.GetField("effectMapAsset", any).GetValue(terrainManager);
		effects?.GetType().GetField("effectMap").SetValue(effects, new byte[(int)type.GetField("effectMapSize", any).GetValue(terrainManager) * 4]);
	}

	// An asset the game loads from its asset bundles (not shipped: the stand-in finds no bundle file),
	// with the defaults its class gives, held where the class keeps the one it loaded.
	static void BundleAsset(string className)
	{
		Type type = game.GetType(className);
		FieldInfo loaded = type?.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
		if (loaded != null && loaded.GetValue(null) as ScriptableObject == null)
		{
			ScriptableObject asset = ScriptableObject.CreateInstance(type);
			asset.name = className;
			Deserialized(asset, 0);
			loaded.SetValue(null, asset);
		}
	}

	// The unit prototypes of the designers' data (not here), blank: those the level's fields name, a
	// soldier, and one airplane for every kind of air support of every country and general. Each gets
	// its kind's skeleton (the unit and its feedback) and the host's blank data with which it exists on
	// either side, sees, moves and fires. They are made again once the engine has cleared its objects.
	static GameObject unitPrefabs;
	static AircraftPrototypes airSupport;

	static void BlankUnitPrototypes()
	{
		if (unitPrefabs == null)
		{
			unitPrefabs = new GameObject("UnitPrefabs");
			unitPrefabs.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(unitPrefabs);
			UnitPrototype airplane = BlankUnit("BlankAirplane", typeof(AircraftFeedback), UnitType.Aircraft, DriverType.AircraftDriver, AmmoType.Bomb);
			// An airplane's handling: 200 km/h, passes on a 50 m circle, its heading settling in a second without overshoot.
			DriverProperties flight = airplane.drivers[0].properties;
			flight.moveSpeed = 200f;
			flight.turnRadius = 50f;
			flight.steerOscillationPeriod = 1f;
			flight.steerDampingFactor = 1f;
			airSupport = new AircraftPrototypes { airplanes = new UnitPrototype[(int)AircraftType.COUNT], paratroopers = new UnitPrototype[0] };
			for (int i = (int)AircraftType.Fighter; i < airSupport.airplanes.Length; i++)
			{
				airSupport.airplanes[i] = airplane;
			}
			BlankUnit("BlankSoldier", typeof(InfantryFeedback), UnitType.Infantry, DriverType.PathDriver, AmmoType.Bullet);
		}
		foreach (UnitPrototype prototype in Resources.FindObjectsOfTypeAll<UnitPrototype>())
		{
			if (prototype.unitSkeleton == null || prototype.unitSkeleton.GetComponent<Unit>() == null)
			{
				BlankUnit(prototype, typeof(InfantryFeedback), UnitType.Infantry, DriverType.PathDriver, AmmoType.Bullet);
			}
		}
		foreach (MultiplayerGeneral general in MultiplayerData().generals)
		{
			general.airplanes = airSupport;
		}
		Mission mission = UnityEngine.Object.FindObjectOfType<Mission>();
		if (mission != null && (mission.airplanes == null || mission.airplanes.Length == 0))
		{
			mission.airplanes = new AircraftPrototypes[Enum.GetValues(typeof(Country)).Length];
			for (int i = 0; i < mission.airplanes.Length; i++)
			{
				mission.airplanes[i] = airSupport;
			}
		}
	}

	static UnitPrototype BlankUnit(string name, Type feedback, UnitType type, DriverType driver, AmmoType ammo)
	{
		UnitPrototype prototype = ScriptableObject.CreateInstance<UnitPrototype>();
		prototype.name = name;
		Deserialized(prototype, 0);
		BlankUnit(prototype, feedback, type, driver, ammo);
		return prototype;
	}

	// Blank data: a model of only a body point, 100 hp, 50 m sight, a driver at its class's speed, a gun
	// of 100 m range firing 20 damage a shot at any ground unit, 50 rounds.
	static void BlankUnit(UnitPrototype prototype, Type feedback, UnitType type, DriverType driver, AmmoType ammo)
	{
		GameObject skeleton = SceneFiller.Child(unitPrefabs.transform, prototype.name);
		SceneFiller.Fill(skeleton.AddComponent<Unit>());
		SceneFiller.Fill(skeleton.AddComponent(feedback));
		prototype.unitSkeleton = skeleton;
		prototype.feedback.model = SceneFiller.Child(unitPrefabs.transform, prototype.name + "Model");
		SceneFiller.Child(prototype.feedback.model.transform, VehicleServerModel.bodyName);
		prototype.type = type;
		prototype.hp = 100;
		prototype.sight = 50f;
		prototype.crewNumber = 0;
		prototype.drivers = new[] { new DriverInfo { properties = new DriverProperties { type = driver } } };
		WeaponPrototype weapon = ScriptableObject.CreateInstance<WeaponPrototype>();
		weapon.name = prototype.name + "Gun";
		Deserialized(weapon, 0);
		weapon.gunnerType = type == UnitType.Aircraft ? GunnerType.Bomb : GunnerType.Generic;
		weapon.maxRange = weapon.targetingRange = 100f;
		GameObject shot = SceneFiller.Child(unitPrefabs.transform, "Projectile");
		if (shot.GetComponent<ClientProjectile>() == null)
		{
			shot.AddComponent<ClientProjectile>();
		}
		weapon.projectiles = new[] { new ProjectilePrototype { ammo = ammo, primaryTarget = ~UnitType.Aircraft, damage = 20, projectile = shot } };
		prototype.gunners = new[] { new GunnerInfo { weapon = weapon, properties = new GunnerProperties() } };
		prototype.ammoBullet = prototype.ammoHE = prototype.ammoBomb = 50;
	}

	// As the engine reads an asset: a null string or array of its serialized data reads back empty, and
	// a null serializable class of the game's with its defaults (also inside the elements of its arrays).
	static void Deserialized(object target, int depth)
	{
		for (Type t = target.GetType(); t != null && t.Assembly == game && depth < 4; t = t.BaseType)
		{
			foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
			{
				object value = field.GetValue(target);
				Type type = field.FieldType;
				if (value == null && type.Assembly == game && type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false))
				{
					field.SetValue(target, value = Activator.CreateInstance(type, true));
				}
				if (value == null && (type == typeof(string) || type.IsArray && type.GetArrayRank() == 1))
				{
					field.SetValue(target, value = type == typeof(string) ? "" : Array.CreateInstance(type.GetElementType(), 0));
				}
				foreach (object element in value as Array ?? new[] { value })
				{
					if (element != null && !element.GetType().IsValueType && element.GetType().Assembly == game && !(element is UnityEngine.Object))
					{
						Deserialized(element, depth + 1);
					}
				}
			}
		}
	}

	// ---------------- multiplayer data ----------------

	static MultiplayerPrototype multiplayerData;

	// The multiplayer generals (the designers' data is not here), blank: the game-data bundle's
	// MultiplayerPrototype (which MultiplayerPrototype.instance loads, held where it keeps the one it
	// loaded; the GameLogic prefab holds it too). One general per side (Nation) with its country, of the
	// base game, with empty shop and paratrooper lists, no skills or art; its computer player's settings
	// as loaded: air support without budget steps, one purchase tier without preferences. The first has
	// the ID the game falls back to (PlayerProfile's default general), the others their side's number.
	static MultiplayerPrototype MultiplayerData()
	{
		if (multiplayerData == null)
		{
			multiplayerData = ScriptableObject.CreateInstance<MultiplayerPrototype>();
			multiplayerData.name = "MultiplayerPrototype";
			multiplayerData.generals = new MultiplayerGeneral[Enum.GetValues(typeof(Nation)).Length];
			for (int i = 0; i < multiplayerData.generals.Length; i++)
			{
				MultiplayerGeneral general = multiplayerData.generals[i] = ScriptableObject.CreateInstance<MultiplayerGeneral>();
				general.nation = (Nation)i;
				general.name = general.nation.ToString();
				general.GID = i == 0 ? -1088930211 : i;
				general.country = PlayerProfile.GetDefaultCountry(general.nation);
				general.uiInfo = new MultiplayerGeneral.UIData { nameBase = general.name, shortName = general.name, nationName = general.name, roleName = "", shortRoleName = "" };
				general.skills = new int[0];
				general.factoryBase = UnitList();
				general.factorySpecial = UnitList();
				general.paratrooperSquad = UnitList();
				general.skirmishAI = ScriptableObject.CreateInstance<SkirmishAIPrototype>();
				DominationAIBehaviour behaviour = general.skirmishAI.dominationAIBehaviour;
				behaviour.dominationAirSupportParams = new DominationAIBehaviour.DominationModeAirSupportParams { flagBudgetTresholds = new int[0] };
				behaviour.purchaseTiers.Add(new DominationAIBehaviour.PurchaseTierAIDescriptor());
			}
		}
		typeof(MultiplayerPrototype).GetField("loaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, multiplayerData);
		return multiplayerData;
	}

	static MultiplayerUnitList UnitList()
	{
		MultiplayerUnitList list = ScriptableObject.CreateInstance<MultiplayerUnitList>();
		list.units = new MultiplayerUnitList.UnitListMember[0];
		return list;
	}

	// The main menu's list of the generals (MultiplayerUI.multiplayerGeneralsUIInfo): those of the
	// prototype, without units or skills.
	static MultiplayerGeneralUI MultiplayerGeneralsUI()
	{
		MultiplayerGeneralUI list = ScriptableObject.CreateInstance<MultiplayerGeneralUI>();
		list.generals = Array.ConvertAll(MultiplayerData().generals, g => new MultiplayerGeneralUI.GeneralData { GID = g.GID, uiInfo = g.uiInfo, units = new MultiplayerGeneralUI.UnitData[0], skills = new SkillType[0] });
		return list;
	}

	// ---------------- building ----------------

	static GameObject Root(string name, params string[] components)
	{
		GameObject go = new GameObject(name);
		Add(go, components);
		return go;
	}

	// The object at path below parent (made where missing), with the components.
	static GameObject Path(GameObject parent, string path, params string[] components)
	{
		GameObject go = parent;
		foreach (string name in path.Split('/'))
		{
			if (name.Length > 0)
			{
				go = SceneFiller.Child(go.transform, name);
			}
		}
		Add(go, components);
		return go;
	}

	static void Add(GameObject go, params string[] components)
	{
		foreach (string name in components)
		{
			Type type = TypeOf(name);
			if (type == null)
			{
				Debug.LogWarning("Host: the game has no class " + name + "; '" + go.name + "' is built without it.");
				continue;
			}
			Component component = go.GetComponent(type);
			if (component == null)
			{
				component = go.AddComponent(type);
			}
			if (component == null || type.Assembly != game)
			{
				continue;
			}
			built.Add(component);
			if (parts.TryGetValue(name, out string[] specs))
			{
				foreach (string spec in specs)
				{
					Part(go, spec);
				}
			}
		}
	}

	static void Part(GameObject go, string spec)
	{
		int open = spec.IndexOf('{');
		if (open >= 0)
		{
			int close = spec.IndexOf('}');
			foreach (string choice in spec.Substring(open + 1, close - open - 1).Split(','))
			{
				Part(go, spec.Substring(0, open) + choice + spec.Substring(close + 1));
			}
			return;
		}
		string[] split = spec.Split(':');
		GameObject part = split[0].StartsWith("Prefabs/") ? PrefabHolder(go) : go;
		Path(part, split[0].StartsWith("Prefabs/") ? split[0].Substring(8) : split[0], split.Length > 1 ? split[1].Split(',') : new string[0]);
	}

	static GameObject PrefabHolder(GameObject go)
	{
		GameObject holder = SceneFiller.Child(go.transform, "Prefabs");
		holder.SetActive(false);
		return holder;
	}

	static Type TypeOf(string name)
	{
		foreach (string space in namespaces)
		{
			Type type = game.GetType(space + name) ?? stubs.GetType(space + name);
			if (type != null && typeof(Component).IsAssignableFrom(type) || type != null && type.IsEnum)
			{
				return type;
			}
		}
		return null;
	}

	// A serialized field that the scene sets to a value of its own (on the component named className);
	// "a.b" is the field b of the struct or class in field a.
	static void Set(GameObject go, string className, string field, object value)
	{
		Type type = TypeOf(className);
		Component component = type == null ? null : go.GetComponent(type);
		string[] names = field.Split('.');
		FieldInfo info = type?.GetField(names[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (component == null || info == null)
		{
			return;
		}
		if (names.Length == 1)
		{
			info.SetValue(component, value);
			return;
		}
		object inner = info.GetValue(component) ?? Activator.CreateInstance(info.FieldType);
		info.FieldType.GetField(names[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(inner, value);
		info.SetValue(component, inner);
	}
}
