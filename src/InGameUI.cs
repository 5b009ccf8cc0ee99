/*
 * Drives the in-game heads-up interface on a Unity canvas. Start binds the localizable texts and
 * command toggles. ClientStart sets up the cursors, icon sprites, multiplayer name slots and
 * helper panels, and LevelExit puts the per-level state back to idle. The fade, cutscene-bar and
 * hide-state methods only set targets or flags. The Update… methods then step the canvas-group
 * alpha, bar positions, camera zoom factor and black fade image toward those targets by
 * Time.unscaledDeltaTime, so they keep moving while the game is paused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Kite;

// Handles in-game UI: command button clicks, command buttons updates, info panel and chat window updates.
// Uses a lot of helpers (InfoPanelUI, ChatUI, CommandPanelPS4UI...).

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
    /// <summary>
    /// Its enabled flag is the switch that UpdateHideState flips; hiding it removes the whole HUD
    /// in one step.
    /// </summary>
    public Canvas canvas;

    public GameObject commandPanel; // M
    public GameObject gameMenuPanel; // M
    public GameObject tooltipPanel; // M
    public GameObject menuButton; // M
    public GameObject minimapPanel; // M
    public GameObject missionChatterPanel; // M
    public GameObject ingameIntroPanel; // M
    public GameObject multiPanel; // M
    public GameObject waitingForDataMessageBox; // M
    public GameObject pausedFeedbackPanel; // M
    public GameObject countDownPanel; // M

    public GameObject pauseButton; // M
    public GameObject playButton; // M
    public GameObject messagePanel; // M

    public GameObject pingButton; // M
    public GameObject colorModeRoot; // M
    // Multiplayer specific
    public GameObject pingAttackButton; // M
    public GameObject pingDefenseButton; // M
    // Left drops down menu for UIColorModes
    public GameObject[] colorModeButtons; // M
    public GameObject playerNameLabel; // M
    public GameObject resetCameraButton; // M

    public SkirmishDebugUI skirmishDebugPanel; // M
    public Transform[] autoLocalizationExceptions; // M

    /// <summary>
    /// Command sprites keyed by the sprite name minus its last four characters, filled by
    /// AddSprites inside ClientStart.
    /// </summary>
    [NonSerialized]
    private Dictionary<string, Sprite> commandIcons = new Dictionary<string, Sprite>();
    // heavy machinegun unit to its ghost done position
    [NonSerialized]
    internal Dictionary<ServerUnit, Vector3> heavyMGGhostPositions = new Dictionary<ServerUnit, Vector3>();
    private List<DirectionArrow> rangeConeArrowOfHighlightedDeployedHeavyGuns = new List<DirectionArrow>();

    // Current prestige count. -1 is initialization value.
    private int currentPrestige = -1;
    private Color32 prestigeGreen = new Color32(0xAC, 0xE1, 0x2D, 0xFF);
    private Color32 prestigeRed = new Color32(0xFC, 0x4A, 0x45, 0xFF);

    // Scoreboard

    public CanvasGroup hideInCutsceneCanvasGroup;
    public CanvasGroup cutsceneBarsCanvasGroup;
    public RectTransform topCutsceneBarTransform;
    public RectTransform bottomCutsceneBarTransform;
    public Image fullFadeImage;

    public Text replayText;
    public Text versionText;
    public Text playerNameText;
    public GameObject prestigePanel;
    // color coded prestige text in the scoreboard
    public Text prestigeText;
    // Multiplayer only. "" is not in use.
    public Text multiplayerGameState;
    private float multiplayerTimer = -1;
    private bool multiplayerVictory = false;

    [NonSerialized]
    private List<Animator> aicraftReceivedAnimators = new List<Animator>();

    // Graphics

    public Material ghostMaterial; // M
    /// <summary>
    /// Stays null until ClientStart creates it, so nothing may use it before then.
    /// </summary>
    [NonSerialized]
    internal MaterialPropertyBlock ghostMaterialProperties;
    [NonSerialized]
    internal CountdownTimer countdownTimer;

    // Use this to trigger when the difference between the ghost positions and the current unit positions
    // are significant enough for arrows to appear.
    private bool needWatercraftLandingGhosts = false;

    // Mouse cursor

    [NonSerialized]
    private CursorState cursorState;

    public GameObject controllerCursor;
    public Sprite buyHL;
    public Sprite buyPushed;
    private RawImage controllerCursorImage;
    private RectTransform controllerCursorRectTransform;
    /// <summary>
    /// Unscaled time at which the latest pulse began; the starting value of zero means no pulse
    /// shows once 0.2 seconds of unscaled time have passed.
    /// </summary>
    private float controllerCursorPulseStart = 0f;
    /// <summary>
    /// A pulse lasts 0.2 seconds and shrinks the cursor by up to the amplitude; the power eases its
    /// timing.
    /// </summary>
    private const float controllerCursorPulseDuration = 0.2f;
    private const float controllerCursorPulseAmplitude = 0.25f;
    private const float controllerCursorPulsePow = 0.4f;

    /// <summary>
    /// Indexed by (int)CursorState in SetCursor, so each array needs an entry for every state that
    /// SetCursor can draw.
    /// </summary>
    public Texture2D[] cursors;
    public Texture2D[] cursorsPS4;

    // Mouse direction arrows

    private Decal2 primaryDirectionArrow;
    private MovementGroup.FormationMode ghostFormationMode = MovementGroup.FormationMode.None;

    // Command decals

    public Material confirmationMaterial; // M
    public Material directionArrowMaterial; // M
    public Material[] formationArrowMaterials; // M
    public AircraftMarker[] airStrikeMarkers; // M
    public AircraftMarker flakBarrageMarker; // M
    public AircraftMarker torpedoLaunchMarker; // M
    public Material heavyGunRangeConeMarker;
    public Material heavyGunEnemyRangeConeMarker;

    private List<DirectionArrow> directionArrows = new List<DirectionArrow>();

    // Sound decals

    public Material tankSoundMaterial; // M
    public Material truckSoundMaterial; // M

    // Objective markers

    public Material[] objectiveMarkerMaterials; // M

    // Capture flags
    public Material captureFlagMaterial; // M

    // Audio

    public AudioClip menuOpen; // M
    public AudioClip buttonClick; // M
    public AudioSource audioSource; // M

    // Other

    internal Unit selectedUnit = null;
    internal int selectedUnitCount = 0;
    private int selectedNotSufferingInfantryCount = 0;
    private int selectedInfantryUnitCount = 0;
    private int selectedVehicleCount = 0;
    private int selectedArmorCount = 0;
    private int selectedAmphibianCount = 0;
    private int selectedWatercraftCount = 0;

    // RTS Silhouettes
    public Color ownSilhouetteColor;
    public Color alliedSilhouetteColor;
    public Color enemySilhouetteColor;
    public Color neutralSilhouetteColor;

    // For missionchatter
    private float missionChatterTimer;
    private Portrait portrait;
    private string vo;
    private float preDelay;
    private bool lastChatter;
    private float postDelay;
    private MissionVoiceMode chatterMode;

    // For the in-game messages
    private const float hideMessagePanelTime = 5F;
    private float messagePanelTimer;

    public Sprite[] cooldowns;

    public Material formationLineMaterial;
    private FormationLineMode formationLineMode = FormationLineMode.Off;
    private Mesh formationLineMesh;
    private MaterialPropertyBlock materialProperties;

    public Material commandQueueFeedbackMaterial;
    internal MaterialPropertyBlock commandQueueFeedbackMaterialProperties;

    public Material commandQueueDecalMaterial;
    public Material rangeUiLineMaterial;

    public Sprite[] fourColorModeStarters;
    public Sprite[] nineColorModeStarters;

    [NonSerialized]
    private Toggle selectedTooltip = null;

    [NonSerialized]
    internal HideUIState hideUIState;

    /// <summary>
    /// The HUD alpha moves 1/uiFadeDuration per second, so a full 0-to-1 fade takes one second.
    /// </summary>
    const float uiFadeDuration = 1F;

    [NonSerialized]
    internal float uiTargetAlpha = 1F;

    /// <summary>
    /// Moves 4/6 per second, so 0 to 1 takes 1.5 seconds, the same time the cutscene bars take.
    /// </summary>
    private float cameraZoomParamsFactor = 1F;
    private float cameraZoomParamsTarget = 0F;

    /// <summary>
    /// Each bar travels its own full height in this many seconds, whatever that height is.
    /// </summary>
    internal const float cutsceneBarsAnimDuration = 1.5F;
    private float topCutsceneBarTargetY = 0F;
    private float bottomCutsceneBarTargetY = 0F;

    private float fullFadeAlphaTarget = 0F;
    /// <summary>
    /// Moves 2 per second toward its target, so a complete fade to or from black takes half a
    /// second.
    /// </summary>
    private float fullFadeAlpha = 0F;

    [NonSerialized]
    internal MaterialPropertyBlock commandQueueDecalMaterialProperties;
    [NonSerialized]
    internal bool foundRepair;
    [NonSerialized]
    private int playerUnitCounterCache = -1;

    [NonSerialized]
    internal bool initialized;

    // Don't show the message box for a while to avoid showing it only for a few frames.
    private const float minimumTimeForWaitingForDataMessage = 3;
    private float waitingForDataMessageBoxTimer;

    // Multilpayer
    private List<GroupCommandQueueFeedback> groupCommandQueueFeedbacks = new List<GroupCommandQueueFeedback>();
    [NonSerialized]
    internal bool isUpdateDisabled;
    private Color disconnectColor = new Color(1f, 1f, 1f, 0.4f); // grayed out color
    /// <summary>
    /// One flag per network human player; it is allocated only in a multiplayer ClientStart when
    /// networkHumanPlayers is non-null, and otherwise stays null.
    /// </summary>
    private bool[] disconnectCache;

    [NonSerialized]
    internal CommandGhostHandler commandGhostHandler;
    private List<GhostInfo> ghostInfos = new List<GhostInfo>(); // Cached info that enables us to quickly find if we need to create new ghosts

    internal const int moneyWarningThreshold = 50;
    internal const int unitCountWarningThreshold = 5;

    // To allow animators to send the event.
    internal CommandButton[] buttons = new CommandButton[Enum.GetValues(typeof(DefaultCommandButtonType)).Length];
    /// <summary>
    /// Sized by CommandButtonType rather than DefaultCommandButtonType, so its length can differ
    /// from buttons.
    /// </summary>
    internal bool[] buttonsStucked = new bool[Enum.GetValues(typeof(CommandButtonType)).Length];
    /// <summary>
    /// Each entry keeps the Text and its authored string, so UpdateLanguage can localize again from
    /// the original key after any language change.
    /// </summary>
    private List<CommonUI.LocalizationText> locTexts = new List<CommonUI.LocalizationText>();

    private void Start()
    {
        // The ghost handler is built here rather than in ClientStart, so it exists before any
        // client setup.
        commandGhostHandler = new CommandGhostHandler(ghostMaterial);

        // The true argument includes inactive objects, so texts on hidden panels are localized
        // too.
        Text[] texts = gameObject.GetComponentsInChildren<Text>(true);
        for (int i = 0, iEnd = texts.Length; i < iEnd; ++i)
        {
            // Ignore things with multipliers etc, since we don't know what the text needs to be formatted to.
            bool ignore = false;
            // IsChildOf is also true for the exception transform itself, so a Text sitting
            // directly on it is skipped as well.
            foreach (var t in autoLocalizationExceptions)
            {
                if (texts[i].transform.IsChildOf(t))
                {
                    ignore = true;
                    break;
                }
            }
            if (ignore)
            {
                continue;
            }

            // Empty texts are left out because they have no key to look up.
            if (!String.IsNullOrEmpty(texts[i].text))
            {
                locTexts.Add(new CommonUI.LocalizationText(texts[i], texts[i].text));
            }
        }

        Transform t_;

        // Inactive toggles are included, so buttons on hidden tabs still bind.
        var allToggles = commandPanel.GetComponentsInChildren<Toggle>(true);
        // Each enum value binds to the toggle whose GameObject name equals the value's name; the
        // break keeps the first match, and a value with no match leaves its slot null.
        foreach (DefaultCommandButtonType type in Enum.GetValues(typeof(DefaultCommandButtonType)))
        {
            var key = type.ToString();
            foreach (var prefab in allToggles)
            {
                if (prefab.name == key)
                {
                    var button = new CommandButton();
                    buttons[(int)type] = button;
                    button.button = prefab.gameObject.GetComponent<Toggle>();
                    // The child parts are optional, but when a back object exists its text child
                    // is required, since that Find result is dereferenced directly.
                    t_ = prefab.gameObject.transform.Find("NumBack");
                    if (t_) { button.numBack = t_.gameObject; button.numText = t_.Find("NumText").gameObject.GetComponent<Text>(); }
                    t_ = prefab.gameObject.transform.Find("PriceBack");
                    if (t_) { button.priceBack = t_.gameObject; button.priceText = t_.Find("PriceText").gameObject.GetComponent<Text>(); }
                    t_ = prefab.gameObject.transform.Find("CapBack");
                    if (t_) { button.capBack = t_.gameObject; button.capText = t_.Find("CapText").gameObject.GetComponent<Text>(); }
                    // The toggle's root must carry an Image; imageDefault is that same Image.
                    t_ = prefab.gameObject.GetComponent<Image>().transform;
                    if (t_) { button.imageDefault = t_.GetComponent<Image>(); }
                    t_ = prefab.gameObject.transform.Find("Image");
                    if (t_) { button.image = t_.GetComponent<Image>(); }
                    t_ = prefab.gameObject.transform.Find("Pressed");
                    if (t_) { button.imagePressed = t_.GetComponent<Image>(); }
                    t_ = prefab.gameObject.transform.Find("Cooldown");
                    if (t_) { button.cooldown = t_.GetComponent<Image>(); }
                    break;
                }
            }
        }
        // Sets the bars' targets to their hidden offsets and the zoom target to 1, so the update
        // loop slides the bars away unless a cutscene later fades them in.
        FadeOutCutsceneUI();
    }

    private void ClientStart()
    {
        // Texts gathered in Start are localized here; if Start has not run, locTexts is empty and
        // nothing changes.
        UpdateLanguage();

        if (MonoBehaviourSingleton<CommandQueue>.instance.isReplayMode)
        {
            replayText.text = "Replay";
        }

        controllerCursorImage = controllerCursor.GetComponent<RawImage>();
        controllerCursorRectTransform = controllerCursor.GetComponent<RectTransform>();
        // forceUpdate makes the texture apply even when cursorState already equals Default.
        SetCursor(CursorState.Default, true);

        // The UI audio source keeps playing while the AudioListener is paused.
        audioSource.ignoreListenerPause = true;

        if (MonoBehaviourSingleton<Controller>.instance)
        {
            MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
            // In controller mode the mouse-driven command panel and menu button are hidden and the
            // controller cursor is shown instead.
            commandPanel.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
            controllerCursor.gameObject.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
            menuButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        }

        ghostMaterialProperties = new MaterialPropertyBlock();

        commandQueueFeedbackMaterialProperties = new MaterialPropertyBlock();
        commandQueueFeedbackMaterialProperties.SetFloat("_Alpha", 1);

        // Without the true argument, only active animators named FlashImage are collected.
        foreach (Animator a in commandPanel.gameObject.GetComponentsInChildren<Animator>())
        {
            if (a.name == "FlashImage")
            {
                aicraftReceivedAnimators.Add(a);
            }
        }

        // set up info panel graphics etc.
        MonoBehaviourSingleton<InfoPanelUI>.instance.ClientStart();
        MonoBehaviourSingleton<ResultsMenuUI>.instance.ClientStart();
        MonoBehaviourSingleton<CommandPanelPS4UI>.instance.ClientStart();
        MonoBehaviourSingleton<MiniMap>.instance.ClientStart();
        MonoBehaviourSingleton<GameInput>.instance.ClientStart();

        if (MonoBehaviourSingleton<IngameIntroUI>.instance)
        {
            MonoBehaviourSingleton<IngameIntroUI>.instance.ClientStart();
        }

        UpdateLeftPanelButtonsVisibility();

        if (Multiplayer.instance.IsMultiplayerGame)
        {
            multiPanel.SetActive(true);
            UpdateIconsNextToNames();

            // There are always eight slots, Player1 to Player8; each is reactivated and reset to
            // white before it is named.
            for (int i = 0; i < 8; ++i)
            {
                string playerName = string.Empty;
                multiPanel.transform.Find("Player" + (i + 1)).gameObject.SetActive(true);
                multiPanel.transform.Find("Player" + (i + 1)).GetComponent<Image>().color = Color.white;
                multiPanel.transform.Find("Player" + (i + 1)).Find("Image").gameObject.GetComponent<Image>().color = Color.white;
                multiPanel.transform.Find("Player" + (i + 1)).Find("Text").gameObject.GetComponent<Text>().color = Color.white;

                if (Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human)
                {
                    playerName = Multiplayer.instance.GetPlayerName(i);
                }
                else if (Multiplayer.instance.lobbySettings.IsComputer(i))
                {
                    // The slot state's name is the localization key and its text is a format
                    // string, so for slot index 2 a {0} placeholder becomes 3.
                    playerName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(Multiplayer.instance.lobbySettings.slots[i].state.ToString());
                    playerName = String.Format(playerName, i + 1);
                }
                else
                {
                    // Slots that are neither human nor computer are hidden and get no name.
                    multiPanel.transform.Find("Player" + (i + 1)).gameObject.SetActive(false);
                    continue;
                }
                multiPanel.transform.Find("Player" + (i + 1)).Find("Text").gameObject.GetComponent<Text>().text = playerName;
            }
            // Player ids are zero-based but location names are one-based, so local player 0
            // teleports to L_p1_Starter; that location must exist or the teleport dereferences
            // null.
            int localPlayerIndex = (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer + 1;
            string teleportLocationName = "L_p" + localPlayerIndex + "_Starter";
            Location teleportTarget = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(teleportLocationName);
            MonoBehaviourSingleton<CameraControl>.instance.TeleportTo(teleportTarget.position);
            MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false); // Sets camera to correct position immediately
            if (Multiplayer.instance.networkHumanPlayers != null)
            {
                disconnectCache = new bool[Multiplayer.instance.networkHumanPlayers.Count];
            }
        }
        else
        {
            multiPanel.SetActive(false);
        }

        // Clearing the current panel also lets SetCursor show the controller cursor again in
        // controller mode.
        MetaGameSingleton<CommonUI>.instance.currentPanel = null;

        MonoBehaviourSingleton<SettingsUI>.instance.LoadTemporary();

        tooltipPanel.gameObject.SetActive(false);

        InitColorModeButtons();

        isUpdateDisabled = false;

        multiplayerGameState.transform.parent.gameObject.SetActive(false);

        prestigePanel.SetActive(false);
        // -1 marks the prestige as not yet shown, so the first real value counts as a change.
        currentPrestige = -1;

        hideInCutsceneCanvasGroup.alpha = 1F;

        // commandIcons persists across ClientStart calls, so the guard loads the sheets only once;
        // a second load would make Dictionary.Add throw on duplicate keys.
        if (commandIcons.Count == 0)
        {
            AddSprites("UI/InGameUI/Commands/commandpanel_main");
            AddSprites("UI/InGameUI/Commands/commandpanel_tabs");
            AddSprites("UI/InGameUI/Commands/commandpanel_addonfinn");
            AddSprites("UI/InGameUI/Commands/commandpanel_addonpacific");
            AddSprites("UI/InGameUI/Commands/commandpanel_addonafrica");
        }

        // update button layout to match controller mode
        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetControllerMode, MonoBehaviourSingleton<Controller>.instance.isControllerMode ? 1 : 0);

        MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.Initialize();

        // Reset prototypes.
        foreach (CommandButton button in buttons)
        {
            // The null check covers enum values for which Start found no toggle.
            if (button != null) button.prototype = null;
        }
    }

    /// <summary>
    /// Returns per-level UI to idle: chatter panel hidden with its timer and pre-delay zeroed,
    /// chat, tutorial, pie and results panels reset, queued group feedback dropped, countdown
    /// stopped, camera-command effects undone, sound stopped and the cursor set to Default without
    /// forcing a texture update.
    /// </summary>
    internal void LevelExit()
    {
        missionChatterPanel.SetActive(false);
        missionChatterTimer = 0;
        preDelay = 0;
        MonoBehaviourChatUISingleton<InGameChatUI>.instance.ResetChat();
        MonoBehaviourChatUISingleton<InGameChatUI>.instance.DisableChat();
        MonoBehaviourSingleton<TutorialSystemUI>.instance.HideAll();
        MonoBehaviourSingleton<GameInput>.instance.LevelExit();
        MonoBehaviourSingleton<PiePanelUI>.instance.SetActive(false);
        groupCommandQueueFeedbacks.Clear();
        MonoBehaviourSingleton<ResultsMenuUI>.instance.LevelExit();
        waitingForDataMessageBox.SetActive(false);
        // countdownTimer is a Unity object, so this test fails both when it was never assigned and
        // when it has been destroyed.
        if (countdownTimer)
        {
            countdownTimer.StopCountDownRoutine();
        }
        DisableCameraServerMode();
        audioSource.Stop();
        SetCursor(CursorState.Default, false);
    }

    internal void DisableCameraServerMode()
    {
        // Reset some UI stuff set by camera commands
        MonoBehaviourSingleton<GameInput>.instance.DeselectUnits();
        // FadeInUI and FadeOutCutsceneUI only set targets; the HUD and the bars actually move over
        // later UpdateUIFade calls.
        FadeInUI();
        FadeOutCutsceneUI();
        ShowOutlines(true);
        ShowSilhouettes(true);

    }

    // Enable correct starters (which here are colors to determine what group player is in) after
    // turning multiplayer UI on.
    // Calling this in multiplayer game with singleplayer mode will break everything up.
    private void UpdateIconsNextToNames()
    {
        // In Four mode starter sprite 0 marks the local player, 1 teammates and 2 everyone else;
        // in Nine mode each slot index picks its own sprite, so nineColorModeStarters needs eight
        // entries; any other mode throws.
        UIColorPalettes.ColorMode localColorMode = MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode;
        switch (localColorMode)
        {
            case UIColorPalettes.ColorMode.Four:
                // Set own team etc to specific color
                Player localHumanPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
                for (int i = 0; i < 8; ++i)
                {
                    // The player ident is compared as an integer with the slot index, so ident 3
                    // matches Player4.
                    if ((int)localHumanPlayer.ident == i)
                    {
                        // Own
                        multiPanel.transform.Find("Player" + (i + 1)).Find("Image").gameObject.GetComponent<Image>().sprite = fourColorModeStarters[0];
                    }
                    else if (localHumanPlayer.team == MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam((PlayerId)i))
                    {
                        // Own team
                        multiPanel.transform.Find("Player" + (i + 1)).Find("Image").gameObject.GetComponent<Image>().sprite = fourColorModeStarters[1];
                    }
                    else
                    {
                        // Enemy team
                        multiPanel.transform.Find("Player" + (i + 1)).Find("Image").gameObject.GetComponent<Image>().sprite = fourColorModeStarters[2];
                    }
                }
                break;
            case UIColorPalettes.ColorMode.Nine:
                for (int i = 0; i < 8; ++i)
                {
                    multiPanel.transform.Find("Player" + (i + 1)).Find("Image").gameObject.GetComponent<Image>().sprite = nineColorModeStarters[i];
                }
                break;
            default:
                throw new Exception("No such enum defined");
        }
    }

    /// <summary>
    /// Loads every sprite under the Resources path; names shorter than four characters make
    /// Substring throw, and a key already present makes Add throw.
    /// </summary>
    private void AddSprites(string resName)
    {
        Sprite[] sprites = Resources.LoadAll<Sprite>(resName);
        for (int i = 0, iEnd = sprites.Length; i < iEnd; ++i)
        {
            // The last four characters are cut off, so a 10-character name keeps its first six as
            // the key.
            string key = sprites[i].name.Substring(0, sprites[i].name.Length - 4);
            commandIcons.Add(key, sprites[i]);
        }
    }

    internal void FadeInUI()
    {
        // Only the target changes; UpdateUIFade moves the alpha at one unit per second.
        uiTargetAlpha = 1;
    }

    internal void FadeOutUI()
    {
        uiTargetAlpha = 0;
    }

    internal void ShowUI(bool state)
    {
        // false forces ForceHidden and true restores Normal; UpdateHideState then applies the
        // change.
        hideUIState = state ? HideUIState.Normal : HideUIState.ForceHidden;
        UpdateHideState();
    }

    internal void SelectNextHideState()
    {
        // Steps to the next enum value, and any value past Hidden wraps back to Normal.
        ++hideUIState;
        if (hideUIState > HideUIState.Hidden)
        {
            hideUIState = HideUIState.Normal;
        }
        UpdateHideState();
    }

    internal void UpdateHideState()
    {
        // Only Normal shows the canvas; the early return skips the scene-wide renderer searches
        // when the canvas already matches.
        bool show = hideUIState == HideUIState.Normal;
        if (canvas.enabled == show)
        {
            return;
        }
        canvas.enabled = show;
        ShowOutlines(show);
        ShowSilhouettes(show);
        // LevelLimits may be absent, so the border fade is skipped then.
        if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
        {
            MonoBehaviourSingletonEditMode<LevelLimits>.Instance.SetLevelBorderAlpha(show ? 1F : 0F);
        }
    }

    internal void ShowOutlines(bool show)
    {
        // FindObjectOfType scans the scene on each call and only the first renderer found is
        // toggled; if there is none, nothing happens.
        var oR = GameObject.FindObjectOfType<OutlineRenderer>();
        if (oR)
        {
            oR.enabled = show;
        }
    }

    internal void ShowSilhouettes(bool show)
    {
        var sR = GameObject.FindObjectOfType<SilhouetteRenderer>();
        if (sR)
        {
            sR.enabled = show;
        }
    }

    internal void FadeInCutsceneUI()
    {
        // A target of 0 puts both bars at their anchored on-screen place and moves the zoom factor
        // toward 0.
        topCutsceneBarTargetY = 0F;
        bottomCutsceneBarTargetY = 0F;
        cameraZoomParamsTarget = 0F;
    }

    internal void FadeOutCutsceneUI()
    {
        // Heights are read at call time: the top bar moves up by its height and the bottom bar
        // down by its height.
        topCutsceneBarTargetY = topCutsceneBarTransform.rect.height;
        bottomCutsceneBarTargetY = -bottomCutsceneBarTransform.rect.height;
        cameraZoomParamsTarget = 1F;
    }

    private void ShowCutsceneUI(bool show)
    {
        cutsceneBarsCanvasGroup.gameObject.SetActive(show);
    }

    private void UpdateUIFade()
    {
        // Returns once all four values sit exactly on their targets; MoveTowards never overshoots,
        // so exact equality is reached.
        if (hideInCutsceneCanvasGroup.alpha == uiTargetAlpha && topCutsceneBarTransform.anchoredPosition.y == topCutsceneBarTargetY && bottomCutsceneBarTransform.anchoredPosition.y == bottomCutsceneBarTargetY && cameraZoomParamsFactor == cameraZoomParamsTarget)
        {
            return;
        }

        // LevelLimits is used here without a presence check, and the level border follows the HUD
        // alpha.
        hideInCutsceneCanvasGroup.alpha = Mathf.MoveTowards(hideInCutsceneCanvasGroup.alpha, uiTargetAlpha, (1F / uiFadeDuration) * Time.unscaledDeltaTime);
        MonoBehaviourSingletonEditMode<LevelLimits>.Instance.SetLevelBorderAlpha(hideInCutsceneCanvasGroup.alpha);

        // At 60 frames per second the factor moves about 0.011 per frame.
        cameraZoomParamsFactor = Mathf.MoveTowards(cameraZoomParamsFactor, cameraZoomParamsTarget, 4F / 6F * Time.unscaledDeltaTime);
        MonoBehaviourSingleton<CameraControl>.instance.UpdateZoomParameters(cameraZoomParamsFactor);

        float y = Mathf.MoveTowards(topCutsceneBarTransform.anchoredPosition.y, topCutsceneBarTargetY, topCutsceneBarTransform.rect.height / cutsceneBarsAnimDuration * Time.unscaledDeltaTime);
        topCutsceneBarTransform.anchoredPosition = new Vector3(topCutsceneBarTransform.anchoredPosition.x, y);

        y = Mathf.MoveTowards(bottomCutsceneBarTransform.anchoredPosition.y, bottomCutsceneBarTargetY, bottomCutsceneBarTransform.rect.height / cutsceneBarsAnimDuration * Time.unscaledDeltaTime);
        bottomCutsceneBarTransform.anchoredPosition = new Vector3(bottomCutsceneBarTransform.anchoredPosition.x, y);

        // The bars' GameObject is switched off only after a fade-out finishes, when both targets
        // are non-zero and both bars have reached them; it comes back on as soon as that stops
        // holding.
        ShowCutsceneUI(!(topCutsceneBarTargetY != 0F && topCutsceneBarTransform.anchoredPosition.y == topCutsceneBarTargetY && bottomCutsceneBarTargetY != 0F && bottomCutsceneBarTransform.anchoredPosition.y == bottomCutsceneBarTargetY));
    }

    internal void StartCutsceneTeleportFade(bool afterTeleport)
    {
        // false fades to black with target 1, and true fades back to clear with target 0.
        fullFadeAlphaTarget = afterTeleport ? 0F : 1F;
    }

    internal void ResetCutsceneTeleportFade()
    {
        // Snaps straight to clear without animating.
        fullFadeAlphaTarget = 0F;
        fullFadeAlpha = 0F;
        fullFadeImage.color = Color.clear;
    }

    private void UpdateCutsceneTeleportFade()
    {
        fullFadeAlpha = Mathf.MoveTowards(fullFadeAlpha, fullFadeAlphaTarget, Time.unscaledDeltaTime / 0.5F);
        fullFadeImage.color = new Color(0F, 0F, 0F, fullFadeAlpha);
    }

    // Don't pulse controller when issuing these commands (for example, closing UI)
    internal static bool NeedToPulseControllerWhenCommandIssued(UnitCommandType commandType)
    {
        // Every command type not listed here returns true.
        switch (commandType)
        {
            case UnitCommandType.TutorialEvent:
            case UnitCommandType.SetControllerMode:
            case UnitCommandType.ChatterEnded:
                return false;
        }
        return true;
    }

    internal void PulseControllerCursor()
    {
        // Restarts the pulse from the current unscaled time, even if one is still running.
        controllerCursorPulseStart = Time.unscaledTime;
    }

    private void UpdateControllerCursorPulse()
    {
        // Outside controller mode, or once 0.2 seconds have passed, the scale snaps back to 1.
        if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode || Time.unscaledTime > controllerCursorPulseStart + controllerCursorPulseDuration)
        {
            controllerCursorRectTransform.localScale = Vector3.one;
            return;
        }

        float t = Mathf.Pow(Mathf.Clamp01((Time.unscaledTime - controllerCursorPulseStart) / controllerCursorPulseDuration), controllerCursorPulsePow);
        // s = cos(2πt)·0.125 + 0.875 is 1 at the start and end and 0.75 at t = 0.5; with the 0.4
        // power, t reaches 0.5 after 0.5^2.5 × 0.2 ≈ 0.035 seconds, so the dip comes early.
        float s = Mathf.Cos(t * 2 * Mathf.PI) * controllerCursorPulseAmplitude * 0.5F + 0.875F;
        controllerCursorRectTransform.localScale = Vector3.one * s;
    }

    internal void UpdateLanguage()
    {
        for (int i = 0, iEnd = locTexts.Count; i < iEnd; ++i)
        {
            // Localization always starts from the authored text, never from the last translation.
            locTexts[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(locTexts[i].originalText);
        }
    }

    private bool IsNormalCursor(CursorState state)
    {
        // These four states use a top-left hotspot in SetCursor; all others use a centred hotspot.
        return state == CursorState.Default
            || state == CursorState.Own
            || state == CursorState.Enemy
            || state == CursorState.Allied;
    }

    // This is a copy from MouseUI.cs. In case you touch one, don't forget to update the other as well.
    internal void SetCursor(CursorState state, bool forceUpdate = false)
    {
        // The controller cursor shows only in controller mode with no panel open, and Hide turns
        // it off in every case.
        bool controllerCursorActive = MonoBehaviourSingleton<Controller>.instance.isControllerMode && !MetaGameSingleton<CommonUI>.instance.currentPanel;
        if (state == CursorState.Hide)
        {
            Cursor.visible = false;
            controllerCursorActive = false;
        }
        else
        {
            // The hardware cursor is visible only in mouse mode, and only after
            // TitleUI.TitleUIEnded becomes true.
            Cursor.visible = !MonoBehaviourSingleton<Controller>.instance.isControllerMode && TitleUI.TitleUIEnded;
        }

        // Visibility is applied before the early return, so it follows panel or mode changes even
        // when the state stays the same.
        if (controllerCursor.gameObject.activeSelf != controllerCursorActive)
        {
            controllerCursor.gameObject.SetActive(controllerCursorActive);
        }

        if (state == cursorState && !forceUpdate)
        {
            return;
        }

        cursorState = state;
        // Hide is stored as the state but draws the Default texture, because the visibility flags
        // already hide the cursor.
        CursorState s = (cursorState == CursorState.Hide ? CursorState.Default : state);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            controllerCursorImage.texture = cursorsPS4[(int)s];
        }
        else
        {
            // Normal cursors use hotspot (0,0); other cursors use hotspot (16,16).
            Cursor.SetCursor(this.cursors[(int)s], IsNormalCursor(s) ? new Vector2(0f, 0f) : new Vector2(16f, 16f), CursorMode.Auto);
        }
    }

    // Helpers.

    internal int GetSelectUnitNumber()
    {
        return MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count;
    }

    // Helpers for dynamic decals and meshes.

    internal Material GetObjectiveMarkerMaterial(MarkerType type, MarkerSize size)
    {
        // The material array holds one entry per marker type, with Small entries eight places
        // later; type 3 gives index 3, or 11 when Small.
        int index = (int)type;
        if (size == MarkerSize.Small)
        {
            index += 8;
        }
        return this.objectiveMarkerMaterials[index];
    }

}
