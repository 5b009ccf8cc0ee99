using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

public class MainMenuUI : MonoBehaviourSingleton<MainMenuUI>
{
    /// <summary>
    /// Cached in Start from the background objects in mainMenuPanel. The neutral player loops
    /// behind the menu from the start; each flag player is started only when PlayCampaignVideo
    /// picks a campaign of its side.
    /// </summary>
    private VideoPlayer backgroundVideoPlayer;
    private VideoPlayer germanVideoPlayer;
    private VideoPlayer sovietVideoPlayer;
    private VideoPlayer alliedVideoPlayer;
    private VideoPlayer britishVideoPlayer;
    private VideoPlayer finnVideoPlayer;
    private VideoPlayer japanVideoPlayer;

    /// <summary>
    /// Inspector-assigned scene references. Most entries come in pairs, one object for mouse use
    /// and a "Controller" variant for gamepad use, and the code toggles between the two according
    /// to Controller.isControllerMode.
    /// </summary>
    [Serializable]
    public struct MainMenuPanel
    {
        //Main Menu
        public GameObject panel;
        public GameObject buttonPanel;
        public GameObject backgroundGerman;
        public GameObject backgroundSoviet;
        public GameObject backgroundAllied;
        public GameObject backgroundBritish;
        public GameObject backgroundNeutral;
        public GameObject backgroundFinn;
        public GameObject backgroundJapan;
        public GameObject menu;
        public GameObject quitButton;
        public GameObject quitToTitleButtonController;
        public GameObject backButton;
        public GameObject backButtonController;
        public GameObject selectButtonController;
        public GameObject welcomeMessage;
        public GameObject modButton;
        public GameObject modButtonController;
        public GameObject loadButton;
        public GameObject loadButtonController;
        public GameObject facebookButton;
        public GameObject facebookTooltip;
        public GameObject newsletterButton;
        public GameObject newsletterTooltip;
        public GameObject logo;
        public GameObject logoXBOX;
        public Image subLogo;
        public Image subLogoXBOX;
        public GameObject socialButtonController;
        public GameObject socialButtons;
    }
    /// <summary>
    /// The one set of buttons under the "Menu" child, reused by every submenu through
    /// MenuButtonUI.SetupButtons. buttons[0].buttonType is read in several places to tell whether
    /// the top-level menu is showing.
    /// </summary>
    private MenuButtonUI[] buttons;
    /// <summary>
    /// Top-level entries in display order; GetDLCIndex maps the campaign entries to add-on indices
    /// 0 to 4, and SelectMainMenuButtons drops hidden add-on entries from this list before building
    /// the buttons.
    /// </summary>
    private static MenuType[] normalMenu = new[] { MenuType.MainCampaign, MenuType.DLC1Campaign, MenuType.DLC3Campaign, MenuType.DLC4Campaign, MenuType.DLC2Campaign, MenuType.BonusMissions, MenuType.Multiplayer, MenuType.Skirmish, MenuType.Settings };
    /// <summary>
    /// Only its first entry is compared in the shown code; because it starts with MainCampaign like
    /// normalMenu, both checks against buttons[0] detect the same top-level state.
    /// </summary>
    private static MenuType[] normalMenuWithProfile = new[] { MenuType.MainCampaign, MenuType.DLC1Campaign, MenuType.DLC3Campaign, MenuType.DLC4Campaign, MenuType.DLC2Campaign, MenuType.BonusMissions, MenuType.Multiplayer, MenuType.Skirmish, MenuType.Settings, MenuType.Profile };
    /// <summary>
    /// Campaign submenu shown by SelectSinglePlayer; each campaign entry is routed through OnClick
    /// to SelectCampaignButton with its pack and side.
    /// </summary>
    private static MenuType[] campaignMenu = new[] { MenuType.Tutorial, MenuType.GermanCampaign, MenuType.SovietCampaign, MenuType.AlliedCampaign, MenuType.MissionExtras, MenuType.Credits };
    /// <summary>
    /// Each add-on submenu lists the two sides of that pack; SelectDLCCampaign picks one of these
    /// four arrays from the pack.
    /// </summary>
    private static MenuType[] campaignMenuDLC1 = new[] { MenuType.DunkirkGermanCampaign, MenuType.DunkirkAlliedCampaign };
    private static MenuType[] campaignMenuDLC2 = new[] { MenuType.PacificJapanCampaign, MenuType.PacificUsCampaign };
    private static MenuType[] campaignMenuDLC3 = new[] { MenuType.FinlandFinnCampaign, MenuType.FinlandSovietCampaign };
    private static MenuType[] campaignMenuDLC4 = new[] { MenuType.AfricaAxisCampaign, MenuType.AfricaAlliedCampaign };
    /// <summary>
    /// Multiplayer entries; OnClick maps Internet and LAN to the lobby state and QuickMatch to the
    /// quick-match state of MultiplayerUI.
    /// </summary>
    private static MenuType[] multiplayerMenu = new[] { MenuType.Internet, MenuType.QuickMatch, MenuType.LAN };
    /// <summary>
    /// Profile submenu actions, each dispatched by OnClick to one of the private methods at the end
    /// of the class.
    /// </summary>
    private static MenuType[] profileMenu = new[] { MenuType.ResetProfile, MenuType.ResetAchievements, MenuType.FinishMissions, MenuType.FinishMissions3Star, MenuType.ResetSettingsToDefault, MenuType.ShowReplays, MenuType.ToggleAddonAvailability };
    private static MenuType[] extraMenu = new[] { MenuType.MissionExtras, MenuType.Credits };
    /// <summary>
    /// Top-level button that had focus before a submenu or panel opened. SelectMainMenuButtons
    /// restores it in controller mode, and DeselectSocialButtons returns focus to it.
    /// </summary>
    private GameObject lastSelected;
    /// <summary>
    /// Submenu entry that had focus before a panel opened, restored by SelectMainSubMenu. While
    /// non-null it also hides both mod buttons in Update, and SelectMainMenuButtons clears it.
    /// </summary>
    private GameObject lastSubSelected;
    /// <summary>
    /// Path of the sprite last loaded by LoadLogoImage, so repeated highlights of the same entry
    /// skip Resources.Load. It starts empty, so the first call always loads.
    /// </summary>
    private string currentSubLogoName = string.Empty;
    public MainMenuUI.MainMenuPanel mainMenuPanel;
    private Image currentSubLogo;
    /// <summary>
    /// Each non-empty Text found under this object at ClientStart, paired with its original text as
    /// the key. UpdateLanguage relocalizes from that key rather than from the already translated
    /// text, so switching language more than once still works.
    /// </summary>
    private List<CommonUI.LocalizationText> locTexts = new List<CommonUI.LocalizationText>();
    /// <summary>
    /// Last add-on state seen for indices 0 to 4, the range GetDLCIndex produces. Each slot starts
    /// at the enum default, so the first UpdateMainMenuButtons call rebuilds the menu if any real
    /// state differs from that default.
    /// </summary>
    private PlayerProfile.AddonVisibilityState[] addonVisibilities = new PlayerProfile.AddonVisibilityState[5];
    private int startInputDelay = 10;
    /// <summary>
    /// Social button that had focus when the player last left the social row, reused when the D-pad
    /// re-enters the row; the newsletter button is the default.
    /// </summary>
    private GameObject lastSelectedSocialButton;
    /// <summary>
    /// True while controller focus is in the social button row; cleared when leaving the row, in
    /// mouse mode and when developer mode changes.
    /// </summary>
    private bool isSocialButtonSelected;
    /// <summary>
    /// Blocks the D-pad-left exit from the newsletter button until the horizontal axis has returned
    /// to zero once after it gained focus.
    /// </summary>
    private bool lockSelect;
    /// <summary>
    /// Edge detector for the newsletter button gaining focus, used to arm lockSelect only once per
    /// arrival.
    /// </summary>
    private bool newsLetterButtonIsSelected;
    public Texture2D defaultCursor;
    public Text versionText;
    public AudioClip buttonClick;

    /// <summary>
    /// Rect of the flag video now playing. StopRunningVideo, Play and WaitForCampaignAnimation act
    /// on it; StopRunningVideo does not clear it.
    /// </summary>
    private RectTransform currentMovie;
    private bool initialized;

