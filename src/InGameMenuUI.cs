/*
 * Runs the in-game pause menu. Opening it plays a sound, switches the game state to InGameMenu,
 * hides the menu button and controller cursor, and lays out the main buttons. Which of those
 * buttons can be used depends on multiplayer, challenge or cutscene play. Clicks arrive in OnClick
 * as integer MenuType values and open settings, layout, save or load screens or a yes/no message
 * box, or reuse the same buttons to list the settings categories. ClientUpdate keeps the panel in
 * step with the game state each tick and maps Escape to Back. lastSelected holds the button
 * focused under a controller so focus can be restored when a submenu returns.
 */
using UnityEngine;
using UnityEngine.UI;

public class InGameMenuUI : MonoBehaviourSingleton<InGameMenuUI> {
    public GameObject panel;

    public AudioClip menuOpen;

    public GameObject backButton;

    MenuButtonUI[] buttons;

    internal bool isActive;

    GameObject lastSelected;

    /// <summary>
    /// The layout always comes from normalIngame. The other three arrays only choose which of those
    /// buttons stay usable, so each should be a subset of it.
    /// </summary>
    MenuType[] normalIngame = { MenuType.Resume, MenuType.Restart, MenuType.Save, MenuType.Load, MenuType.Settings, MenuType.ExitMatch };
    MenuType[] cutsceneMode = { MenuType.Resume, MenuType.Restart, MenuType.Load, MenuType.Settings, MenuType.ExitMatch };
    MenuType[] challengeMode = { MenuType.Resume, MenuType.Restart, MenuType.Settings, MenuType.ExitMatch };
    MenuType[] multiplayerMode = { MenuType.Resume, MenuType.Settings, MenuType.ExitMatch };

    protected override void OnAwake()
    {
        // Button order follows the hierarchy under the "Menu" child. Back relies on buttons[0] to
        // tell whether the main list or the settings list is showing.
        buttons = gameObject.transform.Find("Menu").GetComponentsInChildren<MenuButtonUI>();
        // Navigation is wired once, for the six-entry normal layout, even when fewer buttons are
        // later usable.
        MenuButtonUI.SetNavigation(buttons, normalIngame);
        for (int i = 0, icount = buttons.Length; i < icount; i++)
        {
            buttons[i].panel = gameObject;
        }
    }

    /// <summary>
    /// The refresh block under state runs even when the menu is already active. Calling
    /// SetActive(true) again after a submenu closes therefore reclaims the current panel, resets
    /// the buttons, restores the remembered focus and shows the shadow. Only the open/close work
    /// below it is limited to a real change of state.
    /// </summary>
    internal void SetActive(bool state)
    {
        if (state)
        {
            MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
            for (int i = 0, icount = buttons.Length; i < icount; i++)
            {
                buttons[i].GetComponent<MenuButtonUI>().SetNormal();
            }

            if (lastSelected)
            {
                lastSelected.GetComponent<Button>().Select();

                // If a message box is still open, the current panel and selection are handed back
                // to it, so the menu does not take focus from under it.
                if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
                {
                    MonoBehaviourSingleton<MessageBoxUI>.instance.SetCurrentPanel();
                    MonoBehaviourSingleton<MessageBoxUI>.instance.SetSelectedObject();
                }
            }

            panel.transform.Find("BackgroundShadow").gameObject.SetActive(true);
        }

        if (isActive == state)
            return;

        isActive = state;

        if (isActive)
        {
            panel.SetActive(true);

            OpenGameMenu();
            // A fresh open always puts focus on Resume.
            MenuButtonUI.SelectButton(buttons, MenuType.Resume);

            backButton.GetComponent<MenuButton>().SetNormal();
        }
        else
        {
            MetaGameSingleton<CommonUI>.instance.currentPanel = null;
            panel.SetActive(false);
            // Clearing lastSelected means the next open starts from Resume instead of an old
            // submenu focus.
            lastSelected = null;
        }
    }

