// The game's other files name this class without its namespace.
global using MultiplayerUI = Code.MainMenu.MultiplayerUI;

namespace Code.MainMenu {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using Code;
	using Code.MainMenu;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.SceneManagement;
	using UnityEngine.UI;
	using UnityEngine.Video;
	using UnityEngine.Events;
	using PlayerId = global::PlayerId;

	using UnityEngine.Analytics;

	using UI.Lobby;

	/// <summary>
	/// Runs the multiplayer part of the main menu: the online or LAN lobby list, quick match, map
	/// selection, the lobby where slots are set up, and a connecting screen, as one state machine
	/// over MPUIState. Init picks the network mode, resets the lobby to a fresh host setup and
	/// fills the dropdowns, SetState switches panels and runs one-off setup for the new state, and
	/// ClientUpdate reads each frame's input and dispatches through UpdateState to the matching
	/// Update method. Lobby data lives in Multiplayer.instance.lobbySettings: handlers edit it and
	/// then either broadcast it with SendLobbyMessageToAll when connected or set
	/// lobbySettingRefreshed when offline. The network callbacks set the same flag, so the next
	/// UpdateCreateGame rebuilds slot dropdowns, navigation and settings once. Controller mode adds
	/// its own focus handling, D-pad moves and a trigger-held deck navigation mode next to the
	/// mouse buttons.
	/// </summary>
	public class MultiplayerUI : MonoBehaviourSingleton<MultiplayerUI> {
		#region Types
		/// <summary>
		/// Ties one map-list row to its mission and the campaign pack that owns it; HandleDLCS
		/// refreshes addonVisibilityState, which then drives the row's visibility and colour and
		/// the IsMissionPlayable check.
		/// </summary>
		class CampaignPackRestriction {
			internal PlayerProfile.AddonVisibilityState addonVisibilityState;
			internal GameObject item;
			internal CampaignPack campaignPack;
			internal Missions mission;

			internal CampaignPackRestriction(GameObject item, Missions mission, CampaignPack campaignPack) {
				this.item = item;
				this.mission = mission;
				this.campaignPack = campaignPack;
			}
		}

		/// <summary>
		/// Lobby settings decoded from a server name's prefix by RemoveAndStorePrefixes; entry x
		/// describes lobby row x.
		/// </summary>
		class ServerParams {
			internal Missions mission;
			internal GameType gameType;
			internal bool passwordProtected;
		}

		/// <summary>
		/// Scene references for the lobby slot grid. The per-slot arrays are indexed by slot
		/// number, the code walks slots 0 to 7, and UpdateCreateGame counts even slots as one team
		/// and odd slots as the other.
		/// </summary>
		[Serializable]
		public struct CreateGamePanel {
			public GameObject 	panel;
			public GameObject[]	players;
			public Toggle[]		swapButtons;
			public Button[] 	selectButtons;
			public GameObject[] ready;
			public Dropdown[] 	playerDropdowns;
			public Dropdown[] 	generalDropdowns;
			public GameObject[] ping;
			public Text 		hintText;
			/// <summary>
			/// UpdatePings shows element 0 when ping is below greenNetworkThreshold, element 1 when
			/// it is below yellowNetworkThreshold, and element 2 otherwise, so the array needs at
			/// least three sprites.
			/// </summary>
			public Sprite[] 	pingIndicators;
		}

		/// <summary>
		/// Each setting has a mouse variant with arrow buttons and a dropdown variant whose name
		/// ends in Controller; UpdateGameSettings shows only one of them, chosen by controller mode
		/// and, for the time settings, by host rights.
		/// </summary>
		[Serializable]
		public struct GameSettings {
			public GameObject	panel;

			public GameObject	gameTypePanel;
			public Text 		gameTypeText;
			public GameObject	gameTypeArrowLeft;
			public GameObject	gameTypeArrowRight;

			public GameObject 	gameTypeDesc;
			public Text 		gameTypeDescText;
			public GameObject 	gameTypeInfo;

			public GameObject	passwordPanel;
			public GameObject	passwordHint;
			public InputField	inputField;

			public GameObject	passwordInfoPanel;
			public Text 		passwordInfo;

			public GameObject	timeUntilDefeatPanel;
			public Text			timeUntilDefeatText;
			public GameObject	timeUntilDefeatArrowLeft;
			public GameObject	timeUntilDefeatArrowRight;
			public GameObject	timeUntilCaptureZeppelinPanel;
			public Text 		timeUntilCaptureZeppelinText;
			public GameObject	timeUntilCaptureZeppelintArrowLeft;
			public GameObject	timeUntilCaptureZeppelinArrowRight;
			public GameObject gameTypePanelController;
			public GameObject gameTypeInfoController;
			public GameObject 	timeUntilDefeatPanelController;
			public GameObject 	timeUntilCaptureZeppelinPanelController;
			public GameObject dpad;
		}

		[Serializable]
		public struct LobbyPanel {
			public GameObject serverList;
			public GameObject serverListBox;
		}

		/// <summary>
		/// SetupQuickMatchGenerals clones generalButtonTemplate into generalsList once per general;
		/// PS4L1 and PS4R1 are hint icons that FixQuickMatchGeneralsLayout places just outside the
		/// left and right ends of that row.
		/// </summary>
		[Serializable]
		public struct QuickMatchPanel {
			public GameObject	panel;
			public GameObject	generalsPanel;
			public GameObject	generalButtonTemplate;
			public GameObject	generalsList;
			public Text			type;
			public Text			generalName;
			public Text			generalDesc;
			public GameObject	playersInQueueGameObject;
			public Text			playersInQueue;
			public GameObject	selectImage;
			public Image		PS4L1;
			public Image		PS4R1;
			public Text         cooldown;
			public Button       cancel;
		}
		#endregion

		#region Properties
		internal const uint maxPasswordLength = 15;
		internal const uint maxChatMsgLength = 98;
		/// <summary>
		/// Unit icons keyed by sprite name minus its last four characters, lower-cased;
		/// InitGeneralDeckPanel looks them up by the unit's lower-cased name.
		/// </summary>
		readonly Dictionary<string, Sprite> smallIcons = new Dictionary<string, Sprite>();
		RectTransform currentMovie;
		/// <summary>
		/// Seconds left before a quick match starts on its own; UpdateQuickMatch counts it down
		/// while exactly two humans are in the lobby and resets it to quickMatchAutoStartTime
		/// otherwise.
		/// </summary>
		float quickMatchTime = -1;

		public GameObject createServerButton;
		public GameObject createButton;
		public GameObject createButtonController;
		public GameObject startGameButton;
		public GameObject readyButton;
		public GameObject notReadyButton;
		public GameObject back;
		public GameObject createServerButtonController;
		public GameObject selectButtonController;
		public GameObject swapPlayerButtonController;
		public GameObject startGameButtonController;
		public GameObject readyButtonContoller;
		public GameObject notReadyButtonContoller;
		public GameObject selectRegionContoller;
		public GameObject backContoller;

		public Text mapName;
		/// <summary>
		/// Portrait shown for a slot with no player, AI or name.
		/// </summary>
		public Sprite emptyPortrait;

		public Text listBoxTitle;

		public MultiplayerGeneralUI multiplayerGeneralsUIInfo;

		public GameObject deck;
		/// <summary>
		/// The first deckCount icons show the general's skills and the ones after them its units;
		/// PointerEnterDeck and InitGeneralDeckPanel use the same split.
		/// </summary>
		public GameObject[] deckIcons;
		/// <summary>
		/// Text colour for map rows whose campaign pack is visible but not playable.
		/// </summary>
		readonly Color INACTIVE_GREY = new Color(0.25f, 0.25f, 0.25f);
		public Text skillName;
		public Text skillDesc;
		public GameObject deckSelect;
		public GameObject deckSelectThick;
		public GameObject deckPS4Tooltip;
		/// <summary>
		/// Skill shown by each of the first deckCount deck icons, SkillType.Empty where the icon is
		/// blank; written by InitGeneralDeckPanel and read by PointerEnterDeck.
		/// </summary>
		SkillType[] deckSkillTypes = new SkillType[deckCount];
		/// <summary>
		/// Localization key of the unit on deck icon deckCount + k, or an empty string where no
		/// unit is shown.
		/// </summary>
		string[] deckUnitnames = new string[deckCount];

		public GameObject listBoxGrid;
		public GameObject listBoxPrefab;
		/// <summary>
		/// Row pool shared by the server list and the map list. Rows are only deactivated and
		/// reused, never destroyed here, so row x stays the same GameObject across rebuilds and its
		/// LoadListItem index equals x.
		/// </summary>
		List<GameObject> items = new List<GameObject>();
		/// <summary>
		/// Host start countdown: -1 means idle, a positive value is counted down by
		/// UpdateCreateGame, and 0 means the countdown has fired. The start button is interactable
		/// only while it is below 0.
		/// </summary>
		float startGameTime = -1;
		/// <summary>
		/// Slot chosen as the first half of a swap, or -1 when none is chosen.
		/// </summary>
		int selectedPlayerSlotForSwap = -1;

		public GameObject PS4TouchPad;
		public GameObject PS4TeamTouchpad;

		public GameObject XBoxChat;
		public GameObject XBoxTeamChat;

		public GameObject XBoxShowProfileCardForUser;

		public Text topbarText;

		/// <summary>
		/// Time since the last DLC refresh on the map screen; HandleDLCSUpdate resets it and calls
		/// HandleDLCS once it passes CHECK_DLCS_INTERVAL.
		/// </summary>
		float dlcsLastChecked;
		const float CHECK_DLCS_INTERVAL = 5f;

		/// <summary>
		/// Set when a D-pad direction has been acted on and cleared only when both D-pad axes read
		/// 0 again, so holding a direction moves focus once.
		/// </summary>
		bool lockDPad;
		/// <summary>
		/// Slot dropdown that had focus before the D-pad jumped to a time setting; UpdateNavigation
		/// returns to it.
		/// </summary>
		Dropdown lastSelectedPlayerSlot;
		/// <summary>
		/// True while the left trigger is held in controller mode; focus then moves over deck icons
		/// and most lobby actions return at once.
		/// </summary>
		bool deckNavigationMode;
		/// <summary>
		/// Deck icon that had focus when deck mode was last left, selected again when the trigger
		/// is pressed.
		/// </summary>
		GameObject selectedDeckGameObject;
		/// <summary>
		/// Focus saved before entering deck mode or opening the region list, restored when they are
		/// left.
		/// </summary>
		GameObject lastSelectedGameObject;
		List<GameObject> generalButtons = new List<GameObject>();
		/// <summary>
		/// Rebuilt by GenerateListBoxItemsForMapSelect for each shown map whose mission has an
		/// entry in GameParams.missionAvailability.
		/// </summary>
		List<CampaignPackRestriction> missionRestrictionList = new List<CampaignPackRestriction>();

		/// <summary>
		/// Set once per opening by Init.
		/// </summary>
		MPUIType type;
		/// <summary>
		/// Changed through SetState, except BackToMainMenu, which writes Init directly.
		/// </summary>
		internal MPUIState state;

		/// <summary>
		/// Number of server rows the lobby list handles; matches past this count are dropped.
		/// </summary>
		const int maxCount = 20;

		/// <summary>
		/// Same index as matches and the list rows; entries are added as needed and never removed.
		/// </summary>
		List<ServerParams> serverParams = new List<ServerParams>();
		/// <summary>
		/// Toggle of the row created last in the current rebuild; CreateListBoxItem chains the next
		/// row's navigation to it.
		/// </summary>
		Toggle lastCreated;
		/// <summary>
		/// Localized slot labels, loaded by Init and used by UpdateNameOptions and
		/// UpdateCreateGame.
		/// </summary>
		string open;
		string close;
		string closed;
		string computerEasy;
		string computerNormal;
		string computerHard;
		/// <summary>
		/// While true, the dropdown change handlers return at once, so filling options or setting
		/// values from code is not taken as a user choice.
		/// </summary>
		bool dropdownEventdisabled;
		/// <summary>
		/// Dropdown whose list is open under controller input; the next confirm or back press
		/// closes it instead of acting.
		/// </summary>
		Dropdown openedDropdown;

		const float quickMatchAutoStartTime = 5f;

		public LobbyPanel lobbyPanel;
		
		public Image map;
		public Image mapIcons;

		public CreateGamePanel createGamePanel;
		public GameSettings gameSettings;

		internal string currentLobbyMinimapIconsName;
		public GameObject chatPanel;

		public GameObject regionTitle;
		public Dropdown region;

		public QuickMatchPanel quickMatchPanel;
		public GameObject connectingPanel;
		/// <summary>
		/// Length in seconds of the host countdown started by StartGame.
		/// </summary>
		const float startGameTimer = 6.0f;
		/// <summary>
		/// Seconds left in the Connecting state before UpdateConnecting gives up and calls Back.
		/// </summary>
		float joinMatchTimer;
		const float joinMatchTime = 10.0f;
		/// <summary>
		/// Flipped by SelectRegionDropdown; true while the region list is open.
		/// </summary>
		bool regionSelected;

		/// <summary>
		/// Set by network callbacks and local lobby edits; UpdateCreateGame clears it and rebuilds
		/// the slot dropdowns, navigation and settings once.
		/// </summary>
		internal bool lobbySettingRefreshed;

		/// <summary>
		/// Example: a ping of 45 gets indicator 0, 75 gets indicator 1, and 130 gets indicator 2.
		/// </summary>
		const float greenNetworkThreshold = 60.0f;
		const float yellowNetworkThreshold = 100.0f;
		#endregion

		/// <summary>
		/// Matches from the latest server list in list order, invalid names included, so index x
		/// matches row x.
		/// </summary>
		internal List<MatchInfo> matches = new List<MatchInfo>();
		/// <summary>
		/// Match chosen while the password dialog is open; the dialog's confirm action joins it.
		/// </summary>
		MatchInfo selectedMatchInfo;
		/// <summary>
		/// Number of skill icons and also the most units the deck panel shows.
		/// </summary>
		const int deckCount = 16;

		private void Start() {
			// The base sheet is loaded first and AddSprites keeps the first sprite per key, so an
			// addon sprite with the same key does not replace a base icon.
			AddSprites("UI/InGameUI/Units/infopanel_multi");
			AddSprites("UI/InGameUI/Units/addon1_infopanel_multi");
			AddSprites("UI/InGameUI/Units/addon2_infopanel_multi");
			AddSprites("UI/InGameUI/Units/addon3_infopanel_multi");
			AddSprites("UI/InGameUI/Units/addon4_infopanel_multi");

			// Moves each dropdown template's content to anchoredPosition zero, so lists Unity
			// builds from these templates open at the top.
			var cl = createGamePanel.playerDropdowns.Length;
			for (var i = 0; i < cl; ++i) {
				var rectTransform = createGamePanel.playerDropdowns[i].transform.Find("Template").Find("Viewport").Find("Content").GetComponent<RectTransform>();
				rectTransform.anchoredPosition = new Vector3(0, 0, 0);
			}

			cl = createGamePanel.generalDropdowns.Length;
			for (var i = 0; i < cl; ++i) {
				var rectTransform = createGamePanel.generalDropdowns[i].transform.Find("Template").Find("Viewport").Find("Content").GetComponent<RectTransform>();
				rectTransform.anchoredPosition = new Vector3(0, 0, 0);
			}
			// The general buttons are built once here, and deck navigation is derived from the
			// icons' world positions at this point.
			SetupQuickMatchGenerals();
			SetupGeneralDeckPanelNavigation();
		}

		void AddSprites(string resName) {
			// Example: a sprite named Scout1234 is stored under the key scout; when two sprites
			// reduce to the same key, the first one loaded is kept.
			var sprites = Resources.LoadAll<Sprite>(resName);
			for (var i = 0; i < sprites.Length; ++i) {
				string portraitName = sprites[i].name.Substring(0, sprites[i].name.Length - 4).ToLower();
				if (!smallIcons.ContainsKey(portraitName)) {
					smallIcons.Add(portraitName, sprites[i]);
				}
			}
		}