    /// <summary>
    /// Caches the video players, clears their textures, loads the looping clips and starts only the
    /// neutral background. It also makes sure the MetaGame scene exists, since Update's lazy
    /// initialization waits for singletons that live in it.
    /// </summary>
    private void Start()
    {
        backgroundVideoPlayer = mainMenuPanel.backgroundNeutral.GetComponent<VideoPlayer>();
        germanVideoPlayer = mainMenuPanel.backgroundGerman.GetComponent<VideoPlayer>();
        sovietVideoPlayer = mainMenuPanel.backgroundSoviet.GetComponent<VideoPlayer>();
        alliedVideoPlayer = mainMenuPanel.backgroundAllied.GetComponent<VideoPlayer>();
        britishVideoPlayer = mainMenuPanel.backgroundBritish.GetComponent<VideoPlayer>();
        finnVideoPlayer = mainMenuPanel.backgroundFinn.GetComponent<VideoPlayer>();
        japanVideoPlayer = mainMenuPanel.backgroundJapan.GetComponent<VideoPlayer>();

        // Filling every target texture with black keeps earlier contents from showing until each
        // player delivers its first frame.
        Graphics.Blit(Texture2D.blackTexture, backgroundVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, germanVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, sovietVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, alliedVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, britishVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, finnVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, japanVideoPlayer.targetTexture);

        LoadVideo(backgroundVideoPlayer, "Assets/Movies/MainMenu/intro_footage.mp4");
        LoadVideo(germanVideoPlayer, "Assets/Movies/MainMenu/flag_german.mp4");
        LoadVideo(sovietVideoPlayer, "Assets/Movies/MainMenu/flag_soviet.mp4");
        LoadVideo(alliedVideoPlayer, "Assets/Movies/MainMenu/flag_allied.mp4");
        LoadVideo(britishVideoPlayer, "Assets/Movies/MainMenu/flag_british.mp4");
        LoadVideo(finnVideoPlayer, "Assets/Movies/MainMenu/flag_finn.mp4");
        LoadVideo(japanVideoPlayer, "Assets/Movies/MainMenu/flag_japan.mp4");

        backgroundVideoPlayer.Play();

        // Loading additively keeps this menu scene alive; when MetaGame is already present, for
        // example on return from a mission, it is not loaded a second time.
        if (GameObject.Find("MetaGame") == null)
        {
            SceneManager.LoadSceneAsync("MetaGame", LoadSceneMode.Additive);
        }
    }