    private void OpenGameMenu()
    {
        MetaGameSingleton<InGameUI>.instance.audioSource.PlayOneShot(menuOpen, 1);
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.InGameMenu);
        MetaGameSingleton<InGameUI>.instance.menuButton.SetActive(false);

        MetaGameSingleton<InGameUI>.instance.controllerCursor.SetActive(false);

        SetupInGameMenuButtons();
    }

    private void SetupInGameMenuButtons()
    {
        // Only the first matching case applies: multiplayer, then challenge, then cutscene. For
        // example, a challenge running in cutscene mode uses challengeMode, so Load stays
        // unusable. With none of them, all six normal buttons keep whatever SetupButtons gave
        // them.
        MenuButtonUI.SetupButtons(buttons, normalIngame);
        if (Multiplayer.instance.IsMultiplayerGame)
        {
            MenuButtonUI.SetInteractable(buttons, multiplayerMode);
        }
        else if(MetaGameSingleton<MetaGame>.instance.currentChallenge != ChallengeType.None)
        {
            MenuButtonUI.SetInteractable(buttons, challengeMode);
        }
        else if (MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode)
        {
            MenuButtonUI.SetInteractable(buttons, cutsceneMode);
        }
        if (lastSelected)
        {
            lastSelected.GetComponent<Button>().Select();
        }
    }

    internal void OnClick(int type)
    {
        // A click is dropped when another UI event already claimed this update, so one press
        // cannot act twice.
        if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
            return;

        MetaGameSingleton<CommonUI>.instance.PlayClickSound();

        switch ((MenuType)type)
        {
            // Settings opens no new panel. It relabels the same buttons with the settings
            // categories and selects Game. After that, buttons[0] is no longer Resume, which Back
            // uses to return to the main list.
            case MenuType.Settings:
                {
                    if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
                    {
                        lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
                    }

                    MenuButtonUI.SetupButtons(buttons, SettingsUI.settingMenuTypes);
                    MenuButtonUI.SelectButton(buttons, MenuType.Game);
                }
                break;

            case MenuType.Restart:
                RestartButton();
                break;

            case MenuType.ExitMatch:
                QuitButton();
                break;

            case MenuType.Resume:
                ResumeButtonEvent();
                break;

            case MenuType.Load:
                OpenLoadMenu();
                break;
            case MenuType.Save:
                OpenSaveMenu();
                break;

            case MenuType.Game:
                OpenSettingsMenu(SettingsUI.SubGroup.Gameplay);
                break;

            case MenuType.Sound:
                OpenSettingsMenu(SettingsUI.SubGroup.Sound);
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

            case MenuType.Debug:
                OpenSettingsMenu(SettingsUI.SubGroup.Debug);
                break;
        }
    }

    /// <summary>
    /// These three handlers take the button type and do nothing.
    /// </summary>
    internal void OnDisabledClick(int type)
    {
    }

    internal void OnHighlight(int type)
    {
    }

    internal void OnNormal(int type)
    {
    }

    public void Back()
    {
        // With the main list showing, Back resumes play. From the settings list it rebuilds the
        // main buttons and restores the remembered focus instead.
        if ((MenuType)buttons[0].buttonType == MenuType.Resume)
            ResumeButtonEvent();
        else
        {
            SetupInGameMenuButtons();
            MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        }
    }

    private void OpenSettingsMenu(SettingsUI.SubGroup group)
    {
        // Opening Graphics while the game state is InGameMenu turns off both background shadows.
        // For any other group, each shadow follows whether its own panel is currently active.
        bool shouldChangeBackground = group == SettingsUI.SubGroup.Graphics && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu;
        panel.transform.Find("BackgroundShadow").gameObject.SetActive(!shouldChangeBackground ? panel.activeSelf : false);
        MonoBehaviourSingleton<SettingsUI>.instance.transform.Find("BackgroundShadow").gameObject.SetActive(!shouldChangeBackground ? MonoBehaviourSingleton<SettingsUI>.instance.gameObject.activeSelf : false);

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MonoBehaviourSingleton<SettingsUI>.instance.selectedSubGroup = group;
        MonoBehaviourSingleton<SettingsUI>.instance.SetActive(true);

        // The flag makes this menu's ClientUpdate return early on the next tick, so the press that
        // opened settings is not also handled here.
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    private void OpenLayoutMenu(MenuType menuType)
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MonoBehaviourSingleton<LayoutsUI>.instance.SetActive(true, menuType);

        // Unlike settings, the layout screen sets the skip flag only in controller mode.
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    private void OpenSaveMenu()
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MonoBehaviourSingleton<LoadSaveUI2>.instance.Init(LoadSaveUI2.Mode.Save);
        // Save and Load set the flag on GameInput, not on CommonUI, so this menu's own
        // ClientUpdate is not skipped by it.
        MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    private void OpenLoadMenu()
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }

        MonoBehaviourSingleton<LoadSaveUI2>.instance.Init(LoadSaveUI2.Mode.Load);
        MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    internal void ResumeButtonEvent()
    {
        // Closing clears the current panel and lastSelected before the state goes back to
        // GamePlay.
        SetActive(false);

        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.GamePlay);
        // The on-screen menu button returns only when no controller is in use.
        MetaGameSingleton<InGameUI>.instance.menuButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
        // Clearing the event system selection stops a hidden button from keeping focus during
        // play.
        MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);

        for (int i = 0, icount = buttons.Length; i < icount; i++)
        {
            buttons[i].SetNormal();
            buttons[i].gameObject.SetActive(false);
        }

        // Forcing a canvas update applies the hidden buttons at once rather than on the next
        // layout pass.
        Canvas.ForceUpdateCanvases();

        // If a tutorial popup is showing, it becomes the current panel so it keeps input focus.
        if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive)
            MetaGameSingleton<CommonUI>.instance.currentPanel = MonoBehaviourSingleton<TutorialSystemUI>.instance.tutorialPopup.gameObject;
    }

    public void MenuButtonEvent()
    {
        // With mouse input, a press while the menu is already open is ignored. In controller mode
        // it re-runs the open steps, which also rebuilds the main button list.
        if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
        {
            return;
        }

        OpenGameMenu();
    }

    private void RestartButton()
    {
        MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesNo, "Are you sure?", true);
        // Yes starts the replay. Backing out of the box puts focus back on Restart.
        MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = () => { MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent(); };
        MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = () => { MenuButtonUI.SelectButton(buttons, MenuType.Restart); };

        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    private void QuitButton()
    {
        MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesNo, "Are you sure?", true);
        // Yes returns to the main menu. Backing out refocuses ExitMatch.
        MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = () => { MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent(); };
        MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = () => { MenuButtonUI.SelectButton(buttons, MenuType.ExitMatch); };

        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    internal void UpdateControllerState()
    {
        // Hands this menu's object to the controller so it can set up its buttons for the current
        // input mode.
        MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
    }

    internal void ClientUpdate()
    {
        if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
        {
            return;
        }

        // The panel is forced visible whenever the state is InGameMenu, whichever path set that
        // state. If the state changes while the panel is visible, SetActive(false) closes it.
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
        {
            MetaGameSingleton<InGameUI>.instance.SetCursor(InGameUI.CursorState.Default, false);

            if (!panel.activeSelf)
            {
                panel.SetActive(true);
            }

            for (int i = 0, icount = buttons.Length; i < icount; i++)
            {
                buttons[i].ClientUpdate();
            }

            // Escape goes back as the back button does, only when this panel has focus, so it does
            // not close the menu from inside a submenu or message box.
            if (MetaGameSingleton<CommonUI>.instance.currentPanel == panel && !MetaGameSingleton<InGameUI>.instance.isUpdateDisabled && Input.GetKeyDown(KeyCode.Escape))
            {
                Back();
            }
        }
        else if (panel.activeSelf)
        {
            SetActive(false);
        }
    }
}