		/// <summary>
		/// Opens the screen in the given state. Order matters: the network mode is chosen first,
		/// with quick match overriding the type, then the lobby is reset to a fresh eight-slot host
		/// setup before SetState runs, so the first state update reads clean lobby data; dropdown
		/// filling and callback hookup follow.
		/// </summary>
		public void Init(MPUIState state, MPUIType type, bool withoutFade = false) {

			this.type = type;

			// A saved general that is not playable is replaced by a fixed ID and the profile is
			// saved, so the lobby setup below starts from that ID.
			var multiplayerGeneralIndex = GetGeneralIndex(PlayerProfile.instance.lastSelectedMPGeneralID);
			if (!IsGeneralAvaliable(multiplayerGeneralIndex)) {
				PlayerProfile.instance.lastSelectedMPGeneralID = -1088930211;
				PlayerProfile.instance.Save();
			}

			MetaGame.instance.campaignPack = CampaignPack.BaseGame;

			// Clearing focus and setting the skip flag stops the input that opened this screen
			// from being handled again this frame, for example by OnSelect, which returns while
			// the flag is set.
			CommonUI.instance.eventSystem.SetSelectedGameObject(null);	
			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;

			DateTime realTime = DateTime.Now;
			// Seeds Unity's random generator from the clock; the cast keeps only the low 32 bits
			// of the tick count. UpdateQuickMatch later draws AI generals from it.
			UnityEngine.Random.InitState((int) realTime.Ticks);

			CommonUI.instance.currentPanel = gameObject;

			if (withoutFade) {
				GetComponent<Animator>().Play("CampaignSetActive");
			} else {
				GetComponent<Animator>().Play("FadeIn");
			}

			// The background video on the main menu panel is faded in here and faded out again by
			// StopRunningVideo when leaving.
			PlayVideo(MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.backgroundGerman.GetComponent<RectTransform>(), withoutFade);

			switch (type) {
				case MPUIType.Normal:
					Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.InternetMatch);
					break;
				case MPUIType.LAN:
					Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.LAN);
					break;
				case MPUIType.Skirmish:
					Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.Skirmish);
					break;
			}
			// Quick match overrides the network mode chosen from type.
			if (state == MPUIState.QuickMatch) {
				Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.QuickMatch);
			}

			// Resets lobbySettings to a host setup with eight slots, the local player name, an
			// empty password and the saved general.
			Multiplayer.instance.lobbySettings.InitAsServer(8, Multiplayer.instance.playerName, string.Empty, PlayerProfile.instance.lastSelectedMPGeneralID);

			// SetState ignores a call with the current state; this works on each opening because
			// BackToMainMenu leaves state at Init.
			SetState(state);


			open = Localization.instance.GetLocalizedText("Open");
			close = Localization.instance.GetLocalizedText("Close");
			closed = Localization.instance.GetLocalizedText("Closed");
			computerEasy = Localization.instance.GetLocalizedText("ComputerEasy_Lobby");
			computerNormal = Localization.instance.GetLocalizedText("ComputerNormal_Lobby");
			computerHard = Localization.instance.GetLocalizedText("ComputerHard_Lobby");

			switch (state) {
				case MPUIState.LobbyMenu:
					break;
				case MPUIState.QuickMatch:
					// QuickMatch calls SetState again, which returns at once, and then lays out
					// the general buttons for the now active panel.
					QuickMatch();
					break;
			}

			selectButtonController.SetActive(Controller.instance.isControllerMode && state != MPUIState.QuickMatch);

			lobbyPanel.serverList.GetComponentInChildren<Scrollbar>(true).value = 1f;

			// Suppresses SelectRegion while the region options are rebuilt and set from code.
			dropdownEventdisabled = true;
			region.options.Clear();
			region.options.Add(new Dropdown.OptionData(Localization.instance.GetLocalizedText("RegionAutomatic")));
			region.options.Add(new Dropdown.OptionData(Localization.instance.GetLocalizedText("RegionEU")));
			region.options.Add(new Dropdown.OptionData(Localization.instance.GetLocalizedText("RegionUS")));
			region.options.Add(new Dropdown.OptionData(Localization.instance.GetLocalizedText("RegionAP")));
			// Unity's Dropdown skips a set to its current value, so the value is first moved to 1;
			// the region enum is cast straight to an option index in the order Automatic, EU, US,
			// AP.
			region.value = 1;
			region.value = (int) Multiplayer.instance.region;
			{
				var rectTransform = region.transform.Find("Template").Find("Viewport").Find("Content").GetComponent<RectTransform>();
				rectTransform.anchoredPosition = new Vector3(0, 0, 0);
			}
			dropdownEventdisabled = false;
			dropdownEventdisabled = true;
			var dropdown = gameSettings.gameTypePanelController.GetComponent<Dropdown>();

			dropdown.options.Clear();
			// Options are added in GameType order, so option index equals the GameType value;
			// SelectGameTypeDropdown casts the index back the same way.
			dropdown.options.Add(new Dropdown.OptionData(Localization.instance.GetLocalizedText(GameType.Normal.ToString() + "Mode")));
			dropdown.options.Add(new Dropdown.OptionData(Localization.instance.GetLocalizedText(GameType.Classic.ToString() + "Mode")));
			// Setting 1 and then 0 makes at least one real change, so the caption is redrawn from
			// the new options before the stored value is applied; the same pattern is used for
			// both time dropdowns below.
			dropdown.value = 1;
			dropdown.value = 0;
			dropdown.value = (int)Multiplayer.instance.lobbySettings.gameType;
			currentLobbyMinimapIconsName = string.Empty;
		
			dropdown = gameSettings.timeUntilDefeatPanelController.GetComponent<Dropdown>();
			dropdown.options.Clear();
			// One option per entry in GameParams.multiplayerTimeUntilDefeat, so option index
			// equals lobbySettings.timeUntilDefeat; the Minute text is used as a format string
			// with the entry as its argument.
			for (int i = 0; i < GameParams.multiplayerTimeUntilDefeat.Length; ++i) {
				string t = Localization.instance.GetLocalizedText("Minute");
				t = string.Format(t, GameParams.multiplayerTimeUntilDefeat[i].ToString());
				dropdown.options.Add(new Dropdown.OptionData(t));
			}
			dropdown.value = 1;
			dropdown.value = 0;
			dropdown.value = Multiplayer.instance.lobbySettings.timeUntilDefeat;

			dropdown = gameSettings.timeUntilCaptureZeppelinPanelController.GetComponent<Dropdown>();
			dropdown.options.Clear();
			for (int i = 0; i < GameParams.multiplayerTimeUntilCaptureZeppelin.Length; ++i) {
				string t = Localization.instance.GetLocalizedText("Minute");
				t = string.Format(t, GameParams.multiplayerTimeUntilCaptureZeppelin[i].ToString());
				dropdown.options.Add(new Dropdown.OptionData(t));
			}
			dropdown.value = 1;
			dropdown.value = 0;
			dropdown.value = Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin;
			dropdownEventdisabled = false;


			// Plain assignment replaces any earlier handler, so opening the screen again does not
			// stack callbacks.
			Multiplayer.instance.matchListRecieved = OnUpdateMatchesPanel;
			Multiplayer.instance.serverCreated = OnServerCreated;
			Multiplayer.instance.lobbyUpdated = OnLobbyUpdated;
			Multiplayer.instance.disconnectedFromServer = OnDisconnected;
			Multiplayer.instance.serverCreatedFailed = OnServerCreatedFailed;
			Multiplayer.instance.joinMatchFailed = OnJoinMatchFailed;

			// Shrinks the item label font in the general dropdown templates to 18 for Russian;
			// lists built from the templates afterwards use it.
			if (LanguageSettings.textLanguage == "Russian") {
				var cl = createGamePanel.generalDropdowns.Length;
				for (var i = 0; i < cl; ++i) {
					var text = createGamePanel.generalDropdowns[i].transform.Find("Template").Find("Viewport").Find("Content").Find("Item").Find("Item Label").GetComponent<Text>();
					text.fontSize = 18;
				}
			}

			// Scroll position and first-row focus are set again two frames later by InitNextFrame.
			StartCoroutine(InitNextFrame());
		}

		/// <summary>
		/// Rebuilds the lobby list from a fresh server list. At most maxCount (20) rows are shown.
		/// Row x, matches and serverParams[x] all share one index. Invalid rows are kept in matches
		/// but hidden, so the indices stay aligned.
		/// </summary>
		void OnUpdateMatchesPanel(List<MatchInfo> matchList) {

			// matches is rebuilt in the same order as the incoming list, so matches[x],
			// serverParams[x] and row x stay together.
			matches.Clear();

			string selectedOptionText = string.Empty;
			string hghlightedOptionText = string.Empty;

			// Saves the text of the focused row, or for the mouse the highlighted row, so the same
			// server stays chosen after the rebuild; matching is by display text only.
			if (CommonUI.instance.eventSystem.currentSelectedGameObject != null) {

				foreach (var itm in this.items) {
					if (itm.activeSelf) {
						if (itm == CommonUI.instance.eventSystem.currentSelectedGameObject) {
							Text text = itm.gameObject.transform.Find("Text").GetComponent<Text>();
							selectedOptionText = text.text;
							break;
						} else {
							if (itm.GetComponent<LoadListItem>().isHighlighted) {
								Text text = itm.gameObject.transform.Find("Text").GetComponent<Text>();
								hghlightedOptionText = text.text;
							}
						}
					}
				}

			}
			
			GameObject item = null;

			var controllerOptionSelected = false;
			lastCreated = null;
			// Runs over all maxCount rows so rows left over from a longer earlier list are
			// disabled.
			for (var x = 0; x < maxCount; x++) {
				if (x < matchList.Count && Multiplayer.instance.IsValidMatchName(matchList[x].name)) {

					matches.Add(matchList[x]);

					var gameName = matchList[x].name;

					// Strips the six-character prefix from the name and stores the decoded
					// settings in serverParams[x].
					gameName = RemoveAndStorePrefixes(x, gameName);
					item = CreateListBoxItem(x, gameName);

					// The first valid row is chosen and any later row whose text matches the saved
					// text takes over, so with a match the saved server wins and otherwise the
					// first server is chosen.
					if (Controller.instance.isControllerMode) {
						Text text = item.gameObject.transform.Find("Text").GetComponent<Text>();
						if (!controllerOptionSelected || text.text == selectedOptionText) {
							item.GetComponent<Toggle>().Select();
							controllerOptionSelected = true;
						}

					} else {
						Text text = item.gameObject.transform.Find("Text").GetComponent<Text>();
						if (!controllerOptionSelected || text.text == hghlightedOptionText) {
							item.GetComponent<LoadListItem>().isHighlighted = true;
							controllerOptionSelected = true;
						}
					}
				} else {
					// An invalid name still gets a blank, hidden row and a matches entry, which
					// keeps later indexes aligned with the server list.
					if (x < matchList.Count) {
						matches.Add(matchList[x]);
						item = CreateListBoxItem(x, string.Empty);
					}
					DisableListBoxItem(x);
				}
			}
		}

		void OnServerCreated() {
			// Only flags a refresh; UpdateCreateGame does the rebuild.
			lobbySettingRefreshed = true;
		}

		void OnServerCreatedFailed(CommunicationResult result) {
			// In quick match a failed creation just starts a new search; otherwise the screen
			// closes and an error box is shown.
			if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch) {
				Multiplayer.instance.SearchQuickMatch();
			} else {
				BackToMainMenu();
				MonoBehaviourSingleton<MainMenuUI>.instance.SelectMultiplayerButton(false, false);
				// The focused button is read after SelectMultiplayerButton, and the message box's
				// confirm action selects it again so controller focus is not lost.
				var lastSelectedButton = CommonUI.instance.eventSystem.currentSelectedGameObject;
				ShowErrorMessageBox(MultiMessage.FailedToCreateGame);
				MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = () => {
					if (lastSelectedButton != null && lastSelectedButton.GetComponent<Button>() != null) {
						lastSelectedButton.GetComponent<Button>().Select();
					}
					CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
				};
			}
		}

		void OnJoinMatchFailed(CommunicationResult result) {
			Debug.Log("Join match failed");
			// A failed join returns to the server list from the Connecting state.
			SetState(MPUIState.LobbyMenu);
		}

		void OnLobbyUpdated() {
			lobbySettingRefreshed = true;
		}

		void OnDisconnected(DisconnectReason disconnectReason) {
			// In quick match a lost lobby starts a new search; otherwise the server list comes
			// back with an error chosen from the reason, and reasons not listed below show none.
			if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch) {
				Multiplayer.instance.SearchQuickMatch();
			} else {
				SetState(MPUIState.LobbyMenu);
				switch (disconnectReason) {
					case DisconnectReason.ConnectionLost:
						ShowErrorMessageBox(MultiMessage.HostLeftLobby);
						break;
					// A full lobby and a locked lobby show the same LobbyFull message.
					case DisconnectReason.ServerIsFull:
						ShowErrorMessageBox(MultiMessage.LobbyFull);
						break;
					case DisconnectReason.ConnectionsLocked:
						ShowErrorMessageBox(MultiMessage.LobbyFull);
						break;
					case DisconnectReason.KickedFromGame:
						ShowErrorMessageBox(MultiMessage.KickedFromLobby);
						break;
				}
			}
		}

		void UpdateListBox() {
			// In controller mode with nothing focused, focus goes to the first row if it is
			// active; the row is turned off and on before Select.
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode && CommonUI.instance.eventSystem.currentSelectedGameObject == null && items.Count > 0 && items[0].activeSelf) {
				items[0].SetActive(false);
				items[0].SetActive(true);
				items[0].GetComponent<Toggle>().Select();
			}
		}

		IEnumerator InitNextFrame() {
			// Waits two frames so the scroll reset and focus come after rows activated this frame
			// have been laid out.
			yield return 0;
			yield return 0;
			lobbyPanel.serverList.GetComponentInChildren<Scrollbar>(true).value = 1f;
			UpdateListBox();
		}

		/// <summary>
		/// Missions with no restriction entry count as playable; for the others the state read at
		/// the last HandleDLCS decides, and only the first entry for a mission is checked.
		/// </summary>
		bool IsMissionPlayable(Missions mission) {
			for (var i = 0; i < missionRestrictionList.Count; ++i) {
				if (missionRestrictionList[i].mission == mission) {
					return missionRestrictionList[i].addonVisibilityState == PlayerProfile.AddonVisibilityState.Playable;
				}
			}
			return true;
		}

		public void SelectMap() {
			CommonUI.instance.PlayClickSound();
			selectButtonController.SetActive(false);

			// DLC state is refreshed right before the check instead of waiting for the five-second
			// poll; if the mission's pack is not playable nothing is created and the screen stays
			// on the map list.
			if (GameParams.missionAvailability.ContainsKey(Multiplayer.instance.lobbySettings.mission)) {
				HandleDLCS();
				if (!IsMissionPlayable(Multiplayer.instance.lobbySettings.mission)) {
					return;
				}
			}

			// LAN creates a LAN match, Normal a relay match, and any other type a skirmish.
			if (type == MPUIType.LAN) {
				Multiplayer.instance.CreateLANMatch();
			} else if (type == MPUIType.Normal) {
				Multiplayer.instance.CreateRelayMatch();
			} else {
				Multiplayer.instance.CreateSkirmish();
			}

			InitGeneralDeckPanel();

			// Network matches wait in Connecting until UpdateConnecting sees a connection; a
			// skirmish goes straight to the lobby and builds its dropdowns and navigation here,
			// since no network callback will flag a refresh.
			if (type == MPUIType.LAN || type == MPUIType.Normal) {
				SetState(MPUIState.Connecting);
			} else {
				SetState(MPUIState.CreateGame);
				UpdateCreateGame();
				UpdateNameOptions();
				UpdateTypeOptions();
				SetupNavigation();
			}
		}

		void SetupQuickMatchGenerals() {

			var generals = multiplayerGeneralsUIInfo.generals;


			var count = generals.Length;

			for (int i = 0; i < count; i++) {
				var item = Instantiate(quickMatchPanel.generalButtonTemplate, quickMatchPanel.generalsList.transform);

				// A for-loop variable is shared by all iterations, so each click handler captures
				// its own copy of the index.
				var lambdaGeneralID = i;

				// generalButtons[i] belongs to generals[i]; UpdateQuickMatchGenerals and
				// UpdateQuickMatch read both lists by the same index.
				this.generalButtons.Add(item);

				var trigger = item.GetComponent<EventTrigger>();
				var entry = new EventTrigger.Entry();
				entry.eventID = EventTriggerType.PointerClick;
				entry.callback.AddListener((data) => { SelectGeneral(lambdaGeneralID); });
				trigger.triggers.Add(entry);
			}
			UpdateQuickMatchGenerals();
		}

		/// <summary>
		/// Runs each quick-match frame, so a pack that becomes playable swaps in the normal
		/// portraits without reopening the screen.
		/// </summary>
		void UpdateQuickMatchGenerals() {
			var generals = multiplayerGeneralsUIInfo.generals;

			var count = generals.Length;

			for (int i = 0; i < count; i++) {

				var general = generals[i];
				var item = generalButtons[i];
				var portrait = item.GetComponent<Image>();
				var portraitPushed = item.transform.Find("ImagePushed").GetComponent<Image>();

				if (IsGeneralAvaliable(i)) {
					if (portrait) {
						portrait.sprite = general.uiInfo.portrait;
					}

					if (portraitPushed) {
						portraitPushed.sprite = general.uiInfo.portrait;
					}
				} else {
					if (portrait) {
						portrait.sprite = general.uiInfo.disabledPortrait;
					}

					if (portraitPushed) {
						portraitPushed.sprite = general.uiInfo.disabledPortrait;
					}
				}
			}
		}

		/// <summary>
		/// Forces the horizontal layout and size fitter to compute now, so the row's rect already
		/// covers all general buttons when the hint icons are placed. Example: a row spanning x
		/// from -200 to 200 puts L1 at -210 and R1 at 210.
		/// </summary>
		void FixQuickMatchGeneralsLayout() {
			quickMatchPanel.generalsList.GetComponent<HorizontalLayoutGroup>().CalculateLayoutInputHorizontal();
			quickMatchPanel.generalsList.GetComponent<HorizontalLayoutGroup>().SetLayoutHorizontal();

			quickMatchPanel.generalsList.GetComponent<ContentSizeFitter>().SetLayoutHorizontal();

			var rt = quickMatchPanel.generalsList.GetComponent<RectTransform>();

			var rtPs4L1 = quickMatchPanel.PS4L1.GetComponent<RectTransform>();
			var rtPs4R1 = quickMatchPanel.PS4R1.GetComponent<RectTransform>();

			var pos = rtPs4L1.anchoredPosition;
			pos.x = rt.rect.xMin - 10;
			rtPs4L1.anchoredPosition = pos;

			pos = rtPs4R1.anchoredPosition;
			pos.x = rt.rect.xMax + 10;
			rtPs4R1.anchoredPosition = pos;
		}

		/// <summary>
		/// Builds explicit deck navigation from the icons' world positions at the time of the call;
		/// icons with no neighbour in a direction get null, so focus does not move that way.
		/// </summary>
		void SetupGeneralDeckPanelNavigation() {
			for (int i = 0, cl = deckIcons.Length; i < cl; ++i) {
				var nav = new Navigation();
				nav.mode = Navigation.Mode.Explicit;
				nav.selectOnLeft = GetLeftToggle(i);
				nav.selectOnRight = GetRightToggle(i);
				nav.selectOnUp = GetUpToggle(i);
				nav.selectOnDown = GetDownToggle(i);
				deckIcons[i].GetComponent<Toggle>().navigation = nav;
			}
		}

		/// <summary>
		/// Among icons with exactly the same y and a smaller x, returns the one with the largest x.
		/// Example: in a row at x 0, 40 and 80, left from 80 gives 40 and left from 0 gives null.
		/// The float comparison is exact, so icons only count as one row when their coordinates are
		/// identical.
		/// </summary>
		Toggle GetLeftToggle(int index) {
			float x = deckIcons[index].transform.position.x;
			float y = deckIcons[index].transform.position.y;
			var foundIndex = -1;
			for (int i = 0, cl = deckIcons.Length; i < cl; ++i) {
				if (deckIcons[i].transform.position.y == y) {
					if (deckIcons[i].transform.position.x < x) {
						if (foundIndex != -1 && deckIcons[i].transform.position.x <= deckIcons[foundIndex].transform.position.x) {
							continue;
						}
						foundIndex = i;
					}
				}
			}

			if (foundIndex == -1) {
				return null;
			}

			return deckIcons[foundIndex].GetComponent<Toggle>();
		}

		/// <summary>
		/// Mirror of GetLeftToggle: the nearest icon with the same y and a larger x.
		/// </summary>
		Toggle GetRightToggle(int index) {
			var x = deckIcons[index].transform.position.x;
			var y = deckIcons[index].transform.position.y;
			var foundIndex = -1;
			for (int i = 0, cl = deckIcons.Length; i < cl; ++i) {
				if (deckIcons[i].transform.position.y == y) {
					if (deckIcons[i].transform.position.x > x) {
						if (foundIndex != -1 && deckIcons[i].transform.position.x >= deckIcons[foundIndex].transform.position.x) {
							continue;
						}
						foundIndex = i;
					}
				}
			}
			
			if (foundIndex == -1) {
				return null;
			}
			
			return deckIcons[foundIndex].GetComponent<Toggle>();
		}
		
		/// <summary>
		/// Nearest icon with the same x and a larger y; larger y is higher up in Unity's world
		/// space.
		/// </summary>
		Toggle GetUpToggle(int index) {
			var x = deckIcons[index].transform.position.x;
			var y = deckIcons[index].transform.position.y;
			var foundIndex = -1;
			for (int i = 0, cl = deckIcons.Length; i < cl; ++i) {
				if (deckIcons[i].transform.position.x == x) {
					if (deckIcons[i].transform.position.y > y) {
						if (foundIndex != -1 && deckIcons[i].transform.position.y >= deckIcons[foundIndex].transform.position.y) {
							continue;
						}
						foundIndex = i;
					}
				}
			}
			
			if (foundIndex == -1) {
				return null;
			}
			
			return deckIcons[foundIndex].GetComponent<Toggle>();
		}
		
		/// <summary>
		/// Nearest icon with the same x and a smaller y.
		/// </summary>
		Toggle GetDownToggle(int index) {
			var x = deckIcons[index].transform.position.x;
			var y = deckIcons[index].transform.position.y;
			var foundIndex = -1;
			for (int i = 0, cl = deckIcons.Length; i < cl; ++i) {
				if (deckIcons[i].transform.position.x == x) {
					if (deckIcons[i].transform.position.y < y) {
						if (foundIndex != -1 && deckIcons[i].transform.position.y <= deckIcons[foundIndex].transform.position.y) {
							continue;
						}
						foundIndex = i;
					}
				}
			}
			
			if (foundIndex == -1) {
				return null;
			}
			
			return deckIcons[foundIndex].GetComponent<Toggle>();
		}

		public void PointerEnterDeck(int index) {
			// The game type description is hidden while a skill or unit text is shown, and
			// PointerExitDeck shows it again.
			gameSettings.gameTypeDesc.SetActive(false);
			// Indexes below deckCount are skill icons; the description key comes from
			// GeneralPanelUI.skillsDescriptionArray at the SkillType value and is formatted with
			// skillParams when that skill has an entry.
			if (index < deckCount) {
				var skillType = deckSkillTypes[index];
				if (skillType != SkillType.Empty) {
					skillName.text = Localization.instance.GetLocalizedText(skillType.ToString());
					string s = Localization.instance.GetLocalizedText(MonoBehaviourSingleton<GeneralPanelUI>.instance.skillsDescriptionArray[(int) skillType]);
					if (GameParams.MissionParams.skillParams.ContainsKey(skillType)) {
						s = string.Format(s, GameParams.MissionParams.skillParams[skillType]);
					}

					skillDesc.text = s;
				} else {
					skillName.text = string.Empty;
					skillDesc.text = string.Empty;
				}
			} else {
				// Unit icons start at deckCount. Example: index 18 reads deckUnitnames[2], the
				// third unit.
				var unitName = deckUnitnames[index - deckCount];
				if (unitName.Length != 0) {
					skillName.text = Localization.instance.GetLocalizedText(unitName);
					skillDesc.text = string.Empty;
				} else {
					skillName.text = string.Empty;
					skillDesc.text = string.Empty;
				}
			}

			
		}

		public void PointerExitDeck() {
			gameSettings.gameTypeDesc.SetActive(true);
			skillName.text = string.Empty;
			skillDesc.text = string.Empty;
		}

		void UpdateGeneralDeckPanel() {
			// Deck handling pauses while a swap is being picked, a dropdown list is open, or the
			// skip flag is set for this frame.
			if (selectedPlayerSlotForSwap != -1 || openedDropdown || CommonUI.instance.skipNextUpdateBecauseOfUIEvent) {
				return;
			}

			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				deckSelect.SetActive(deckNavigationMode);
				deckSelectThick.SetActive(!deckNavigationMode);
				deckPS4Tooltip.SetActive(true);

				// Deck mode with nothing focused puts focus on the first deck icon, so the frame
				// marker below has an object to follow.
				if (deckNavigationMode && CommonUI.instance.eventSystem.currentSelectedGameObject == null) {
					deckIcons[0].GetComponent<Toggle>().Select();
				}


				if (deckNavigationMode) {
					deckSelect.transform.position = CommonUI.instance.eventSystem.currentSelectedGameObject.transform.position;
				} else {
					deckSelectThick.transform.position = selectedDeckGameObject.transform.position;
				}

				// Deck mode follows the left trigger axis: it turns on while the trigger reads
				// above 0.1 and off when released.
				var l1Pressed = Input.GetAxis("TriggerLeft") > 0.1f;
				if (deckNavigationMode != l1Pressed) {
					deckNavigationMode = l1Pressed;
					// Entering saves the current focus and moves to the remembered deck icon;
					// leaving clears the texts, remembers the deck icon, and returns to the saved
					// object when it is a dropdown, or clears focus otherwise.
					if (deckNavigationMode) {
						lastSelectedGameObject = CommonUI.instance.eventSystem.currentSelectedGameObject;
						selectedDeckGameObject.GetComponent<Toggle>().Select();
					} else {
						skillName.text = string.Empty;
						skillDesc.text = string.Empty;
						UpdateGameSettings();
						selectedDeckGameObject = CommonUI.instance.eventSystem.currentSelectedGameObject;
						if (lastSelectedGameObject && lastSelectedGameObject.GetComponent<Dropdown>()) {
							lastSelectedGameObject.GetComponent<Dropdown>().Select();
						} else {
							CommonUI.instance.eventSystem.SetSelectedGameObject(null);
						}
					}
				}
			} else {
				deckSelect.SetActive(false);
				deckSelectThick.SetActive(false);
				deckPS4Tooltip.SetActive(false);
			}
		}

		/// <summary>
		/// Fills the deck panel from the saved general in PlayerProfile, not from any slot; callers
		/// run it after that general or the state changes.
		/// </summary>
		void InitGeneralDeckPanel() {
			var gid = PlayerProfile.instance.lastSelectedMPGeneralID;
			var general = GetGeneral(gid);

			// Up to two blank icons pad the front when the general has fewer than deckCount
			// skills. Example: 15 skills give 1 blank and fill icons 1 to 15; 10 skills give 2
			// blanks, fill icons 2 to 11, and clear 12 to 15.
			var missingSkills = Mathf.Clamp(deckCount - general.skills.Length, 0, 2);

			int j = 0;
			for (; j < missingSkills; ++j) {
				var rawImg = deckIcons[j].GetComponent<Image>();
				deckSkillTypes[j] = SkillType.Empty;
				rawImg.enabled = false;
			}
			
			var skills = general.skills;
			for (int i = 0; i < skills.Length; i++) {
				if (j >= deckCount) {
					break;
				}

				var skillType = skills[i];

				var ii = j++;
				var rawImg = deckIcons[ii].GetComponent<Image>();
				rawImg.enabled = skillType != SkillType.Empty;
				deckSkillTypes[ii] = skillType;
				if (skillType != SkillType.Empty) {
					// Skill icons come from GeneralPanelUI.skillPushedIcons by enum name.
					rawImg.sprite = MonoBehaviourSingleton<GeneralPanelUI>.instance.skillPushedIcons[skillType.ToString()];
				}
			}
			for (; j < deckCount; ++j) {
				var rawImg = deckIcons[j].GetComponent<Image>();
				deckSkillTypes[j] = SkillType.Empty;
				rawImg.enabled = false;
			}

			// j now equals deckCount, so units fill icons from deckCount on, up to deckCount units
			// or the end of deckIcons.
			var units = general.units;
			int k = 0;
			for (int i = 0; i < deckCount; ++i) {
				if (j >= deckIcons.Length) {
					break;
				}
				var ii = j++;
				var rawImg = deckIcons[ii].GetComponent<Image>();
				var back = deckIcons[ii].transform.Find("NumBack");
				var numText = deckIcons[ii].GetComponentInChildren<Text>(true);
				// Past the general's unit list the icon and its count badge are hidden and the
				// name slot is cleared.
				if (i >= units.Length) {
					rawImg.enabled = false;
					deckUnitnames[k++] = string.Empty;

					if (back) {
						back.gameObject.SetActive(false);
					}
				} else {
					var key = units[i].name.ToLower();

					// A unit with no sprite in smallIcons makes the lookup throw; the catch hides
					// the icon instead.
					try {
						rawImg.sprite = smallIcons[key];
						rawImg.enabled = true;
					} catch {
						rawImg.enabled = false;
					}

					deckUnitnames[k++] = units[i].localizedName.ToString();
					var num = units[i].count;

					// The count badge is shown only for a count above zero, while the number text
					// is written either way.
					if (back) {
						back.gameObject.SetActive(num > 0);
					}
					if (numText) {
						numText.text = num.ToString();
					}
				}
			}
		}
			
		public void Create() {
			// The first press closes an open dropdown list; only a press with no list open creates
			// the match.
			if (openedDropdown) {
				openedDropdown.GetComponent<Dropdown>().Hide();
				openedDropdown.GetComponent<Dropdown>().Select();
				openedDropdown = null;
			} else {
				createButton.GetComponent<MenuButton>().SetNormal();
				createButton.SetActive(false);
				createButtonController.SetActive(false);

				// The typed password goes into lobbySettings before SelectMap creates the match.
				Multiplayer.instance.lobbySettings.password = gameSettings.inputField.text;

				SelectMap();
				CommonUI.instance.PlayClickSound();
			}
		}

		/// <summary>
		/// Moves from the server list to map selection; the mouse create button stays hidden in
		/// mouse mode here and UpdateButtonts decides its visibility afterwards.
		/// </summary>
		public void CreateServer() {
			createServerButton.GetComponent<MenuButton>().SetNormal();
			createServerButton.SetActive(false);
			createServerButtonController.SetActive(false);
			createButton.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			createButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			SetState(MPUIState.SelectMap);
			StartCoroutine(InitNextFrame());
			CommonUI.instance.PlayClickSound();
		}

		/// <summary>
		/// Layout is fixed after SetState has activated the quick-match panel.
		/// </summary>
		public void QuickMatch() {
			SetState(MPUIState.QuickMatch);
			FixQuickMatchGeneralsLayout();
		}

		/// <summary>
		/// Controller-only two-step swap: the first press on a slot's name or general dropdown
		/// picks that slot and moves focus to its select button, and a press while a slot is picked
		/// swaps with the slot whose select button has focus.
		/// </summary>
		public void SelectSwapButton() {
			if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				return;
			}

			// With focus on a time dropdown the press belongs to that dropdown.
			if (CommonUI.instance.eventSystem.currentSelectedGameObject == this.gameSettings.timeUntilDefeatPanelController ||
			    CommonUI.instance.eventSystem.currentSelectedGameObject == this.gameSettings.timeUntilCaptureZeppelinPanelController) {
				return;
			}

			if (this.selectedPlayerSlotForSwap != -1) {
				for (int i = 0; i < 8; ++i) {
					if (this.createGamePanel.selectButtons[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject) {
						SelectSwap(i);
						this.createGamePanel.playerDropdowns[i].Select();
						break;
					}
				}
				return;
			}

			for (int i = 0; i < 8; ++i) {
				if (this.createGamePanel.playerDropdowns[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject) {
					SelectSwap(i);
					if (this.selectedPlayerSlotForSwap != -1) {
						this.createGamePanel.selectButtons[this.selectedPlayerSlotForSwap].Select();
					}
					break;
				}
			}
			
			for (int i = 0; i < 8; ++i) {
				if (this.createGamePanel.generalDropdowns[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject) {
					SelectSwap(i);
					if (this.selectedPlayerSlotForSwap != -1) {
						this.createGamePanel.selectButtons[this.selectedPlayerSlotForSwap].Select();
					}
					break;
				}
			}
		}

		/// <summary>
		/// Example: picking slot 2 and then slot 5 sends SwapPlayersMessage(5, 2) and clears every
		/// swap toggle; picking slot 2 twice only cancels.
		/// </summary>
		public void SelectSwap(int index) {
			CommonUI.instance.PlayClickSound();

			var playerSlotsCount = Multiplayer.instance.GetPlayerSlotCount();
			// An index past the lobby's slot count cancels any pending swap.
			if (index >= playerSlotsCount) {
				selectedPlayerSlotForSwap = -1;
				for (int j = 0; j < createGamePanel.swapButtons.Length; j++) {
					this.createGamePanel.swapButtons[j].isOn = false;
				}
				return;
			}

			if (selectedPlayerSlotForSwap == index) {
				selectedPlayerSlotForSwap = -1;
				this.createGamePanel.swapButtons[index].isOn = false;
				return;
			}

			if (selectedPlayerSlotForSwap == -1) {
				selectedPlayerSlotForSwap = index;
				this.createGamePanel.swapButtons[index].isOn = true;
			} else {
				Multiplayer.instance.SwapPlayersMessage(index, selectedPlayerSlotForSwap);
				lobbySettingRefreshed = true;
				selectedPlayerSlotForSwap = -1;
				for (int j = 0; j < createGamePanel.swapButtons.Length; j++) {
					this.createGamePanel.swapButtons[j].isOn = false;
				}
			}
		}

		public void SetReady(bool state) {
			if (deckNavigationMode) {
				return;
			}

			CommonUI.instance.PlayClickSound();

			// Sends the ready state and swaps the ready and not-ready buttons for both input
			// modes; UpdateCreateGame later derives the same buttons from lobby data.
			Multiplayer.instance.SendSetReadyMessageMessage(state);

			readyButton.SetActive(!state);
			readyButton.GetComponent<MenuButton>().SetNormal();
			readyButtonContoller.SetActive(!state);

			notReadyButton.SetActive(state);
			notReadyButton.GetComponent<MenuButton>().SetNormal();
			notReadyButtonContoller.SetActive(state);
		}

		/// <summary>
		/// A general is available when its pack is playable, or when no PlayerProfile instance
		/// exists.
		/// </summary>
		bool IsGeneralAvaliable(int index) {
			var avaliability = multiplayerGeneralsUIInfo.generals[index].uiInfo.availability;
			return !PlayerProfile.instance || PlayerProfile.instance.GetAddonState((int)avaliability) == PlayerProfile.AddonVisibilityState.Playable;
		}

		public void SelectGeneral(int index) {

			if (!IsGeneralAvaliable(index)) {
				return;
			}

			// In quick match, choosing is blocked while queued, which is when neither start button
			// is shown; in a lobby a connected client that is ready cannot change its general.
			if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch) {
				if (!startGameButton.activeSelf && !this.startGameButtonController.activeSelf) {
					return;
				}
			} else {
				if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer && Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].ready) {
					return;
				}
			}


			ScrollGeneral(index, MUGeneralNavigation.Right);
		}

		public void SelectGeneralAlternative(int index) {

			if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch) {
				if (!startGameButton.activeSelf && !this.startGameButtonController.activeSelf) {
					return;
				}
			} else {
				if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer && Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].ready) {
					return;
				}
			}

			ScrollGeneral(index, MUGeneralNavigation.Left);
		}

		/// <summary>
		/// Three cases. In quick match the profile's general is set directly, with index wrapped by
		/// the general count. For the player's own slot, or a human slot offline, the profile's
		/// general is scrolled and then sent or written to the slot. For an AI slot on the host, or
		/// any other slot offline, that slot's own general is scrolled. The deck panel is rebuilt
		/// in every case.
		/// </summary>
		void ScrollGeneral(int index, MUGeneralNavigation dir) {
			CommonUI.instance.PlayClickSound();

			if (state == MPUIState.QuickMatch) {
				var gens = multiplayerGeneralsUIInfo.generals;
				var len = gens.Length;
				// Example: with 10 generals, index 12 selects general 2.
				PlayerProfile.instance.lastSelectedMPGeneralID = gens[index % len].GID;
				PlayerProfile.instance.Save();
			} else if (Multiplayer.instance.IsConnected && Multiplayer.instance.localPlayerId == (PlayerId) index || !Multiplayer.instance.IsConnected && Multiplayer.instance.lobbySettings.slots[index].state == MultiplayerLobby.SlotState.Human) {
				if (dir == MUGeneralNavigation.Left) {
					GeneralScrollLeft();
				} else {
					GeneralScrollRight();
				}

				if (Multiplayer.instance.IsConnected) {
					Multiplayer.instance.SendSelectGeneralMessage(index, PlayerProfile.instance.lastSelectedMPGeneralID);
				} else {
					Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID = PlayerProfile.instance.lastSelectedMPGeneralID;
					lobbySettingRefreshed = true;
				}
			} else if ((Multiplayer.instance.IsServer && Multiplayer.instance.lobbySettings.IsComputer(index)) || !Multiplayer.instance.IsConnected) {
				if (dir == MUGeneralNavigation.Left) {
					SelectPrevGeneral(index);
				} else {
					SelectNextGeneral(index);
				}
				if (Multiplayer.instance.IsConnected) {
					Multiplayer.instance.SendLobbyMessageToAll();
				} else {
					lobbySettingRefreshed = true;
				}
			}
			InitGeneralDeckPanel();
		}

		/// <summary>
		/// Controller confirm. In map select or the lobby it opens the focused text field, or
		/// closes an open list, or marks the list of the focused item as open.
		/// </summary>
		public void Select() {
			
			if (deckNavigationMode) {
				return;
			}

			if (state == MPUIState.CreateGame || state == MPUIState.SelectMap) {
				if (CommonUI.instance.eventSystem.currentSelectedGameObject == gameSettings.inputField.gameObject) {
					gameSettings.inputField.interactable = true;
					gameSettings.inputField.ActivateInputField();
					gameSettings.inputField.Select();
				} else if (openedDropdown) {
					openedDropdown.GetComponent<Dropdown>().Hide();
					openedDropdown.GetComponent<Dropdown>().Select();
					openedDropdown = null;
				} else {
					if (state == MPUIState.CreateGame) {
						// Offline the local player is Player1; with nothing focused, focus goes to
						// that slot's name dropdown.
						var x = (int) (Multiplayer.instance.IsConnected ? Multiplayer.instance.localPlayerId : PlayerId.Player1);
						if (CommonUI.instance.eventSystem.currentSelectedGameObject == null) {
							createGamePanel.playerDropdowns[x].Select();
						}
					}
					if (CommonUI.instance.eventSystem.currentSelectedGameObject) {
						// Walks four parents up from the focused object, the depth from an item to
						// its Dropdown in Unity's default dropdown layout; when that gives a
						// Dropdown, its list counts as open and focus moves to the item for its
						// current value.
						openedDropdown = CommonUI.instance.eventSystem.currentSelectedGameObject.transform.parent.parent.parent.parent.GetComponent<Dropdown>();
					}
					if (openedDropdown) {
						Toggle[] rgfButtons = openedDropdown.gameObject.GetComponentsInChildren<Toggle>();
						rgfButtons[openedDropdown.value].GetComponent<Toggle>().Select();
					}
				}
			}
		}

		public void SearchServers() {
			CommonUI.instance.PlayClickSound();
		}

		public void CancelQueue() {
			// stopReconnect is set before Disconnect, then the start button for the current input
			// mode comes back and cancel hides.
			Multiplayer.instance.stopReconnect = true;
			Multiplayer.instance.Disconnect();
			startGameButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			startGameButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			quickMatchPanel.cancel.gameObject.SetActive(false);
			CommonUI.instance.PlayClickSound();
		}

		public void StartGame() {

			// The mouse button's interactable flag gates both input modes, since UpdateCreateGame
			// and UpdateButtonts set both buttons together.
			if (!startGameButton.GetComponent<MenuButton>().interactable) {
				return;
			}

			// Quick match enters the queue, a skirmish starts at once, and a hosted lobby locks
			// the game and starts a countdown of startGameTimer seconds that UpdateCreateGame
			// runs.
			if (state == MPUIState.QuickMatch) {
				Multiplayer.instance.SearchQuickMatch();
				startGameButton.SetActive(false);
				startGameButtonController.SetActive(false);
				quickMatchPanel.cancel.gameObject.SetActive(true);

			} else if (Multiplayer.instance.type == MultiplayerGameType.Skirmish) {
				Multiplayer.instance.StartGame();
			} else {
				startGameTime = startGameTimer;
				Multiplayer.instance.LockGame();
				if (Multiplayer.instance.IsConnected) {
					Multiplayer.instance.SendLobbyMessageToAll();
				}
			}

			UpdateGameSettings();
			CommonUI.instance.PlayClickSound();
		}

		void OnDisable() {
			// Global chat is hidden whenever this object is disabled.
			if (MonoBehaviourSingleton<GlobalChatUI>.instance) {
				MonoBehaviourSingleton<GlobalChatUI>.instance.SetActive(false);	
			}
		}

		/// <summary>
		/// Row click handler for both lists. The skip flag guard drops a second call in the same
		/// frame, and setting the flag stops other handlers from acting on this input too.
		/// </summary>
		internal void OnSelect(int index) {

			if (CommonUI.instance.skipNextUpdateBecauseOfUIEvent) {
				return;
			}
			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			InitGeneralDeckPanel();

			if (state == MPUIState.SelectMap) {
				// Map rows are numbered from MP01. Example: row 4 selects the mission whose value
				// is MP01 + 4.
				Multiplayer.instance.lobbySettings.mission = (Missions) (int) Missions.MP01 + index;
				UpdateSelectMap();
				UpdateGameSettings();
				return;
			} else if (state == MPUIState.LobbyMenu && type != MPUIType.LAN) {

				if (index >= matches.Count) {
					return;
				}

				// A password-protected server opens an input dialog, and its confirm action joins
				// with the typed text and switches to Connecting; cancelling does nothing.
				if (serverParams[index].passwordProtected) {

					selectedMatchInfo = matches[index];
					MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.InputDialog, "EnterPassword", true);
					MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = () => {
						Multiplayer.instance.JoinMatch(selectedMatchInfo, MonoBehaviourSingleton<MessageBoxUI>.instance.panel.inputField.text);	
						SetState(MPUIState.Connecting);
					};
					MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = () => {
					};
					return;
				}

				Multiplayer.instance.JoinMatch(matches[index], string.Empty);
			} else {
				Multiplayer.instance.JoinMatch(matches[index], string.Empty);
			}

			 
			SetState(MPUIState.Connecting);
		}

		internal void BackToMainMenu() {
			// state is written directly instead of through SetState, so no panel setup runs while
			// the screen fades out, and the next Init always counts as a state change.
			state = MPUIState.Init;
			MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
			GetComponent<Animator>().Play("FadeOut");
			StopRunningVideo();

			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			Multiplayer.instance.stopReconnect = true;

			if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive) {
				// An open message box is detached from this screen before it closes.
				MonoBehaviourSingleton<MessageBoxUI>.instance.parent = null;
			}
			MonoBehaviourSingleton<GlobalChatUI>.instance.SetActive(false);
			GlobalChat.instance.DisableGlobalChat();
		}

		internal void ShowErrorMessageBox(MultiMessage message) {
			// The enum name is passed as the message text key.
			MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok, message.ToString(), true);
		}

		internal void KickPlayer() {
			// Leaving waits a frame in LeaveGame before closing any open list and going back.
			StartCoroutine(LeaveGame());
		}

		IEnumerator LeaveGame() {
			yield return 0;
			if (openedDropdown) {
				ResetDropdown();
				CommonUI.instance.eventSystem.SetSelectedGameObject(null);
			}

			Back();
			yield return 0;
		}

		internal void ResetDropdown() {
			if (openedDropdown) {
				openedDropdown.Hide();
				openedDropdown = null;
			}

		}

		/// <summary>
		/// Back button and Escape. From the server list or quick match it leaves the screen; from
		/// map select it goes to the server list or, for a skirmish, to the main menu; from
		/// Connecting or the lobby it disconnects first. An open dropdown list is closed instead.
		/// </summary>
		public void Back() {

			CommonUI.instance.PlayClickSound();
			Multiplayer.instance.stopReconnect = true;

			switch (state) {
				case MPUIState.LobbyMenu:
					Multiplayer.instance.StopSearchingForMatches();
					Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.Default);
					BackToMainMenu();
					MonoBehaviourSingleton<MainMenuUI>.instance.SelectMultiplayerButton(false, false);
					break;
				case MPUIState.QuickMatch:
					Multiplayer.instance.Disconnect();
					Multiplayer.instance.StopSearchingForMatches();
					Multiplayer.instance.SetMultiplayerType(MultiplayerGameType.Default);
					BackToMainMenu();
					MonoBehaviourSingleton<MainMenuUI>.instance.SelectMultiplayerButton(false, false);
					break;
				case MPUIState.SelectMap:
					if (openedDropdown) {
						openedDropdown.GetComponent<Dropdown>().Hide();
						openedDropdown.GetComponent<Dropdown>().Select();
						openedDropdown = null;
					} else {
						if (type == MPUIType.Skirmish) {
							BackToMainMenu();
							MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
						} else {
							CommonUI.instance.eventSystem.SetSelectedGameObject(null);
							SetState(MPUIState.LobbyMenu);
						}
					}
					break;
				case MPUIState.Connecting:
					Multiplayer.instance.stopReconnect = true;
					Multiplayer.instance.Disconnect();
					SetState(MPUIState.LobbyMenu);
					break;
				case MPUIState.CreateGame:

					if (openedDropdown) {
						openedDropdown.GetComponent<Dropdown>().Hide();
						openedDropdown.GetComponent<Dropdown>().Select();
						openedDropdown = null;
					} else {
						// In deck mode back does nothing, and a pending swap is cancelled before
						// leaving the lobby.
						if (deckNavigationMode) {
							break;
						}

						if (selectedPlayerSlotForSwap != -1) {
							SelectSwap(selectedPlayerSlotForSwap);
						}
						// A skirmish goes back to map selection, networked lobbies to the server
						// list.
						if (type == MPUIType.Skirmish) {
							Multiplayer.instance.Disconnect();
							SetState(MPUIState.SelectMap);
						} else {
							Multiplayer.instance.Disconnect();
							SetState(MPUIState.LobbyMenu);
						}
					}
					break;
			}
		}

		public void PlayVideo(RectTransform rect, bool withoutFade) {
			// Kept so StopRunningVideo can fade the same background out.
			currentMovie = rect;
			var videoPlayer = rect.gameObject.GetComponent<VideoPlayer>();
			 
			videoPlayer.isLooping = true;
			videoPlayer.Play();


			if (withoutFade) {
				rect.transform.GetComponent<Animator>().Play("GeneralSetActive");
			} else {
				rect.transform.GetComponent<Animator>().Play("FadeIn");
			}
		}

		public void StopRunningVideo() {
			if (currentMovie) {
				currentMovie.transform.GetComponent<Animator>().Play("FadeOut");
			}
		}

		/// <summary>
		/// Resets every bottom-bar button for the current state and input mode; state-specific
		/// updates then adjust them each frame.
		/// </summary>
		void UpdateButtonts() {
			createServerButton.SetActive(state == MPUIState.LobbyMenu && !Controller.instance.isControllerMode);
			createButton.SetActive(state == MPUIState.SelectMap && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			createButtonController.SetActive(state == MPUIState.SelectMap && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			createServerButtonController.SetActive(state == MPUIState.LobbyMenu && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			selectButtonController.SetActive((state == MPUIState.SelectMap || state == MPUIState.CreateGame) && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			swapPlayerButtonController.SetActive(false);
			PS4TouchPad.SetActive(false);
			PS4TeamTouchpad.SetActive(false);
			XBoxChat.SetActive(false);
			XBoxTeamChat.SetActive(false);
			XBoxShowProfileCardForUser.SetActive(false);
			startGameButton.SetActive(state == MPUIState.QuickMatch && !Controller.instance.isControllerMode);
			startGameButton.GetComponent<MenuButton>().SetNormal();
			startGameButton.GetComponent<MenuButton>().SetInteractable(true);
			startGameButtonController.SetActive(state == MPUIState.QuickMatch && Controller.instance.isControllerMode);
			readyButton.SetActive(false);
			readyButton.GetComponent<MenuButton>().SetNormal();
			readyButtonContoller.SetActive(false);
			notReadyButton.SetActive(false);
			notReadyButton.GetComponent<MenuButton>().SetNormal();
			notReadyButtonContoller.SetActive(false);
			back.gameObject.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			backContoller.gameObject.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);

			// Overrides the select hint set a few lines up.
			selectButtonController.SetActive(Controller.instance.isControllerMode && state != MPUIState.QuickMatch);
		
			// While a match is being created the region hint keeps its current visibility.
			if (!Multiplayer.instance.isMatchCreateInProgress) {
				selectRegionContoller.SetActive(Controller.instance.isControllerMode && (state == MPUIState.QuickMatch || state == MPUIState.LobbyMenu));
			}
		}
				
		internal void SetState(MPUIState state) {

			// A call with the current state is ignored, so nothing below reruns for a repeated
			// state.
			if (this.state == state) {
				return;
			}

			this.state = state;
			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			// The server list panel is shared: it shows servers in the lobby list and maps in map
			// selection.
			lobbyPanel.serverList.SetActive(state == MPUIState.LobbyMenu || state == MPUIState.SelectMap);
			createGamePanel.panel.SetActive(state == MPUIState.CreateGame);

			chatPanel.SetActive(state == MPUIState.CreateGame && type != MPUIType.Skirmish);
			// Global chat shows only on the online server list and only when global chat is
			// enabled.
			MonoBehaviourSingleton<GlobalChatUI>.instance.SetActive(state == MPUIState.LobbyMenu && type == MPUIType.Normal && GlobalChat.instance.isGlobalChatEnabled);
			quickMatchPanel.panel.SetActive(state == MPUIState.QuickMatch);
			connectingPanel.SetActive(state == MPUIState.Connecting);
			quickMatchPanel.cancel.gameObject.SetActive(false);

			deck.SetActive(state == MPUIState.QuickMatch || state == MPUIState.CreateGame);
			map.gameObject.SetActive(state == MPUIState.CreateGame);
			mapIcons.gameObject.SetActive(state == MPUIState.CreateGame);


			readyButton.SetActive(false);
			readyButtonContoller.SetActive(false);
			notReadyButton.SetActive(false);
			notReadyButtonContoller.SetActive(false);

			back.gameObject.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			back.GetComponent<MenuButton>().SetNormal();
			backContoller.gameObject.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			region.gameObject.SetActive((state == MPUIState.LobbyMenu || state == MPUIState.QuickMatch) && type != MPUIType.LAN);
			regionTitle.SetActive(region.gameObject.activeSelf);


			UpdateButtonts();

			// Map selection fills the shared list with maps and applies DLC visibility; any other
			// state hides all rows and blanks the list title and button texts.
			if (state == MPUIState.SelectMap) {

				GenerateListBoxItemsForMapSelect();
				HandleDLCS();
			} else {
				var len = items.Count;
				for (var i = 0; i < len; ++i) {
					DisableListBoxItem(i);
				}

				listBoxTitle.text = Localization.instance.GetLocalizedText("AvailableGames");

				var buttons = lobbyPanel.serverListBox.GetComponentsInChildren<Button>(true).ToList();
				foreach (var button in buttons) {
					var buttonTitle = button.gameObject.transform.Find("Text").GetComponent<Text>();
					buttonTitle.text = string.Empty;
				}
			}

			// In the lobby a controller host starts on slot 0 and a client on its own general
			// dropdown; the countdown is reset to idle and pings are hidden.
			if (state == MPUIState.CreateGame) {
				if (Controller.instance.isControllerMode) {
					if (IsServer()) {
						createGamePanel.playerDropdowns[0].Select();
					} else {
						SelectClientSlot();
					}
				}

				this.startGameTime = -1;
				HidePings();
			}
			InitGeneralDeckPanel();

			switch (type) {
				case MPUIType.Normal:
					if (state == MPUIState.QuickMatch) {
						this.topbarText.text = Localization.instance.GetLocalizedText("QuickMatch");
					} else {
						this.topbarText.text = Localization.instance.GetLocalizedText("OnlineGames");
					}
					break;
				case MPUIType.LAN:
					this.topbarText.text = Localization.instance.GetLocalizedText("LAN");
					break;
				case MPUIType.Skirmish:
					this.topbarText.text = Localization.instance.GetLocalizedText("Skirmish");
					break;
			}

			// Global chat is turned off for every state but map selection, and the LobbyMenu case
			// below turns it back on for online play.
			if (state != MPUIState.SelectMap) {
				GlobalChat.instance.DisableGlobalChat();
			}

			switch (state) {
				case MPUIState.Init:
					break;
				case MPUIState.LobbyMenu:
					Multiplayer.instance.StartSearchingForMatches();
					MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.ResetChat();
					MonoBehaviourSingleton<GlobalChatUI>.instance.ResetChat();
					if (type == MPUIType.Normal) {
						GlobalChat.instance.EnabledGlobalChat();
					}
					StartCoroutine(InitNextFrame());
					break;
				case MPUIState.CreateGame:
					// All general dropdowns start hidden; UpdateTypeOptions and SetupNavigation
					// show them for occupied slots.
					var cl = createGamePanel.generalDropdowns.Length;
					for (var i = 0; i < cl; ++i) {
						createGamePanel.generalDropdowns[i].gameObject.SetActive(false);
					}

					break;
				case MPUIState.SelectMap:
					// Networked map selection stops the server search, and the password field
					// starts empty.
					if (type != MPUIType.Skirmish) {
						Multiplayer.instance.StopSearchingForMatches();
					}
					gameSettings.inputField.text = string.Empty;
					break;
				case MPUIState.Connecting:
					// The join attempt gets joinMatchTime seconds.
					joinMatchTimer = joinMatchTime;
					Multiplayer.instance.StopSearchingForMatches();
					createServerButton.SetActive(false);
					selectButtonController.SetActive(false);
					selectRegionContoller.SetActive(false);
					break;
				case MPUIState.QuickMatch:
					quickMatchPanel.playersInQueue.text = Localization.instance.GetLocalizedText("Waitingforotherplayers");
					break;
			}
			// The new state's per-frame update and the settings panel run once now rather than
			// waiting for the next ClientUpdate.
			UpdateState();
			UpdateGameSettings();
		}

		void SelectClientSlot() {
			ResetDropdown();
			// Focuses the local player's general dropdown after closing any open list.
			createGamePanel.generalDropdowns[(int)Multiplayer.instance.localPlayerId].Select();
		}

		string GetMissionTitle(Missions m) {
			// Example: MP05 reads the key MP05_Title.
			return Localization.instance.GetLocalizedText(m.ToString() + "_Title");
		}

		void GenerateListBoxItemsForMapSelect() {

			listBoxTitle.text = Localization.instance.GetLocalizedText("Maps");

			var mission = Missions.MP01;
			lastCreated = null;
			missionRestrictionList.Clear();
			// Runs from MP01 to the end of the Missions enum, row i standing for MP01 + i;
			// multiplayer missions show outside skirmish, skirmish missions in skirmish, and every
			// other row is hidden.
			for (var i = 0; i < Enum.GetValues(typeof(Missions)).Length - (int)Missions.MP01; i++) {
				if (Array.IndexOf(GameParams.multiplayerMissions, mission) >= 0 && type != MPUIType.Skirmish ||
				    Array.IndexOf(GameParams.skirmishMissions, mission) >= 0 && type == MPUIType.Skirmish) {
					var item = CreateListBoxItem(i, GetMissionTitle(mission).ToUpper());
					CampaignPack campaignPack;
					// Only missions listed in GameParams.missionAvailability get a restriction
					// entry, so HandleDLCS can hide or grey them.
					if (GameParams.missionAvailability.TryGetValue(mission, out campaignPack)) {
						missionRestrictionList.Add(new CampaignPackRestriction(item, mission, campaignPack));
					}
				} else {
					DisableListBoxItem(i);
				}
				mission = (Missions)((int) mission + 1);
			}

			if (Controller.instance.isControllerMode) {
				items[0].GetComponent<Toggle>().Select();
			}
			// The lobby mission starts as the mission of the first row, using the index stored on
			// it.
			Multiplayer.instance.lobbySettings.mission = (Missions) ((int)Missions.MP01 + items[0].GetComponent<LoadListItem>().index);
		}

		GameObject CreateListBoxItem(int index, string text) {
			GameObject result = null;
			// A pooled row is reactivated with its highlight cleared and its index set again; a
			// new row is created under the list grid and initialised with this screen as its
			// owner.
			if (index < items.Count) {
				items[index].gameObject.SetActive(true);
				result = items[index];
				result.GetComponent<LoadListItem>().isHighlighted = false;
				result.GetComponent<LoadListItem>().index = index;
			} else {
				result = Instantiate(listBoxPrefab);
				result.transform.SetParent(listBoxGrid.transform);
				result.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
				result.GetComponent<LoadListItem>().Init(index, text, gameObject);
				items.Add(result);
			}

			var next = result.GetComponent<Toggle>();
			// Chains the row's navigation to the previous row; callers set lastCreated to null
			// before a rebuild so the chain starts fresh.
			MenuButtonUI.SetNavigation(lastCreated, next);
			lastCreated = next;

			var resultText = result.transform.Find("Text").GetComponent<Text>();
			resultText.text = text;
			// White is set again on each call because HandleDLCS greys rows whose pack is not
			// playable.
			resultText.color = Color.white;

			return result;
		}

		void DisableListBoxItem(int index) {
			if (index < items.Count) {
				items[index].gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Per-frame server list update: the select hint shows only when at least one row is
		/// active, active rows get their own update, and the settings panel follows the chosen
		/// server.
		/// </summary>
		void UpdateLobby() {
			var activeItem = false;
			for (var x = 0; x < items.Count; x++) {
				if (items[x].activeSelf) {
					activeItem = true;
					break;
				}
			}

			createServerButton.SetActive(state == MPUIState.LobbyMenu && !Controller.instance.isControllerMode);
			createButton.SetActive(false);
			createButtonController.SetActive(false);
			createServerButtonController.SetActive(state == MPUIState.LobbyMenu && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			selectButtonController.SetActive(activeItem && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			swapPlayerButtonController.SetActive(false);
			PS4TouchPad.SetActive(false);
			PS4TeamTouchpad.SetActive(false);
			startGameButton.SetActive(false);
			startGameButtonController.SetActive(false);
			XBoxChat.SetActive(false);
			XBoxTeamChat.SetActive(false);
			XBoxShowProfileCardForUser.SetActive(false);

			foreach (var item in items) {
				if (item.activeSelf) {
					item.GetComponent<LoadListItem>().ClientUpdate();
				}
			}

			UpdateLobbySelectedServer();
		}

		/// <summary>
		/// Decodes the six-character prefix: four characters of Missions enum name, one digit for
		/// the GameType value, and a password flag that counts only when it is 1. Example:
		/// MP0501Fun gives mission MP05, game type value 0, password protected, and returns Fun.
		/// The entry for index is created on demand.
		/// </summary>
		string RemoveAndStorePrefixes(int index, string name) {
			while (serverParams.Count <= index) {
				serverParams.Add(new ServerParams());
			}
			var currentParams = serverParams[index];

			var mission = name.Substring(0, 4);
			name = name.Remove(0, 4);
			var gameType = name.Substring(0, 1);
			name = name.Remove(0, 1);
			var passwordProtected = name.Substring(0, 1);
			name = name.Remove(0, 1);

			currentParams.mission = (Missions) Enum.Parse(typeof(Missions), mission);
			currentParams.gameType = (GameType) int.Parse(gameType);
			currentParams.passwordProtected = passwordProtected == "1";
			return name;
		}

		/// <summary>
		/// The chosen row is the first active one that is highlighted or focused, and its stored
		/// index selects its serverParams entry.
		/// </summary>
		void UpdateLobbySelectedServer() {
			int selectedServerIndex = -1;
			for (var x = 0; x < items.Count; x++) {
				var script = items[x].GetComponent<LoadListItem>();
				if (items[x].activeSelf) {
					if (script.isHighlighted || items[x] == CommonUI.instance.eventSystem.currentSelectedGameObject) {
						selectedServerIndex = script.index;
						break;
					}
				}
			}

			if (selectedServerIndex != -1) {
				gameSettings.gameTypePanel.SetActive(true);
				map.gameObject.SetActive(true);
				mapIcons.gameObject.SetActive(true);

				// Sprites load from UI/MultiMinimaps by mission name; example: MP05 in Classic
				// mode loads MP05_Multi and MP05_Icons_Multi_Classic.
				var minimapIconsName = serverParams[selectedServerIndex].mission + "_Icons_Multi";
				var minimapName = serverParams[selectedServerIndex].mission + "_Multi";

				// The game type dropdown is set from code here, and SelectGameTypeDropdown may
				// fire as a result.
				if (serverParams[selectedServerIndex].gameType == GameType.Classic) {
					minimapIconsName += "_Classic";
				}

				if (currentLobbyMinimapIconsName != minimapIconsName) {
					currentLobbyMinimapIconsName = minimapIconsName;
					map.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapName);
					mapIcons.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapIconsName);
				}

				map.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapName);
				mapIcons.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapIconsName);

				mapName.text = GetMissionTitle(serverParams[selectedServerIndex].mission);
				gameSettings.gameTypeText.text = Localization.instance.GetLocalizedText(serverParams[selectedServerIndex].gameType.ToString() + "Mode");
				gameSettings.gameTypePanelController.GetComponent<Dropdown>().value = (int) serverParams[selectedServerIndex].gameType;
				gameSettings.passwordPanel.SetActive(serverParams[selectedServerIndex].passwordProtected);
				gameSettings.passwordHint.SetActive(true);
			} else {
				gameSettings.gameTypePanel.SetActive(false);
				gameSettings.gameTypePanelController.SetActive(false);
				map.gameObject.SetActive(false);
				mapIcons.gameObject.SetActive(false);
				gameSettings.passwordPanel.SetActive(false);
				gameSettings.passwordHint.SetActive(false);
				gameSettings.passwordInfoPanel.SetActive(false);
			}
		}

		/// <summary>
		/// Per-frame quick-match update: keeps the general row and texts in step with the saved
		/// general, runs the queue display, and counts down and auto-starts once two humans are in.
		/// </summary>
		void UpdateQuickMatch() {
			UpdateGeneralDeckPanel();

			UpdateQuickMatchGenerals();

			var PS4Controller = MonoBehaviourSingleton<Controller>.instance && MonoBehaviourSingleton<Controller>.instance.isControllerMode;
			quickMatchPanel.PS4L1.enabled = PS4Controller;
			quickMatchPanel.PS4R1.enabled = PS4Controller;
			quickMatchPanel.type.gameObject.SetActive(!Multiplayer.instance.isMatchCreateInProgress);

			// GetGeneralIndex already maps an unknown ID to 0; the button toggles and the marker
			// follow that index.
			var general = Mathf.Max(GetGeneralIndex(PlayerProfile.instance.lastSelectedMPGeneralID), 0);
			var cl = generalButtons.Count;
			for (var i = 0; i < cl; ++i) {
				generalButtons[i].GetComponent<Toggle>().isOn = i == general;
			}

			var rect = quickMatchPanel.selectImage.GetComponent<RectTransform>();
			var pos = rect.position;
			pos.x = generalButtons[general].GetComponent<RectTransform>().position.x;
			quickMatchPanel.selectImage.GetComponent<RectTransform>().position = pos;

			var generalData = multiplayerGeneralsUIInfo.generals[general];

			var nationNative = Localization.instance.GetLocalizedText(generalData.uiInfo.nationName);
			var roleNative = Localization.instance.GetLocalizedText(generalData.uiInfo.roleName);
			quickMatchPanel.type.text = nationNative + " - " + roleNative;

			var nameBase = generalData.uiInfo.nameBase + "_";
			quickMatchPanel.generalName.text = Localization.instance.GetLocalizedText(nameBase + "Name");
			quickMatchPanel.generalDesc.text = Localization.instance.GetLocalizedText(nameBase + "Desc");

			startGameButton.SetActive(!Multiplayer.instance.isMatchCreateInProgress && !Controller.instance.isControllerMode);
			startGameButtonController.SetActive(!Multiplayer.instance.isMatchCreateInProgress && Controller.instance.isControllerMode);
			// Back shows only while not connected, or while connected with no valid peers.
			back.gameObject.SetActive((!Multiplayer.instance.IsConnected || Multiplayer.instance.connectionManager.ValidPeers.Count() == 0) && !Controller.instance.isControllerMode);
			backContoller.gameObject.SetActive((!Multiplayer.instance.IsConnected || Multiplayer.instance.connectionManager.ValidPeers.Count() == 0) && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			quickMatchPanel.playersInQueueGameObject.gameObject.SetActive(Multiplayer.instance.isMatchCreateInProgress);

			if (Multiplayer.instance.isMatchCreateInProgress) {
				region.gameObject.SetActive(false);
				regionTitle.SetActive(false);
				selectRegionContoller.SetActive(false);
				int joinedPlayers = 0;
				for (int i = 0, cl2 = Multiplayer.instance.lobbySettings.slots.Length; i < cl2; ++i) {
					if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human) {
						joinedPlayers += 1;
					}
				}

				bool autoTrigger = false;
				// Example: with two humans the five-second count runs; at 4.7 seconds the label
				// shows 4, and when the count drops below 0 it stays at 0 and the host starts the
				// game if it has not started yet.
				if (joinedPlayers == 2) {
					quickMatchTime -= Time.deltaTime;
					if (quickMatchTime < 0.0f) {
						quickMatchTime = 0.0f;
						autoTrigger = Multiplayer.instance.IsServer && !Multiplayer.instance.gameStarted;
					}

					if (PlayerProfile.instance.isDeveloperMode) {
						quickMatchPanel.playersInQueue.text = "Match found...";
					}

					int seconds = (int)quickMatchTime;
					quickMatchPanel.cooldown.text =  seconds.ToString();
				} else {
					quickMatchPanel.cooldown.text =  string.Empty;
					quickMatchTime = quickMatchAutoStartTime;
					if (PlayerProfile.instance.isDeveloperMode) {
						quickMatchPanel.playersInQueue.text = Localization.instance.GetLocalizedText("Waitingforotherplayers");
					}
				}

				if (autoTrigger) {
					// Before starting, the host fills each non-human slot 0 or 1 with a normal AI
					// using a random general and closes the other non-human slots; Random.Range
					// with ints excludes the upper bound, so any general index can be drawn.
					for (int i = 0, cl2 = Multiplayer.instance.lobbySettings.slots.Length; i < cl2; ++i) {
						if (Multiplayer.instance.lobbySettings.slots[i].state != MultiplayerLobby.SlotState.Human) {
							if (i < 2) {
								Multiplayer.instance.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.ComputerNormal;
								var opponent = multiplayerGeneralsUIInfo.generals.Length;
								Multiplayer.instance.lobbySettings.slots[i].selectedGeneralID = multiplayerGeneralsUIInfo.generals[UnityEngine.Random.Range(0, opponent)].GID;
							} else {
								Multiplayer.instance.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.Closed;
							}
						}
					}
					Multiplayer.instance.StopSearchingForMatches();
					Multiplayer.instance.SendLobbyMessageToAll();
					Multiplayer.instance.StartGame();
				}
			} else {
				quickMatchPanel.playersInQueueGameObject.gameObject.SetActive(false);
				if (PlayerProfile.instance.isDeveloperMode) {
					quickMatchPanel.playersInQueue.text = string.Empty;
				}
			}

			// Buttons 4 and 5 of the first joystick scroll the general, matching the hint icons
			// placed left and right of the row.
			if (Input.GetKeyDown(KeyCode.Joystick1Button4)) {
				GeneralScrollLeft();
				CommonUI.instance.PlayClickSound();
			} else if (Input.GetKeyDown(KeyCode.Joystick1Button5)) {
				GeneralScrollRight();
				CommonUI.instance.PlayClickSound();
			}


		}

		/// <summary>
		/// Wraps forward from idx and skips generals that are not available. Example: with 5
		/// generals, idx 3 tries 4, 0, 1, 2; if none of those is available, 2, the last one tried,
		/// is returned.
		/// </summary>
		private int GetNextGeneral(int idx) {
			var gens = multiplayerGeneralsUIInfo.generals;
			var count = gens.Length;
			int result = -1;
			for (int i = 1; i < count; i++) {
				result = (count + idx + i) % count;
				if (IsGeneralAvaliable(result)) {
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Wraps backward. Example: with 5 generals, idx 0 tries 4, 3, 2, 1 and returns the first
		/// available one, or 1 if none is.
		/// </summary>
		private int GetPrevGeneral(int idx) {
			var gens = multiplayerGeneralsUIInfo.generals;
			var count = gens.Length;
			int result = -1;
			for (int i = 1; i < count; i++) {
				result = (count + idx - i) % count;
				if (IsGeneralAvaliable(result)) {
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Changes only the profile's saved general, then saves it and rebuilds the deck; it does
		/// nothing in deck mode or while queued for a quick match.
		/// </summary>
		void GeneralScrollLeft() {
			if (deckNavigationMode) {
				return;
			}

			if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch && !startGameButton.activeSelf && !this.startGameButtonController.activeSelf) {
				return;
			}
			
			var index = GetGeneralIndex(PlayerProfile.instance.lastSelectedMPGeneralID);

			var nextIdx = GetPrevGeneral(index);
			PlayerProfile.instance.lastSelectedMPGeneralID = multiplayerGeneralsUIInfo.generals[nextIdx].GID;
			PlayerProfile.instance.Save();
			InitGeneralDeckPanel();
		}

		void GeneralScrollRight() {
			if (deckNavigationMode) {
				return;
			}

			if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch && !startGameButton.activeSelf && !this.startGameButtonController.activeSelf) {
				return;
			}

			var index = GetGeneralIndex(PlayerProfile.instance.lastSelectedMPGeneralID);
			var nextIdx = GetNextGeneral(index);
			
			PlayerProfile.instance.lastSelectedMPGeneralID = multiplayerGeneralsUIInfo.generals[nextIdx].GID;
			PlayerProfile.instance.Save();
			InitGeneralDeckPanel();

		}

		/// <summary>
		/// Moves a slot's own general, used for AI slots and offline play, without touching the
		/// profile.
		/// </summary>
		void SelectPrevGeneral(int index) {
			var generalIdx = GetGeneralIndex(Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID);
			var nextIdx = GetPrevGeneral(generalIdx);
			Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID = multiplayerGeneralsUIInfo.generals[nextIdx].GID;
		}

		void SelectNextGeneral(int index) {
			var generalIdx = GetGeneralIndex(Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID);
			var nextIdx = GetNextGeneral(generalIdx);
			Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID = multiplayerGeneralsUIInfo.generals[nextIdx].GID;
		}

		/// <summary>
		/// Per-frame map selection update: map preview, game type rules, item highlights, DLC
		/// polling, D-pad focus moves and list scrolling.
		/// </summary>
		void UpdateSelectMap() {
			UpdateButtonts();

			map.gameObject.SetActive(true);
			mapIcons.gameObject.SetActive(true);

			// MP05 allows only the Normal game type; a different type is reset and the type arrows
			// are hidden.
			if (Multiplayer.instance.lobbySettings.mission == Missions.MP05) {
				if (Multiplayer.instance.lobbySettings.gameType != GameType.Normal) {
					Multiplayer.instance.lobbySettings.gameType = GameType.Normal;
					if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
						gameSettings.gameTypePanelController.GetComponent<Dropdown>().value = 0;
					}
					UpdateGameSettings();
				}
				gameSettings.gameTypeArrowLeft.SetActive(false);
				gameSettings.gameTypeArrowRight.SetActive(false);
			} else {
				gameSettings.gameTypeArrowLeft.SetActive(true);
				gameSettings.gameTypeArrowRight.SetActive(true);
			}

			var minimapIconsName = Multiplayer.instance.lobbySettings.mission + "_Icons_Multi";
			var minimapName = Multiplayer.instance.lobbySettings.mission + "_Multi";

			if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic) {
				minimapIconsName += "_Classic";
			}

			// Sprites reload only when the icon name changes, which covers both mission and game
			// type changes.
			if (currentLobbyMinimapIconsName != minimapIconsName) {
				currentLobbyMinimapIconsName = minimapIconsName;
				var sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapName);
				map.sprite = sprite;
				mapIcons.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapIconsName);
			}

			mapName.text = GetMissionTitle(Multiplayer.instance.lobbySettings.mission);
			gameSettings.gameTypeDescText.text = Localization.instance.GetLocalizedText(Multiplayer.instance.lobbySettings.gameType + "_Desc");

			if (openedDropdown) {
				var rgfButtons = openedDropdown.gameObject.GetComponentsInChildren<Toggle>();
				var cl = rgfButtons.Length;
				for (var i = 0; i < cl; ++i) {
					rgfButtons[i].transform.Find("Item SelectDropdown").GetComponent<Image>().enabled = rgfButtons[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject;
				}
			}
			var img = gameSettings.gameTypePanelController.transform.Find("SelectDropdown").GetComponent<Image>();
			img.enabled = gameSettings.gameTypePanelController == CommonUI.instance.eventSystem.currentSelectedGameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode;


			img = gameSettings.inputField.transform.Find("PasswordSelected").GetComponent<Image>();
			img.enabled = gameSettings.inputField.gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode;

			foreach (var item in items) {
				if (item.activeSelf) {
					item.GetComponent<LoadListItem>().ClientUpdate();
					// The Selected marker shows on the row whose mission is the lobby's mission.
					item.gameObject.transform.Find("Selected").gameObject.SetActive(item.GetComponent<LoadListItem>().index + (int)Missions.MP01 == (int)Multiplayer.instance.lobbySettings.mission);
				}
			}

			HandleDLCSUpdate();

			if (Controller.instance.isControllerMode && openedDropdown == null) {
				var dpadX = Input.GetAxis("DPadX");
				var dpadY = Input.GetAxis("DPadY");

				if (lockDPad) {
					if (dpadX == 0 && dpadY == 0) {
						lockDPad = false;
					}
				} else {
					if (dpadX > 0 || dpadX < 0) {
						lockDPad = true;
						// Left or right from the game type or password field, or on MP05 where the
						// type is fixed, returns focus to the selected map row; from the map list
						// it goes to the game type dropdown.
						if (CommonUI.instance.eventSystem.currentSelectedGameObject == gameSettings.gameTypePanelController || CommonUI.instance.eventSystem.currentSelectedGameObject == gameSettings.inputField.gameObject || Multiplayer.instance.lobbySettings.mission == Missions.MP05) {
							for (var i = 0; i < items.Count; i++) {
								if (items[i].activeSelf) {
									if (items[i].GetComponent<LoadListItem>().index + (int)Missions.MP01 == (int)Multiplayer.instance.lobbySettings.mission) {
										items[i].GetComponent<Toggle>().Select();
										break;
									}
								}
							}
						} else {
							gameSettings.gameTypePanelController.GetComponent<Dropdown>().Select();
						}
					} else if (gameSettings.passwordPanel.activeSelf) {
						if (dpadY > 0 || dpadY < 0) {
							lockDPad = true;
							if (CommonUI.instance.eventSystem.currentSelectedGameObject == gameSettings.gameTypePanelController) {
								gameSettings.inputField.Select();
							} else if (CommonUI.instance.eventSystem.currentSelectedGameObject == gameSettings.inputField.gameObject) {
								gameSettings.gameTypePanelController.GetComponent<Dropdown>().Select();
							}
						}
					}
				}
			}
			
			// The mouse wheel adds to the scrollbar value and the right stick subtracts a tenth of
			// its axis; Unity keeps the value between 0 and 1, and 1 is the top.
			lobbyPanel.serverList.GetComponentInChildren<Scrollbar>().value += Input.GetAxis("Mouse ScrollWheel");
			lobbyPanel.serverList.GetComponentInChildren<Scrollbar>().value -= Input.GetAxis("VerticalRS") * 0.1f;
		}

		void HandleDLCSUpdate() {
			dlcsLastChecked += Time.deltaTime;
			if (CHECK_DLCS_INTERVAL < dlcsLastChecked) {
				dlcsLastChecked = 0f;
				HandleDLCS();
			}
		}

		/// <summary>
		/// Playable entries show in white, Available ones show in grey, and any other state hides
		/// the row; navigation is rebuilt whenever a row's visibility changes so hidden rows are
		/// skipped.
		/// </summary>
		void HandleDLCS() {
			PlayerProfile.instance.UpdateAddonAvailability();
			for (var i = 0; i < missionRestrictionList.Count; ++i) {
				missionRestrictionList[i].addonVisibilityState = PlayerProfile.instance.GetAddonState((int)missionRestrictionList[i].campaignPack);
				var visible = missionRestrictionList[i].addonVisibilityState == PlayerProfile.AddonVisibilityState.Playable
					   || missionRestrictionList[i].addonVisibilityState == PlayerProfile.AddonVisibilityState.Available;
				if (missionRestrictionList[i].item.activeSelf != visible) {
					missionRestrictionList[i].item.SetActive(visible);
					UpdateListNavigation();
				}
				missionRestrictionList[i].item.transform.Find("Text").GetComponent<Text>().color = missionRestrictionList[i].addonVisibilityState == PlayerProfile.AddonVisibilityState.Playable ? Color.white : INACTIVE_GREY;
			}
		}

		/// <summary>
		/// Chains only the active rows in order.
		/// </summary>
		void UpdateListNavigation() {
			Toggle previousToggle = null;
			for (int x = 0, cl = items.Count; x < cl; x++) {
				if (!items[x].activeSelf) {
					continue;
				}

				var itemToggle = items[x].GetComponent<Toggle>();
				MenuButtonUI.SetNavigation(previousToggle, itemToggle);
				previousToggle = itemToggle;
			}
		}

		/// <summary>
		/// Per-frame lobby update: slot portraits and ready marks, team counts and start rules,
		/// ready and back buttons, pings, flagged rebuilds, focus markers and the host countdown.
		/// It returns at once while the lobby has no slots.
		/// </summary>
		void UpdateCreateGame() {
			if (Multiplayer.instance.lobbySettings.slots == null) {
				return;
			}
			XBoxShowProfileCardForUser.SetActive(false);
			
			UpdateGeneralOptions();
			UpdateGeneralDeckPanel();

			int playerslotCount = Multiplayer.instance.GetPlayerSlotCount();


			// Developer mode with F10 held fills open slots with test AI players.
			if (PlayerProfile.instance.isDeveloperMode && Input.GetKey(KeyCode.F10)) {
				FillInTestPlayers(playerslotCount);
			}
				
			mapName.text = GetMissionTitle(Multiplayer.instance.lobbySettings.mission);

			var minimapIconsName = Multiplayer.instance.lobbySettings.mission + "_Icons_Multi";
			var minimapName = Multiplayer.instance.lobbySettings.mission + "_Multi";
			if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic) {
				minimapIconsName += "_Classic";
			}
			if (currentLobbyMinimapIconsName != minimapIconsName) {
				currentLobbyMinimapIconsName = minimapIconsName;
				map.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapName);
				mapIcons.sprite = Resources.Load<Sprite>("UI/MultiMinimaps/" + minimapIconsName);
			}

			int cl = createGamePanel.players.Length;
			for (int i = 0; i < cl; ++i) {
				var playerName = Multiplayer.instance.GetPlayerName(i);
				var createNewSlot = false;
				if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerEasy) {
					playerName = computerEasy;
				} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerNormal) {
					playerName = computerNormal;
				} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerHard) {
					playerName = computerHard;
				}

				// A slot with no player name and no AI label shows as Open with the empty portrait
				// and no ready mark.
				if (string.IsNullOrEmpty(playerName)) {
					playerName = open;
					createNewSlot = true;
				}

				createGamePanel.swapButtons[i].gameObject.SetActive(IsServer());
				createGamePanel.swapButtons[i].gameObject.transform.Find("ImagePushed").GetComponent<Image>().enabled = createGamePanel.swapButtons[i].isOn;
				if (i >= playerslotCount) {
					createGamePanel.swapButtons[i].gameObject.transform.Find("ImageSelected").GetComponent<Image>().enabled = false;
				} else {
					// While a slot is picked for swapping, the other slots within the slot count
					// show the selection frame.
					createGamePanel.swapButtons[i].gameObject.transform.Find("ImageSelected").GetComponent<Image>().enabled = i != selectedPlayerSlotForSwap && selectedPlayerSlotForSwap != -1;
				}

				if (createNewSlot) {
					createGamePanel.players[i].transform.Find("HeroButton").GetComponent<Image>().sprite = emptyPortrait;
					createGamePanel.ready[i].SetActive(false);
				} else {
					var general = GetGeneral(Multiplayer.instance.lobbySettings.slots[i].selectedGeneralID);
					if (general != null) {
						createGamePanel.players[i].transform.Find("HeroButton").GetComponent<Image>().sprite = general.uiInfo.smallPortrait;
					}

					// AI slots always count as ready.
					createGamePanel.ready[i].SetActive(Multiplayer.instance.lobbySettings.slots[i].ready || Multiplayer.instance.lobbySettings.IsComputer(i));
				}
			}

			var readyToStart = true;
			var teamACount = 0;
			var teamBCount = 0;
			// Even slots count for team A and odd for team B. Example: a human in 0 and 2 and an
			// AI in 5 give A = 2 and B = 1, so both teams are filled; every human slot must also
			// be ready.
			for (int i = 0, cl2 = 8; i < cl2; ++i) {
				var state = Multiplayer.instance.lobbySettings.slots[i].state;
				if (state == MultiplayerLobby.SlotState.Human ||
				    state == MultiplayerLobby.SlotState.ComputerEasy ||
				    state == MultiplayerLobby.SlotState.ComputerNormal ||
				    state == MultiplayerLobby.SlotState.ComputerHard) {
					if (i % 2 == 0) {
						++teamACount;
					} else {
						++teamBCount;
					}
				}

				if (state == MultiplayerLobby.SlotState.Human && !Multiplayer.instance.lobbySettings.slots[i].ready) {
					readyToStart = false;
				}
			}


			createServerButton.SetActive(false);
			createButton.SetActive(false);
			createButtonController.SetActive(false);
			createServerButtonController.SetActive(false);

			if (type == MPUIType.Skirmish) {
				// A skirmish needs only both teams filled, or developer mode.
				var interactable = state == MPUIState.CreateGame && (teamACount > 0 && teamBCount > 0 || PlayerProfile.instance.isDeveloperMode);
				startGameButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				startGameButton.GetComponent<MenuButton>().SetInteractable(interactable);
				startGameButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				startGameButtonController.GetComponent<ControllerMenuButton>().SetInteractable(interactable);
			} else {
				// A networked lobby also needs the host role, every human ready, and no countdown
				// yet.
				var interactable = state == MPUIState.CreateGame && Multiplayer.instance.IsServer && readyToStart && (teamACount > 0 && teamBCount > 0 || PlayerProfile.instance.isDeveloperMode) && startGameTime < 0;
				startGameButton.SetActive(Multiplayer.instance.IsServer && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				startGameButton.GetComponent<MenuButton>().SetInteractable(interactable);
				startGameButtonController.SetActive(Multiplayer.instance.IsServer && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				startGameButtonController.GetComponent<ControllerMenuButton>().SetInteractable(interactable);


				// A connected client that is not ready sees Ready and one that is ready sees Not
				// Ready, while the game is unlocked; back is hidden while Not Ready shows, so a
				// ready client must cancel first.
				var showReadyButton = Multiplayer.instance.IsConnected && !Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].ready && !Multiplayer.instance.IsServer && !Multiplayer.instance.lobbySettings.gameLocked;
				readyButton.SetActive(showReadyButton && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				readyButtonContoller.SetActive(showReadyButton && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

				var showNotReadyButton = Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer && Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].ready && !Multiplayer.instance.lobbySettings.gameLocked;
				notReadyButton.SetActive(showNotReadyButton && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				notReadyButtonContoller.SetActive(showNotReadyButton && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

				back.gameObject.SetActive(!showNotReadyButton && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				backContoller.gameObject.SetActive(!showNotReadyButton && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			}

			UpdatePings();

			// A flagged refresh first drops out of deck mode, then rebuilds the name and general
			// dropdowns and navigation.
			if (lobbySettingRefreshed) {
				lobbySettingRefreshed = false;
				if (deckNavigationMode) {
					deckNavigationMode = false;
					lastSelectedGameObject = CommonUI.instance.eventSystem.currentSelectedGameObject;
					selectedDeckGameObject.GetComponent<Toggle>().Select();
				}
				UpdateNameOptions();
				UpdateTypeOptions();
				SetupNavigation();
				// A controller client returns focus to its own general dropdown unless chat is
				// open; otherwise any open list is closed, since its options were just rebuilt.
				if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer && MonoBehaviourSingleton<Controller>.instance.isControllerMode && !MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.isChatActive) {
					SelectClientSlot();
				} else if (openedDropdown) {
					openedDropdown.Hide();
					openedDropdown.GetComponent<Dropdown>().Select();
					openedDropdown = null;
				}
				UpdateGameSettings();
			}

			// The swap hint is only for the host or a skirmish.
			swapPlayerButtonController.SetActive(state == MPUIState.CreateGame &&
				MonoBehaviourSingleton<Controller>.instance.isControllerMode &&
				(Multiplayer.instance.IsServer || type == MPUIType.Skirmish));
			

			// Marks the focused item in an open list.
			if (openedDropdown) {
				var rgfButtons = openedDropdown.gameObject.GetComponentsInChildren<Toggle>();
				
				var cl2 = rgfButtons.Length;
				for (var i = 0; i < cl2; ++i) {
					rgfButtons[i].transform.Find("Item SelectDropdown").GetComponent<Image>().enabled = rgfButtons[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject;
				}
			}

			int cl3 = 8;
			for (int i = 0; i < cl3; ++i) {
				var img = createGamePanel.selectButtons[i].GetComponent<Image>();
				img.enabled = createGamePanel.selectButtons[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode;
			}

			for (int i = 0; i < 8; ++i) {
				var img = createGamePanel.playerDropdowns[i].transform.Find("SelectDropdown").GetComponent<Image>();
				img.enabled = (createGamePanel.playerDropdowns[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			}

			for (int i = 0; i < 8; ++i) {
				var img = createGamePanel.generalDropdowns[i].transform.Find("SelectDropdown").GetComponent<Image>();
				img.enabled = createGamePanel.generalDropdowns[i].gameObject.activeSelf &&
					(createGamePanel.generalDropdowns[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject 
					 && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			}

			// Example: at 6.0 the first tick gives 5.98, the integer part drops from 6 to 5, and
			// chat shows 5; when it drops from 1 to 0 chat shows 0, and once the time reaches 0 or
			// less the game starts and the time is pinned at 0.
			if (startGameTime > 0) {
				int oldStartGameTime = (int) startGameTime;
				startGameTime -= Time.deltaTime;
				if (oldStartGameTime != (int) startGameTime) {
					Multiplayer.instance.SendChatClientMessage((oldStartGameTime - 1).ToString(), ChatType.System);
				}
				if (startGameTime <= 0.0f) {
					Multiplayer.instance.StartGame();
					startGameTime = 0;
				}
			}

			var img2 = gameSettings.timeUntilDefeatPanelController.transform.Find("SelectDropdown").GetComponent<Image>();
			img2.enabled = gameSettings.timeUntilDefeatPanelController == CommonUI.instance.eventSystem.currentSelectedGameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode;
			img2 = gameSettings.timeUntilCaptureZeppelinPanelController.transform.Find("SelectDropdown").GetComponent<Image>();
			img2.enabled = gameSettings.timeUntilCaptureZeppelinPanelController == CommonUI.instance.eventSystem.currentSelectedGameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode;
			// D-pad moves in the slot grid are handled by UpdateNavigation.
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				UpdateNavigation();
			}
		}

		/// <summary>
		/// Developer helper: open slots below slotLimit become hard AI with a fixed general index
		/// per slot; slot 0 uses 0, 1 uses 2, 2 uses 1, 3 uses 4, 4 uses 3, 5 uses 6, 6 uses 8 and
		/// 7 uses 9, so at least ten generals are needed.
		/// </summary>
		void FillInTestPlayers(int slotLimit) {
			int cl =  createGamePanel.players.Length;
			for (int i = 0; i < cl; ++i) {
				if (i >= slotLimit) {
					break;
				}

				int l = 0;
				switch (i) {
					case 2:
						l = 1;
						break;
					case 4:
						l = 3;
						break;
					case 6:
						l = 8;
						break;
					case 1:
						l = 2;
						break;
					case 3:
						l = 4;
						break;
					case 5:
						l = 6;
						break;
					case 7:
						l = 9;
						break;
				}

				if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Open) {
					Multiplayer.instance.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.ComputerHard;
					Multiplayer.instance.lobbySettings.slots[i].selectedGeneralID = multiplayerGeneralsUIInfo.generals[l].GID;
				}
			}
			lobbySettingRefreshed = true;
		}

		void HidePings() {
			for (int i = 0; i < 8; ++i) {
				if (createGamePanel.ping[i].activeSelf) {
					createGamePanel.ping[i].SetActive(false);
				}
			}
		}

		/// <summary>
		/// Pings show only for connected internet matches; all indicators are hidden first, then
		/// shown for human slots, and a slot without a peer or peer info keeps its previous sprite
		/// and text.
		/// </summary>
		void UpdatePings() {
			if (!Multiplayer.instance.IsConnected) {
				return;
			}
			if (Multiplayer.instance.type != MultiplayerGameType.InternetMatch) {
				return;
			}
			HidePings();

			for (int i = 0; i < 8; ++i) {
				if (Multiplayer.instance.lobbySettings.slots[i].state != MultiplayerLobby.SlotState.Human) {
					continue;
				}

				createGamePanel.ping[i].SetActive(true);

				var peerId = Multiplayer.instance.lobbySettings.slots[i].peerId;
				if (peerId == PeerId.Invalid) {
					continue;
				}

				var peerInfo = Multiplayer.instance.connectionManager.GetPeer(peerId);
				if (peerInfo == null) {
					continue;
				}
				var pingTime = peerInfo.pingTime;

				// Developer mode also prints the raw ping time.
				if (PlayerProfile.instance.isDeveloperMode) {
					var pingText = string.Empty + pingTime;
					createGamePanel.ping[i].transform.Find("Text").GetComponent<Text>().text = pingText;
				} else {
					createGamePanel.ping[i].transform.Find("Text").GetComponent<Text>().text = string.Empty;
				}

				if (pingTime < greenNetworkThreshold) {
					createGamePanel.ping[i].transform.Find("Indicator").GetComponent<Image>().sprite = createGamePanel.pingIndicators[0];
				} else if (pingTime < yellowNetworkThreshold) {
					createGamePanel.ping[i].transform.Find("Indicator").GetComponent<Image>().sprite = createGamePanel.pingIndicators[1];
				} else {
					createGamePanel.ping[i].transform.Find("Indicator").GetComponent<Image>().sprite = createGamePanel.pingIndicators[2];
				}
			}
		}

		/// <summary>
		/// Moves to the lobby as soon as a connection exists; the timer uses unscaled time, so a
		/// changed time scale does not stretch it, and once it drops below 0, Back disconnects and
		/// returns to the server list.
		/// </summary>
		void UpdateConnecting() {
			if (Multiplayer.instance.IsConnected) {
				SetState(MPUIState.CreateGame);
				return;
			}

			if (joinMatchTimer > 0.0f) {
				joinMatchTimer -= Time.unscaledDeltaTime;
			}

			if (joinMatchTimer < 0.0f) {
				Back();
			}
		}

		/// <summary>
		/// Rebuilds the slot name dropdowns from lobby data with change events suppressed.
		/// </summary>
		void UpdateNameOptions() {

			var prevGameObject = CommonUI.instance.eventSystem.currentSelectedGameObject;
			
			dropdownEventdisabled = true;
			var isServer = IsServer();
			int playerSlotCount = Multiplayer.instance.GetPlayerSlotCount();
			int cl = createGamePanel.playerDropdowns.Length;
			for (int i = 0; i < cl; ++i) {
				var dropdown = createGamePanel.playerDropdowns[i];
				dropdown.options.Clear();

				if (!MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.isChatActive) {
					dropdown.Hide();
				}

				// Slots past the lobby's slot count show Closed in red.
				if (i >= playerSlotCount) {
					dropdown.options.Add(new Dropdown.OptionData("<color=#ab0103>" + closed + "</color>"));
				} else if (Multiplayer.instance.IsConnected && i == (int)Multiplayer.instance.localPlayerId || type == MPUIType.Skirmish && Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human) {
					dropdown.options.Add(new Dropdown.OptionData(Multiplayer.instance.GetPlayerName(i)));
				} else if (isServer) {
					if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human) {
						dropdown.options.Add(new Dropdown.OptionData(Multiplayer.instance.GetPlayerName(i)));
					} else {
						dropdown.options.Add(new Dropdown.OptionData(open));
					}
					dropdown.options.Add(new Dropdown.OptionData(close));
					dropdown.options.Add(new Dropdown.OptionData(computerEasy));
					dropdown.options.Add(new Dropdown.OptionData(computerNormal));
					dropdown.options.Add(new Dropdown.OptionData(computerHard));

					if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerHard) {
						dropdown.value = 4;
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerNormal) {
						dropdown.value = 3;
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerEasy) {
						dropdown.value = 2;
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Closed) {
						dropdown.value = 1;
					} else {
						dropdown.value = 0;
					}
				} else {
					// A client sees one read-only entry for the slot's state.
					if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human) {
						dropdown.options.Add(new Dropdown.OptionData(Multiplayer.instance.GetPlayerName(i)));
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Open) {
						dropdown.options.Add(new Dropdown.OptionData(open));
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Closed) {
						dropdown.options.Add(new Dropdown.OptionData(close));
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerEasy) {
						dropdown.options.Add(new Dropdown.OptionData(computerEasy));
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerNormal) {
						dropdown.options.Add(new Dropdown.OptionData(computerNormal));
					} else if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.ComputerHard) {
						dropdown.options.Add(new Dropdown.OptionData(computerHard));
					}
					dropdown.value = 0;
				}

				dropdown.captionText = dropdown.captionText;
			}
			dropdownEventdisabled = false;

			// Rebuilding can move focus, so the previous object is selected again unless chat is
			// open.
			if (!MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.isChatActive) {
				CommonUI.instance.eventSystem.SetSelectedGameObject(prevGameObject);
			}
		}

		/// <summary>
		/// While a full general list is open, entries for generals that are not available are made
		/// non-interactable and grey; the Dropdown List child exists only while Unity shows the
		/// list, and entry 0 is never changed.
		/// </summary>
		void UpdateGeneralOptions() {
			var gens = multiplayerGeneralsUIInfo.generals;
			var cl = gens.Length;
			for (int i = 0, cl2 = createGamePanel.generalDropdowns.Length; i < cl2; ++i) {
				if (createGamePanel.generalDropdowns[i].options.Count == cl) {
					var tr = createGamePanel.generalDropdowns[i].transform.Find("Dropdown List");
					if (tr == null) {
						continue;
					}

					var rgfButtons = tr.Find("Viewport").Find("Content").GetComponentsInChildren<Toggle>();
					for (int j = 1, cl3 = cl; j < cl3; j++) {
						var option = rgfButtons[j].GetComponent<Toggle>();
						option.interactable = IsGeneralAvaliable(j);
						option.transform.Find("Item Label").gameObject.GetComponent<Text>().color = option.interactable == false ? Color.gray : Color.white;
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the general dropdowns with change events suppressed.
		/// </summary>
		void UpdateTypeOptions() {

			var prevGameObject = CommonUI.instance.eventSystem.currentSelectedGameObject;

			dropdownEventdisabled = true;

			for (int i = 0, cl = createGamePanel.generalDropdowns.Length; i < cl; ++i) {

				var notEmpty = Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human ||
				               Multiplayer.instance.lobbySettings.IsComputer(i);

				// Empty slots whose dropdown is already hidden are skipped; empty slots still
				// shown are rebuilt until DisableActionsDropdown hides them.
				if (!notEmpty && !createGamePanel.generalDropdowns[i].gameObject.activeSelf) {
					continue;
				}

				createGamePanel.generalDropdowns[i].gameObject.SetActive(true);
				var dropdown = createGamePanel.generalDropdowns[i];
				dropdown.options.Clear();

				if (!MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.isChatActive) {
					dropdown.Hide();
				}

				var playerSlotCount = Multiplayer.instance.GetPlayerSlotCount();
				// The full list is editable offline, for the player's own slot, and for the host
				// on non-human slots within the slot count; the shown option is the slot's
				// general, or 0 when its ID is not in the list.
				if (!Multiplayer.instance.IsConnected || i == (int)Multiplayer.instance.localPlayerId || Multiplayer.instance.IsServer && i < playerSlotCount && !(Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human)) {
					var gens = multiplayerGeneralsUIInfo.generals;
					var cl2 = gens.Length;
					var generalIdx = 0;
					for (var j = 0; j < cl2; ++j) {
						var g = gens[j];
						var shortName = Localization.instance.GetLocalizedText(g.uiInfo.shortName);
						var shortRoleName = Localization.instance.GetLocalizedText(g.uiInfo.shortRoleName);
						createGamePanel.generalDropdowns[i].options.Add(new Dropdown.OptionData(shortName + " - " + shortRoleName));
						if (Multiplayer.instance.lobbySettings.slots[i].selectedGeneralID == g.GID) {
							generalIdx = j;
						}
					}
					dropdown.value = generalIdx;
				} else {
					// Any other slot gets one read-only entry with its general's names.
					var general = GetGeneral(Multiplayer.instance.lobbySettings.slots[i].selectedGeneralID);
					var shortName = Localization.instance.GetLocalizedText(general.uiInfo.shortName);
					var shortRoleName = Localization.instance.GetLocalizedText(general.uiInfo.shortRoleName);
					createGamePanel.generalDropdowns[i].options.Add(new Dropdown.OptionData(shortName + " - " + shortRoleName));
					dropdown.value = 0;
				}

				dropdown.captionText = dropdown.captionText;
			}
			dropdownEventdisabled = false;

			if (!MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.isChatActive) {
				CommonUI.instance.eventSystem.SetSelectedGameObject(prevGameObject);
			}
		}

		/// <summary>
		/// Unknown IDs fall back to the first general through GetGeneralIndex.
		/// </summary>
		MultiplayerGeneralUI.GeneralData GetGeneral(int gid) {
			var index = GetGeneralIndex(gid);
			return index < 0 ? null : multiplayerGeneralsUIInfo.generals[index];
		}

		int GetGeneralIndex(int gid) {
			// Example: an ID not in the list gives FindIndex -1, and Mathf.Max turns it into 0.
			return Mathf.Max(Array.FindIndex(multiplayerGeneralsUIInfo.generals, (g) => g.GID == gid), 0);
		}

		/// <summary>
		/// Controller left and right moves in the lobby grid, where even slots form the left column
		/// and odd slots the right; a press acts once until the D-pad is released.
		/// </summary>
		void UpdateNavigation() {
		
			// With nothing focused, focus goes to slot 0 first.
			if (CommonUI.instance.eventSystem.currentSelectedGameObject == null) {
				this.createGamePanel.playerDropdowns[0].Select();
			}

			if (CommonUI.instance.eventSystem.currentSelectedGameObject.GetComponent<Button>()) {
				return;
			}

			if (deckNavigationMode || openedDropdown) {
				return;
			}
			
			var isServer = IsServer();
			
			var dpadX = Input.GetAxis("DPadX");
			var dpadY = Input.GetAxis("DPadY");
			if (lockDPad) {
				if (dpadX == 0 && dpadY == 0) {
					lockDPad = false;
				}
			} else {
				if (dpadX > 0 || dpadX < 0) {
					lockDPad = true;
					bool left = dpadX < 0;
					bool right = dpadX > 0;

					if (CommonUI.instance.eventSystem.currentSelectedGameObject.transform.parent == createGamePanel.panel) {
					} else if (!isServer) {
						var dropdown = CommonUI.instance.eventSystem.currentSelectedGameObject.GetComponent<Dropdown>();
						for (var i = 0; i < 8; ++i) {
							if (createGamePanel.playerDropdowns[i] == dropdown) {
								if (i % 2 == 0 && right) {
									createGamePanel.playerDropdowns[i + 1].Select();
									break;
								}
								if (i % 2 == 1 && left) {
									createGamePanel.playerDropdowns[i - 1].Select();
									break;
								}
							}

							if (createGamePanel.generalDropdowns[i] == dropdown) {
								if (i % 2 == 0 && right) {
									if (createGamePanel.generalDropdowns[i + 1].gameObject.activeSelf) {
										createGamePanel.generalDropdowns[i + 1].Select();
									} else {
										createGamePanel.playerDropdowns[i + 1].Select();
									}
									break;
								}
								if (i % 2 == 1 && left) {
									if (createGamePanel.generalDropdowns[i - 1].gameObject.activeSelf) {
										createGamePanel.generalDropdowns[i - 1].Select();
									} else {
										createGamePanel.playerDropdowns[i - 1].Select();
									}
									break;
								}
							}
						}
					} else if (CommonUI.instance.eventSystem.currentSelectedGameObject == this.gameSettings.timeUntilDefeatPanelController ||
					           CommonUI.instance.eventSystem.currentSelectedGameObject == this.gameSettings.timeUntilCaptureZeppelinPanelController) {
						// From a time setting, the host returns to the saved slot, or crosses to
						// the neighbour in the other column when the press points that way.
						for (var i = 0; i < 8; ++i) {
							if (createGamePanel.playerDropdowns[i] == lastSelectedPlayerSlot) {
								if (i % 2 == 0 && left || i % 2 == 1 && right) {
									lastSelectedPlayerSlot.Select();
									break;
								}
								if (i % 2 == 0 && right) {
									createGamePanel.playerDropdowns[i + 1].Select();
									break;
								}
								if (i % 2 == 1 && left) {
									createGamePanel.playerDropdowns[i - 1].Select();
									break;
								}
							}

							if (createGamePanel.generalDropdowns[i] == lastSelectedPlayerSlot) {
								if (i % 2 == 0 && left || i % 2 == 1 && right) {
									lastSelectedPlayerSlot.Select();
									break;
								}
								if (i % 2 == 0 && right) {
									if (createGamePanel.generalDropdowns[i + 1].gameObject.activeSelf) {
										createGamePanel.generalDropdowns[i + 1].Select();
									} else {
										createGamePanel.playerDropdowns[i + 1].Select();
									}
									break;
								}
								if (i % 2 == 1 && left) {
									if (createGamePanel.generalDropdowns[i - 1].gameObject.activeSelf) {
										createGamePanel.generalDropdowns[i - 1].Select();
									} else {
										createGamePanel.playerDropdowns[i - 1].Select();
									}
									break;
								}
							}
						}
					} else {
						// A host press toward the outer edge, left on an even slot or right on an
						// odd one, does nothing; toward the middle it saves the slot and jumps to
						// the time settings, so those act as the middle column.
						var addNav = true;
						var dropdown = CommonUI.instance.eventSystem.currentSelectedGameObject.GetComponent<Dropdown>();
						for (var i = 0; i < 8; ++i) {
							if (createGamePanel.playerDropdowns[i] == dropdown || createGamePanel.generalDropdowns[i] == dropdown) {
								if (i % 2 == 0 && left || i % 2 == 1 && right) {
									addNav = false;
									break;
								}
							}
						}

						if (addNav) {
							lastSelectedPlayerSlot = dropdown;
							if (this.gameSettings.timeUntilCaptureZeppelinPanelController.activeSelf) {
								this.gameSettings.timeUntilCaptureZeppelinPanelController.GetComponent<Dropdown>().Select();
							} else {
								this.gameSettings.timeUntilDefeatPanelController.GetComponent<Dropdown>().Select();
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// After 0.1 seconds each general dropdown is shown exactly when its slot holds a human or
		/// an AI.
		/// </summary>
		IEnumerator DisableActionsDropdown() {
			yield return new WaitForSeconds(0.1f);

			for (int i = 0, cl = createGamePanel.generalDropdowns.Length; i < cl; ++i) {
				var notEmpty = Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human ||
				               Multiplayer.instance.lobbySettings.IsComputer(i);
				createGamePanel.generalDropdowns[i].gameObject.SetActive(notEmpty);
			}
		}

		/// <summary>
		/// Sets controller navigation for the slot grid; left and right are left to
		/// UpdateNavigation, and mouse mode turns navigation off.
		/// </summary>
		void SetupNavigation() {
			StartCoroutine(DisableActionsDropdown());
			for (int i = 0, cl = createGamePanel.generalDropdowns.Length; i < cl; ++i) {
				var nav = new Navigation();

				var notEmpty = Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human ||
				               Multiplayer.instance.lobbySettings.IsComputer(i);

				if (notEmpty) {
					createGamePanel.generalDropdowns[i].gameObject.SetActive(notEmpty);
				}

				if (!Controller.instance.isControllerMode || !notEmpty) {
					nav.mode = Navigation.Mode.None;
					createGamePanel.generalDropdowns[i].GetComponent<Dropdown>().navigation = nav;
				} else {
					nav.mode = Navigation.Mode.Explicit;

					// Up goes to the slot's name dropdown, down to the name dropdown two slots on,
					// the next row in the same column.
					nav.selectOnUp = createGamePanel.playerDropdowns[i];

					if (i < 6) {
						nav.selectOnDown = createGamePanel.playerDropdowns[i + 2];
					}

					createGamePanel.generalDropdowns[i].GetComponent<Dropdown>().navigation = nav;
				}
			}

			for (int i = 0, cl = createGamePanel.playerDropdowns.Length; i < cl; ++i) {
				var nav = new Navigation();

				if (!Controller.instance.isControllerMode) {
					nav.mode = Navigation.Mode.None;
					createGamePanel.playerDropdowns[i].GetComponent<Dropdown>().navigation = nav;
				} else {
					nav.mode = Navigation.Mode.Explicit;

					// Up goes to the slot two back, to its general dropdown when occupied; down
					// goes to this slot's general dropdown when occupied, otherwise to the name
					// dropdown two slots on.
					if (i > 1) {
						var notEmpty = Multiplayer.instance.lobbySettings.slots[i - 2].state == MultiplayerLobby.SlotState.Human ||
						               Multiplayer.instance.lobbySettings.IsComputer(i - 2);
						nav.selectOnUp = notEmpty ? createGamePanel.generalDropdowns[i - 2] : createGamePanel.playerDropdowns[i - 2];
					}

					var notEmpty2 = Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human ||
					               Multiplayer.instance.lobbySettings.IsComputer(i);
					
					if (notEmpty2) {
						nav.selectOnDown = createGamePanel.generalDropdowns[i];
					} else if (i < 6) {
						nav.selectOnDown = createGamePanel.playerDropdowns[i + 2];
					}

					createGamePanel.playerDropdowns[i].GetComponent<Dropdown>().navigation = nav;
				}
			}


			// The two time dropdowns link up and down only for a controller host while the
			// zeppelin setting is shown; otherwise navigation is turned off.
			if (!gameSettings.timeUntilCaptureZeppelinPanelController.activeSelf ||
			    !MonoBehaviourSingleton<Controller>.instance.isControllerMode || !this.IsServer()) {

				var nav = new Navigation();
				nav.mode = Navigation.Mode.None;

				this.gameSettings.timeUntilCaptureZeppelinPanelController.GetComponent<Dropdown>().navigation = nav;
				this.gameSettings.timeUntilDefeatPanelController.GetComponent<Dropdown>().navigation = nav;

			} else {

				var nav = new Navigation();
				nav.mode = Navigation.Mode.Explicit;
				nav.selectOnDown = this.gameSettings.timeUntilDefeatPanelController.GetComponent<Dropdown>();
				this.gameSettings.timeUntilCaptureZeppelinPanelController.GetComponent<Dropdown>().navigation = nav;

				nav = new Navigation();
				nav.mode = Navigation.Mode.Explicit;
				nav.selectOnUp = this.gameSettings.timeUntilCaptureZeppelinPanelController.GetComponent<Dropdown>();

				this.gameSettings.timeUntilDefeatPanelController.GetComponent<Dropdown>().navigation = nav;

			}
		}

		public void SelectDropBox() {
			CommonUI.instance.PlayClickSound();
		}

		/// <summary>
		/// Applies the chosen region, then toggles the list closed through SelectRegionDropdown.
		/// </summary>
		public void SelectRegion() {
			if (dropdownEventdisabled) {
				return;
			}
			Multiplayer.instance.SetRegion((Region) region.value);
			SelectRegionDropdown();
		}

		/// <summary>
		/// Toggles the region list; opening saves focus and focuses the current option, and closing
		/// returns to the saved object when it is a button, or clears focus.
		/// </summary>
		public void SelectRegionDropdown() {
			CommonUI.instance.PlayClickSound();
			regionSelected = !regionSelected;
			if (regionSelected) {
				lastSelectedGameObject = CommonUI.instance.eventSystem.currentSelectedGameObject;
				region.Select();
				region.Show();

				var rgfButtons = region.gameObject.GetComponentsInChildren<Toggle>();
				rgfButtons[region.value].GetComponent<Toggle>().Select();

			} else {
				region.Hide();

				if (lastSelectedGameObject && lastSelectedGameObject.GetComponent<Button>()) {
					lastSelectedGameObject.GetComponent<Button>().Select();
				} else {
					CommonUI.instance.eventSystem.SetSelectedGameObject(null);
				}
			}
		}
		
		/// <summary>
		/// Host slot choice. On a human slot the player is kicked and reset, then options 1 to 4
		/// set Closed or an AI level; option 0 leaves whatever ResetPlayer set.
		/// </summary>
		public void SetNameDropdown(int index) {
			if (dropdownEventdisabled) {
				return;
			}

			CommonUI.instance.PlayClickSound();

			if (Multiplayer.instance.lobbySettings.slots[index].state == MultiplayerLobby.SlotState.Human) {
				Multiplayer.instance.KickPlayer((PlayerId) index);
				Multiplayer.instance.ResetPlayer(index);


				if (createGamePanel.playerDropdowns[index].value == 1) {
					Multiplayer.instance.lobbySettings.slots[index].state = MultiplayerLobby.SlotState.Closed;
				} else if (createGamePanel.playerDropdowns[index].value == 2) {
					Multiplayer.instance.lobbySettings.slots[index].state = MultiplayerLobby.SlotState.ComputerEasy;
				} else if (createGamePanel.playerDropdowns[index].value == 3) {
					Multiplayer.instance.lobbySettings.slots[index].state = MultiplayerLobby.SlotState.ComputerNormal;
				} else if (createGamePanel.playerDropdowns[index].value == 4) {
					Multiplayer.instance.lobbySettings.slots[index].state = MultiplayerLobby.SlotState.ComputerHard;
				}
			} else {

				// On any other slot option n becomes SlotState value n + 1, so the host option
				// order in UpdateNameOptions must stay in step with SlotState.
				Multiplayer.instance.lobbySettings.slots[index].state = (MultiplayerLobby.SlotState) ((byte) createGamePanel.playerDropdowns[index].value + (byte) 1);
			}

			// An AI slot with general ID 0 gets a fixed general ID.
			if (Multiplayer.instance.lobbySettings.IsComputer(index) && Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID == 0) {
				Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID = -1088930211;
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			} else {
				lobbySettingRefreshed = true;
			}

			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			Select();
		}

		public void SetTypeDropdown(int index) {
			// A ready client cannot change its general; the refresh flag rebuilds the dropdown so
			// it shows the old choice again.
			if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer && Multiplayer.instance.lobbySettings.slots[(int)Multiplayer.instance.localPlayerId].ready) {
				lobbySettingRefreshed = true;
				return;
			}
			if (dropdownEventdisabled) {
				return;
			}

			CommonUI.instance.PlayClickSound();

			// For editable slots the option index equals the general index, because
			// UpdateTypeOptions lists all generals in order.
			var generalID = multiplayerGeneralsUIInfo.generals[createGamePanel.generalDropdowns[index].value].GID;

			if (Multiplayer.instance.IsConnected && Multiplayer.instance.localPlayerId == (PlayerId) index || !Multiplayer.instance.IsConnected && Multiplayer.instance.lobbySettings.slots[index].state == MultiplayerLobby.SlotState.Human) {

				PlayerProfile.instance.lastSelectedMPGeneralID = generalID;
				PlayerProfile.instance.Save();
				InitGeneralDeckPanel();
			}

			// A client sends a request with the profile's general, while the host or offline play
			// writes the slot and then broadcasts or flags a refresh.
			if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer) {
				Multiplayer.instance.SendSelectGeneralMessage(index, PlayerProfile.instance.lastSelectedMPGeneralID);
			} else {
				
				Multiplayer.instance.lobbySettings.slots[index].selectedGeneralID = generalID;

				if (Multiplayer.instance.IsConnected) {
					Multiplayer.instance.SendLobbyMessageToAll();
				} else {
					lobbySettingRefreshed = true;
				}
			}

			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			Select();
		}

		public void SelectGameTypeDropdown() {
			if (dropdownEventdisabled) {
				return;
			}

			var dropdown = this.gameSettings.gameTypePanelController.GetComponent<Dropdown>();
			
			// Option index is cast straight to GameType.
			Multiplayer.instance.lobbySettings.gameType = (GameType) dropdown.value;
			CommonUI.instance.PlayClickSound();

			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			} else {
				lobbySettingRefreshed = true;
			}

			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			Select();
		}

		public void SelectTimeUntilDefeatPanelDropdown() {
			if (dropdownEventdisabled) {
				return;
			}

			var dropdown = this.gameSettings.timeUntilDefeatPanelController.GetComponent<Dropdown>();

			// Stores the option index; UpdateGameSettings turns it into a label.
			Multiplayer.instance.lobbySettings.timeUntilDefeat = dropdown.value;
			CommonUI.instance.PlayClickSound();

			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			} else {
				lobbySettingRefreshed = true;
			}

			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			Select();
		}

		public void SelectTimeUntilCaptureZeppelinPanelDropdown() {
			if (dropdownEventdisabled) {
				return;
			}

			var dropdown = this.gameSettings.timeUntilCaptureZeppelinPanelController.GetComponent<Dropdown>();

			Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin = dropdown.value;
			CommonUI.instance.PlayClickSound();

			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			} else {
				lobbySettingRefreshed = true;
			}

			CommonUI.instance.skipNextUpdateBecauseOfUIEvent = true;
			Select();
		}
				
		/// <summary>
		/// Called when the input mode changes: rebinds controller buttons, starts deck mode at the
		/// first icon and refreshes buttons and settings.
		/// </summary>
		internal void UpdateControllerState() {
			MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
			selectedDeckGameObject = deckIcons[0];
			UpdateButtonts();
			UpdateGameSettings();
		}
		
		internal void UpdateState() {
			switch (state) {
				case MPUIState.LobbyMenu:
					UpdateLobby();
					break;
				case MPUIState.QuickMatch:
					UpdateQuickMatch();
					break;
				case MPUIState.SelectMap:
					UpdateSelectMap();
					break;
				case MPUIState.CreateGame:
					UpdateCreateGame();
					break;
				case MPUIState.Connecting:
					UpdateConnecting();
					break;
			}
		}

		public void SelectPassword() {
			gameSettings.inputField.interactable = true;
			gameSettings.inputField.ActivateInputField();
			gameSettings.inputField.Select();
		}

		internal bool IsServer() {
			// Having no connection manager counts as host, which covers skirmish and offline
			// setup.
			return Multiplayer.instance.connectionManager == null || Multiplayer.instance.IsServer;
		}

		/// <summary>
		/// Sets the visibility of every settings widget for the current state and input mode and
		/// fills their texts.
		/// </summary>
		void UpdateGameSettings() {
			// Time settings use the dropdown variant only for a controller host; clients and mouse
			// users get the text variant.
			var controllerPanels = Controller.instance.isControllerMode && IsServer();

			gameSettings.panel.SetActive(state == MPUIState.LobbyMenu || state == MPUIState.CreateGame || state == MPUIState.SelectMap);

			gameSettings.gameTypePanel.SetActive(state == MPUIState.SelectMap && !Controller.instance.isControllerMode);
			gameSettings.gameTypePanelController.SetActive(state == MPUIState.SelectMap && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			gameSettings.gameTypeInfoController.SetActive(state == MPUIState.SelectMap && MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.lobbySettings.mission != Missions.MP05);

			gameSettings.gameTypeArrowLeft.SetActive(state == MPUIState.SelectMap);
			gameSettings.gameTypeArrowRight.SetActive(state == MPUIState.SelectMap);

			gameSettings.gameTypeDesc.SetActive(state == MPUIState.SelectMap || state == MPUIState.CreateGame);
			gameSettings.gameTypeInfo.SetActive(state == MPUIState.SelectMap && type != MPUIType.Skirmish);
			gameSettings.passwordPanel.SetActive(state == MPUIState.SelectMap && type == MPUIType.Normal);
			gameSettings.passwordHint.SetActive(false);
			gameSettings.passwordInfoPanel.SetActive(state == MPUIState.CreateGame && Multiplayer.instance.lobbySettings.password.Length > 0);
			gameSettings.inputField.gameObject.SetActive(state == MPUIState.SelectMap);

			gameSettings.timeUntilDefeatPanel.SetActive(state == MPUIState.CreateGame && !controllerPanels);
			gameSettings.timeUntilDefeatPanelController.SetActive(state == MPUIState.CreateGame && controllerPanels);
			gameSettings.timeUntilCaptureZeppelinPanel.SetActive(state == MPUIState.CreateGame && Multiplayer.instance.lobbySettings.gameType == GameType.Classic && !controllerPanels);
			gameSettings.timeUntilCaptureZeppelinPanelController.SetActive(state == MPUIState.CreateGame && Multiplayer.instance.lobbySettings.gameType == GameType.Classic && controllerPanels);
		
		
			gameSettings.dpad.gameObject.SetActive(state == MPUIState.SelectMap && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			switch (state) {
				case MPUIState.LobbyMenu:
					break;
				case MPUIState.CreateGame:
					createGamePanel.hintText.text = Localization.instance.GetLocalizedText(Multiplayer.instance.lobbySettings.gameType.ToString() + "Mode");
					gameSettings.passwordInfo.text = Multiplayer.instance.lobbySettings.password;
					gameSettings.gameTypeDescText.text = Localization.instance.GetLocalizedText(Multiplayer.instance.lobbySettings.gameType + "_Desc");

				// Index 0 shows Off; any other index is formatted in minutes from the table.
				// Example: index 2 fills the Minute text with
				// GameParams.multiplayerTimeUntilDefeat[2].
				if (Multiplayer.instance.lobbySettings.timeUntilDefeat == 0) {
					gameSettings.timeUntilDefeatText.text = Localization.instance.GetLocalizedText("Off");
				} else {
					string t = Localization.instance.GetLocalizedText("Minute");
					t = string.Format(t, GameParams.multiplayerTimeUntilDefeat[Multiplayer.instance.lobbySettings.timeUntilDefeat].ToString());
					gameSettings.timeUntilDefeatText.text = t;
				}

				if (Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin == 0) {
					gameSettings.timeUntilCaptureZeppelinText.text = Localization.instance.GetLocalizedText("Off");
				} else {
					string t = Localization.instance.GetLocalizedText("Minute");
					t = string.Format(t, GameParams.multiplayerTimeUntilCaptureZeppelin[Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin].ToString());
					gameSettings.timeUntilCaptureZeppelinText.text = t;
				}


					// Arrows show only for the host before the countdown starts.
					gameSettings.timeUntilDefeatArrowLeft.SetActive(IsServer() && startGameTime == -1);
					gameSettings.timeUntilDefeatArrowRight.SetActive(IsServer() && startGameTime == -1);
					gameSettings.timeUntilCaptureZeppelintArrowLeft.SetActive(IsServer() && startGameTime == -1);
					gameSettings.timeUntilCaptureZeppelinArrowRight.SetActive(IsServer() && startGameTime == -1);
					break;
				case MPUIState.SelectMap:
					gameSettings.gameTypeText.text = Localization.instance.GetLocalizedText(Multiplayer.instance.lobbySettings.gameType.ToString() + "Mode");
					break;
			}
		}
				
		/// <summary>
		/// Steps the game type down and wraps within 0 to count - 1. Example: with two types, 0
		/// goes to 1; connected lobbies then broadcast the change.
		/// </summary>
		public void GameTypeSelectLeft() {
			if (Multiplayer.instance.lobbySettings.gameType == 0) {
				Multiplayer.instance.lobbySettings.gameType = (GameType) Enum.GetValues(typeof(GameType)).Length - 1;
			} else {
				Multiplayer.instance.lobbySettings.gameType -= 1;
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			}
			UpdateGameSettings();
		}

		/// <summary>
		/// Steps up and wraps from the last type to Normal.
		/// </summary>
		public void GameTypeSelectRight() {
			if ((int)Multiplayer.instance.lobbySettings.gameType == Enum.GetValues(typeof(GameType)).Length - 1) {
				Multiplayer.instance.lobbySettings.gameType = GameType.Normal;
			} else {
				Multiplayer.instance.lobbySettings.gameType += 1;
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			}
			UpdateGameSettings();
		}

		/// <summary>
		/// Wraps within the table. Example: with 5 entries, 0 goes to 4.
		/// </summary>
		public void TimeUntilDefeatSelectLeft() {
			
			Multiplayer.instance.lobbySettings.timeUntilDefeat--;
			if (Multiplayer.instance.lobbySettings.timeUntilDefeat < 0) {
				Multiplayer.instance.lobbySettings.timeUntilDefeat = GameParams.multiplayerTimeUntilDefeat.Length - 1; 
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			}
			UpdateGameSettings();
		}
		
		/// <summary>
		/// Wraps from the last entry to 0, which UpdateGameSettings shows as Off.
		/// </summary>
		public void TimeUntilDefeatSelectRight() {
			Multiplayer.instance.lobbySettings.timeUntilDefeat++;
			if (Multiplayer.instance.lobbySettings.timeUntilDefeat >= GameParams.multiplayerTimeUntilDefeat.Length) {
				Multiplayer.instance.lobbySettings.timeUntilDefeat = 0;
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			}
			UpdateGameSettings();
		}
		
		public void TimeUntilCaptureZeppelinSelectLeft() {
			Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin--;
			if (Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin < 0) {
				Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin = GameParams.multiplayerTimeUntilCaptureZeppelin.Length - 1; 
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			}
			UpdateGameSettings();
		}
		
		public void TimeUntilCaptureZeppelinSelectRight() {
			Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin++;
			if (Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin >= GameParams.multiplayerTimeUntilCaptureZeppelin.Length) {
				Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin = 0;
			}
			if (Multiplayer.instance.IsConnected) {
				Multiplayer.instance.SendLobbyMessageToAll();
			}
			UpdateGameSettings();
		}

		/// <summary>
		/// Per-frame entry for this screen; nothing runs while a message box is open.
		/// </summary>
		internal void ClientUpdate() {
			if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive) {
				return;
			}

			// Escape goes back, unless a dropdown or a text field is selected: there it is theirs.
			var selected = CommonUI.instance.eventSystem.currentSelectedGameObject;
			if (Input.GetKeyDown(KeyCode.Escape) && !(selected && (selected.GetComponent<Dropdown>() || selected.GetComponent<InputField>()))) {
				Back();
				return;
			}

			UpdateState();

			// Return or joystick button 6 opens lobby chat when it is closed and chat is enabled,
			// with Shift choosing team chat; in every other case the chat UI gets the frame to
			// handle input itself.
			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Joystick1Button6)) {
				if (type != MPUIType.Skirmish && state == MPUIState.CreateGame && !MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.isChatActive && MetaGame.instance.chatEnabled) {
					var teamChat = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
					MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.SetChatMode(teamChat ? ChatType.Team : ChatType.All);
				} else {
					MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.ClientUpdate();
				}
			} else {
				MonoBehaviourChatUISingleton<MultiplayerMenuChatUI>.instance.ClientUpdate();
			}
			MonoBehaviourSingleton<GlobalChatUI>.instance.ClientUpdate();


			var img =	region.transform.Find("SelectDropdown").GetComponent<Image>();
			img.enabled = region.gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject;
			
			// Marks the focused option in the open region list.
			if (regionSelected) {
				var rgfButtons = region.gameObject.GetComponentsInChildren<Toggle>();
				var cl = rgfButtons.Length;
				for (int i = 0; i < cl; ++i) {
					rgfButtons[i].transform.Find("Item SelectDropdown").GetComponent<Image>().enabled = rgfButtons[i].gameObject == CommonUI.instance.eventSystem.currentSelectedGameObject;
				}
			}
		}
	}
}