    /// <summary>
    /// Sets the clip from the Movies asset bundle but leaves it stopped and looping, so a later
    /// Play call starts it from the beginning and repeats it.
    /// </summary>
    private void LoadVideo(VideoPlayer video, string name)
    {
        VideoClip videoClip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, name);
        video.clip = videoClip;
        video.Stop();
        video.isLooping = true;
    }

    /// <summary>
    /// Rebuilds the top-level menu. First it filters normalMenu: only entries with an add-on index
    /// above 0 can be dropped, and only when that add-on is Hidden. For example, with add-on 3
    /// hidden, DLC3Campaign is skipped and 8 of the 9 entries are passed to SetupButtons.
    /// MainCampaign (index 0) and non-campaign entries (index -1) always stay.
    /// </summary>
    internal void SelectMainMenuButtons()
    {
        MenuType[] menuTypes = normalMenu;
        MenuType[] availableMenu = new MenuType[menuTypes.Length];
        int availableMenuCount = 0;
        for (int i = 0, l = availableMenu.Length; i < l; ++i)
        {
            int index = GetDLCIndex(menuTypes[i]);
            if (index > 0 && MetaGameSingleton<PlayerProfile>.instance.GetAddonState(index) == PlayerProfile.AddonVisibilityState.Hidden)
            {
                continue;
            }
            availableMenu[availableMenuCount++] = menuTypes[i];
        }
        // Trims the array to the entries actually kept, so SetupButtons sees no default-valued
        // tail.
        Array.Resize(ref availableMenu, availableMenuCount);
        MenuButtonUI.SetupButtons(buttons, availableMenu);
        for (int i = 0, l = availableMenu.Length; i < l; ++i)
        {
            int index = GetDLCIndex(menuTypes[i]);
            if (index > 0)
            {
                // The flag passed is whether the add-on is anything other than Available, so
                // Purchaseable add-ons keep a button but get a different interactable state from
                // owned ones.
                MenuButtonUI.SetInteractable(buttons, menuTypes[i], MetaGameSingleton<PlayerProfile>.instance.GetAddonState(index) != PlayerProfile.AddonVisibilityState.Available);
            }
        }
        if (MonoBehaviourSingleton<MissionExtrasUI>.instance.HasAnyExtraContent())
        {
            MenuButtonUI.SetupWarning(buttons, MenuType.Extras);
        }

        // Marks each add-on entry whose "<MenuType name>Avaliable" PlayerPrefs key is still 0.
        // SelectDLCCampaign writes 1 on the first visit, so the marker shows until the player has
        // opened that add-on once.
        for (int i = 0, l = availableMenu.Length; i < l; ++i)
        {
            MenuType menu = availableMenu[i];
            if ((menu.ToString().StartsWith("DLC") && PlayerPrefs.GetInt(string.Concat(menu, "Avaliable"), 0) == 0))
            {
                MenuButtonUI.SetupWarning(buttons, menu);
            }
        }

        // Forgetting the submenu focus means the next submenu opens without jumping back to an old
        // entry.
        lastSubSelected = null;

        // The quit button only makes sense with a mouse; in controller mode it is hidden.
        mainMenuPanel.quitButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.backButton.GetComponent<MenuButton>().SetNormal();
        mainMenuPanel.backButton.SetActive(false);
        mainMenuPanel.backButtonController.SetActive(false);

        // HandleDLC may call back into this method through UpdateMainMenuButtons. By then
        // addonVisibilities already holds the current states, so the nested HandleDLC finds no
        // change and the recursion stops after one level.
        HandleDLC();
        if (!battleFieldEditon)
        {
            currentSubLogo.gameObject.SetActive(false);
        }
        isInMainMenu = true;
        // Controller focus goes back to the remembered top-level button unless a message box is
        // open, which then keeps focus.
        if (lastSelected && MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetSelectedObject();
            }
            else
            {
                lastSelected.GetComponent<Button>().Select();
            }
        }
    }

    /// <summary>
    /// Maps campaign entries to the add-on index that PlayerProfile.GetAddonState and
    /// addonVisibilities use. The index follows the DLC number, not the display order in
    /// normalMenu, where DLC2 is listed after DLC4. Everything else returns -1.
    /// </summary>
    private static int GetDLCIndex(MenuType menuType)
    {
        switch (menuType)
        {
            case MenuType.MainCampaign:
                return 0;
            case MenuType.DLC1Campaign:
                return 1;
            case MenuType.DLC2Campaign:
                return 2;
            case MenuType.DLC3Campaign:
                return 3;
            case MenuType.DLC4Campaign:
                return 4;
            default:
                return -1;
        }
    }

    /// <summary>
    /// Restores controller focus to the remembered submenu entry, if one was recorded.
    /// </summary>
    internal void SelectMainSubMenu()
    {
        if (lastSubSelected)
        {
            lastSubSelected.GetComponent<Button>().Select();
        }
    }

    /// <summary>
    /// Called when settings are accepted. It restores submenu focus and relabels the first
    /// settingMenuTypes.Length buttons with upper-case localized names, so a language change shows
    /// at once. It assumes the settings submenu is on the buttons and that there are at least that
    /// many.
    /// </summary>
    internal void AcceptSettings()
    {
        SelectMainSubMenu();
        for (int i = 0, l = SettingsUI.settingMenuTypes.Length; i < l; ++i)
        {
            buttons[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(SettingsUI.settingMenuTypes[i].ToString()).ToUpper();
        }
    }

    /// <summary>
    /// One-time setup run from Update after the MetaGame and CommonUI singletons exist. It wires
    /// the buttons, collects texts for localization, initializes child UIs and controller buttons,
    /// builds the top-level menu, then checks the MetaGame state to reopen the screen the player
    /// came back from.
    /// </summary>
    private void ClientStart()
    {
        MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        // Keeps the click sound from playing for selections made during this setup.
        MetaGameSingleton<CommonUI>.instance.clickSoundDisabledUntilNextFrame = true;

        battleFieldEditon = false;
        mainMenuPanel.logo.SetActive(true);
        mainMenuPanel.logoXBOX.SetActive(false);
        currentSubLogo = mainMenuPanel.subLogo;

        // Only MenuButtonUI components under the "Menu" child are used, so buttons elsewhere in
        // the panel are not part of the menu strip.
        buttons = mainMenuPanel.panel.gameObject.transform.Find("Menu").GetComponentsInChildren<MenuButtonUI>();
        MenuButtonUI.SetNavigation(buttons, normalMenu);
        for (int i = 0, l = buttons.Length; i < l; ++i)
        {
            // Points every button back at this panel object.
            buttons[i].panel = gameObject;
        }


        // The first time the menu follows the title screen, controller mode carries over from how
        // the player engaged there. TitleUIEnded is set to true further down, so this runs only
        // once.
        if (!TitleUI.TitleUIEnded && TitleUI.WasEngagedWithController)
        {
            MonoBehaviourSingleton<Controller>.instance.SetControllerState(true);
        }

        // Passing true includes inactive children, so texts on panels hidden right now are
        // localized too.
        Text[] texts = gameObject.GetComponentsInChildren<Text>(true);
        for (int i = 0, l = texts.Length; i < l; ++i)
        {
            if (!string.IsNullOrEmpty(texts[i].text))
            {
                locTexts.Add(new CommonUI.LocalizationText(texts[i], texts[i].text));
            }

        }

        UpdateLanguage();
        versionText.text = GameParams.finalVersionText;

        MonoBehaviourSingleton<MissionMenuUI>.instance.ClientStart();
        MonoBehaviourSingleton<GeneralPanelUI>.instance.ClientStart();
        MonoBehaviourSingleton<NewsMenuUI>.instance.ClientStart();

        Cursor.SetCursor(defaultCursor, new Vector2(0, 0), CursorMode.Auto);

        TitleUI.TitleUIEnded = true;

        if (MonoBehaviourSingleton<Controller>.instance)
        {
            MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
        }

        UpdateControllerState();

        // The top-level menu is built first so that, in controller mode, whatever it selected can
        // be stored as lastSelected before any restore branch below replaces the menu.
        SelectMainMenuButtons();
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        // Returning from a bonus mission: the current mission is reset to AL01 and the bonus
        // missions panel reopens without a fade. initialized and startInputDelay are set first
        // because SelectBonusMissions checks both.
        if (GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission))
        {
            initialized = true;
            startInputDelay = 0;
            MetaGameSingleton<MetaGame>.instance.currentMission = Missions.AL01;
            SelectBonusMissions(false, false);
        }
        else if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01 && !MetaGameSingleton<MetaGame>.instance.showDiary)
        {
            MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenu);
            SelectSinglePlayer(false);
        }
        else if (Multiplayer.instance.IsMultiplayerGame)
        {
            initialized = true;
            startInputDelay = 0;
            if (Multiplayer.instance.type == MultiplayerGameType.Skirmish)
            {
                SelectSkirmish(false, true);
            }
            else
            {
                SelectMultiplayerButton(false, false);
                if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch)
                {
                    SelectMultiplayer(MPUIState.QuickMatch, false, true);
                }
                else if (Multiplayer.instance.type == MultiplayerGameType.LAN)
                {
                    SelectMultiplayer(MPUIState.LobbyMenu, true, true);
                }
                else
                {
                    SelectMultiplayer(MPUIState.LobbyMenu, false, true);
                }
            }
            Multiplayer.instance.IsMultiplayerGame = false;
        }
        else if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.CampaignMenu)
        {
            initialized = true;
            startInputDelay = 0;
            HandleDLC();
            if (!SelectCampaignButton(MetaGameSingleton<MetaGame>.instance.campaignPack, MetaGameSingleton<MetaGame>.instance.currentCampagin))
            {
                SelectSinglePlayer(false);
            }
            else if (MetaGameSingleton<MetaGame>.instance.showDiary)
            {
                // When a diary is pending, the menu strip is hidden and the diary panel takes
                // over.
                mainMenuPanel.menu.SetActive(false);
                MonoBehaviourSingleton<DiaryMenuUI>.instance.SetActive(true);
            }
            else
            {
                MonoBehaviourSingleton<CampaignMenuUI>.instance.GetComponent<Animator>().Play("CampaignSetActive");
                // showGeneraMenu is consumed here, so the jump to mission selection happens only
                // once; the stored mission is selected and the mission panel fades in and
                // advances.
                if (MetaGameSingleton<MetaGame>.instance.showGeneraMenu)
                {
                    MetaGameSingleton<MetaGame>.instance.showGeneraMenu = false;
                    MonoBehaviourSingleton<CampaignMenuUI>.instance.SelectMission(MetaGameSingleton<MetaGame>.instance.currentMission.ToString());
                    MonoBehaviourSingleton<MissionMenuUI>.instance.GetComponent<Animator>().Play("FadeIn");
                    MonoBehaviourSingleton<MissionMenuUI>.instance.Next();
                }
            }
        }
        else
        {
            MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        }

        UpdateWelcomeMessage();
    }

    /// <summary>
    /// Sets displayWelcome, which UpdateWelcome turns into the panel's visibility. The panel is
    /// shown only if it has not been closed or used this session, a profile exists and at least one
    /// mission is completed in any campaign. For Simplified Chinese the link text inside the panel
    /// is disabled.
    /// </summary>
    private void UpdateWelcomeMessage()
    {
        if (mainMenuPanel.welcomeMessage)
        {
            if (LanguageSettings.textLanguage == "SimplifiedChinese")
            {
                mainMenuPanel.welcomeMessage.transform.Find("WelcomeBackground").Find("UIContainer").Find("TextContent").Find("WelcomeURL").gameObject.GetComponent<Text>().enabled = false;
            }

            // isActive holds postcardClosed. Once it is true, the analytics event is attempted
            // here as well; its PlayerPrefs guard keeps it to one send per player.
            bool isActive = postcardClosed;
            if (MetaGameSingleton<PlayerProfile>.instance != null && !isActive && MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInAnyCampaign(true) > 0)
            {
                displayWelcome = true;
            }
            else
            {
                if (isActive)
                    SendWelcomeSteamAnalytics();

                displayWelcome = false;
            }
        }
    }

    /// <summary>
    /// Rewrites every collected Text from its stored original key through Localization.
    /// </summary>
    internal void UpdateLanguage()
    {
        for (int i = 0, l = locTexts.Count; i < l; ++i)
        {
            locTexts[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(locTexts[i].originalText);
        }
    }

    public void ExitGameButton()
    {
        Application.Quit();
    }

    /// <summary>
    /// Asks for confirmation first; the quit coroutine is started only from the message box's
    /// select action. Social focus is dropped beforehand so controller focus is back in the menu.
    /// </summary>
    public void QuitToTitleScreen()
    {
        DeselectSocialButtons();
        MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesNo, "Are you sure?", true);
        MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = delegate ()
        {
            StartCoroutine(MetaGame.QuitToTitleScreenOnFrameEnd());
        };
    }

    /// <summary>
    /// Remembers the rect as currentMovie so later stops act on the right player, then starts it
    /// looping.
    /// </summary>
    public void PlayVideo(RectTransform rect)
    {
        currentMovie = rect;
        VideoPlayer vp = rect.gameObject.GetComponent<VideoPlayer>();
        vp.isLooping = true;
        vp.Play();
    }

    /// <summary>
    /// Fades out and stops the current flag video. currentMovie keeps its value, so calling this
    /// again stops the same player.
    /// </summary>
    public void StopRunningVideo()
    {
        if (currentMovie != null)
        {
            currentMovie.transform.GetComponent<Animator>().Play("FadeOut");
            VideoPlayer vp = currentMovie.GetComponent<VideoPlayer>();
            vp.Stop();
        }
    }

    /// <summary>
    /// Outside the campaign menu, looping is turned off so the clip stops at its end rather than
    /// being cut off; in the campaign menu the flag keeps looping.
    /// </summary>
    public void StopVideo(RectTransform rect)
    {
        if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.CampaignMenu)
        {
            VideoPlayer vp = rect.gameObject.GetComponent<VideoPlayer>();
            vp.isLooping = false;
        }
    }

    /// <summary>
    /// Sets up the first German mission of the base game and goes to briefing through Play. Play
    /// returns early while skipNextUpdateBecauseOfUIEvent is set.
    /// </summary>
    private void StartTutorial()
    {
        MetaGameSingleton<MetaGame>.instance.currentCampagin = Campaign.German;
        MetaGameSingleton<MetaGame>.instance.currentMission = Missions.GE01;
        MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.BaseGame;
        Play();
    }

    /// <summary>
    /// Compares each stored add-on state with PlayerProfile and rebuilds the top-level menu if any
    /// one differs. It acts only while the top-level menu is on the buttons; in a submenu it
    /// returns at once and leaves isInMainMenu unchanged.
    /// </summary>
    private void UpdateMainMenuButtons()
    {
        if (buttons[0] == null || (buttons[0].buttonType != (int)normalMenu[0] && buttons[0].buttonType != (int)normalMenuWithProfile[0]))
        {
            return;
        }
        bool updated = false;
        for (int i = 0, l = addonVisibilities.Length; i < l; ++i)
        {
            if (addonVisibilities[i] != MetaGameSingleton<PlayerProfile>.instance.GetAddonState(i))
            {
                updated = true;
            }
            addonVisibilities[i] = MetaGameSingleton<PlayerProfile>.instance.GetAddonState(i);
        }
        if (updated)
        {
            SelectMainMenuButtons();
        }
        isInMainMenu = true;
    }

    /// <summary>
    /// Shows the base campaign submenu. SetupButtons runs before HandleDLC on purpose: buttons[0]
    /// then no longer shows the top-level menu, so UpdateMainMenuButtons returns without rebuilding
    /// it over the submenu.
    /// </summary>
    internal void SelectSinglePlayer(bool saveLastSelected = false)
    {
        if (saveLastSelected)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MenuButtonUI.SetupButtons(buttons, campaignMenu);
        HandleDLC();

        if (lastSubSelected)
        {
            SelectMainSubMenu();
        }

        if (!battleFieldEditon)
        {
            currentSubLogo.gameObject.SetActive(false);
        }

        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        // Only one of the two back buttons is shown, matching the current input mode.
        mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        isInMainMenu = false;

        UpdateWelcomeMessage();
    }

    /// <summary>
    /// Opens an add-on's submenu or, for a Purchaseable add-on, the SelectDLC panel. The cast to
    /// MenuType relies on each CampaignPack value equaling the matching DLC MenuType value; a value
    /// outside the four cases leaves the buttons unchanged.
    /// </summary>
    internal void SelectDLCCampaign(CampaignPack campaignPack, bool saveLastSelected = false)
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        if (saveLastSelected)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        HandleDLC();
        MenuType menuType = (MenuType)campaignPack;

        // Records the first visit in PlayerPrefs, which removes this entry's warning marker the
        // next time SelectMainMenuButtons runs.
        if (PlayerPrefs.GetInt(string.Concat(menuType, "Avaliable"), 0) == 0)
        {
            PlayerPrefs.SetInt(string.Concat(menuType, "Avaliable"), 1);
            PlayerPrefs.Save();
        }

        if (MetaGameSingleton<PlayerProfile>.instance.GetAddonState((int)campaignPack) == PlayerProfile.AddonVisibilityState.Purchaseable)
        {
            MonoBehaviourSingleton<SelectDLC>.instance.Init(campaignPack);
            return;
        }

        switch (menuType)
        {
            case MenuType.DLC1Campaign:
                MenuButtonUI.SetupButtons(buttons, campaignMenuDLC1);
                break;
            case MenuType.DLC2Campaign:
                MenuButtonUI.SetupButtons(buttons, campaignMenuDLC2);
                break;
            case MenuType.DLC3Campaign:
                MenuButtonUI.SetupButtons(buttons, campaignMenuDLC3);
                break;
            case MenuType.DLC4Campaign:
                MenuButtonUI.SetupButtons(buttons, campaignMenuDLC4);
                break;
        }

        currentSubLogo.gameObject.SetActive(true);
        // Shows the pack logo from "UI/MainMenuUI/DLC/<pack>Logo"; for example Addon2 loads
        // "UI/MainMenuUI/DLC/Addon2Logo".
        currentSubLogo.sprite = Resources.Load<Sprite>("UI/MainMenuUI/DLC/" + campaignPack.ToString() + "Logo");

        if (lastSubSelected)
        {
            SelectMainSubMenu();
        }

        mainMenuPanel.quitButton.SetActive(false);
        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        isInMainMenu = false;
        UpdateWelcomeMessage();
    }

    /// <summary>
    /// Hands over to BonusMissionsUI, which becomes the active screen. Only the controller hints
    /// are hidden here, and isInMainMenu is cleared so the load and social buttons disappear.
    /// </summary>
    internal void SelectBonusMissions(bool saveLastSelected = false, bool withoutFade = false)
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        if (saveLastSelected)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.selectButtonController.SetActive(false);

        MonoBehaviourSingleton<BonusMissionsUI>.instance.Init(withoutFade);
        isInMainMenu = false;
    }

    /// <summary>
    /// Opens MultiplayerUI straight at map selection in skirmish mode; withoutFade is true when
    /// restoring after a skirmish.
    /// </summary>
    internal void SelectSkirmish(bool saveLastSelected = false, bool withoutFade = false)
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        if (saveLastSelected)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.selectButtonController.SetActive(false);

        MonoBehaviourSingleton<MultiplayerUI>.instance.Init(MPUIState.SelectMap, MPUIType.Skirmish, withoutFade);
        isInMainMenu = false;
    }

    /// <summary>
    /// Enters a campaign's screen. It exits early while input is blocked, during briefing, while
    /// replays are shown, or when the campaign panel is already current. The order below matters:
    /// currentPanel and the CampaignMenu state are set before UpdateControllerState, which reads
    /// both to pick the first mission button, and PlayCampaignVideo runs last with the campaign
    /// already stored.
    /// </summary>
    private bool SelectCampaignButton(CampaignPack campaignPack, Campaign campaign)
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return true;
        }
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Briefing)
        {
            return true;
        }
        if (MonoBehaviourSingleton<MainMenuDebugUI>.instance.showReplays)
        {
            return true;
        }

        if (MetaGameSingleton<CommonUI>.instance.currentPanel == MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.panel)
        {
            return true;
        }

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            // Only in controller mode is the pressed campaign entry remembered, so focus can
            // return to it later.
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MetaGameSingleton<CommonUI>.instance.currentPanel = MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.panel;
        MetaGameSingleton<MetaGame>.instance.campaignPack = campaignPack;
        MetaGameSingleton<MetaGame>.instance.currentCampagin = campaign;
        MetaGameSingleton<PlayerProfile>.instance.InitGeneral();
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.CampaignMenu);
        MonoBehaviourSingleton<CampaignMenuUI>.instance.UpdateCampaignPanel();
        MonoBehaviourSingleton<GeneralPanelUI>.instance.UpdateGeneralPanel();
        UpdateControllerState();

        PlayCampaignVideo(true);

        return true;
    }

    /// <summary>
    /// StartCoroutine runs the routine up to its first yield at once, so the whole submenu switch
    /// happens within this call.
    /// </summary>
    internal void SelectMultiplayerButton(bool saveLastSelected = false, bool verifyPriviliges = false)
    {
        StartCoroutine(SelectMultiplayerButtonRoutine(saveLastSelected, verifyPriviliges));
    }

    private IEnumerator SelectMultiplayerButtonRoutine(bool saveLastSelected, bool verifyPriviliges)
    {
        if (initialized && MetaGameSingleton<CommonUI>.instance.currentPanel == null && startInputDelay <= 0)
        {
            if (saveLastSelected)
            {
                lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
            }

            MenuButtonUI.SetupButtons(buttons, multiplayerMenu);

            if (lastSubSelected)
            {
                SelectMainSubMenu();
            }

            mainMenuPanel.quitButton.SetActive(false);
            mainMenuPanel.quitToTitleButtonController.SetActive(false);
            mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
            mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

            isInMainMenu = false;
            UpdateWelcomeMessage();
            // Check for new chat messages once in the  multiplayer menu
            GlobalChat.instance.StartGlobalChat();
        }
        yield break;
    }

    /// <summary>
    /// Unlike most other submenus, this one has no initialized, panel or input-delay guard, so it
    /// switches even during the start delay.
    /// </summary>
    private void SelectSettings(bool saveLastSelected = false)
    {
        if (saveLastSelected)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MenuButtonUI.SetupButtons(buttons, SettingsUI.settingMenuTypes);

        if (lastSubSelected)
        {
            SelectMainSubMenu();
        }

        mainMenuPanel.quitButton.SetActive(false);
        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        isInMainMenu = false;
        UpdateWelcomeMessage();
    }

    /// <summary>
    /// The MissionExtras entry gets a warning marker when extra content exists, matching the Extras
    /// marker on the top-level menu.
    /// </summary>
    internal void SelectExtras(bool saveLastSelected = false)
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        // Update's controller shortcuts and Play ignore input while this flag is set, so the press
        // that opened Extras isn't handled a second time.
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;

        if (saveLastSelected)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MenuButtonUI.SetupButtons(buttons, extraMenu);
        if (MonoBehaviourSingleton<MissionExtrasUI>.instance.HasAnyExtraContent())
        {
            MenuButtonUI.SetupWarning(buttons, MenuType.MissionExtras);
        }


        if (lastSubSelected)
        {
            SelectMainSubMenu();
        }

        mainMenuPanel.quitButton.SetActive(false);
        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        isInMainMenu = false;
        UpdateWelcomeMessage();
    }

    /// <summary>
    /// Opens the mods panel. Submenu focus is remembered only for controller use, and the mod
    /// button is reset to its normal look so it doesn't stay highlighted under the panel.
    /// </summary>
    public void SelectMods()
    {
        if (startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        mainMenuPanel.modButton.GetComponent<MenuButton>().SetNormal();
        MonoBehaviourSingleton<ModsUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    /// <summary>
    /// Opens the German or international page depending on the text language; the analytics event
    /// is sent once per player.
    /// </summary>
    public void SelectFacebook()
    {
        if (LanguageSettings.textLanguage == "German")
        {
            Application.OpenURL("https://www.facebook.com/ExamplePublisherDE/");
        }
        else
        {
            Application.OpenURL("https://www.facebook.com/ExamplePublisherInt/");
        }

        SendFacebookAnalytics();
    }

    /// <summary>
    /// Same language rule as SelectFacebook: German text gets the German newsletter page, every
    /// other language the English one.
    /// </summary>
    public void SelectNewsletter()
    {
        if (LanguageSettings.textLanguage == "German")
        {
            Application.OpenURL("http://blog.publisher.example/de/newsletter/");
        }
        else
        {
            Application.OpenURL("http://blog.publisher.example/en/newsletter/");
        }

        SendNewsletterAnalytics();
    }

    public void SelectTwitch()
    {
        Application.OpenURL("https://www.twitch.tv/examplepublisher");
    }

    public void SelectYouTube()
    {
        Application.OpenURL("https://www.youtube.com/user/examplepublisher");
    }

    /// <summary>
    /// Picks the account by text language: German gets one account, every other language the other.
    /// </summary>
    public void SelectTwitter()
    {
        if (LanguageSettings.textLanguage == "German")
        {
            Application.OpenURL("https://twitter.com/examplepublisher");
        }
        else
        {
            Application.OpenURL("https://twitter.com/examplepublisherusa");
        }
    }

    /// <summary>
    /// Shows the "Tooltip" child of the hovered social button, except while the in-game intro is
    /// active.
    /// </summary>
    public void SocialButtonPointerEnter(Button button)
    {
        if (MonoBehaviourSingleton<IngameIntroUI>.instance && MonoBehaviourSingleton<IngameIntroUI>.instance.isActive)
        {
            return;
        }

        GameObject go = button.transform.Find("Tooltip").gameObject;
        go.gameObject.SetActive(true);
    }

    public void SocialButtonPointerExit(Button button)
    {
        GameObject go = button.transform.Find("Tooltip").gameObject;
        go.gameObject.SetActive(false);
    }

    /// <summary>
    /// Opens the profile tools submenu. lastSelected is only updated in controller mode.
    /// </summary>
    internal void SelectProfileButton()
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MenuButtonUI.SetupButtons(buttons, profileMenu);

        mainMenuPanel.quitButton.SetActive(false);
        mainMenuPanel.quitToTitleButtonController.SetActive(false);
        mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

        isInMainMenu = false;
        UpdateWelcomeMessage();
    }

    /// <summary>
    /// Opens MultiplayerUI in the given state. It hides the select and back hints, since that panel
    /// handles its own navigation, and chooses LAN or online from isLANGame.
    /// </summary>
    private void SelectMultiplayer(MPUIState state, bool isLANGame = false, bool withoutFade = false)
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        mainMenuPanel.selectButtonController.SetActive(false);
        mainMenuPanel.backButton.SetActive(false);
        mainMenuPanel.backButtonController.SetActive(false);

        MonoBehaviourSingleton<MultiplayerUI>.instance.Init(state, isLANGame ? MPUIType.LAN : MPUIType.Online, withoutFade);
    }

    /// <summary>
    /// Picks the flag background for the current campaign. German, Dunkirk German and Africa Axis
    /// share the German flag; Allied, Dunkirk Allied and Pacific US share the Allied flag. Africa
    /// Allied, Finn and Japan have their own flags, and every other campaign, including Soviet and
    /// Finland Soviet, falls to the Soviet flag. immediately skips the fade: the General state
    /// starts at once and, unless a diary is pending, the campaign panel shows and the button strip
    /// fades out.
    /// </summary>
    private void PlayCampaignVideo(bool immediately = false)
    {
        StopRunningVideo();
        VideoPlayer vp = null;
        RectTransform rect = null;
        Animator animator = null;

        switch (MetaGameSingleton<MetaGame>.instance.currentCampagin)
        {
            case Campaign.German:
            case Campaign.DunkirkGerman:
            case Campaign.AfricaAxis:
                animator = mainMenuPanel.backgroundGerman.GetComponent<Animator>();
                rect = mainMenuPanel.backgroundGerman.GetComponent<RectTransform>();
                vp = germanVideoPlayer;
                break;
            case Campaign.Allied:
            case Campaign.DunkirkAllied:
            case Campaign.PacificUs:
                animator = mainMenuPanel.backgroundAllied.GetComponent<Animator>();
                rect = mainMenuPanel.backgroundAllied.GetComponent<RectTransform>();
                vp = alliedVideoPlayer;
                break;
            case Campaign.AfricaAllied:
                animator = mainMenuPanel.backgroundBritish.GetComponent<Animator>();
                rect = mainMenuPanel.backgroundBritish.GetComponent<RectTransform>();
                vp = britishVideoPlayer;
                break;
            case Campaign.FinlandFinn:
                animator = mainMenuPanel.backgroundFinn.GetComponent<Animator>();
                rect = mainMenuPanel.backgroundFinn.GetComponent<RectTransform>();
                vp = finnVideoPlayer;
                break;
            case Campaign.PacificJapan:
                animator = mainMenuPanel.backgroundJapan.GetComponent<Animator>();
                rect = mainMenuPanel.backgroundJapan.GetComponent<RectTransform>();
                vp = japanVideoPlayer;
                break;
            default:
                animator = mainMenuPanel.backgroundSoviet.GetComponent<Animator>();
                rect = mainMenuPanel.backgroundSoviet.GetComponent<RectTransform>();
                vp = sovietVideoPlayer;
                break;
        }

        // Takes the RectTransform from the chosen background object, the same object as rect, so
        // StopRunningVideo and Play later act on this flag.
        currentMovie = animator.gameObject.GetComponent<RectTransform>();
        if (immediately)
        {
            vp.isLooping = true;
            vp.Play();
            currentMovie.GetComponent<Animator>().Play("GeneralSetActive");
            if (!MetaGameSingleton<MetaGame>.instance.showDiary)
            {
                MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
                mainMenuPanel.buttonPanel.GetComponent<Animator>().Play("FadeOut");
            }
        }
        else
        {
            PlayVideo(rect);
            StartCoroutine(WaitForCampaignAnimation());
        }
    }

    /// <summary>
    /// Waits one frame after the video starts, then fades the flag in, shows the campaign panel and
    /// fades out the button strip.
    /// </summary>
    private IEnumerator WaitForCampaignAnimation()
    {
        yield return null;
        if (currentMovie)
        {
            currentMovie.transform.GetComponent<Animator>().Play("FadeIn");
        }
        MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
        mainMenuPanel.buttonPanel.GetComponent<Animator>().Play("FadeOut");
    }

    public void PointerEnter(GameObject picture)
    {
        picture.SetActive(true);
    }

    public void PointerExit(GameObject picture)
    {
        picture.SetActive(false);
    }

    /// <summary>
    /// In controller mode the skip flag is set so the same press doesn't also trigger Update's
    /// shortcuts; selection itself is left to CampaignMenuUI.
    /// </summary>
    public void SelectMission(string missionName)
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
        MonoBehaviourSingleton<CampaignMenuUI>.instance.SelectMission(missionName);
    }

    /// <summary>
    /// Returns from any submenu by rebuilding the top-level menu, which also restores lastSelected
    /// in controller mode.
    /// </summary>
    public void Back()
    {
        SelectMainMenuButtons();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    /// <summary>
    /// Resets the game state and clears the active panel, then refreshes the controller hints and
    /// focus for the main menu.
    /// </summary>
    public void BackToMainMenu()
    {
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenu);
        MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        UpdateControllerState();
    }

    /// <summary>
    /// Stops the flag video and moves to the briefing state. It does nothing while the skip flag is
    /// set, so a controller press already used by another UI event does not also start a mission.
    /// </summary>
    public void Play()
    {
        if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
        {
            return;
        }
        if (currentMovie)
        {
            VideoPlayer vp = currentMovie.GetComponent<VideoPlayer>();
            vp.Stop();
        }
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.Briefing);
    }

    /// <summary>
    /// Stops the object's video player; the object itself is left in place.
    /// </summary>
    private void DestroyMovie(GameObject movieGameObject)
    {
        VideoPlayer vp = movieGameObject.GetComponent<VideoPlayer>();
        vp.Stop();
    }

    /// <summary>
    /// A developer mode change can alter the top-level entries, so the menu is rebuilt. Social
    /// focus is dropped and the last social button's highlight is turned off.
    /// </summary>
    internal void OnDeveloperModeChanged()
    {
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.MainMenu)
        {
            SelectMainMenuButtons();
            isSocialButtonSelected = false;
            if (lastSelectedSocialButton)
            {
                lastSelectedSocialButton.transform.parent.GetComponent<Image>().enabled = false;
            }
        }
    }

    /// <summary>
    /// Opens the load screen when no other panel is open. The load button is reset to normal, and
    /// lastSelected is recorded in controller mode so focus can return after the screen closes.
    /// </summary>
    public void OpenLoadMenu()
    {
        if (!initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || startInputDelay > 0)
        {
            return;
        }

        DeselectSocialButtons();
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        mainMenuPanel.loadButton.GetComponent<MenuButton>().SetNormal();
        MonoBehaviourSingleton<LoadSaveUI2>.instance.Init(LoadSaveUI2.Mode.Load);
    }

    /// <summary>
    /// Each frame: lazily initializes, counts down startInputDelay, and handles controller
    /// shortcuts while no panel is open. It then sets visibility of the logo, the social row, the
    /// mod and load buttons and the welcome panel. Nothing runs while quitting to title.
    /// </summary>
    public void Update()
    {
        if (MetaGame.isQuittingToTitle)
        {
            return;
        }

        if (!initialized)
        {
            // Initialization waits until the MetaGame and CommonUI singletons and the event system
            // exist, which can take several frames while the additive MetaGame scene loads.
            if (!MetaGameSingleton<MetaGame>.instance || !MetaGameSingleton<CommonUI>.instance || !MetaGameSingleton<CommonUI>.instance.eventSystem)
                return;

            ClientStart();
            initialized = true;
        }

        if (startInputDelay > 0)
        {
            startInputDelay--;
        }

        if (MetaGameSingleton<CommonUI>.instance.currentPanel == null)
        {
            // If controller focus was lost, releasing joystick button 0 selects the first button
            // of whichever menu is showing.
            if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == null && MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button0Up())
            {
                MenuButtonUI.SelectButton(buttons, (MenuType)buttons[0].buttonType);
            }
            for (int i = 0, l = buttons.Length; i < l; ++i)
            {
                buttons[i].ClientUpdate();
            }
            if (!MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
            {
                // Releasing joystick button 1 goes back in a submenu or asks to quit to title in
                // the top menu. After the quit prompt the rest of the frame is skipped.
                if (MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
                {
                    if (mainMenuPanel.backButtonController.activeSelf)
                    {
                        Back();
                    }
                    else if (mainMenuPanel.quitToTitleButtonController.activeSelf)
                    {
                        QuitToTitleScreen();
                        return;
                    }
                }
                // Buttons 2 and 3 open mods and load only while their controller hints are
                // visible, so the hints also act as the condition for these shortcuts.
                if (Input.GetKeyUp(KeyCode.Joystick1Button2) && mainMenuPanel.modButtonController.activeSelf)
                {
                    SelectMods();
                }
                if (Input.GetKeyUp(KeyCode.Joystick1Button3) && mainMenuPanel.loadButtonController.activeSelf)
                {
                    OpenLoadMenu();
                }
                if (Input.GetKeyUp(KeyCode.Joystick1Button6) && MonoBehaviourSingleton<NewsMenuUI>.instance.newsEnabled)
                {
                    MonoBehaviourSingleton<NewsMenuUI>.instance.OnClick();
                }
            }

            // Add-on state is polled only while the top-level menu is showing, since only that
            // menu shows add-on entries.
            if (buttons[0].buttonType == (int)normalMenu[0] || buttons[0].buttonType == (int)normalMenuWithProfile[0])
            {
                HandleAddonUpdate();
            }
        }
        // The logo stays visible with no panel open and also under the load and SelectDLC panels.
        mainMenuPanel.logo.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null || MonoBehaviourSingleton<LoadSaveUI2>.instance.isActive || MonoBehaviourSingleton<SelectDLC>.instance.isActive);
        UpdateSocialButtons();
        // Mod buttons appear only at the top level with no panel, no back button and no remembered
        // submenu entry; one variant is for mouse and one for controller.
        mainMenuPanel.modButton.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null && !MonoBehaviourSingleton<Controller>.instance.isControllerMode && !mainMenuPanel.backButton.activeSelf && lastSubSelected == null);
        mainMenuPanel.modButtonController.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null && MonoBehaviourSingleton<Controller>.instance.isControllerMode && !mainMenuPanel.backButton.activeSelf && lastSubSelected == null);
        // Load buttons follow isInMainMenu, so they disappear in every submenu.
        mainMenuPanel.loadButton.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null && !MonoBehaviourSingleton<Controller>.instance.isControllerMode && isInMainMenu);
        mainMenuPanel.loadButtonController.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null && MonoBehaviourSingleton<Controller>.instance.isControllerMode && isInMainMenu);
        UpdateWelcome();
    }

    /// <summary>
    /// Moves controller focus between the menu strip and the social button row. D-pad right enters
    /// the row. Any vertical input, or D-pad left on the newsletter button once the lock is
    /// released, leaves it again. The parent Image of the focused social button acts as its
    /// highlight.
    /// </summary>
    private void UpdateSocialButtons()
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode && MetaGameSingleton<CommonUI>.instance.currentPanel == null)
        {
            if (isSocialButtonSelected)
            {
                float updown = Input.GetAxis("DPadY");
                float leftright = Input.GetAxis("DPadX");

                // Any vertical input leaves the row; a left press leaves only from the newsletter
                // button, the row's leftmost exit point, and only after lockSelect is released.
                if (updown != 0 || (leftright < 0 && lastSelectedSocialButton == mainMenuPanel.newsletterButton && !lockSelect))
                {
                    DeselectSocialButtons();
                    MetaGameSingleton<CommonUI>.instance.PlayClickSound();
                }

                // When the newsletter button gains focus, lockSelect is armed and is released only
                // after the horizontal axis reads 0. For example, pressing left from another
                // social button onto the newsletter button keeps focus there instead of leaving
                // the row in the same held press.
                if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == mainMenuPanel.newsletterButton)
                {
                    if (!newsLetterButtonIsSelected)
                    {
                        newsLetterButtonIsSelected = true;
                        lockSelect = true;
                    }
                    if (lockSelect && leftright == 0)
                    {
                        lockSelect = false;
                    }
                }
                else
                {
                    newsLetterButtonIsSelected = false;
                }

                // Turns on only the parent Image of the focused button, so exactly one social
                // button looks highlighted.
                foreach (Button button in mainMenuPanel.socialButtons.GetComponentsInChildren<Button>())
                {
                    button.transform.parent.GetComponent<Image>().enabled = button.gameObject == MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
                }
            }
            else
            {
                // Remembers the focused menu button and enters the row at the last social button
                // used, or the newsletter button the first time.
                float horiz = Input.GetAxis("DPadX");
                if (horiz > 0)
                {
                    lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
                    isSocialButtonSelected = true;
                    if (lastSelectedSocialButton == null)
                    {
                        lastSelectedSocialButton = mainMenuPanel.newsletterButton;
                    }
                    lastSelectedSocialButton.GetComponent<Button>().Select();
                    MetaGameSingleton<CommonUI>.instance.PlayClickSound();
                }
            }
        }
        else
        {
            // With a mouse, or while a panel is open, the row is not in controller focus.
            isSocialButtonSelected = false;
        }

        // The social row shows only at the top level with no panel; its controller hint also needs
        // controller mode.
        mainMenuPanel.socialButtons.SetActive(isInMainMenu && MetaGameSingleton<CommonUI>.instance.currentPanel == null);
        mainMenuPanel.socialButtonController.SetActive(isInMainMenu && MetaGameSingleton<CommonUI>.instance.currentPanel == null && MonoBehaviourSingleton<Controller>.instance.isControllerMode);

    }

    /// <summary>
    /// Leaves the social row. It stores the focused social button for the next entry, clears all
    /// highlights and gives focus back to lastSelected, or to the first menu button if none is
    /// stored.
    /// </summary>
    internal void DeselectSocialButtons()
    {
        if (!isSocialButtonSelected)
        {
            return;
        }

        lastSelectedSocialButton = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        if (lastSelectedSocialButton)
        {
            lastSelectedSocialButton.transform.parent.GetComponent<Image>().enabled = false;
        }
        isSocialButtonSelected = false;
        if (lastSelected)
        {
            lastSelected.GetComponent<Button>().Select();
        }
        else
        {
            MenuButtonUI.SelectButton(buttons, (MenuType)buttons[0].buttonType);
        }
        foreach (Button button in mainMenuPanel.socialButtons.GetComponentsInChildren<Button>())
        {
            button.transform.parent.GetComponent<Image>().enabled = false;
        }
    }

    /// <summary>
    /// Seconds since the last add-on check; HandleAddonUpdate adds Time.deltaTime each top-level
    /// frame.
    /// </summary>
    private float addonsLastChecked;
    internal const float CHECK_ADDONS_INTERVAL = 5f;
    /// <summary>
    /// Runs HandleDLC once the accumulator passes 5 seconds. At 60 fps that is about 301 frames.
    /// Resetting to 0 rather than subtracting drops the overshoot, so checks drift slightly later.
    /// </summary>
    private void HandleAddonUpdate()
    {
        addonsLastChecked += Time.deltaTime;
        if (addonsLastChecked > CHECK_ADDONS_INTERVAL)
        {
            addonsLastChecked = 0f;
            HandleDLC();
        }
    }

    /// <summary>
    /// Refreshes add-on availability in the profile first, so UpdateMainMenuButtons compares
    /// against current states.
    /// </summary>
    private void HandleDLC()
    {
        MetaGameSingleton<PlayerProfile>.instance.UpdateAddonAvailability();
        UpdateMainMenuButtons();
    }

    /// <summary>
    /// Re-applies controller button setup to every child UI and then sets hints and focus for the
    /// current input mode. The back button survives only in a submenu where one variant was already
    /// visible, and is switched to the variant for the current mode.
    /// </summary>
    internal void UpdateControllerState()
    {
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<MissionMenuUI>.instance.gameObject);
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<GeneralPanelUI>.instance.gameObject);
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<CampaignMenuUI>.instance.gameObject);
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<SelectDLC>.instance.gameObject);
        MonoBehaviourSingleton<MultiplayerUI>.instance.UpdateControllerState();
        MonoBehaviourSingleton<NewsMenuUI>.instance.UpdateControllerState();
        MonoBehaviourSingleton<MissionExtrasUI>.instance.UpdateControllerState();
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<ModsUI>.instance.gameObject);
        MonoBehaviourSingleton<BonusMissionsUI>.instance.UpdateControllerState();

        bool active = !isInMainMenu && (mainMenuPanel.backButton.activeSelf || mainMenuPanel.backButtonController.activeSelf);
        mainMenuPanel.backButton.SetActive(active && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        mainMenuPanel.backButtonController.SetActive(active && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        // In mouse mode, or while MultiplayerUI is the panel, social highlights and the select and
        // back hints are hidden, because MultiplayerUI handles its own controller hints.
        if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode || MetaGameSingleton<CommonUI>.instance.currentPanel == MonoBehaviourSingleton<MultiplayerUI>.instance.gameObject)
        {
            foreach (Button button in mainMenuPanel.socialButtons.GetComponentsInChildren<Button>())
            {
                button.transform.parent.GetComponent<Image>().enabled = false;
            }
            mainMenuPanel.selectButtonController.SetActive(false);
            mainMenuPanel.backButton.SetActive(false);
            mainMenuPanel.backButtonController.SetActive(false);
        }
        else
        {
            mainMenuPanel.selectButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
            mainMenuPanel.quitToTitleButtonController.SetActive(false);
            mainMenuPanel.quitButton.SetActive(isInMainMenu && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
            if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.MainMenu)
            {
                MenuButtonUI.SelectButton(buttons, (MenuType)buttons[0].buttonType);
            }
            else if (MonoBehaviourSingleton<MissionMenuUI>.instance.mission.panel.GetComponent<CanvasGroup>().alpha <= 0 && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.CampaignMenu)
            {
                List<RectTransform> campaignButtons = MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.panel.GetComponentsInChildren<RectTransform>(true).ToList();
                string selectedButtonName = string.Empty;
                if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.AfricaAxis)
                {
                    selectedButtonName = "Addon4_AX01_Sidi";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.AfricaAllied)
                {
                    selectedButtonName = "Addon4_AL01_Sidi";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandFinn)
                {
                    selectedButtonName = "Addon3_FI01_Suomussalmi";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandSoviet)
                {
                    selectedButtonName = "Addon3_SU01_Suomussalmi";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificJapan)
                {
                    selectedButtonName = "Addon2_JP01_Wake";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificUs)
                {
                    selectedButtonName = "Addon2_US01_Guadalcanal";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.DunkirkGerman)
                {
                    selectedButtonName = "Addon1_GE01";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.DunkirkAllied)
                {
                    selectedButtonName = "Addon1_AL01";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.German)
                {
                    selectedButtonName = "GE02";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Allied)
                {
                    selectedButtonName = "AL01";
                }
                else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Soviet)
                {
                    selectedButtonName = "SU01";
                }
                foreach (RectTransform campaignButton in campaignButtons)
                {
                    if (campaignButton.name == selectedButtonName)
                    {
                        campaignButton.GetComponent<Button>().Select();
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends a menu button press to its action. Presses are ignored while a panel is open, and the
    /// click sound plays before the action. Campaign, settings and extras entries save the focused
    /// top-level button only in controller mode, while bonus missions and skirmish always save it.
    /// </summary>
    internal void OnClick(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null)
        {
            return;
        }
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        switch ((MenuType)type)
        {
            case MenuType.MainCampaign:
                SelectSinglePlayer(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC1Campaign:
                SelectDLCCampaign(CampaignPack.Addon1, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC2Campaign:
                SelectDLCCampaign(CampaignPack.Addon2, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC3Campaign:
                SelectDLCCampaign(CampaignPack.Addon3, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC4Campaign:
                SelectDLCCampaign(CampaignPack.Addon4, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.Tutorial:
                StartTutorial();
                break;
            case MenuType.GermanCampaign:
                SelectCampaignButton(CampaignPack.BaseGame, Campaign.German);
                break;
            case MenuType.SovietCampaign:
                SelectCampaignButton(CampaignPack.BaseGame, Campaign.Soviet);
                break;
            case MenuType.AlliedCampaign:
                SelectCampaignButton(CampaignPack.BaseGame, Campaign.Allied);
                break;
            case MenuType.DunkirkGermanCampaign:
                SelectCampaignButton(CampaignPack.Addon1, Campaign.DunkirkGerman);
                break;
            case MenuType.DunkirkAlliedCampaign:
                SelectCampaignButton(CampaignPack.Addon1, Campaign.DunkirkAllied);
                break;
            case MenuType.PacificJapanCampaign:
                SelectCampaignButton(CampaignPack.Addon2, Campaign.PacificJapan);
                break;
            case MenuType.PacificUsCampaign:
                SelectCampaignButton(CampaignPack.Addon2, Campaign.PacificUs);
                break;
            case MenuType.FinlandFinnCampaign:
                SelectCampaignButton(CampaignPack.Addon3, Campaign.FinlandFinn);
                break;
            case MenuType.FinlandSovietCampaign:
                SelectCampaignButton(CampaignPack.Addon3, Campaign.FinlandSoviet);
                break;
            case MenuType.AfricaAxisCampaign:
                SelectCampaignButton(CampaignPack.Addon4, Campaign.AfricaAxis);
                break;
            case MenuType.AfricaAlliedCampaign:
                SelectCampaignButton(CampaignPack.Addon4, Campaign.AfricaAllied);
                break;
            case MenuType.BonusMissions:
                SelectBonusMissions(true, false);
                break;
            case MenuType.Skirmish:
                SelectSkirmish(true, false);
                break;
            case MenuType.Multiplayer:
                SelectMultiplayerButton(MonoBehaviourSingleton<Controller>.instance.isControllerMode, true);
                break;
            case MenuType.Internet:
                SelectMultiplayer(MPUIState.LobbyMenu);
                break;
            case MenuType.QuickMatch:
                SelectMultiplayer(MPUIState.QuickMatch);
                break;
            case MenuType.LAN:
                SelectMultiplayer(MPUIState.LobbyMenu, true);
                break;
            case MenuType.ResetProfile:
                ResetProfile();
                break;
            case MenuType.ResetAchievements:
                ResetAchievements();
                break;
            case MenuType.FinishMissions:
                FinishMissions();
                break;
            case MenuType.FinishMissions3Star:
                FinishMissions3Star();
                break;
            case MenuType.ResetSettingsToDefault:
                ResetSettingsToDefault();
                break;
            case MenuType.ShowReplays:
                ShowReplays();
                break;
            case MenuType.ToggleAddonAvailability:
                ToggleAddonAvailability();
                break;
            case MenuType.Settings:
                SelectSettings(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.Load:
                OpenLoadMenu();
                break;
            case MenuType.Quit:
                ExitGameButton();
                break;
            case MenuType.Extras:
                SelectExtras(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.Mods:
                SelectMods();
                break;
            case MenuType.Profile:
                SelectProfileButton();
                break;
            case MenuType.MissionExtras:
                OpenMissionExtrasMenu();
                break;
            case MenuType.Credits:
                OpenCreditsMenu();
                break;
            case MenuType.Game:
                OpenSettingsMenu(SettingsUI.SubGroup.Gameplay);
                break;
            case MenuType.Control:
                OpenSettingsMenu(SettingsUI.SubGroup.Control);
                break;
            case MenuType.ControllerLayout:
            case MenuType.WirelessControllerLayout:
            case MenuType.MouseAndKeyboard:
                OpenLayoutMenu((MenuType)type);
                break;
            case MenuType.Graphics:
                OpenSettingsMenu(SettingsUI.SubGroup.Graphics);
                break;
            case MenuType.Language:
                OpenSettingsMenu(SettingsUI.SubGroup.Language);
                break;
            case MenuType.Sound:
                OpenSettingsMenu(SettingsUI.SubGroup.Sound);
                break;
            case MenuType.Debug:
                OpenSettingsMenu(SettingsUI.SubGroup.Debug);
                break;
        }
    }

    /// <summary>
    /// Handles presses on disabled buttons. Add-on entries only play the click sound; any other
    /// type is logged as an error.
    /// </summary>
    internal void OnDisabledClick(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null)
        {
            return;
        }
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        switch ((MenuType)type)
        {
            case MenuType.DLC1Campaign:
            case MenuType.DLC2Campaign:
            case MenuType.DLC3Campaign:
            case MenuType.DLC4Campaign:
                break;
            default:
                Debug.LogError("No such type supported");
                break;
        }
    }

    /// <summary>
    /// When true, the highlight logic keeps a sub logo visible instead of hiding it, and the
    /// MainCampaign highlight shows that logo instead of the base game one.
    /// </summary>
    private bool battleFieldEditon;

    /// <summary>
    /// Chooses the sub logo shown while a top-level entry is highlighted. CampaignPack.COUNT means
    /// no pack: for example, highlighting Settings leaves pack at COUNT and hides the logo.
    /// Highlighting DLC3Campaign loads the Addon3 logo.
    /// </summary>
    internal void OnHighlight(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null || !isInMainMenu)
        {
            return;
        }
        CampaignPack pack = CampaignPack.COUNT;
        switch ((MenuType)type)
        {
            case MenuType.MainCampaign:
                if (!battleFieldEditon)
                {
                    pack = CampaignPack.BaseGame;
                }
                break;
            case MenuType.DLC1Campaign:
                pack = CampaignPack.Addon1;
                break;
            case MenuType.DLC2Campaign:
                pack = CampaignPack.Addon2;
                break;
            case MenuType.DLC3Campaign:
                pack = CampaignPack.Addon3;
                break;
            case MenuType.DLC4Campaign:
                pack = CampaignPack.Addon4;
                break;
        }
        if (pack < CampaignPack.COUNT)
        {
            LoadLogoImage("UI/MainMenuUI/DLC/" + pack.ToString() + "Logo");
        }
        else if (battleFieldEditon)
        {
            LoadLogoImage("UI/MainMenuUI/DLC/Xbox_europian_battlefields_edition_logo");
        }
        else
        {
            currentSubLogo.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Activates the logo before the cache check so that highlighting the same entry again still
    /// shows it after OnNormal hid it.
    /// </summary>
    private void LoadLogoImage(string fileName)
    {
        currentSubLogo.gameObject.SetActive(true);
        if (currentSubLogoName == fileName)
        {
            return;
        }
        currentSubLogoName = fileName;

        currentSubLogo.sprite = Resources.Load<Sprite>(fileName);
    }

    /// <summary>
    /// Hides the sub logo when an entry loses its highlight at the top level.
    /// </summary>
    internal void OnNormal(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null || !isInMainMenu)
        {
            return;
        }

        if (!battleFieldEditon)
        {
            currentSubLogo.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Opens one settings group. Like the other Open* methods, it stores the submenu focus and sets
    /// the skip flag in controller mode, and it ignores input during the start delay.
    /// </summary>
    private void OpenSettingsMenu(SettingsUI.SubGroup group)
    {
        if (startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<SettingsUI>.instance.selectedSubGroup = group;
        MonoBehaviourSingleton<SettingsUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    /// <summary>
    /// Opens the layouts screen for the given controller or keyboard layout entry, using the same
    /// focus and skip-flag pattern as OpenSettingsMenu.
    /// </summary>
    private void OpenLayoutMenu(MenuType menuType)
    {
        if (startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<LayoutsUI>.instance.SetActive(true, menuType);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    /// <summary>
    /// Opens the mission extras panel with the same focus and skip-flag pattern.
    /// </summary>
    private void OpenMissionExtrasMenu()
    {
        if (startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<MissionExtrasUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    /// <summary>
    /// Opens the credits panel with the same focus and skip-flag pattern.
    /// </summary>
    private void OpenCreditsMenu()
    {
        if (startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MonoBehaviourSingleton<CreditsUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    /// <summary>
    /// Whether the welcome panel should be shown, as set by UpdateWelcomeMessage; UpdateWelcome
    /// also requires isInMainMenu.
    /// </summary>
    private bool displayWelcome = false;
    /// <summary>
    /// True only while the top-level menu is showing. It controls the load and social buttons and
    /// the welcome panel, and it blocks the highlight handlers in submenus.
    /// </summary>
    internal bool isInMainMenu;
    /// <summary>
    /// Static, so closing or using the welcome panel lasts for the rest of the session, including
    /// later loads of this menu scene.
    /// </summary>
    private static bool postcardClosed = false;

    /// <summary>
    /// Calls SetActive only when the wanted state differs from the current one, so this per-frame
    /// call makes no changes in the common case.
    /// </summary>
    private void UpdateWelcome()
    {
        bool active = displayWelcome && isInMainMenu;
        if (mainMenuPanel.welcomeMessage && mainMenuPanel.welcomeMessage.activeSelf != active)
        {
            mainMenuPanel.welcomeMessage.SetActive(active);
        }
    }

    /// <summary>
    /// Opens the store page through the client link, and falls back to the web page if that call
    /// throws. It then marks the panel as used and sends the analytics event. It does nothing for
    /// Simplified Chinese, where the link text is hidden.
    /// </summary>
    public void OpenURL()
    {
        if (LanguageSettings.textLanguage == "SimplifiedChinese")
        {
            return;
        }

        bool opened = false;
        try
        {
            Application.OpenURL("steam://url/StoreAppPage/STEAM_APP_ID");
            opened = true;
        }
        catch
        {
        }

        if (!opened)
        {
            try
            {
                Application.OpenURL("http://store.steampowered.com/recommended/recommendgame/STEAM_APP_ID");
            }
            catch
            {
            }
        }

        postcardClosed = true;

        SendWelcomeSteamAnalytics();
    }

    /// <summary>
    /// Closes the welcome panel for the session and hides it at once.
    /// </summary>
    public void CloseWelcome()
    {
        postcardClosed = true;
        displayWelcome = false;
        UpdateWelcome();
    }

    /// <summary>
    /// Each analytics helper sends its event at most once per player: the PlayerPrefs key is set
    /// and saved before sending, so later calls find 1 and skip.
    /// </summary>
    private void SendWelcomeSteamAnalytics()
    {
        if (PlayerPrefs.GetInt("WelcomeSteamAnalytics", 0) == 0)
        {
            PlayerPrefs.SetInt("WelcomeSteamAnalytics", 1);
            PlayerPrefs.Save();
            Analytics.CustomEvent(AnalyticsType.General.ToString(),
                new Dictionary<string, object> { { AnalyticsSubType.WelcomeSteamAnalytics.ToString(), "WelcomeSteamAnalytics" } });
        }
    }

    /// <summary>
    /// Same once-only pattern, keyed on "FacebookAnalytics".
    /// </summary>
    private void SendFacebookAnalytics()
    {
        if (PlayerPrefs.GetInt("FacebookAnalytics", 0) == 0)
        {
            PlayerPrefs.SetInt("FacebookAnalytics", 1);
            PlayerPrefs.Save();
            Analytics.CustomEvent(AnalyticsType.General.ToString(),
                new Dictionary<string, object> { { AnalyticsSubType.FacebookAnalytics.ToString(), "FacebookAnalytics" } });
        }
    }

    /// <summary>
    /// Same once-only pattern, keyed on "NewsletterAnalytics".
    /// </summary>
    private void SendNewsletterAnalytics()
    {
        if (PlayerPrefs.GetInt("NewsletterAnalytics", 0) == 0)
        {
            PlayerPrefs.SetInt("NewsletterAnalytics", 1);
            PlayerPrefs.Save();
            Analytics.CustomEvent(AnalyticsType.General.ToString(),
                new Dictionary<string, object> { { AnalyticsSubType.NewsletterAnalytics115.ToString(), "NewsletterAnalytics115" } });
        }
    }

    /// <summary>
    /// Reachable from the inspector context menu and from the profile submenu. It resets the
    /// profile, the achievements and the chosen language.
    /// </summary>
    [ContextMenu("Reset profile")]
    private void ResetProfile()
    {
        MetaGameSingleton<PlayerProfile>.instance.ResetProfile();
        MetaGameSingleton<AchievementSystem>.instance.Reset();
        MonoBehaviourSingleton<Localization>.instance.ResetLanguage();
    }

    /// <summary>
    /// Resets only achievements, leaving profile progress untouched.
    /// </summary>
    [ContextMenu("Reset achievements")]
    private void ResetAchievements()
    {
        MetaGameSingleton<AchievementSystem>.instance.Reset();
    }

    /// <summary>
    /// Marks every mission finished with the value 1, where FinishMissions3Star passes 3.
    /// </summary>
    [ContextMenu("Finish missions")]
    private void FinishMissions()
    {
        MetaGameSingleton<PlayerProfile>.instance.FinishAllMission(1);
    }

    [ContextMenu("Finish missions 3 star")]
    private void FinishMissions3Star()
    {
        MetaGameSingleton<PlayerProfile>.instance.FinishAllMission(3);
    }

    /// <summary>
    /// Restores all settings defaults through SettingsUI, passing true for both of its flags.
    /// </summary>
    [ContextMenu("Reset settings")]
    private void ResetSettingsToDefault()
    {
        MonoBehaviourSingleton<SettingsUI>.instance.ResetToDefaults(true, true);
    }

    private void ShowReplays()
    {
        Debug.Log("TODO: ShowReplays");
    }

    [ContextMenu("Toggle addon availability")]
    private void ToggleAddonAvailability()
    {
    }
}
