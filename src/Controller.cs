/*
 * Detects whether the player is using a gamepad or the mouse, and drives menus and the in-game
 * camera from gamepad input. Each call to ClientUpdate first may start a selection drag, then
 * reads buttons and sticks in UpdateInput. UpdateInput also switches the mode when a joystick
 * button is pressed or a mouse button is held. SetControllerState passes each mode change on to
 * the UI singletons, the command queue and the two UI input modules. The right stick drives
 * SnapToNextUnit, which moves the camera target to a nearby unit in the pushed direction.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Kite;

public class Controller : MonoBehaviourSingleton<Controller>
{
    /// <summary>
    /// ControllerMenuButton casts these values to int to index the icon arrays, so reordering or
    /// inserting members changes which sprite each button shows.
    /// </summary>
    public enum ButtonType
    {
        Cross,
        Circle,
        Square,
        Triangle,
        DPad,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        R2,
        L2,
        LS,
        RS,
        CommandPanelBackground,
        R1,
        L1,
        Multihint,
        DPadLeftRight
    }

    public Sprite[] ps4Icons;
    /// <summary>
    /// Indexed by (int)ButtonType in ControllerMenuButton.UpdateButton, so it needs an entry at
    /// every index a button's type can take.
    /// </summary>
    public Sprite[] xboxIcons;

    internal bool isControllerMode = false;
    /// <summary>
    /// Set to true when the left stick turns more than 2.5 degrees between frames during a turn
    /// drag; this class only ever sets it to true.
    /// </summary>
    internal bool madeSignificantTurn = false;

    /// <summary>
    /// True after a successful snap, so holding the right stick snaps once rather than every frame;
    /// it clears when the stick returns to idle or snapping is blocked.
    /// </summary>
    private bool lockSnap = false;
    /// <summary>
    /// Set while the left stick pans the camera with no drag active; once the stick is released and
    /// the camera settles, UpdateInput may snap to the hovered unit and clears it.
    /// </summary>
    private bool isCameraMoving = false;

    private ControllerMenuButton[] controllerButtons;

    private UnityEngine.EventSystems.StandaloneInputModule inputModul;
    private PS4InputModule ps4InputModul;

    /// <summary>
    /// Only x and z are written, from the stick axes, so the stick maps onto the ground plane.
    /// </summary>
    internal Vec2 lStickDir = new Vec2();
    internal Angle lStickAngle = new Angle();

    internal Vec2 rStickDir = new Vec2();
    internal Angle rStickAngle = new Angle();

    /// <summary>
    /// Updated only while the left stick is off idle, so turn detection compares against the last
    /// non-idle angle, not against zero.
    /// </summary>
    internal Angle lastLStickAngle = new Angle();

    protected override void OnAwake()
    {
        // Both modules are searched with includeInactive true, so they are found even when
        // disabled; UpdateInputModules later dereferences them without a null check.
        inputModul = MetaGameSingleton<MetaGame>.instance.gameObject.GetComponentInChildren<UnityEngine.EventSystems.StandaloneInputModule>(true);
        ps4InputModul = MetaGameSingleton<MetaGame>.instance.gameObject.GetComponentInChildren<PS4InputModule>(true);

        // Starts in controller mode when the title screen was used with a gamepad, and swaps input
        // modules straight away without running the full SetControllerState.
        if (TitleUI.WasEngagedWithController)
        {
            isControllerMode = true;
            UpdateInputModules();
        }
    }

    internal void ClientUpdate()
    {
        // Outside gameplay (or with no MetaGame) the cursor is hidden in controller mode and shown
        // otherwise; during gameplay its visibility is left to other code.
        if (MetaGameSingleton<MetaGame>.instance == null || MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay)
        {
            Cursor.visible = !isControllerMode;
        }

        // Runs before UpdateInput, so the selection check sees the left stick values read on the
        // previous frame.
        UpdateSelectionCircle();
        UpdateInput();
    }

    void InvokeButton(ButtonType type)
    {
        // Only buttons under the current panel react; with no panel, a face button press does
        // nothing.
        if(!MetaGameSingleton<CommonUI>.instance.currentPanel)
        {
            return;
        }

        // GetComponentsInChildren without includeInactive skips buttons that UpdateButton has
        // deactivated, so buttons hidden outside controller mode are never invoked.
        controllerButtons = MetaGameSingleton<CommonUI>.instance.currentPanel.GetComponentsInChildren<ControllerMenuButton>();

        foreach (var button in controllerButtons)
        {
            if (button.image != null)
            {
                // The break means only the first matching button, in hierarchy order, is clicked,
                // even if several share the type.
                if (button.type == type || button.secondaryTypes.Contains(type))
                {
                    button.button.onClick.Invoke();
                    break;
                }
            }
        }
    }

    internal void InitButtons(GameObject obj)
    {
        {
            // Inactive children are included because ControllerMenuButton.UpdateButton deactivates
            // its own object outside controller mode, and it must still be found to be
            // reactivated.
            List<MenuButton> result = obj.GetComponentsInChildren<MenuButton>(true).ToList();

            foreach (var r in result)
            {
                r.UpdateButton();
            }
        }

        {
            var result = obj.GetComponentsInChildren<ControllerMenuButton>(true).ToList();

            foreach (var r in result)
            {
                r.UpdateButton();
            }
        }
    }

    internal void SetControllerState(bool state)
    {
        // The mode is stored first, because every UpdateControllerState and UpdateButton call
        // below reads isControllerMode.
        isControllerMode = state;

        // The main menu and in-game branches are exclusive; when a MainMenuUI exists, the in-game
        // UIs and the command queue are not touched.
        if (MonoBehaviourSingleton<MainMenuUI>.instance)
        {
            if (isControllerMode)
            {
                InitButtons(MonoBehaviourSingleton<MainMenuUI>.instance.gameObject);
            }
            MonoBehaviourSingleton<MainMenuUI>.instance.UpdateControllerState();
        }
        else if (MonoBehaviourSingleton<GameLogic>.instance && MetaGameSingleton<InGameUI>.instance)
        {
            if (MonoBehaviourSingleton<InGameMenuUI>.instance)
            {
                MonoBehaviourSingleton<InGameMenuUI>.instance.UpdateControllerState();
            }

            MetaGameSingleton<InGameUI>.instance.UpdateControllerState(isControllerMode);

            // Sends the new mode as 1 or 0 through the game's command queue.
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetControllerMode, isControllerMode ? 1 : 0);

            InitButtons(MonoBehaviourSingleton<TutorialSystemUI>.instance.tutorialPopup.gameObject);

            // In-game buttons are refreshed only when entering controller mode.
            if (isControllerMode)
            {
                InitButtons(MetaGameSingleton<InGameUI>.instance.gameObject);
            }

            MonoBehaviourSingleton<ResultsMenuUI>.instance.UpdateControllerState();
        }

        if (MonoBehaviourSingleton<BriefingUI>.instance)
        {
            MonoBehaviourSingleton<BriefingUI>.instance.UpdateControllerState();
        }

        // These panels are refreshed in either mode, and their singletons are dereferenced without
        // a check, so they must exist whenever the mode changes.
        InitButtons(MonoBehaviourSingleton<SettingsUI>.instance.gameObject);
        InitButtons(MonoBehaviourSingleton<LoadSaveUI>.instance.gameObject);
        InitButtons(MonoBehaviourSingleton<LoadSaveUI2>.instance.gameObject);
        InitButtons(MonoBehaviourSingleton<MessageBoxUI>.instance.gameObject);
        InitButtons(MonoBehaviourSingleton<LayoutsUI>.instance.gameObject);

        MonoBehaviourSingleton<MessageBoxUI>.instance.SetupDialogByType();

        // The input modules are swapped after the UI is refreshed.
        UpdateInputModules();

        PCWithControllerAnalytics();
    }

    void PCWithControllerAnalytics()
    {
        // Reports only the first switch into controller mode on this machine.
        if (!isControllerMode)
        {
            return;
        }

        if (UnityEngine.PlayerPrefs.GetInt("PCWithControllerAnalytics", 0) != 0)
        {
            return;
        }

        // The flag is written before the event is sent, so the event is sent at most once per
        // stored PlayerPrefs, even across sessions.
        UnityEngine.PlayerPrefs.SetInt("PCWithControllerAnalytics", 1);

        UnityEngine.Analytics.Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
            {
                {AnalyticsSubType.PCWithController.ToString(),"PCWithController"}
            });
    }

    /// <summary>
    /// Exactly one of the two modules is enabled at a time: the standalone module for mouse and
    /// keyboard, the PS4 module for the gamepad.
    /// </summary>
    void UpdateInputModules()
    {
        inputModul.enabled = !isControllerMode;
        ps4InputModul.enabled = isControllerMode;
    }

    internal bool IsLeftStickInIdlelPosition()
    {
        // Exact comparison, so any nonzero axis reading counts as a moved stick.
        return lStickDir.x == 0 && lStickDir.z == 0;
    }

    internal bool IsRightStickInIdlelPosition()
    {
        return rStickDir.x == 0 && rStickDir.z == 0;
    }

    /// <summary>
    /// Targetable units qualify, and so do TNT, trenches, buildings and repairable bridges even
    /// when not targetable.
    /// </summary>
    bool CanSnapToUnit(Unit unit)
    {
        return (unit.IsTargetable() || unit.prototype.type == UnitType.TNT || unit.prototype.type == UnitType.Trench || unit.IsBuilding() || unit.IsRepairableBridge());
    }

    /// <summary>
    /// Picks the nearest eligible unit within a 25 degree cone around the right stick direction,
    /// turned by the camera yaw and measured from the current terrain point. For example, with
    /// candidates in the cone at 40 and then 20 units, 40 first lowers the limit to 40, then 20
    /// passes and wins. Returns true only when it snapped.
    /// </summary>
    bool SnapToNextUnit()
    {
        Unit result = null;

        // Starting search radius; it shrinks to each accepted distance, which leaves the nearest
        // match.
        float maxDistance = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel ? 400.0f : 50.0f;
        int unitCount = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count;
        for (int index = 0; index < unitCount; index++)
        {
            var unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[index];

            if (unit == null)
            {
                continue;
            }

            // Skips the unit already followed alone, so pushing the stick again moves on to
            // another unit.
            if (MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Count == 1 && unit == MonoBehaviourSingleton<CameraControl>.instance.targetUnits[0])
            {
                continue;
            }

            if (!CanSnapToUnit(unit))
            {
                continue;
            }

            if (!MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInside(unit.ServerPosition))
            {
                continue;
            }

            if (unit.HasOwner() || unit.isDead || !unit.IsVisibleByLocalPlayer())
            {
                continue;
            }

            if (unit.prototype.type == UnitType.Aircraft)
            {
                continue;
            }

            Vector3 unitPos = unit.ServerPosition;
            float d;
            d = (MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos - unitPos).magnitude;
            Angle unitAngle = Angle.FromDir((unit.ServerPosition - MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos).normalized);
            // The stick angle plus camera yaw gives the pushed direction in world space; its
            // difference to the bearing of the unit must be under 25 degrees.
            float cameraCorrectiveAngle = Mathf.Abs((rStickAngle + MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle - unitAngle).degrees);

            if (cameraCorrectiveAngle < 25.0f && d < maxDistance)
            {
                maxDistance = d;
                result = unit;
            }
        }

        if (result)
        {
            SnapToUnit(result);
            return true;
        }

        return false;
    }

    void SnapToUnit(Unit unit)
    {
        // Drops the current follow targets before adding the new one.
        MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
        MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Add(unit);
    }

    void UpdateSelectionCircle()
    {
        if (MonoBehaviourSingleton<GameLogic>.instance == null)
        {
            return;
        }

        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
        {
            return;
        }

        if ((MonoBehaviourSingleton<PiePanelUI>.instance && MonoBehaviourSingleton<PiePanelUI>.instance.IsActive) ||
           (MonoBehaviourSingleton<ResultsMenuUI>.instance && MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive))
        {
            return;
        }

        if (MonoBehaviourSingleton<TutorialSystemUI>.instance && MonoBehaviourSingleton<TutorialSystemUI>.instance.isGameInputLocked)
        {
            return;
        }

        // Starts a Select drag when JoystickButton0 is held and the left stick is moved (as read
        // last frame), only if no drag is running and no cutscene plays.
        if (Input.GetKey(KeyCode.JoystickButton0) && MonoBehaviourSingleton<GameInput>.instance &&
            !IsLeftStickInIdlelPosition() && MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.None && !MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode)
        {
            MonoBehaviourSingleton<GameInput>.instance.dragMode = GameInput.DragMode.Select;
            MonoBehaviourSingleton<SelectionCircle>.instance.enabled = true;
        }
    }

    void UpdateControllerState()
    {
        if (!isControllerMode)
        {
            // The loop stops before JoystickButton19, so any of JoystickButton0 to
            // JoystickButton18 pressed this frame switches to controller mode.
            for (KeyCode i = KeyCode.JoystickButton0; i < KeyCode.JoystickButton19; i++)
            {
                if (Input.GetKeyDown(i))
                {
                    SetControllerState(true);
                    break;
                }
            }
        }
        else if (isControllerMode)
        {
            // Only a held left or right mouse button switches back; mouse movement or keyboard
            // keys alone keep controller mode.
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
            {
                SetControllerState(false);
            }
        }
    }

    internal bool IsJoystick1Button0Up()
    {
        return Input.GetKeyUp(KeyCode.JoystickButton0);
    }

    internal bool IsJoystick1Button1Up()
    {
        return Input.GetKeyUp(KeyCode.JoystickButton1);
    }

    void UpdateInput()
    {
        // The else-if chain handles one face button per frame, in the order Cross, Circle, Square,
        // Triangle, and none while an additive load runs.
        if (!MetaGameSingleton<MetaGame>.instance.IsLoadingAdditive)
        {
            if (IsJoystick1Button0Up())
            {
                InvokeButton(ButtonType.Cross);
            }
            else if (IsJoystick1Button1Up())
            {
                InvokeButton(ButtonType.Circle);
            }
            else if (Input.GetKeyUp(KeyCode.JoystickButton2))
            {
                InvokeButton(ButtonType.Square);
            }
            else if (Input.GetKeyUp(KeyCode.JoystickButton3))
            {
                InvokeButton(ButtonType.Triangle);
            }
        }

        // Mode detection runs in menus as well, before the in-game check below returns.
        UpdateControllerState();

        if (MonoBehaviourSingleton<GameLogic>.instance == null)
        {
            return;
        }

        // JoystickButton7 toggles the in-game menu, but not while the settings, layouts or either
        // load/save panel is open.
        if (Input.GetKeyUp(KeyCode.JoystickButton7) && !MonoBehaviourSingleton<SettingsUI>.instance.isActive && !MonoBehaviourSingleton<LayoutsUI>.instance.isActive &&
            !MonoBehaviourSingleton<LoadSaveUI>.instance.isActive && !MonoBehaviourSingleton<LoadSaveUI2>.instance.isActive)
        {
            if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.InGameMenu)
            {
                MetaGameSingleton<InGameUI>.instance.OpenIngameMenu();
            }
            else if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
            {
                MonoBehaviourSingleton<InGameMenuUI>.instance.ResumeButtonEvent();
            }
        }

        if (isControllerMode)
        {
            lStickDir.x = Input.GetAxis("Horizontal");
            lStickDir.z = Input.GetAxis("Vertical");
            lStickAngle = Angle.FromDir(lStickDir);

            // In minimap mode the left stick is still read, but camera snapping and all right
            // stick handling are skipped.
            if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
            {
                return;
            }

            if (!IsLeftStickInIdlelPosition())
            {
                if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir ||
                    MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandMoveTurn)
                {
                    // Turns smaller than 2.5 degrees between frames count as stick jitter and
                    // leave the flag alone.
                    if (Mathf.Abs((lStickAngle - lastLStickAngle).degrees) > 2.5f)
                    {
                        madeSignificantTurn = true;
                    }
                }

                lastLStickAngle = lStickAngle;

                if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.None)
                {
                    isCameraMoving = true;
                }
            }
            else if (MonoBehaviourSingleton<CameraControl>.instance && isCameraMoving)
            {
                // Distance between the camera's actual and target position; under 0.3 the pan
                // counts as finished.
                float cameraDelta = ((Vec2)MonoBehaviourSingleton<CameraControl>.instance.transform.position - MonoBehaviourSingleton<CameraControl>.instance.position).magnitude;
                if (cameraDelta < 0.3f)
                {
                    if (!MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode && MonoBehaviourSingleton<GameInput>.instance.targetUnit &&
                        CanSnapToUnit(MonoBehaviourSingleton<GameInput>.instance.targetUnit) && MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInside(MonoBehaviourSingleton<GameInput>.instance.targetUnit.ServerPosition))
                    {
                        SnapToUnit(MonoBehaviourSingleton<GameInput>.instance.targetUnit);
                    }
                    isCameraMoving = false;
                }
            }

            // These screens stop right stick reading, so rStickDir keeps its last value while they
            // are open.
            if ((MonoBehaviourSingleton<InGameMenuUI>.instance && MonoBehaviourSingleton<InGameMenuUI>.instance.isActive) ||
                (MonoBehaviourSingleton<ResultsMenuUI>.instance && MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive) ||
                (MonoBehaviourSingleton<IngameIntroUI>.instance && MonoBehaviourSingleton<IngameIntroUI>.instance.isActive))
            {
                return;
            }

            rStickDir.x = Input.GetAxis("HorizontalRS");
            // The vertical axis is negated so that pushing the stick forward points the same way
            // as the left stick's direction.
            rStickDir.z = -Input.GetAxis("VerticalRS");
            rStickAngle = Angle.FromDir(rStickDir);

            // Snapping needs JoystickButton5 released, the right stick moved, the pie panel closed
            // and no LoadingUI instance; any other case clears lockSnap.
            if (!Input.GetKey(KeyCode.JoystickButton5) && !IsRightStickInIdlelPosition() && !MonoBehaviourSingleton<PiePanelUI>.instance.IsActive && !MonoBehaviourSingleton<LoadingUI>.instance)
            {
                if (!lockSnap)
                {
                    lockSnap = SnapToNextUnit();
                }
            }
            else
            {
                lockSnap = false;
            }
        }
    }
}
