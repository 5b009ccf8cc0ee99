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
//                       voice library with its class defaults, unit prototypes on the game's dummy unit)
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static class Scenes
{
	internal static string startSceneName = "";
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
		["CampaignMenuUI"] = new[] { ":Animator", "CampaignPanel/TopBar/Text:Text" },
		["BonusMissionsUI"] = new[]
		{
			":Animator", "StartGameButton:Image,Button,MenuButton", "ListBox/Scrollbar:Scrollbar",
			"Prefabs/ListBoxPrefab:LoadListItem,Toggle", "Prefabs/ListBoxPrefab/{Text:Text,Selected}",
		},
		["SelectDLC"] = new[] { ":Animator", "Panel/{BuyButton,BuyButtonController}/Text:Text" },
		["MessageBoxUI"] = new[] { ":Animator", "Panel/{BackButton,AcceptButton,BackControllerButton,AcceptControllerButton}:Image,Button", "Panel/{BackButton,AcceptButton,BackControllerButton,AcceptControllerButton}/Text:Text" },
		["InGameUI"] = new[]
		{
			"MessagePanel/Text:Text",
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
		["MultiplayerUI"] = new[]
		{
			":Animator", "{StartGameButton,ReadyButton,NotReadyButton,CreateServerButton,CreateButton,Back}:Image,Button,MenuButton",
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
		["MissionMenuUI"] = new[] { ":Animator", "Mission/Panel:CanvasGroup" },
		["MissionExtrasUI"] = new[] { ":Animator", "Movie:RawImage,VideoPlayer" },
		["NewsMenuUI"] = new[] { "Panel/NewsList" },
		["GlobalChatUI"] = new[]
		{
			"Background/{ChatList,UserList}/ListBox/Grid", "Background/ChatList/Scrollbar:Scrollbar",
			"Background/ChatInput/Target:Text", "Background/InputField:InputField", "Anim", ":Animator", "Prefabs/ListBoxPrefab:Text",
		},
		["InGameChatUI"] = new[] { "Background/ChatList/ListBox/Grid", "Background/ChatList/Scrollbar:Scrollbar", "Background/ChatInput/Target:Text", "Background/InputField:InputField", "Prefabs/ListBoxPrefab:Text" },
		["SettingsUI"] = new[]
		{
			":Animator",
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
		Root("PlayerProfile", "PlayerProfile");
		Root("Settings", "Settings");
		Root("Platform", "Platform");
		Root("AchievementSystem", "AchievementSystem");
		Root("LeaderboardSystem", "LeaderboardSystem");
		MusicChannels(Root("MenuMusicLogic", "MenuMusicLogic"), "MenuMusicChannel", -1);
		MusicChannels(Root("MusicLogic", "MusicLogic"), "MusicChannel", 3);
		GameObject commonUI = Root("CommonUI", "RectTransform", "Canvas", "CommonUI");
		foreach (string name in new[] { "Localization", "Controller", "SettingsUI", "MessageBoxUI", "LoadSaveUI2", "LayoutsUI" })
		{
			Path(commonUI, name, name);
		}
		// The panels that CommonUI sends ClientUpdate to are the objects of the components that have it.
		Set(Path(commonUI, "SettingsUI"), "SettingsUI", "settingsPanel.panel", Path(commonUI, "SettingsUI"));
		Set(Path(commonUI, "MessageBoxUI"), "MessageBoxUI", "panel.panel", Path(commonUI, "MessageBoxUI"));
		// The message box's accept buttons call Accept and its back buttons Back, as the prefab wires them.
		MessageBoxUI box = Path(commonUI, "MessageBoxUI").GetComponent<MessageBoxUI>();
		foreach (string button in new[] { "AcceptButton", "AcceptControllerButton", "BackButton", "BackControllerButton" })
		{
			Path(box.gameObject, "Panel/" + button).GetComponent<Button>().onClick.AddListener(button.StartsWith("Accept") ? box.Accept : box.Back);
		}
		GameObject inGameUI = Root("InGameUI", "RectTransform", "Canvas", "InGameUI");
		// The multiplayer game state's text stands in a panel of its own, which the game shows and hides.
		Set(inGameUI, "InGameUI", "multiplayerGameState", Path(inGameUI, "MultiplayerGameStatePanel/Text", "Text").GetComponent<Text>());
		MenuButtons(Path(Path(inGameUI, "GameMenuPanel", "InGameMenuUI"), "Menu"), 6);
		Path(inGameUI, "MinimapPanel", "MiniMap");
		// The intro panel waits hidden until the game shows it (MetaGame.LoadLevelAdditive).
		Path(inGameUI, "IngameIntroPanel", "IngameIntroUI").SetActive(false);
		foreach (string name in new[] { "ResultsMenuUI", "InfoPanelUI", "CommandPanelPS4UI", "PiePanelUI", "DPadPanelPS4UI", "ObjectiveUI", "TutorialSystemUI", "MinimapHelpRequestUI", "ControlGroupUI", "SelectionBox", "SelectionCircle", "UIColorPalettes", "EventSystemUI", "InGameChatUI" })
		{
			Path(inGameUI, name, name);
		}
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
		// The back button returns to the top-level entries (MainMenuUI.Back), as the prefab wires it.
		Component ui = menu.GetComponent(TypeOf("MainMenuUI"));
		Path(menu, "MainMenuPanel/BackButton").GetComponent<Button>().onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), ui, "Back"));
		foreach (string name in new[] { "CampaignMenuUI", "MissionMenuUI", "GeneralPanelUI", "DiaryMenuUI", "MissionExtrasUI", "NewsMenuUI", "BonusMissionsUI", "MultiplayerUI", "GlobalChatUI", "SelectDLC", "ModsUI", "CreditsUI", "MainMenuDebugUI" })
		{
			Path(menu, name, name);
		}
		Set(Path(menu, "SelectDLC"), "SelectDLC", "panel.panel", Path(menu, "SelectDLC"));
		Set(Path(menu, "MissionExtrasUI"), "MissionExtrasUI", "panel", Path(menu, "MissionExtrasUI"));
		Set(Path(menu, "CampaignMenuUI"), "CampaignMenuUI", "campaignPanel.panel", Path(menu, "CampaignMenuUI"));
		// The multiplayer menu's deck grid: a row of 16 skill slots over a row of 16 unit slots, each
		// with its count badge.
		GameObject[] icons = new GameObject[32];
		for (int i = 0; i < icons.Length; i++)
		{
			icons[i] = Path(menu, "MultiplayerUI/DeckIcons/Icon" + i, "Image", "Toggle");
			icons[i].transform.localPosition = new Vector3(i % 16 * 60, -(i / 16) * 60, 0);
			Path(icons[i], "NumBack/Text", "Text");
		}
		Set(menu.transform.Find("MultiplayerUI").gameObject, "MultiplayerUI", "deckIcons", icons);
		Set(menu.transform.Find("MultiplayerUI").gameObject, "MultiplayerUI", "multiplayerGeneralsUIInfo", MultiplayerGeneralsUI());
		LobbySlots(menu.transform.Find("MultiplayerUI").gameObject);
	}

	// The lobby's eight player slots (MultiplayerUI.createGamePanel), a row each: the player with its
	// portrait, the ready mark, the swap toggle, the select button, the player and general dropdowns
	// (with their list templates and selection frames) and the ping with its text and indicator. As the
	// prefab wires them, a slot's dropdowns call SetNameDropdown/SetTypeDropdown with the slot, and the
	// menu's buttons their actions.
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
			swapButtons[i] = Path(row, "SwapButton", "Image", "Toggle").GetComponent<Toggle>();
			Path(swapButtons[i].gameObject, "ImagePushed", "Image");
			Path(swapButtons[i].gameObject, "ImageSelected", "Image");
			selectButtons[i] = Path(row, "SelectButton", "Image", "Button").GetComponent<Button>();
			playerDropdowns[i] = Path(row, "PlayerDropdown", "Dropdown").GetComponent<Dropdown>();
			generalDropdowns[i] = Path(row, "GeneralDropdown", "Dropdown").GetComponent<Dropdown>();
			int slot = i;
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
		Root("Terrain", "Terrain").GetComponent<Terrain>().terrainData = new TerrainData { name = scene };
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
		// The level's data, made once the scene's fields are filled (the steps read the assets they name).
		foreach (Component component in built.ToArray())
		{
			SceneFiller.Fill(component);
		}
		BakeSurfaceMap(gameLogic);
		BundleAsset("VoiceLibrary");
		gameLogic.GetComponent<GameLogic>().multiplayerPrototype = MultiplayerData();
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

	// The map's baked data (TerrainManager.surfaceMapAsset, which the level editor bakes from the map):
	// blank, made by the game's own steps for this terrain: the surface map sized to it and a free
	// block map (the map's own data is not here).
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

	// A unit prototype made blank (no unit art here): its skeleton prefab is the game's dummy unit, a
	// feedback without a model.
	static void BlankUnitPrototypes()
	{
		Type prototype = game.GetType("UnitPrototype");
		Type feedback = TypeOf("UnitFeedbackBase");
		foreach (UnityEngine.Object asset in prototype == null || feedback == null ? new UnityEngine.Object[0] : Resources.FindObjectsOfTypeAll(prototype))
		{
			GameObject skeleton = prototype.GetField("unitSkeleton").GetValue(asset) as GameObject;
			if (skeleton != null && skeleton.GetComponent(feedback) == null)
			{
				Add(skeleton, "DummyFeedback");
			}
		}
	}

	// As the engine reads an asset: a null string or array of its serialized data (also inside the
	// elements of its arrays) reads back empty.
	static void Deserialized(object target, int depth)
	{
		for (Type t = target.GetType(); t != null && t.Assembly == game && depth < 4; t = t.BaseType)
		{
			foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
			{
				object value = field.GetValue(target);
				if (value == null && (field.FieldType == typeof(string) || field.FieldType.IsArray && field.FieldType.GetArrayRank() == 1))
				{
					field.SetValue(target, value = field.FieldType == typeof(string) ? "" : Array.CreateInstance(field.FieldType.GetElementType(), 0));
				}
				foreach (object element in value as Array ?? new object[0])
				{
					if (element != null && !element.GetType().IsValueType && element.GetType().Assembly == game)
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
