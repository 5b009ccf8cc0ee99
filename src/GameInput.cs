/*
 * Turns each frame's mouse, keyboard and gamepad state into camera movement, unit selection and
 * unit commands for the local player. ClientUpdate is the per-frame driver: it runs a chain of
 * early exits (loading, focus, menus, chat, pie panel, UI hover), applies camera input and
 * hotkeys, then raycasts the pointer to the ground and to units and advances a small state machine
 * held in dragMode, selectedCommand and dragStarted. SetCommand arms a command and ClearCommand
 * disarms it. A button press records where a drag starts, the frames in between update aim
 * previews, and a release issues the command through the CommandQueue singleton. Helper methods
 * derive directions, artillery points, formation rows and torpedo ranges from the shared fields
 * currentTerrainPos, terrainStartPos and targetUnit, so RayCastMousePositionToTerrain and
 * SetUnitHighlights must refresh those fields before anything reads them in a frame.
 */
using UnityEngine;
using Kite;


using System.IO;
using System.Collections;
using System.Collections.Generic;

using System.Linq;

/// <summary>
/// All pointer and drag state lives in instance fields that several methods read and write within
/// one frame, so the order of calls inside ClientUpdate matters more than any single method.
/// </summary>
public class GameInput : MonoBehaviourSingleton<GameInput>
{
    /// <summary>
    /// Resolves layer names to layer indices once. RayCast and GetTargetUnit shift 1 left by these
    /// indices to build their physics masks, so renaming a layer in the project breaks both without
    /// any error here. LayerMask.NameToLayer returns -1 for a name that does not exist.
    /// </summary>
    void Start()
    {
        terrainLayer = LayerMask.NameToLayer("Terrain");
        buildingLayer = LayerMask.NameToLayer("Buildings");
        bridgeLayer = LayerMask.NameToLayer("Bridges");
        waterLayer = LayerMask.NameToLayer("Water");
        ghostLayer = LayerMask.NameToLayer("Ghosts");
    }

    internal const int scrollDistance = 5;
    /// <summary>
    /// Current phase of the pointer state machine. None is idle, Command means a command is armed
    /// and waits for a click, Select is a box drag, and the Command*Turn values mean a press is
    /// being held or dragged to choose a direction. Most branches of ClientUpdate test this value.
    /// </summary>
    internal DragMode dragMode = DragMode.None;

    /// <summary>
    /// Screen-space input position at the press. IsActiveDragging compares it with the current
    /// input position to tell a drag apart from a click.
    /// </summary>
    internal Vector3 dragStartPos;
    /// <summary>
    /// Ground point under the pointer this frame, written by RayCastMousePositionToTerrain. After a
    /// failed raycast it holds the point of an empty hit, so readers must check rayCastSuccess
    /// first.
    /// </summary>
    internal Vector3 currentTerrainPos;
    /// <summary>
    /// Ground point at the press, or the selected unit's position for an in-place turn. Commands
    /// that take a start and an end point use it as the start.
    /// </summary>
    internal Vector3 terrainStartPos;
    /// <summary>
    /// Start point cached by GetHeavyMGDeployDirection and reused while the pointer sits on the
    /// press point.
    /// </summary>
    internal Vector3 lastHeavyMGTerrainStartPos;
    /// <summary>
    /// Last aim point and last aim direction sent as AimArtilleryStrike or AimTorpedoes. A new aim
    /// is only queued once the pointer has moved far enough from these values. SetCommand resets
    /// both.
    /// </summary>
    internal Vector3 lastNotificationPos;
    internal float lastNotificationDir = float.MinValue;
    internal bool rayCastSuccess = false;

    /// <summary>
    /// Ground-hit classification: mapEdgeHit means outside LevelLimits.IsInside or no hit at all,
    /// mapOuterHit means outside the inner limit, and insideCaveHit means inside any cave spline.
    /// </summary>
    internal bool mapEdgeHit = false;
    /// <summary>
    /// Copy of mapEdgeHit taken at the press, so a release can refuse air support whose drag began
    /// off the map.
    /// </summary>
    internal bool mapEdgeHitAtStart = false;
    internal bool mapOuterHit = false;
    internal bool insideCaveHit = false;

    /// <summary>
    /// Set by a press whose raycast succeeded and cleared by ClearCommand. Most drag branches
    /// require it, so a button that was already held before a press cannot start a drag.
    /// </summary>
    internal bool dragStarted = false;
    /// <summary>
    /// True after a shift-click in Command mode. It keeps the command armed for further clicks, and
    /// ClientUpdate clears the command as soon as shift is released.
    /// </summary>
    internal bool commandQueueOn = false;
    internal float zoomFactor = 1f;
    
    /// <summary>
    /// Armed command. Stop doubles as "no command", which is the value ClearCommand and
    /// UpdatePauseInput set.
    /// </summary>
    internal UnitCommandType selectedCommand = UnitCommandType.Stop;
    /// <summary>
    /// Unit under the pointer and the point where the ray met it, both refreshed by
    /// SetUnitHighlights. The unit is null while the pointer is over the minimap or the armed
    /// command only aims at the ground.
    /// </summary>
    internal Unit targetUnit = null;
    internal Vector3 targetUnitHitPoint;

    /// <summary>
    /// Snapshot taken at the press for naval aircraft: the clicked ship, the hit point as an offset
    /// from its server position, and its yaw at that moment. DeployBomber later uses the stored
    /// offset and yaw, while DeployFighter uses only the stored ship.
    /// </summary>
    internal Unit firstTargetUnit = null;
    internal Vector3 firstTargetUnitHitPoint;
    internal Angle firstTargetUnitServerYaw;

    /// <summary>
    /// Left Alt or gamepad button 5, sampled each frame. It shows module target indicators and, in
    /// controller mode, selects team chat.
    /// </summary>
    internal bool altKeyPressed = false;
    /// <summary>
    /// Camera drag flags. Each one can only start while the other is false, so panning and rotating
    /// with the mouse never run at the same time.
    /// </summary>
    internal bool isDraggingPosition = false;
    internal bool isDraggingRotation = false;
    /// <summary>
    /// Drag-pan anchors recorded when the pan button goes down: the ground point under the cursor,
    /// the camera's logical position and the camera transform's position.
    /// </summary>
    private Vec2 mmbDragStartPosition    = Vec2.zero;
    private Vec2 mmbDragStartCameraPosition = Vec2.zero;
    private Vector3 mmbDragStartCameraTransformPosition = Vector3.zero;
    /// <summary>
    /// Unscaled times of the last button releases, compared against a 0.3 second double-click
    /// window.
    /// </summary>
    private float lastLeftButtonClickTime;
    private float lastRightButtonClickTime;
    private float lastTriangleButtonClickTime;

    /// <summary>
    /// Whether the pointer was over UI in the previous frame. Range feedback is disabled on the
    /// frame the pointer enters UI and enabled again on the frame it leaves.
    /// </summary>
    private bool lastUIHit = false;
    internal int terrainLayer;
    internal int buildingLayer;
    internal int bridgeLayer;
    internal int waterLayer;
    internal int ghostLayer;
    /// <summary>
    /// Consumed by ClientUpdate to drop exactly one frame. UpdatePauseInput sets it when it pauses
    /// the game.
    /// </summary>
    internal bool skipNextUpdateBecauseOfUIEvent = false;
    /// <summary>
    /// Set when a controller drag starts turning a command. While it is set the left stick does not
    /// pan the camera. ClientUpdate releases it once no significant turn was made or the stick is
    /// back at idle.
    /// </summary>
    internal bool isCameraLocked = false;

    /// <summary>
    /// Set after a ping (left button) or after Escape cancels a command while the right button is
    /// held. ClientUpdate then ignores input until that button is released, so the release does not
    /// also select units or issue a move.
    /// </summary>
    private bool isLeftButtonLocked = false;
    private bool isRightButtonLocked = false;
    /// <summary>
    /// Artillery units per player, indexed by PlayerId for ids 0 to 7. Entries are created lazily
    /// by ResetArtilleryUnits and OnAddArtilleryUnitEvent and stay null until one of those runs.
    /// </summary>
    private List<Unit>[] artilleryUnits = new List<Unit> [8];

    /// <summary>
    /// Rate-limit state for SendMinimapWarning: the start of the current 2 second window, the time
    /// of the last ping, and the pings counted in that window.
    /// </summary>
    private float minimapPingTime;
    private float lastPingTime;
    private int minimapPingCounter = 0;
    private bool lockDPad = false; // Set to true initially if there might be an initial Down

    // used for unit range feedback manager
    bool unitRangeFeedbackCreated = false;

    /// <summary>
    /// Set when a left click was spent on a team request. While the button stays down it stops the
    /// same press from panning the camera through the minimap. It is cleared on left release.
    /// </summary>
    private bool wasPendingTeamRequestClick = false;

    /// <summary>
    /// Air support command recorded at a press. A right release while this holds an air support
    /// command cancels instead of issuing a move.
    /// </summary>
    private UnitCommandType rightButtonCommand = UnitCommandType.Stop;

    public static bool b = false;

    public static float degree;

    /// <summary>
    /// When set, turrets without a parent gunner turn toward degree instead of their target.
    /// </summary>
    public static bool useManualSteering;


    /// <summary>
    /// Only clears the controller camera lock, so a new session never starts with left-stick
    /// panning blocked.
    /// </summary>
    internal void ClientStart()
    {
        isCameraLocked = false;
    }

    /// <summary>
    /// Disarms any command and empties the artillery lists of all eight player slots.
    /// ResetArtilleryUnits also allocates a list for any slot that has none.
    /// </summary>
    internal void LevelExit()
    {
        ClearCommand();
        for (int i = 0; i < 8; i++)
        {
            ResetArtilleryUnits((PlayerId)i);
        }
    }


    /// <summary>
    /// Arms a command. It puts the state machine in Command mode, drops shift-repeat mode and any
    /// recorded air support press, resets aim throttling so the first aim update is sent, and
    /// rebuilds range feedback. CreateUnitRangeFeedbacks reads selectedCommand, so that field has
    /// to be written first.
    /// </summary>
    internal void SetCommand(UnitCommandType command)
    {
        selectedCommand = command;
        dragMode = DragMode.Command;
        rightButtonCommand = UnitCommandType.Stop;
        commandQueueOn = false;
        // float.MinValue makes the distance to any real point huge, so the first artillery aim
        // after arming always passes the distance check.
        lastNotificationPos = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        lastNotificationDir = 0f;
        ClearUnitRangeFeedbacks();
        CreateUnitRangeFeedbacks();
        MetaGameSingleton<InGameUI>.instance.ResetDirectionArrows();
    }

    /// <summary>
    /// Returns the state machine to idle. With confirm, range feedback fades out, which the
    /// left-release handler uses after it has issued something. Without confirm the feedback is
    /// removed at once. targetUnit, rightButtonCommand and the button locks are left untouched.
    /// </summary>
    internal void ClearCommand(bool confirm = false)
    {
        selectedCommand = UnitCommandType.Stop;
        dragMode = DragMode.None;
        dragStarted = false;
        commandQueueOn = false;
        mapEdgeHitAtStart = false;
        if (confirm)
            FadeOutUnitRangeFeedbacks();
        else
            ClearUnitRangeFeedbacks();
    }

    /// <summary>
    /// Builds the range rings shown while a command is armed. The set of units comes from the
    /// selection, or from the artillery list for artillery strikes. Buildings are expanded to their
    /// crew. Each unit gets a feedback type that depends on the armed command and on the ammunition
    /// it carries.
    /// </summary>
    void CreateUnitRangeFeedbacks()
    {
        // The feedback setting does not apply to artillery strikes, which always show feedback.
        // For other commands, Off shows nothing and OnlySingleUnit shows nothing once more than
        // one unit is selected.
        if (selectedCommand != UnitCommandType.CallArtilleryStrike)
        {
            if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.Off)
                return;

            if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.OnlySingleUnit &&
                MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 1)
                return;
        }

        IEnumerable<Unit> selectedUnits = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits;
        // Artillery strikes show feedback for the local player's registered artillery instead of
        // the selection, and return early when there is none.
        if (selectedCommand == UnitCommandType.CallArtilleryStrike)
        {
            List<Unit> artilleryUnits = this.artilleryUnits[(int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer];
            if (artilleryUnits == null || artilleryUnits.Count <= 0)
                return;
            selectedUnits = artilleryUnits;
        }
        else if (selectedCommand == UnitCommandType.DeployFighter ||
                 selectedCommand == UnitCommandType.DeployBomber ||
                 selectedCommand == UnitCommandType.DeployTorpedoBomber)
        {
            // Naval aircraft commands show one aim marker at the pointer instead of per-unit
            // rings, through CreateNavalAimFeedback.
            CreateNavalAimFeedback();
            return;
        }

        // Becomes true once a special-ammunition feedback is created. Those commands show only the
        // first eligible unit, so both loops stop as soon as it is set. Attack, ground-attack and
        // artillery feedback never set it and appear on every eligible unit.
        bool createSoleFeedback = false;
        foreach (Unit selectedUnit in selectedUnits)
        {
            List<Unit> units = null;
            // A selected building contributes its crew units, since they carry the weapons. Any
            // other unit stands for itself.
            if (selectedUnit.IsBuilding())
                units = selectedUnit.GetCrewUnits();
            else
            {
                units = new List<Unit>();
                units.Add(selectedUnit);
            }

            foreach (Unit unit in units)
            {
                // Units that have a master unit get no feedback of their own.
                if (unit.HasMasterUnit())
                    continue;

                switch (selectedCommand)
                {
                    // Each ammunition case needs a unit able to fire it and a stock above zero. A
                    // unit with zero stock is passed over, and a later unit can still receive the
                    // sole feedback.
                    case UnitCommandType.AttackUnitWithAPCR:
                        if (unit.IsGroundVehicle() &&
                            unit.HasAttackingGunner() &&
                            unit.state.resources.apcrAmmo > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.ACPR);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackUnitWithImprovedHE:
                        if (unit.IsGroundVehicle() &&
                            unit.HasAttackingGunner() &&
                            unit.state.resources.improvedHEAmmo > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.ImprovedHE);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackUnitWithGrenade:
                        if (unit.GetUnitType() == UnitType.Infantry &&
                            unit.state.resources.grenade > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.Grenade);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackUnitWithGrenadeAT:
                        if (unit.GetUnitType() == UnitType.Infantry &&
                            unit.state.resources.grenadeAT > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.GrenadeAT);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackUnitWithPanzersfaust:
                        if (unit.GetUnitType() == UnitType.Infantry &&
                            unit.state.resources.panzerfaust > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.Panzerfaust);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackMoveToPoint:
                        if (unit.HasAttackingGunner())
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.Attack);
                        }
                        break;

                    case UnitCommandType.AttackGround:
                        if(unit.HasGroundAttackGunner(true))
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.GroundAttack);
                        }
                        break;

                    // AttackUnitWithFirepower2 reuses the ImprovedHE feedback type.
                    case UnitCommandType.AttackUnitWithFirepower2:
                        if (unit.IsGroundVehicle() &&
                            unit.HasAttackingGunner() &&
                            unit.state.resources.improvedFirePower2Ammo > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(
                                unit, UnitRangeFeedback.Type.ImprovedHE);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackUnitWithSatchelCharge:
                        if(unit.GetUnitType() == UnitType.Infantry && 
                           unit.state.resources.satchelCharge > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(
                                unit, UnitRangeFeedback.Type.SatchelCharge);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.AttackGroundWithSmokeGrenade:
                        if (unit.GetUnitType() == UnitType.Infantry && unit.state.resources.smokeGrenade > 0)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(
                                unit, UnitRangeFeedback.Type.SmokeGrenade);
                            createSoleFeedback = true;
                        }
                        break;

                    case UnitCommandType.CallArtilleryStrike:
                        if (unit.HasGroundAttackGunner(true))
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(
                                unit, UnitRangeFeedback.Type.ArtilleryStrike);
                        }
                        break;

                    case UnitCommandType.AttackMoveWithBanzaiCharge:
                        if (unit.HasAttackingGunner())
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(
                                unit, UnitRangeFeedback.Type.Attack);
                        }
                        break;
                }

                if(createSoleFeedback)
                    break;
            }

            if (createSoleFeedback)
                break;
        }
        // If the pointer is already over UI when the command is armed, the new feedback starts
        // hidden. ClientUpdate enables it once the pointer leaves the UI.
        if (lastUIHit)
            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);   
    }
    void ClearUnitRangeFeedbacks()
    {
        MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveAllFeedbacks();
        
    }
    /// <summary>
    /// Used after a command was confirmed, so the rings fade instead of vanishing.
    /// </summary>
    void FadeOutUnitRangeFeedbacks()
    {
        MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.FadeOutAllFeedbacks();
    }

    /// <summary>
    /// Refreshes currentTerrainPos, rayCastSuccess and the map-edge and cave flags from the
    /// pointer. The minimap maps the cursor directly to a world point. Anywhere else a ray is cast
    /// against terrain, bridges and water.
    /// </summary>
    void RayCastMousePositionToTerrain()
    {        
        bool raysuccess = false;
        // Minimap points always count as on the map and never as map edge.
        bool minimap = MetaGameSingleton<InGameUI>.instance.CheckMinimapHit();
        if (minimap)
        {
            currentTerrainPos = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
            raysuccess = true;
        }
        else
        {
            // On a miss the hit struct stays empty and currentTerrainPos takes its zero point.
            // rayCastSuccess records the miss for the code that reads the position.
            RaycastHit hit;
            raysuccess = RayCast(GetInputPosition(), out hit);
            currentTerrainPos = hit.point;
        }
      
        if (raysuccess)
        {
            if (!minimap)
            {
                mapEdgeHit = !MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInside(currentTerrainPos);
                mapOuterHit = !MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInsideInnner(currentTerrainPos);
            }
            else
            {
                mapEdgeHit = false;
                mapOuterHit = false;
            }

            insideCaveHit = false;
            // The cave test runs on every successful hit, minimap hits included. The first cave
            // that contains the point ends the search.
            foreach(Spline cave in MonoBehaviourSingleton<GameLogic>.instance.caves)
            {
                if (cave.IsInside(currentTerrainPos))
                {
                    insideCaveHit = true;
                    break;
                }
            }
        }
        else
        {
            // A miss counts as map edge, which makes a release refuse air support. mapOuterHit
            // keeps its value from the last hit.
            mapEdgeHit = true;
            insideCaveHit = false;
        }

        rayCastSuccess = raysuccess;
    }


    /// <summary>
    /// Unity calls this when the window gains or loses focus. Losing focus disarms any command, so
    /// a click made while refocusing does not issue it.
    /// </summary>
    void OnApplicationFocus(bool focusStatus)
    {
        if (!focusStatus)
        {
            ClearCommand();
        }
    }


    /// <summary>
    /// Help requests count as pings here, so every check that keeps normal clicking away from pings
    /// also covers them.
    /// </summary>
    internal bool IsDragModePing()
    {
        return dragMode == DragMode.Ping ||
               dragMode == DragMode.PingAttack ||
               dragMode == DragMode.PingDefense ||
               IsDragModeHelpRequest();
    }

    internal bool IsDragModeHelpRequest()
    {
        return dragMode == DragMode.MinorTeamRequest ||
               dragMode == DragMode.MajorTeamRequest;
    }

    /// <summary>
    /// Per-frame input driver. The first block returns early in states where gameplay input must
    /// not run, keeping only the camera updated where the view still has to move. The main block
    /// then runs in a fixed order: hotkeys, UI hover, ground raycast, unit highlight, command
    /// housekeeping and button locks. After that exactly one branch of the press/drag chain runs,
    /// followed by separate left-release and right-release handlers. Those later steps read
    /// currentTerrainPos, targetUnit and rayCastSuccess, so the raycast and highlight calls must
    /// stay ahead of them.
    /// </summary>
    internal void ClientUpdate()
    {
        // Any living LoadingUI instance means a level is loading. Unity's object truth test turns
        // false once that instance is destroyed.
        if (MonoBehaviourSingleton<LoadingUI>.instance)
            return;
        if (!MetaGameSingleton<MetaGame>.instance.isApplicationInFocus)
        {
            // Cursor is outside game window, ignore all inputs.
            // Still need to maintain camera behaviour
            altKeyPressed = false;
            MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
            return;
        }

        // While the in-game UI has updates disabled, only Escape, pause and the camera are
        // processed.
        if (MetaGameSingleton<InGameUI>.instance.isUpdateDisabled)
        {
            UpdatePauseInput();
            UpdateDebugInput();
            MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
            return;
        }
        
        // In the in-game menu, only Escape is read, to resume. The camera is not updated here.
        if(MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                MonoBehaviourSingleton<InGameMenuUI>.instance.ResumeButtonEvent();
            }
            return;
        }

        // An active chat swallows all game input. Escape only closes the input field.
        if (MonoBehaviourChatUISingleton<InGameChatUI>.instance.isChatActive)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
                MonoBehaviourChatUISingleton<InGameChatUI>.instance.DeactivateinputField();
            return;
        }
        

        if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay)
            return;

        // While the pie panel is open, the camera keeps updating but no world input is read.
        if (MonoBehaviourSingleton<PiePanelUI>.instance.IsActive)
        {
            MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
            return;
        }
        // While the selection circle is active, the camera stops following units and nothing else
        // runs this frame, not even the camera update.
        if (MonoBehaviourSingleton<SelectionCircle>.instance.isActive)
        {
            MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
            return;
        }
        // Drops exactly one frame after UpdatePauseInput has paused the game.
        if (skipNextUpdateBecauseOfUIEvent)
        {
            skipNextUpdateBecauseOfUIEvent = false;
            return;
        }

        // Without a main camera, none of the ray and viewport calls below can run.
        if (!CameraControl.main)
            return;

        // Gamepad button 1 is also the command drag button, so camera input is skipped while it is
        // held. Cutscenes also keep control of the camera.
        if (!Input.GetKey(KeyCode.Joystick1Button1) && !MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode)
        {
            profileUpdateCameraInput.Begin();
            UpdateCameraInput();
            profileUpdateCameraInput.End();
        }
        MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);

        // This Logic handles the minimap position
        if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
        {
            // In minimap mode only the pointer's ground point is refreshed. No selection or
            // command handling runs.
            RayCastMousePositionToTerrain();
        }
        else if (MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode)
        {
            UpdatePauseInput();
            UpdateDebugInput();
        }
        // This is the main logic
        else
        {
            Profiler.BeginSample("GameInput.UpdateKeyInput");
            // Hotkeys run first so that a command armed this frame is already in selectedCommand
            // when the pointer logic below reads it.
            UpdateKeyInput();
            Profiler.EndSample();
            // Tutorial locks and the waiting-for-data box block all pointer input, but only after
            // hotkeys have been read.
            if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isGameInputLocked)
                return;
            if (MetaGameSingleton<InGameUI>.instance.waitingForDataMessageBox.activeSelf)
                return;

       
            altKeyPressed = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.Joystick1Button5);

            UpdateUnitTargetIndicators();

            // Over UI with no drag in progress, the pointer belongs to the UI. Range feedback is
            // hidden once, on entry, and the rest of the frame is skipped. A drag that is already
            // running keeps running over UI.
            bool UIhit = MetaGameSingleton<InGameUI>.instance.CheckUIHit();
            if (UIhit && (this.dragMode == DragMode.None || this.dragMode == DragMode.Command))
            {
                if (!lastUIHit)
                {
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);
                }
                lastUIHit = UIhit;
                return;
            }
            // First frame back over the world: show the feedback that was hidden on entry.
            if (lastUIHit)
            {
                MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(true);
            }
            lastUIHit = UIhit;

            // clear team request mark when mouse button is released
            if (wasPendingTeamRequestClick && Input.GetMouseButtonUp(0))
            {
                wasPendingTeamRequestClick = false;
            }

            RayCastMousePositionToTerrain();

            profileSetUnitHighlights.Begin();
            SetUnitHighlights();
            profileSetUnitHighlights.End();
            
            // Shift or gamepad button 4 queues commands behind the units' current orders.
            bool commandQueueKey = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool modifierHeld = false;
            if (altKeyPressed)
            {
                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.UseAltMidcore);
            }

            CommandFlags additionalCommandFlags = commandQueueKey ? CommandFlags.ShiftCommand: CommandFlags.None;

            // Releasing shift ends the repeat mode that a shift-click in Command mode started.
            if (commandQueueOn && !commandQueueKey)
                ClearCommand();

            // An armed unit command with no drag started is dropped when no selected unit is free
            // to carry it out, for example after every selected unit died or started suffering.
            // Pings and player-level commands do not need selected units.
            if(!IsDragModePing() && dragMode != DragMode.None && 
                !UnitCommandTypeHelper.IsPlayerCommand(selectedCommand) && !dragStarted)
            {
                bool foundSomeUnitsAtLeast = false;
                foreach(Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
                {
                    if (selectedUnit.isSelected &&
                        !selectedUnit.state.isSuffering)
                    {
                        foundSomeUnitsAtLeast = true;
                        break;
                    }
                }
                if (!foundSomeUnitsAtLeast)
                    ClearCommand();
            }

            // The controller camera lock only holds during a turn drag. Outside one, it is
            // released once no significant turn was made or the left stick is idle.
            if (isCameraLocked && dragMode != DragMode.CommandMoveTurn &&
                dragMode != DragMode.CommandTurn &&
                dragMode != DragMode.CommandAttackTurnWithDir &&
                dragMode != DragMode.CommandAttackTurn)
            {
                if (!MonoBehaviourSingleton<Controller>.instance.madeSignificantTurn ||
                    MonoBehaviourSingleton<Controller>.instance.IsLeftStickInIdlelPosition())
                {
                    isCameraLocked = false;
                }
            }

            // A locked button swallows all input until it is released. The return means nothing
            // below runs on those frames.
            if (isLeftButtonLocked)
            {
                if (!Input.GetMouseButton(0))
                    isLeftButtonLocked = false;
                return;
            }
            if (isRightButtonLocked)
            {
                if (!Input.GetMouseButton(1))
                    isRightButtonLocked = false;
                return;
            }

            if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isCameraLocked)
                return;
            //
            // Select unit & center camera with mouse dragging
            //
            bool isMiniMapHit = MetaGameSingleton<InGameUI>.instance.CheckMinimapHit();
            // Multiplayer only. A left press either ctrl-clicks the minimap with nothing armed, or
            // clicks outside UI while a ping or help mode is armed. A plain ctrl-click reaches the
            // default case and sends a normal ping.
            if (Multiplayer.instance.IsMultiplayerGame &&
                Input.GetMouseButtonDown(0) &&
                ((dragMode == DragMode.None && isMiniMapHit && control) || (IsDragModePing() && !MetaGameSingleton<InGameUI>.instance.CheckUIHit())))
            {
                switch (dragMode)
                {
                    case DragMode.MinorTeamRequest:
                    case DragMode.MajorTeamRequest:
                        // A click on a surface that restricts team requests cancels the mode. The
                        // click is still marked as spent, so it does not pan the camera through
                        // the minimap.
                        if (MetaGameSingleton<InGameUI>.instance.CheckTeamRequestRestrictingSurfaceHit())
                        {
                            ClearCommand();
                            wasPendingTeamRequestClick = true;
                            break;
                        }

                        // Same position rule as SendMinimapWarning: the camera position in minimap
                        // mode, the mapped minimap point when the cursor is over the minimap,
                        // otherwise the ground point.
                        Vector3 pos;
                        if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
                            pos = MonoBehaviourSingleton<CameraControl>.instance.position;
                        else if (MetaGameSingleton<InGameUI>.instance.CheckMinimapHit())
                            pos = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
                        else
                            pos = currentTerrainPos;

                        CommandQueue.Command cmd = new CommandQueue.Command {
                            commandType = UnitCommandType.TeamRequest,
                            teamRequestType = (dragMode == DragMode.MinorTeamRequest) ? TeamRequestType.AiMinor : TeamRequestType.AiMajor,
                            targetPoint = pos
                        };
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(cmd);

                        ClearCommand();
                        wasPendingTeamRequestClick = true;
                        break;

                    case DragMode.PingAttack:
                        SendMinimapWarning(MinimapWarningType.PingAttack);
                        break;

                    case DragMode.PingDefense:
                        SendMinimapWarning(MinimapWarningType.PingDefense);
                        break;

                    default:
                        SendMinimapWarning(MinimapWarningType.Ping);
                        break;
                }
            }
            else if (Input.GetMouseButton(0) && dragMode == DragMode.None && isMiniMapHit
                && !MetaGameSingleton<InGameUI>.instance.ColorModeButtonHit())
            {
                // Holding left on the minimap with nothing armed moves the camera to the mapped
                // point every frame. Ctrl is left free for pings, and a click already spent on a
                // team request is ignored.
                if (!control && !wasPendingTeamRequestClick)
                {
                    MonoBehaviourSingleton<CameraControl>.instance.position = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
                    MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
                }
            }
            else if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
                     Input.GetKeyDown(KeyCode.Joystick1Button1) || Input.GetKeyDown(KeyCode.Joystick1Button0) ||
                     Input.GetKeyDown(KeyCode.Joystick1Button3)) && !dragStarted)
            {
                // On mouse down, we record the starting point of dragging
                // The drag motion can only start from mouse-down
                dragStartPos = GetInputPosition();
                // A press that hits no terrain, bridge or water starts nothing. dragStarted stays
                // false, so no drag branch runs for that press.
                if (!rayCastSuccess)
                {
                    return;
                }
                // The press point and its edge flag are frozen here. They serve as the command
                // origin when the button is released.
                terrainStartPos = currentTerrainPos;
                mapEdgeHitAtStart = mapEdgeHit;
                dragStarted = true;

                // External support and directional attack-move skip plain Command mode and go
                // straight to an aim drag. The release handler then issues them from
                // terrainStartPos toward the pointer.
                if (UnitCommand.IsExternalSupportCommand(selectedCommand))
                {
                    dragMode = DragMode.CommandAttackTurn;
                    rightButtonCommand = selectedCommand; //To be ignored later
                }
                else if (selectedCommand == UnitCommandType.AttackMoveToPointWithDir)
                {
                    dragMode = DragMode.CommandAttackTurn;
                }
                else if (selectedCommand == UnitCommandType.DeployHeavyGun ||
                        selectedCommand == UnitCommandType.DeployTorpedoBomber)
                {
                    dragMode = DragMode.CommandAttackTurnWithDir;
                }
                else if (selectedCommand == UnitCommandType.DeployBomber)
                {
                    // Bombers and fighters need a ship under the pointer at the press. Without
                    // one, dragMode stays Command and the release goes through
                    // ExecuteSelectedCommand with firstTargetUnit null.
                    if (targetUnit != null)
                    {
                        firstTargetUnit = targetUnit;
                        // Stored as an offset from the ship's server position, not as a world
                        // point, so it stays meaningful if the ship moves before release.
                        firstTargetUnitHitPoint = targetUnitHitPoint - firstTargetUnit.ServerPosition;
                        firstTargetUnitServerYaw = targetUnit.ServerYaw;

                        dragMode = DragMode.CommandAttackTurn;
                        rightButtonCommand = selectedCommand;
                    }
                    else
                    {
                        firstTargetUnit = null;
                    }
                }
                else if (selectedCommand == UnitCommandType.DeployFighter)
                {
                    if (targetUnit != null)
                    {
                        firstTargetUnit = targetUnit;
                        firstTargetUnitHitPoint = targetUnitHitPoint - firstTargetUnit.ServerPosition;
                        firstTargetUnitServerYaw = targetUnit.ServerYaw;

                        dragMode = DragMode.CommandAttackTurn;
                        rightButtonCommand = selectedCommand;
                    }
                    else
                    {
                        firstTargetUnit = null;
                    }
                }
            }
            else if (dragMode == DragMode.Command)
            {
                // Dragging after a press with attack-move armed turns it into attack-move with
                // direction. The rings are removed because the direction drag replaces them.
                if (dragStarted &&
                    selectedCommand == UnitCommandType.AttackMoveToPoint &&
                    IsActiveDragging())
                {
                    dragMode = DragMode.CommandAttackTurnWithDir;
                    selectedCommand = UnitCommandType.AttackMoveToPointWithDir;
                    ClearUnitRangeFeedbacks();
                }

                // With a unit under the pointer, attack-style commands point their feedback at
                // that unit. Trenches are not used as targets for the thrown weapons.
                if(targetUnit && (selectedCommand == UnitCommandType.AttackMoveToPoint ||
                                  selectedCommand == UnitCommandType.AttackUnitWithAPCR ||
                                  selectedCommand == UnitCommandType.AttackUnitWithImprovedHE ||
                                  ((selectedCommand == UnitCommandType.AttackUnitWithGrenade ||
                                    selectedCommand == UnitCommandType.AttackUnitWithGrenadeAT ||
                                    selectedCommand == UnitCommandType.AttackUnitWithPanzersfaust ||
                                    selectedCommand == UnitCommandType.AttackUnitWithSatchelCharge) &&
                                   targetUnit.GetUnitType() != UnitType.Trench)))
                {
                    if(selectedCommand == UnitCommandType.AttackMoveToPoint)
                        MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(true);
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(targetUnit);
                }
                else if(!targetUnit && selectedCommand == UnitCommandType.AttackMoveToPoint)
                {
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);
                }
                else if (selectedCommand == UnitCommandType.CallArtilleryStrike)
                {
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
                    // The artillery preview follows the pointer. An AimArtilleryStrike is queued
                    // only once the pointer has moved more than about 1.73 world units, the square
                    // root of 3, since the last one.
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPositions(GetArtilleryTargetPoints(
                        currentTerrainPos));

                    Vector3 deltaPos = currentTerrainPos - lastNotificationPos;
                    if (deltaPos.sqrMagnitude > 3f) // Send the aim update every 3 squared meteres
                    {
                        lastNotificationPos = currentTerrainPos;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimArtilleryStrike,
                            currentTerrainPos, 
                            CommandFlags.None, false);
                    }
                }
                else if (selectedCommand == UnitCommandType.LaunchTorpedoes)
                {
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);

                    // Torpedo aim is throttled by angle. Example: last 10, new 16 gives a
                    // difference of 6, which is above 5, so AimTorpedoes is queued. The difference
                    // is not wrapped, so 359 after 1 counts as 358.
                    float newDir = GetTorpedoLaunchDirection(currentTerrainPos);
                    float diff = Mathf.Abs(newDir - lastNotificationDir);
                    if(diff > 5f) // Send the aim update every five degrees
                    {
                        lastNotificationDir = newDir;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimTorpedoes,
                            currentTerrainPos,
                            newDir,
                            CommandFlags.None);
                    }
                }
                else
                {
                    // Any other armed command shows its feedback at the ground point, with no unit
                    // target.
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPosition(currentTerrainPos);
                }
            }
            else if (dragMode == DragMode.Select)
            {
                // During a box drag SelectUnits only highlights. The selection itself is applied
                // on release.
                SelectUnits();
            }
            else if (dragStarted && dragMode == DragMode.CommandAttackTurn)
            {
                // A click-sized press stays a plain aim. Once it becomes a real drag, the command
                // takes its direction from the drag.
                if (IsActiveDragging())
                {
                    dragMode = DragMode.CommandAttackTurnWithDir;
                    if (selectedCommand == UnitCommandType.AttackMoveToPoint)
                    {
                        selectedCommand = UnitCommandType.AttackMoveToPointWithDir;
                    }
                    else if (selectedCommand == UnitCommandType.CallArtilleryStrike)
                    {
                        MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
                        MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPositions(GetArtilleryTargetPoints(
                                terrainStartPos));

                        // Same 5 degree throttle as torpedo aim, but the direction comes from
                        // GetCommandDirectionForCommandAttackTurn and the preview stays anchored
                        // at terrainStartPos.
                        float newDir = GetCommandDirectionForCommandAttackTurn();
                        float diff = Mathf.Abs(newDir - lastNotificationDir);
                        if (diff > 5f) // Send the aim update every five degrees
                        {
                            lastNotificationDir = newDir;
                            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimArtilleryStrike,
                                currentTerrainPos,
                                newDir,
                                CommandFlags.None);
                        }
                    }
                }
            }
            else if (dragStarted && dragMode == DragMode.CommandAttackTurnWithDir)
            {
                if (selectedCommand == UnitCommandType.CallArtilleryStrike)
                {
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPositions(GetArtilleryTargetPoints(
                            terrainStartPos));

                    float newDir = GetCommandDirectionForCommandAttackTurn();
                    float diff = Mathf.Abs(newDir - lastNotificationDir);
                    if (diff > 5f) // Send the aim update every five degrees
                    {
                        lastNotificationDir = newDir;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimArtilleryStrike,
                            currentTerrainPos,
                            newDir,
                            CommandFlags.None);
                    }
                }
                else if (selectedCommand == UnitCommandType.DeployBomber)
                {
                    // A bomber drag that comes back within the drag threshold falls back to a
                    // plain aim. That changes intParam to 0 when the command is issued on release.
                    if (!IsActiveDragging())
                        dragMode = DragMode.CommandAttackTurn;
                }
            }
            else if (dragStarted && dragMode == DragMode.None && IsActiveDragging())
            {
                // This is when the user drag with mouse button down, we make
                // a decision of whether the user is doing the mouse drag or
                // he just clicks with a little shake.
                if (Input.GetMouseButton(0) &&
                    !MonoBehaviourSingleton<Controller>.instance.isControllerMode)
                {
                    // Select units with left mouse dragging
                    dragMode = DragMode.Select;
                    MonoBehaviourSingleton<SelectionBox>.instance.enabled = true;
                }
                else if (Input.GetMouseButton(1) || Input.GetKey(KeyCode.Joystick1Button1) ||
                        (Input.GetKey(KeyCode.Joystick1Button3) && !modifierHeld))
                {
                    // Command units to a certain direction by right mouse dragging
                    int numSelectedUnits = MetaGameSingleton<InGameUI>.instance.GetSelectUnitNumber();
                    // The drag is anchored to the selected unit nearest the press point.
                    // InGameUI.selectedUnit is updated to each closer unit during the search.
                    if (numSelectedUnits > 0)
                    {
                        // Find the unit that is closest to the drag start position
                        float minDistance = float.MaxValue;
                        foreach (Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
                        {
                            float distanceSqr = (terrainStartPos - selectedUnit.transform.position).sqrMagnitude;
                            if (distanceSqr < minDistance)
                            {
                                minDistance = distanceSqr;
                                MetaGameSingleton<InGameUI>.instance.selectedUnit = selectedUnit;
                            }
                        }

                        // minDistance is squared, so 4 means 2 world units. A press farther than
                        // that from every selected unit means move there and face along the drag.
                        // A press on a unit means turn in place, with the start point moved to
                        // that unit.
                        if (minDistance > 4f)
                        {
                            if (Input.GetKey(KeyCode.Joystick1Button3))
                            {
                                dragMode = DragMode.CommandAttackTurnWithDir;
                                selectedCommand = UnitCommandType.AttackMoveToPointWithDir;
                            }
                            else
                                dragMode = DragMode.CommandMoveTurn;

                            // In controller mode the command point is the cursor, so the camera
                            // jumps to it and the start point is taken again from it.
                            if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
                            {
                                // When target position for the command is changed,
                                // also change the camera position what the player sees as current.
                                MonoBehaviourSingleton<CameraControl>.instance.position = currentTerrainPos;
                                terrainStartPos = currentTerrainPos;
                                mapEdgeHitAtStart = mapEdgeHit;

                            }
                        }
                        else
                        {
                            terrainStartPos = MetaGameSingleton<InGameUI>.instance.selectedUnit.transform.position;

                            if (Input.GetKey(KeyCode.Joystick1Button3))
                                dragMode = DragMode.CommandAttackTurn;
                            else
                                dragMode = DragMode.CommandTurn;
                        }

                        // A controller turn blocks left-stick panning until ClientUpdate releases
                        // the lock.
                        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
                        {
                            isCameraLocked = true;
                            MonoBehaviourSingleton<Controller>.instance.madeSignificantTurn = false;
                        }
                    }
                }
            }

            // Left release (or gamepad button 0). Issues whatever the press and drag prepared,
            // then disarms unless shift-repeat or a ping mode is active.
            if (Input.GetMouseButtonUp(0) || Input.GetKeyUp(KeyCode.Joystick1Button0))
            {
                if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(selectedCommand))
                {
                    ClearCommand();
                    return;
                }

                // Aim releases. Air support is also refused when the drag started off the map or
                // the release lands inside a cave.
                if (dragMode == DragMode.CommandAttackTurn || dragMode == DragMode.CommandAttackTurnWithDir)
                {
                    // External support commands cannot issue outside of game area
                    if (UnitCommand.IsAirSupportCommand(selectedCommand) &&
                        (mapEdgeHit || mapEdgeHitAtStart || insideCaveHit))
                    {
                        ClearCommand();
                        return;
                    }
                    
                    // Naval fighter and bomber releases go through ExecuteSelectedCommand, which
                    // uses the ship snapshot taken at the press.
                    if (selectedCommand == UnitCommandType.DeployFighter ||
                        selectedCommand == UnitCommandType.DeployBomber)
                    {
                        ExecuteSelectedCommand();
                    }
                    else if (selectedCommand == UnitCommandType.DeployTorpedoBomber)
                    {
                        // maxRange is the pointer position. If the pointer is farther from the
                        // press point than 95 percent of the carrier's torpedo range, it is
                        // instead the point at that range on the line from the press point toward
                        // the pointer.
                        float facingDirecttion = GetCommandDirectionForCommandAttackTurn();
                        int maxRows = 0;
                        Vector3 maxRange = GetTorpedoBomberMaxRange(currentTerrainPos, terrainStartPos);
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(
                            selectedCommand,
                            maxRange,
                            terrainStartPos,
                            maxRows,
                            facingDirecttion,
                            additionalCommandFlags);

                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(terrainStartPos);
                        ClearCommand();
                    }
                    else
                    {
                        // Aim command
                        float facingDirecttion = GetCommandDirectionForCommandAttackTurn();
                        // Aim commands carry the press point, the release point and a facing
                        // direction. Rows stay 0 because mouse aiming has no formation depth.
                        int maxRows = 0;

                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(selectedCommand, terrainStartPos, currentTerrainPos,
                                maxRows, facingDirecttion, additionalCommandFlags);

                        // Artillery shows one confirmation per computed impact point. Every other
                        // command shows one confirmation at the press point.
                        if (selectedCommand == UnitCommandType.CallArtilleryStrike)
                        {
                            Vector3[] artilleryPoints = GetArtilleryTargetPoints(terrainStartPos);
                            foreach (var position in artilleryPoints)
                            {
                                MetaGameSingleton<InGameUI>.instance.CreateConfirmation(position);
                            }
                        }
                        else
                        {
                            MetaGameSingleton<InGameUI>.instance.CreateConfirmation(terrainStartPos);
                        }

                        // The command has been issued, so selectedCommand drops to Stop even when
                        // the clear below is skipped.
                        selectedCommand = UnitCommandType.Stop;
                    }
                }
                else if (dragMode == DragMode.Command)
                {
                    // Shift held at release keeps the command armed. commandQueueOn makes the
                    // clear below skip, and releasing shift later clears the command.
                    commandQueueOn = commandQueueKey;

                    if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(selectedCommand))
                    {
                        ExecuteSelectedCommand();
                    }
                }
                else if (dragMode == DragMode.Select) // Drag & Select
                {
                    // dragMode is set to None before SelectUnits runs, so that it selects and
                    // pulses units instead of only highlighting them.
                    dragMode = DragMode.None;

                    SelectUnits();

                    int numSelectedUnits = MetaGameSingleton<InGameUI>.instance.GetSelectUnitNumber();
                    if (numSelectedUnits > 0)
                    {
                        // The selection tutorials advance only when the box actually selected
                        // something.
                        if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitMultiSelectionTutorial() ||
                            MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitSelectionTutorial())
                        {
                            MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial);
                        }
                        MonoBehaviourSingleton<TutorialSystemUI>.instance.UpdateNavalSelectionTutorial();
                    }
                }
                else if (!MetaGameSingleton<InGameUI>.instance.CheckMinimapHit() &&
                    !MetaGameSingleton<InGameUI>.instance.ColorModeButtonHit() &&
                    !IsDragModePing())
                {
                    // A plain click replaces the selection, so everything is deselected first. In
                    // controller mode this only happens on a release of button 0.
                    if (!commandQueueKey)
                    {
                        if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode ||
                             (Input.GetKeyUp(KeyCode.Joystick1Button0) && !modifierHeld ) )
                        {
                            foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
                                unit.isSelected = false;
                        }
                    }

                    if (targetUnit && targetUnit.IsSelectable())
                    {
                        bool wasSelected = targetUnit.isSelected;

                        // A ctrl-click counts as a double-click. The 0.3 second window is measured
                        // from the previous left release, which is recorded at the end of this
                        // handler.
                        bool doubleClick = control || Time.unscaledTime - lastLeftButtonClickTime < .3f;
                        if (doubleClick)
                        {
                            bool someSelected = false;

                            // With shift held and the clicked unit not selected, selectMode is
                            // false and the sweep deselects matching units instead of adding them.
                            // Without shift the sweep always selects.
                            bool selectMode = !commandQueueKey || targetUnit.isSelected;
                            // Additionally select all same units within screen
                            foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
                            {
                                // Units that have an owner are skipped. Only units of the same
                                // player and prototype that are not abandoned count.
                                if (unit.HasOwner())
                                    continue;

                                if (unit.state.player == targetUnit.state.player &&
                                    unit.prototype == targetUnit.prototype && !unit.IsAbandoned())
                                {
                                    // A viewport z above 0 keeps units in front of the camera. An
                                    // x and y strictly inside 0 to 1 keeps units on screen.
                                    Vector3 viewportPoint = CameraControl.main.WorldToViewportPoint(unit.gameObject.transform.position);
                                    if (viewportPoint.z > 0 &&
                                        viewportPoint.x > 0f && viewportPoint.x < 1f &&
                                        viewportPoint.y > 0f && viewportPoint.y < 1f)
                                    {
                                        unit.isSelected = selectMode;
                                        if (unit.isSelected)
                                        {
                                            unit.feedback.PulseOutline();
                                            unit.feedback.FadeOutlineOut();
                                            someSelected = true;
                                        }
                                    }
                                }
                            }

                            if (someSelected && MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitMultiSelectionTutorial())
                            {
                                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial);
                            }
                        }
                        else if(commandQueueKey)
                        {
                            // A shift single-click toggles just the clicked unit.
                            targetUnit.isSelected = !targetUnit.isSelected;
                        }
                        else
                        {
                            targetUnit.isSelected = true;
                        }

                        if(!wasSelected && targetUnit.isSelected && MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitSelectionTutorial())
                        {
                            MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial);
                        }

                        if(!wasSelected && targetUnit.isSelected)
                        {
                            MonoBehaviourSingleton<TutorialSystemUI>.instance.UpdateNavalSelectionTutorial();
                        }

                        if (targetUnit.isSelected)
                        {
                            targetUnit.feedback.PulseOutline();
                        }

                    }
                }
                // Skipped while shift-repeat is on, and in ping modes, where SendMinimapWarning
                // does the clearing.
                if (!commandQueueOn && !IsDragModePing())
                {
                    ClearCommand(true);
                    MetaGameSingleton<InGameUI>.instance.SetCursor(InGameUI.CursorState.Default);
                }
                // Recorded on every left release, not only on unit clicks.
                lastLeftButtonClickTime = Time.unscaledTime;
            }

            bool useCommand = false;
            // Right release (or gamepad buttons 1 or 3). Issues a context command, a direction
            // command or a plain move.
            if (Input.GetMouseButtonUp(1) || 
                    (!modifierHeld && (Input.GetKeyUp(KeyCode.Joystick1Button1) || Input.GetKeyUp(KeyCode.Joystick1Button3))))
            {
                // A right release cancels instead of acting when the command is restricted, an air
                // support press is in progress, or a ping or help mode is armed.
                if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(selectedCommand) ||
                    UnitCommand.IsAirSupportCommand(rightButtonCommand) || 
                    dragMode == DragMode.Ping ||
                    dragMode == DragMode.PingAttack ||
                    dragMode == DragMode.PingDefense ||
                    dragMode == DragMode.MinorTeamRequest ||
                    dragMode == DragMode.MajorTeamRequest)
                {
                    rightButtonCommand = UnitCommandType.Stop;
                    ClearCommand();
                    return;
                }

                // Two right releases within 0.3 seconds pass doubleClick as the force flag of the
                // command that is issued.
                bool doubleClick = Time.unscaledTime - lastRightButtonClickTime < .3f;
                lastRightButtonClickTime = Time.unscaledTime;

                // With nothing armed and a unit under the pointer, the right release issues the
                // Default context command on that unit. Aircraft are skipped and fall through to a
                // move.
                if (dragMode == DragMode.None && targetUnit)
                {
                    // Destroyed buildings stay valid targets for the context command. Destroyed
                    // units of other kinds do not pass this check.
                    if (targetUnit.IsAlive() || targetUnit.IsBuilding()) // Can repair destroyed buildings in MP
                    {
                        if (targetUnit.GetUnitType() != UnitType.Aircraft)
                        {
                            // Alignment is taken relative to the local player.
                            Unit.UnitAlignment tAlignment = MonoBehaviourSingleton<GameInput>.instance.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);

                            if (targetUnit.IsBuilding())
                            {
                                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.SendSoldierIntoHouseMidcore);

                                bool isTransfer = false;
                                // A building that is not an enemy and cannot hold any selected
                                // unit gets a plain move toward the pointer instead of the context
                                // command.
                                if (tAlignment != Unit.UnitAlignment.Enemy && 
                                    !InGameUI.CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions.DenyEmpty |
                                                                                InGameUI.StorageOptions.DenyBlock, out isTransfer))
                                {
                                    IssueDefaultMoveCommand(control, additionalCommandFlags, doubleClick);
                                    ClearCommand();
                                    return;
                                }
                            }


                            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Default, targetUnit, additionalCommandFlags,
                                                    doubleClick);

                            if(tAlignment == Unit.UnitAlignment.Enemy)
                                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.AttackMidcore);

                            targetUnit.feedback.PulseOutline();

                            ClearCommand();
                            return;
                        }
                    }
                }

                if (dragMode == DragMode.CommandAttackTurn || dragMode == DragMode.CommandAttackTurnWithDir)
                {
                    // Only the controller path issues an aim command on right release, using
                    // formation rows from the stick. With a mouse, right release cancels the aim.
                    // External support and naval deploy commands are excluded even on a
                    // controller.
                    if (MonoBehaviourSingleton<Controller>.instance.isControllerMode &&
                        !UnitCommand.IsExternalSupportCommand(selectedCommand) &&
                        !UnitCommand.IsNavalDeployCommand(selectedCommand))
                    {
                        // While controller command is in progress, we postpone the release of
                        // the command until right trigger is released.

                        // The angle dir to target unit is irrelevant. Only the rotational direction
                        // matters for attacking with a unit
                        float facingDirecttion = GetCommandDirectionForCommandAttackTurn(); 
                        int maxRows = GetMaxNumOfFormationRows();

                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(selectedCommand, terrainStartPos, currentTerrainPos,
                                    maxRows, facingDirecttion, additionalCommandFlags);

                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(terrainStartPos);
                        useCommand = true;
                    }
                    else
                    {
                            ClearCommand();
                    }

                    selectedCommand = UnitCommandType.Stop;
                }
                else if (dragMode == DragMode.CommandMoveTurn ||
                         dragMode == DragMode.CommandTurn)
                {
                    // Direction move: units go to the press point and face the drag direction. It
                    // is skipped when the tutorial restricts it or when every selected unit is
                    // being towed.
                    if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(UnitCommandType.MoveToPointWithDir) &&
                        !MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed())
                    {
                        float facingDirecttion = GetCommandDirection();
                        int maxRows = GetMaxNumOfFormationRows();
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MoveToPointWithDir, terrainStartPos, 
                                        currentTerrainPos, maxRows, facingDirecttion, additionalCommandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(terrainStartPos);
                    }
                }
                else if (dragMode != DragMode.Command)
                {
                    // Remove cursor on mouse up, unless we are in command mode
                    if(!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(UnitCommandType.MoveToPoint) &&
                        !MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed())
                    {
                        // Right release with no drag and no command issues a plain move, or an
                        // attack-move with ctrl.
                        IssueDefaultMoveCommand(control, additionalCommandFlags, doubleClick);
                    }
                }

                // Every right release that reaches this point disarms the command, including an
                // armed Command mode.
                ClearCommand();
            }

            // A gamepad button 3 release issues attack-move at the cursor, unless the same release
            // already issued an aim command above.
            if (!modifierHeld && Input.GetKeyUp(KeyCode.Joystick1Button3) && !useCommand && MetaGameSingleton<InGameUI>.instance.selectedUnitCount > 0)
            {
                bool doubleClick = Time.unscaledTime - lastTriangleButtonClickTime < .3f;
                lastTriangleButtonClickTime = Time.unscaledTime;
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveToPoint,
                    currentTerrainPos, additionalCommandFlags, doubleClick);
                MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
            }

            if (modifierHeld && Input.GetKeyUp(KeyCode.Joystick1Button3) && MetaGameSingleton<InGameUI>.instance.selectedUnitCount > 0)
            {
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround,
                    currentTerrainPos, additionalCommandFlags);
                MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
            }

            // A gamepad button 2 release stops the selected units.
            if (!modifierHeld && Input.GetKeyUp(KeyCode.Joystick1Button2) && MetaGameSingleton<InGameUI>.instance.selectedUnitCount > 0)
            {
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop);
            }
        }
    }

    /// <summary>
    /// Returns the torpedo range of the first selected, selectable aircraft carrier, read from its
    /// torpedo bomber's first gunner and first projectile. Returns 0 when no such carrier is
    /// selected.
    /// </summary>
    internal float GetTorpedoBomberMaxDistance()
    {
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            if (unit.IsSelectable() && unit.IsWarship() && 
                unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
            {
                return unit.prototype.navalTorpedoBomber.gunners[0].weapon.projectiles[0].maxEffectivenessDistance;
            }
        }
        return 0f;
    }

    private Vec2 GetTorpedoBomberMaxRange(Vec2 currStart, Vec2 currTarget)
    {
        float maxDistance = GetTorpedoBomberMaxDistance();
        return GetTorpedoBomberMaxRange(currStart, currTarget, maxDistance);
    }

    /// <summary>
    /// Keeps currStart within 95 percent of maxDistance from currTarget. Example: maxDistance 100
    /// gives 95. A start 120 away returns the point 95 along the line from currTarget toward
    /// currStart, and a start 80 away is returned unchanged. With maxDistance 0, any nonzero
    /// separation returns currTarget itself.
    /// </summary>
    internal Vec2 GetTorpedoBomberMaxRange(Vec2 currStart, Vec2 currTarget, float maxDistance)
    {
        maxDistance *= 0.95f; //Five percent error margin
        float dist;
        dist = (currStart - currTarget).magnitude;
        if (dist > maxDistance)
        {
            Vec2 currDir = (currStart - currTarget).normalized;
            return currTarget + currDir * maxDistance;
        }
        else
            return currStart;
    }

    /// <summary>
    /// Issues a move, or an attack-move with ctrl, to the ground point and shows a confirmation.
    /// Does nothing without selected units or a ground hit. forceCommand carries the right
    /// double-click.
    /// </summary>
    void IssueDefaultMoveCommand(bool control, CommandFlags shiftCommandFlag, bool forceCommand)
    {
        if (MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 0 && rayCastSuccess)
        {
            if (control)
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveToPoint, 
                    currentTerrainPos, shiftCommandFlag, forceCommand);
            else
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MoveToPoint, 
                    currentTerrainPos, shiftCommandFlag, forceCommand);

            MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
        }
    }

    /// <summary>
    /// Shows a bullseye feedback on warship modules while Alt is held and nothing is armed. The
    /// feedback is built once per hold, guarded by unitRangeFeedbackCreated, and removed when Alt
    /// is released or a mode starts. That removal clears every feedback in the manager, not only
    /// the bullseyes.
    /// </summary>
    void UpdateUnitTargetIndicators()
    {
        if (altKeyPressed && dragMode == DragMode.None)
        {
            if (!unitRangeFeedbackCreated)
            {
                foreach(Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
                {
                    if (unit.isDead)
                    {
                        continue;
                    }

                    // Create feedback (bullseye indicator) for warship modules
                    if (unit.IsWarshipModule()
                        && (unit.ownerUnit.isSelected || unit.ownerUnit.isHighlighted))
                    {
                        // Only modules of a selected or highlighted ship qualify, and only if
                        // their primary weapon autocasts and can hit vehicles. The bullseye
                        // appears only while the ship's focus target resolves to a client unit.
                        ClientWeapon gunner = unit.GetPrimaryWeapon();
                        if (gunner == null || !gunner.weaponInfo.autocastByPlayer)
                        {
                            continue;
                        }
                        if(gunner.weaponInfo.projectiles.Length == 0 ||
                            !gunner.weaponInfo.projectiles[0].ValidatePrimaryTargetType(UnitType.Vehicle))
                        {
                            continue;
                        }

                        Unit focus = null;
                        MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.ownerUnit.state.focusTarget, out focus);
                        if (focus)
                        {
                            MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(unit, UnitRangeFeedback.Type.WarshipModule);
                        }
                    }
                }
                unitRangeFeedbackCreated = true;
            }
        }
        else
        {
            if (unitRangeFeedbackCreated)
            {
                MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveAllFeedbacks();
                unitRangeFeedbackCreated = false;
            }
        }
    }

    /// <summary>
    /// Places a flak aim feedback for each module of a selected ship that has a manual flak weapon.
    /// The marker sits at the ground point, raised by that gunner's aim altitude.
    /// </summary>
    void CreateWarshipFlakAimFeedback()
    {
        foreach(Unit controllableUnit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
        {
            if (!controllableUnit.IsModule())
            {
                continue;
            }

            Unit ownerUnit = controllableUnit.ownerUnit;
            if (ownerUnit == null)
            {
                continue;
            }

            if (ownerUnit.isSelected)
            {
                ClientWeapon gunner = controllableUnit.GetWeapon(WeaponType.ManualFlak);
                if(gunner != null)
                {
                    MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(controllableUnit,
                        currentTerrainPos + Vector3.up * gunner.gunnerInfo.aimAltitude, UnitRangeFeedback.Type.WarshipFlak);
                }
            }
        }
    }

    /// <summary>
    /// Creates one aim marker at the pointer for the first selected controllable unit that has
    /// stock of the armed aircraft type and a naval deployer. The break stops after that unit.
    /// </summary>
    void CreateNavalAimFeedback()
    {
        foreach (Unit controllableUnit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
        {
            if (!controllableUnit.isSelected)
            {
                continue;
            }

            // Units with no stock of the aircraft the armed command deploys are skipped.
            if ((controllableUnit.state.resources.navalFighter == 0 && selectedCommand == UnitCommandType.DeployFighter) ||
                (controllableUnit.state.resources.navalBomber == 0 && selectedCommand == UnitCommandType.DeployBomber) ||
                (controllableUnit.state.resources.navalTorpedoBomber == 0 && selectedCommand == UnitCommandType.DeployTorpedoBomber))
            {
                continue;
            }

            if (controllableUnit.GetWeapon(GunnerType.NavalDeployer) != null)
            {
                var type = UnitRangeFeedback.Type.NavalFighter;
                if (selectedCommand == UnitCommandType.DeployBomber)
                {
                    type = UnitRangeFeedback.Type.NavalBomber;
                }
                else if (selectedCommand == UnitCommandType.DeployTorpedoBomber)
                {
                    type = UnitRangeFeedback.Type.NavalTorpedoBomber;
                }

                MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(
                    controllableUnit, currentTerrainPos, type);

                break;
            }
        }
    }

    /// <summary>
    /// True once the input position has moved more than 30 units since the press, or whenever the
    /// left stick is off idle. A controller stick held off centre therefore always counts as
    /// dragging.
    /// </summary>
    internal bool IsActiveDragging()
    {
        float distance = (dragStartPos - GetInputPosition()).magnitude;
        return distance > 30f || !MonoBehaviourSingleton<Controller>.instance.IsLeftStickInIdlelPosition();
    }

    /// <summary>
    /// World-space variant for naval aircraft: true once the ground point is more than 30 world
    /// units from the press point.
    /// </summary>
    internal bool IsActiveDraggingForNavalAirCraft()
    {
        return dragStarted && (terrainStartPos - currentTerrainPos).magnitude > 30f;
    }

    internal void SetUnitHighlights()
    {
        profileSetUnitHighLightsForLoop.Begin();
        // Highlights are rebuilt from scratch each frame. SelectUnits may add box highlights on
        // top of this later in the same frame.
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
            if (unit)
                unit.isHighlighted = false;
        profileSetUnitHighLightsForLoop.End();

        // Check whether the unit selection will be effective
        // or not for the current dragMode.
        if ((dragMode == DragMode.Command &&
            (selectedCommand == UnitCommandType.BackMoveToPoint 
            || selectedCommand == UnitCommandType.TurnToDir)) ||
            MetaGameSingleton<InGameUI>.instance.CheckHit(MetaGameSingleton<InGameUI>.instance.minimapPanel))
        {
            // BackMoveToPoint and TurnToDir aim only at the ground, and a pointer over the minimap
            // has no world unit under it.
            targetUnit = null;
        }
        else
        {
            profileGetTargetUnit.Begin();
            targetUnit = GetTargetUnit(out targetUnitHitPoint);
            profileGetTargetUnit.End();
            if (targetUnit)
            {
                targetUnit.isHighlighted = true;
            }
        }
    }

    /// <summary>
    /// Picks the unit under the pointer in two passes. The first pass raycasts buildings, bridges
    /// and ghosts out to 300 units and, for each hit, walks up the collider's parents to the first
    /// unit that passes the filters. Bridge and demolish commands return that result. Otherwise the
    /// second pass tests every visible mobile unit against the ray with a fresh best distance, so
    /// any mobile unit that passes replaces the structure, and hitPoint follows the final pick.
    /// </summary>
    Unit GetTargetUnit(out Vector3 hitPoint)
    {
        Unit bestUnit = null;
        float bestDistance = float.MaxValue;
        hitPoint = Vector3.zero;

        Ray targetRay = CameraControl.main.ScreenPointToRay(GetInputPosition());

        int mask = (1 << buildingLayer) | (1 << bridgeLayer) | (1 << ghostLayer);

        bool isRepair = MetaGameSingleton<InGameUI>.instance.foundRepair;
        // Bridge targeting only applies when a repair kit was found and DeployBridge is armed.
        bool isDeployBridge = isRepair &&
                              dragMode == DragMode.Command && selectedCommand == UnitCommandType.DeployBridge;
        bool isDemolish = dragMode == DragMode.Command && selectedCommand == UnitCommandType.Demolish;

        RaycastHit[] hitInfo = Physics.RaycastAll(targetRay, 300f, mask);
        if (hitInfo != null)
        {
            foreach (RaycastHit raycastInfo in hitInfo)
            {
                // continue inside this loop moves on to the parent object, so a child that is
                // filtered out can still resolve to an owning unit higher up. break ends the walk
                // for this hit.
                for (GameObject obj = raycastInfo.collider.gameObject; obj; obj = obj.transform.parent ? obj.transform.parent.gameObject : null)
                { 
                    Unit unit = obj.GetComponent<Unit>();
                    if (!unit || unit.isDead)
                        continue;

                    if (!isRepair && unit.IsRepairableBridge())
                    {
                        // If isRepair is true, there is a RepairKit.
                        // If there is a RepairKit, show damaged bridges    
                        continue;
                    }
                    if (isDeployBridge && !unit.HasDeployablePontoonSegment())
                    {
                        continue;
                    }
                    if (isDemolish && !unit.IsDemolishableObstacle())
                    {
                        continue;
                    }
                    // Outside bridge and demolish commands, this pass accepts only buildings,
                    // repairable bridges and zeppelins.
                    if (!isDeployBridge && !isDemolish && !unit.IsBuilding() && !unit.IsRepairableBridge() && !unit.IsZeppelin())
                    {
                        continue;
                    }
                    if (unit.IsCaptureable() && !unit.IsOperationalInCurrentGameMode())
                    {
                        continue;
                    }

                    // The first trench found takes distance 1 without a ray test, so it beats any
                    // later structure whose ray distance is above 1.
                    if (unit.GetUnitType() == UnitType.Trench && bestDistance > 1f)
                    {
                        bestUnit = unit;
                        bestDistance = 1f;
                        break;
                    }

                    CheckSelectionRayDistance(unit, unit.ServerPosition, targetRay, ref bestUnit, ref hitPoint, ref bestDistance);

                    break;
                }
            }
        }
        
        // Bridge and demolish commands only ever target structures.
        if (isDeployBridge || isDemolish)
            return bestUnit;
        // Reset so mobile units are compared only with each other, and any one of them overrides
        // the structure picked above.
        bestDistance = float.MaxValue;

        profileGetTargetUnitForLoop.Begin();
        for (int i = 0, iEnd = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; i < iEnd; i++)
        {
            Unit unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[i];
            // Mobile-unit pass. A unit must be visible to both the camera and the visibility
            // system, must not be a structure, trench or aircraft, must have no owner, must be
            // alive and must not be an engineer.
            if (!unit.feedback.isVisibleByCamera)
                continue;

            if (!unit.feedback.isVisibleByVisibilitySystem)
                continue;

            if (unit.prototype.type == UnitType.Aircraft ||
                unit.prototype.type == UnitType.Building ||
                unit.prototype.type == UnitType.Bridge ||
                unit.prototype.type == UnitType.Trench ||
                unit.prototype.type == UnitType.Obstacle)
                continue;

            if (unit.HighlightableUnTargetable())
                continue;
            
            if (unit.HasOwner() || unit.isDead)
                continue;

            if (unit.prototype.subtype == Subtype.Engineer)
                continue;

            // Units of other players inside smoke cannot be picked. The local player's own units
            // can.
            if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer &&
                unit.state.smokeAffectionTimer > 0)
                continue;

            profileCheckSelectionRayDistance.Begin();
            CheckSelectionRayDistance(unit, unit.ServerPosition, targetRay, ref bestUnit, ref hitPoint, ref bestDistance);
            profileCheckSelectionRayDistance.End();
        }
        profileGetTargetUnitForLoop.End();
        return bestUnit;
    }

    static Profiler.Section profileCheckSelectionRayDistance = new Profiler.Section("GameInput.CheckSelectionRayDistance", Profiler.Frame.Client);

    /// <summary>
    /// Offers a unit as a candidate. Units above the camera are ignored. With a hit proxy, the ray
    /// segment (1500 long on naval levels, 300 otherwise) must intersect it, and the distance it
    /// reports is used. Without a proxy, the unit position must lie within 1 unit of the ray. The
    /// smallest distance wins, and ties keep the earlier unit.
    /// </summary>
    void CheckSelectionRayDistance(Unit unit, Vector3 pos, Ray targetRay, ref Unit bestUnit, ref Vector3 bestPoint, ref float bestDistance)
    {
        Vector3 cameraPos = targetRay.origin;
        if (cameraPos.y < pos.y)
            return;

        float distance = float.MaxValue;
        Vector3 hitPoint = pos;

        if (unit.feedback.hitProxy != null)
        {
            if (!unit.feedback.IntersectLine(targetRay.origin, targetRay.GetPoint(
                MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel ? 1500 : 300),
                out hitPoint, out distance))
            {
                return;
            }
        }
        else
        {
            distance = Utils.DistanceToPoint(targetRay, pos);
            if (distance > 1f)
                return;
        }
        
        if (distance < bestDistance)
        {
            bestDistance = distance;
            bestUnit = unit;
            bestPoint = hitPoint;
        }
    }
    /// <summary>
    /// States of the pointer state machine. Select is a box drag, Command an armed command waiting
    /// for a click, CommandAttackTurn a press held for an aim, and CommandAttackTurnWithDir an aim
    /// that takes its direction from the drag. CommandMoveTurn and CommandTurn are right-drag moves
    /// and in-place turns. The three Ping values and the two TeamRequest values are multiplayer
    /// signal modes set through SetPingDragMode.
    /// </summary>
    internal enum DragMode
    {
        None,
        Select,
        Command,
        CommandAttackTurn,
        CommandAttackTurnWithDir,
        CommandMoveTurn,
        CommandTurn,
        CameraMove,
        CommandRallyPoint,
        Ping,
        PingAttack,
        PingDefense,
        MinorTeamRequest,
        MajorTeamRequest,
    }

    /// <summary>
    /// The drag modes under the names the naval movement code uses; the values are DragMode's.
    /// </summary>
    internal enum DragModes
    {
        NONE = (int)DragMode.None,
    }

    // Execute the player's unit selection
    internal void ExecuteSelectedCommand()
    {
        // Nothing is issued without a ground hit, even for commands that target a unit. The two
        // switches cover different commands, so at most one case runs per call. The shift state is
        // read again here instead of being passed in.
        if (rayCastSuccess)
        {
            bool commandQueueKey = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
            CommandFlags commandFlags = CommandFlags.None;
            if (commandQueueKey)
            {
                commandFlags = CommandFlags.ShiftCommand;
            }
            // Decides whether the target gets an outline pulse at the end. The attack cases also
            // set it when they actually target the unit.
            bool targetUnitIsTargetable = false;
            if (targetUnit && targetUnit.IsTargetable())
            {
                targetUnitIsTargetable = true;
            }

            switch (selectedCommand)
            {
                // Directional attack-move is issued by the release handler, not here.
                case UnitCommandType.AttackMoveToPointWithDir:
                    break;

                // Attack-move onto an attackable unit becomes a direct attack. Otherwise it is an
                // attack-move to the ground point with a confirmation.
                case UnitCommandType.AttackMoveToPoint:
                    if (targetUnit && targetUnit.IsAttackable())
                    {
                        targetUnitIsTargetable = true;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, targetUnit, commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveToPoint, currentTerrainPos, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.AttackGround:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, currentTerrainPos, commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.AttackUnit:
                    if (targetUnit && targetUnit.IsAttackable())
                    {
                        targetUnitIsTargetable = true;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, targetUnit, commandFlags);
                    }
                    break;

                // Special-ammunition attacks fire at the unit when it is targetable and at the
                // ground otherwise, carrying the ammunition flag either way.
                case UnitCommandType.AttackUnitWithAPCR:
                    if(targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, 
                            targetUnit, CommandFlags.APCRAttack | commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, 
                            currentTerrainPos, CommandFlags.APCRAttack | commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.AttackUnitWithImprovedHE:
                    if (targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit,
                            targetUnit, CommandFlags.ImprovedHEAttack | commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround,
                            currentTerrainPos, CommandFlags.ImprovedHEAttack | commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.AttackUnitWithFirepower2:
                    if (targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit,
                            targetUnit, CommandFlags.ImprovedFirePower2Attack | commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround,
                            currentTerrainPos, CommandFlags.ImprovedFirePower2Attack | commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                // Thrown weapons switch to their ground variant when the unit under the pointer is
                // not targetable or there is none.
                case UnitCommandType.AttackUnitWithGrenade:
                    if (targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithGrenade,
                            targetUnit, commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithGrenade,
                            currentTerrainPos, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.AttackUnitWithSatchelCharge:
                    if(targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithSatchelCharge,
                            targetUnit, commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithSatchelCharge,
                            currentTerrainPos, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.AttackUnitWithPanzersfaust:
                    if (targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithPanzersfaust,
                             targetUnit, commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithPanzerfaust,
                            currentTerrainPos, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.AttackUnitWithGrenadeAT:
                    if (targetUnit && targetUnit.IsTargetable())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithGrenadeAT,
                            targetUnit, commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithGrenadeAT,
                            currentTerrainPos, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.DigIn:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DigIn, currentTerrainPos, commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.Scatter:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Scatter, currentTerrainPos, commandFlags);
                    break;

                case UnitCommandType.DeployHeavyGun:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DeployHeavyGun, currentTerrainPos, 
                        GetHeavyMGDeployDirection(currentTerrainPos), commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.UndeployHeavyGun:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UndeployHeavyGun, currentTerrainPos, commandFlags);
                    break;

                case UnitCommandType.MoveToPoint:
                    // Move onto a non-enemy unit that is neither a building nor an aircraft
                    // becomes follow.
                    if (targetUnit && 
                        targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy &&
                        !targetUnit.IsBuilding() && targetUnit.GetUnitType() != UnitType.Aircraft)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.FollowUnit, targetUnit, commandFlags);
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MoveToPoint, currentTerrainPos, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.BackMoveToPoint:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.BackMoveToPoint, currentTerrainPos, commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.TurnToDir:
                    {
                        float facingDirecttion = GetCommandDirection();
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TurnToDir, currentTerrainPos, facingDirecttion, commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                        break;
                    }

                case UnitCommandType.AttackUnitWithBanzaiCharge:
                    // Banzai onto infantry charges that unit, and onto empty ground it becomes a
                    // charging attack-move. With any other unit under the pointer, nothing is
                    // issued.
                    if (targetUnit && targetUnit.prototype.type == UnitType.Infantry)
                    {
                        targetUnitIsTargetable = true;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithBanzaiCharge, targetUnit, 
                            commandFlags, true);
                    }
                    else if (!targetUnit)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveWithBanzaiCharge, currentTerrainPos, 
                            commandFlags);
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    break;

                case UnitCommandType.DeployFighter:
                    // The target point is rotated into the ship's frame using its current yaw, so
                    // it is sent relative to the ship's heading. intParam is 1 when the release
                    // came from a direction drag.
                    if (firstTargetUnit)
                    {
                        Angle yaw = firstTargetUnit.ServerYaw;
                        Vector3 cmdTargetPoint = Quaternion.AngleAxis(-yaw.degrees, Vector3.up) * (currentTerrainPos - firstTargetUnit.ServerPosition);

                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(new CommandQueue.Command {
                            commandType = UnitCommandType.DeployFighter,
                            targetUnitIdx = firstTargetUnit.serverUnit.unitIdx,
                            targetPoint = cmdTargetPoint,
                            flags = commandFlags,
                            intParam = dragMode == DragMode.CommandAttackTurnWithDir ? 1 : 0
                        });
                    }
                    else
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DeployFighter, currentTerrainPos, commandFlags);
                    }
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.DeployBomber:
                    if (firstTargetUnit)
                    {
                        // Uses the yaw and offset captured at the press. For ships that are not
                        // carriers, the local x component is zeroed before the command is sent.
                        Angle yaw = firstTargetUnitServerYaw;
                        Vector3 targetPointFromFirstTarget = Quaternion.AngleAxis(-yaw.degrees, Vector3.up) * firstTargetUnitHitPoint;
                        if (firstTargetUnit.prototype.watercraftType != WatercraftType.AircraftCarrier)
                            targetPointFromFirstTarget.x = 0;

                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(new CommandQueue.Command {
                            commandType = UnitCommandType.DeployBomber,
                            targetUnitIdx = firstTargetUnit.serverUnit.unitIdx,
                                targetPoint = currentTerrainPos,
                            inputReleasePoint = targetPointFromFirstTarget,
                            flags = commandFlags,
                            intParam = dragMode == DragMode.CommandAttackTurnWithDir ? 1 : 0
                        });

                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    }
                    else
                    {
                        // Without a ship snapshot, the bomber command is dropped.
                        ClearCommand();
                    }
                    break;

                case UnitCommandType.ReinforceUnit:
                    if (targetUnit && targetUnit.IsGroundVehicle())
                    {
                        // Reinforce is sent as Repair with the Reinforce flag, and only onto
                        // ground vehicles.
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Repair, targetUnit, CommandFlags.Reinforce | commandFlags);
                    }
                    break;

                case UnitCommandType.MedicineHeal:
                    if (targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        // Adds SuppressVoice to whatever flags the shift state produced.
                        var flags = commandFlags;
                        flags |= CommandFlags.SuppressVoice;
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MedicineHeal, targetUnit, flags);
                    }
                    break;

                case UnitCommandType.LaunchTorpedoes:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(
                        UnitCommandType.LaunchTorpedoes, currentTerrainPos, GetTorpedoLaunchDirection(currentTerrainPos), commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;
            }
            
            // Support and utility commands. None of these cases appear in the switch above.
            switch (selectedCommand)
            {
                case UnitCommandType.Heal:
                    // Support commands need a target that is not an enemy of the local player.
                    // Without one nothing is issued, and the left-release handler still clears the
                    // command afterwards.
                    if(targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Heal, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.Repair:
                    if (targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Repair, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.DeployBridge:
                    if (targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DeployBridge, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.FuelResupply:
                    if (targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.FuelResupply, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.AmmoResupply:
                    if (targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AmmoResupply, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.TransferSupply:
                    if (targetUnit && targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TransferSupply, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.Demolish:
                    if (targetUnit)
                    {

                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Demolish, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.LayTNT:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayTNT, currentTerrainPos, commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.LayMine:
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayMine, currentTerrainPos, commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);

                    MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.LayingMineMidcore);
                    break;

                case UnitCommandType.DisarmMine:
                    if(targetUnit && targetUnit.prototype.type == UnitType.Mine)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DisarmMine, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.LoadUnit:
                    if(targetUnit)
                    {
                        bool isTransfer = false;
                        // LoadUnit is only issued when the target can store some selected unit,
                        // with blocked targets excluded.
                        if(InGameUI.CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions.DenyBlock, out isTransfer))
                        {
                            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LoadUnit, targetUnit, commandFlags);

                            if(targetUnit.IsBuilding())
                                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.SendSoldierIntoHouseMidcore);
                            else if(targetUnit.IsGroundVehicle())
                                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.EnterGunsMidcore);
                        }
                    }
                    break;


                case UnitCommandType.RequestTow:
                    if(targetUnit)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.RequestTow, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.UnloadToPoint:
                    // UnloadToPoint is queued without the shift flag.
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadToPoint, currentTerrainPos);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);

                    MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.ExitBuildingMidcore);
                    break;

                case UnitCommandType.AttackGroundWithSmokeGrenade:                    
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithSmokeGrenade,
                        currentTerrainPos, commandFlags);
                    MetaGameSingleton<InGameUI>.instance.CreateConfirmation(currentTerrainPos);
                    break;

                case UnitCommandType.AttackUnitWithRAM:
                    if (targetUnit && targetUnit.IsGroundVehicle())
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithRAM, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.RequestRescueTow:
                    if (targetUnit)
                    {
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.RequestRescueTow, targetUnit, commandFlags);
                    }
                    break;

                case UnitCommandType.CallArtilleryStrike:
                    // An artillery strike issued by a plain click uses direction 0 and shows a
                    // confirmation at each impact point.
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.CallArtilleryStrike, currentTerrainPos,
                        0f, commandFlags);

                    Vector3[] artilleryPoints = GetArtilleryTargetPoints(currentTerrainPos);
                    foreach(var position in artilleryPoints)
                    {
                        MetaGameSingleton<InGameUI>.instance.CreateConfirmation(position);
                    }
                    break;
            }

            if (targetUnit && targetUnitIsTargetable)
            {
                targetUnit.feedback.PulseOutline();
            }
        }
    }

    // Raycast function.
    // We can use this function to determine a point in the terrain that we click on.
    bool RayCast(Vector3 pos, out RaycastHit hit)
    {
        // Terrain, bridges and water count as ground. Buildings and units are not on these layers,
        // so ground clicks pass through them. The ray has unlimited length.
        int mask = (1 << terrainLayer) | (1 << bridgeLayer) | (1 << waterLayer);
        Ray r = CameraControl.main.ScreenPointToRay(pos);
        return Physics.Raycast(r, out hit, float.PositiveInfinity, mask);
    }

    /// <summary>
    /// Box selection in world space. The four screen corners of the box become rays, and each pair
    /// of neighbouring rays spans a plane through the camera. A position counts as inside when
    /// GetSide is true for all four planes. The start corner is terrainStartPos projected back to
    /// the screen, so the box stays attached to its ground point if the camera moves during the
    /// drag.
    /// </summary>
    void SelectUnits()
    {
        bool commandQueueKey = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);

        Vector3 startingScreenPos = CameraControl.main.WorldToScreenPoint(terrainStartPos);
        Vector3 mousePos = GetInputPosition();

        float minX = startingScreenPos.x;
        float maxX = mousePos.x;
        float minY = startingScreenPos.y;
        float maxY = mousePos.y;
        // Sorting makes the corners independent of the direction of the drag.
        Utils.Sort(ref minX, ref maxX);
        Utils.Sort(ref minY, ref maxY);

        Ray ray0 = CameraControl.main.ScreenPointToRay(new Vector3(minX, minY, 0f));
        Ray ray1 = CameraControl.main.ScreenPointToRay(new Vector3(maxX, minY, 0f));
        Ray ray2 = CameraControl.main.ScreenPointToRay(new Vector3(maxX, maxY, 0f));
        Ray ray3 = CameraControl.main.ScreenPointToRay(new Vector3(minX, maxY, 0f));

        Plane plane0 = new Plane(Vector3.Cross(ray0.direction, ray1.direction).normalized, ray0.origin);
        Plane plane1 = new Plane(Vector3.Cross(ray1.direction, ray2.direction).normalized, ray1.origin);
        Plane plane2 = new Plane(Vector3.Cross(ray2.direction, ray3.direction).normalized, ray2.origin);
        Plane plane3 = new Plane(Vector3.Cross(ray3.direction, ray0.direction).normalized, ray3.origin);

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
        {
            if(!unit)
                continue;

            if (!unit.IsCaptureable() && unit.IsSelectable())
            {
                Vector3 pos = unit.transform.position;
                // Aircraft are tested at their patrol position rather than their transform
                // position.
                if (unit.prototype.type == UnitType.Aircraft)
                    pos = unit.state.patrolPosition;

                if (plane0.GetSide(pos) && plane1.GetSide(pos) && plane2.GetSide(pos) && plane3.GetSide(pos))
                {
                    if (dragMode == DragMode.Select)
                    {
                        unit.isHighlighted = true;
                    }
                    else
                    {
                        unit.isSelected = true;
                        unit.feedback.PulseOutline();
                    }
                    continue;
                }
            }

            // With shift held, units outside the box keep their state. Without shift they lose
            // their highlight and, once the button is released, their selection.
            if (!commandQueueKey)
            {
                unit.isHighlighted = false;
                if(dragMode != DragMode.Select)
                    unit.isSelected = false;
            }
        }
    }

    /// <summary>
    /// Iterates over a copy of the selection set, which keeps the loop valid if clearing isSelected
    /// removes the unit from the set.
    /// </summary>
    internal void DeselectUnits()
    {
        var selectedUnits = new List<Unit>(MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits);
        foreach (Unit unit in selectedUnits)
        {
            unit.isSelected = false;
        }
    }

    static Profiler.Section profileUpdateCameraInput = new Profiler.Section("GameInput.UpdateCameraInput", Profiler.Frame.Client);
    static Profiler.Section profileSetUnitHighlights = new Profiler.Section("GameInput.SetUnitHighlights", Profiler.Frame.Client);
    static Profiler.Section profileSetUnitHighLightsForLoop = new Profiler.Section("GameInput.SetUnitHighlights/ForLoop", Profiler.Frame.Client);
    static Profiler.Section profileGetTargetUnit = new Profiler.Section("GameInput.GetTargetUnit", Profiler.Frame.Client);
    static Profiler.Section profileGetTargetUnitForLoop = new Profiler.Section("GameInput.GetTargetUnit/ForLoop", Profiler.Frame.Client);

    /// <summary>
    /// Gets camera deltas from either the controller path or the keyboard-and-mouse path and
    /// applies them to CameraControl. Yaw is always written. Position is only changed when it
    /// moved, and a move also stops following units.
    /// </summary>
    void UpdateCameraInput()
    {
        // Camera tutorials advance once the camera is within 20 units of the tutorial location.
        // The squared comparison checks against 400.
        if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.eventSent &&
            MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial >= TutorialType.MoveCameraToSipan &&
            MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial <= TutorialType.MoveCameraToMainBase)
        {
            Location location = MonoBehaviourSingleton<GameLogic>.instance.locations[MonoBehaviourSingleton<TutorialSystemUI>.instance.param];
            Vec2 diff = location.position - MonoBehaviourSingleton<CameraControl>.instance.position;
            float sqrMagnitude = diff.sqrMagnitude;
            if (sqrMagnitude < Utils.Sqr(20f))
            {
                MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial);
            }
        }

        if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isCameraLocked ||
            MonoBehaviourSingleton<PiePanelUI>.instance.isLeftStickLocked)
        {
            return;
        }

        Vec2 deltaPosition;
        float targetYaw, deltaZoom;
        bool reset;

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            UpdateControllerCameraInput(out deltaPosition, out targetYaw, out deltaZoom, out reset);
        }
        else
        {
            UpdateKeyboardAndMouseCameraInput(out deltaPosition, out targetYaw, out deltaZoom, out reset);
        }
        
        CameraControl camControl = MonoBehaviourSingleton<CameraControl>.instance;
        if (deltaPosition.x != 0 || deltaPosition.z != 0)
        {
            camControl.position += deltaPosition;
            MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
            MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.CameraNavigationMidcore);
    }
        camControl.yaw = targetYaw;
        camControl.zoomFactor += deltaZoom;
        if (reset)
        {
            camControl.Reset();
        }
    }

    /// <summary>
    /// Fills the four outputs from mouse and keyboard. The right button is shared with unit
    /// commands, so it only pans or rotates while nothing is selected, while the middle button
    /// always works. Mouse drag panning writes the camera position directly and leaves
    /// deltaPosition at zero. Keyboard and screen-edge panning go through deltaPosition.
    /// </summary>
    private void UpdateKeyboardAndMouseCameraInput(out Vec2 deltaPosition, out float targetYaw, out float deltaZoom, out bool reset)
    {
        // this function is called only when most keyboard and mouse input is allowed by game mode
        CameraControl camControl = MonoBehaviourSingleton<CameraControl>.instance;
        FeedbackPrototype.CameraParams cameraParams = camControl.cameraParams;

        bool movementStartKeyPressedDown = false;
        bool movementDragHeld = false;
        bool rotationStartKeyPressedDown = false;
        bool rotationDragHeld = false;
        bool detectedUnitSelected = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 0;

        switch (ControlSettings.cameraMouseInputMode)
        {
            case ControlSettings.CameraMouseInputMode.Normal:
                movementStartKeyPressedDown = Input.GetMouseButtonDown(1) && !detectedUnitSelected;
                movementDragHeld            = Input.GetMouseButton(1) && !detectedUnitSelected;
                rotationStartKeyPressedDown = Input.GetMouseButtonDown(2);
                rotationDragHeld            = Input.GetMouseButton(2);
                break;
            case ControlSettings.CameraMouseInputMode.Alternative:
                movementStartKeyPressedDown = Input.GetMouseButtonDown(2);
                movementDragHeld            = Input.GetMouseButton(2);
                rotationStartKeyPressedDown = Input.GetMouseButtonDown(1) && !detectedUnitSelected;
                rotationDragHeld            = Input.GetMouseButton(1) && !detectedUnitSelected;
                break;
        }

        // Figure out targetYaw and deltaHeight primarily from keyboard and mouse
        // ----------------------------------------------------------------------
        
        deltaPosition = Vec2.zero;
        // A pan can only start while no rotation drag is running.
        if (movementStartKeyPressedDown && !isDraggingRotation)
        {
            MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
            mmbDragStartPosition = (Vec2)GetScreenPointOnTerrainOrY0Plane(GetInputPosition());
            mmbDragStartCameraPosition = camControl.position;
            mmbDragStartCameraTransformPosition = camControl.transform.position;
            isDraggingPosition = true;
        }

        // Position

        if (movementDragHeld && isDraggingPosition)
        {
            // calculate where the mouse drag pointer is mapped onto terrain under the default yaw (can't do targetPosition of camControl as that doesn't match the transform)
            Vector3 cachedTransformPosition = camControl.transform.position;
            // The camera transform is put back at its press position for one raycast, so the
            // cursor is projected from the same view as at the press. It is restored right after.
            camControl.transform.position = mmbDragStartCameraTransformPosition;
            Vec2 delta = (Vec2) GetScreenPointOnTerrainOrY0Plane(GetInputPosition());
            // Example: the ground under the cursor was (10, 10) at the press and is (14, 10) now.
            // The camera moves by (-4, 0) from its press position, which keeps the same ground
            // point under the cursor.
            camControl.transform.position = cachedTransformPosition;
            
            // positional change causes targetPosition to be affected by the current zoom and yaw
            camControl.position = mmbDragStartCameraPosition - (delta - mmbDragStartPosition);

        }
        else
        {
            // Any frame without the pan button held ends the pan, so a new pan needs a new press.
            isDraggingPosition = false;

            Vec2 direction = Vec2.zero;

            if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollLeft))
            {
                direction -= camControl.right;
            }
            if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollRight))
            {
                direction += camControl.right;
            }
            if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollDown))
            {
                direction -= camControl.forward;
            }
            if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollUp))
            {
                direction += camControl.forward;
            }
            
            // Opposite keys cancel each other. Diagonal input is not normalized, so two keys
            // together pan about 1.41 times as fast.
            deltaPosition += direction * cameraParams.keyboardPanSpeed * ControlSettings.keyboardPanSensitivity;


            // Mouse at edge of screen move (disabled when dragging window)
            if (!isDraggingPosition && !isDraggingRotation && !Application.isEditor)
            {
                // Edge scrolling uses a 5 pixel margin and is off in the editor.
                float mouseX = Input.mousePosition.x;
                float mouseY = Input.mousePosition.y;
                Vec2 direction2 = Vec2.zero;

                // Mouse on edge of screen move
                if (mouseX < 5f)
                {
                    direction2 += -camControl.right;
                }
                if (mouseX >= Screen.width - 5)
                {
                    direction2 += camControl.right;
                }
                if (mouseY < 5f)
                {
                    direction2 += -camControl.forward;
                }
                if (mouseY >= Screen.height - 5)
                {
                    direction2 += camControl.forward;
                }

                float mousePositionPanSpeed = cameraParams.mousePanSpeed * ControlSettings.mousePanSensitivity;
                deltaPosition += direction2 * mousePositionPanSpeed;
            }

            // Keyboard and edge panning scale with zoom and with unscaled frame time, so they keep
            // working while Time.timeScale is 0.
            deltaPosition *= camControl.zoomParams.panSpeedMultiplier * Time.unscaledDeltaTime;
        }

        // Rotation

        targetYaw = camControl.yaw;

        if (rotationStartKeyPressedDown && !isDraggingPosition)
        {
            isDraggingRotation = true;
        }

        // Mouse X is already a per-frame delta, so mouse rotation is not multiplied by frame time.
        // Keyboard rotation is.
        if (rotationDragHeld && isDraggingRotation)
        {
            targetYaw += Input.GetAxis("Mouse X") * cameraParams.mouseRotateSpeed;
        }
        else
        {
            isDraggingRotation = false;
            targetYaw = camControl.yaw;
            if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.RotateLeft))
            {
                targetYaw += cameraParams.keyboardRotateSpeed * Time.unscaledDeltaTime;
            }
            if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.RotateRight))
            {
                targetYaw -= cameraParams.keyboardRotateSpeed * Time.unscaledDeltaTime;
            }
        }

        // Zoom
        deltaZoom = -Input.mouseScrollDelta.y / camControl.zoomParams.mouseZoomTicks;

        // Reset only fires on the frame the key goes down.
        reset = KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.ResetCamera);
    }

    /// <summary>
    /// Projects a screen point onto the ground. It uses the terrain raycast first, and the
    /// horizontal plane y = 0 when that raycast misses, so panning still works over areas with no
    /// ground collider.
    /// </summary>
    Vector3 GetScreenPointOnTerrainOrY0Plane(Vector3 screenPoint)
    {
        // see if we're pointing at terrain
        RaycastHit hitInfo;
        if (RayCast(screenPoint, out hitInfo))
        {
            return hitInfo.point;
        }
        // otherwise use Y=0 plane
        else
        {
            float distance = 0.0f;
            Ray ray = CameraControl.main.ScreenPointToRay(screenPoint);
            Plane flatPlane = new Plane(Vector3.up, 0.0f);
            flatPlane.Raycast(ray, out distance);
            return ray.origin + ray.direction * distance;
        }
    }

    /// <summary>
    /// Controller camera. The left stick pans in camera space unless the command lock or buttons 0
    /// or 1 block it, except while aiming a naval deploy direction. The right stick rotates and
    /// zooms only while button 5 is held, and button 9 resets in that state. Minimap mode uses its
    /// own pan speed.
    /// </summary>
    private void UpdateControllerCameraInput(out Vec2 deltaPosition, out float targetYaw, out float deltaZoom, out bool reset)
    {
        CameraControl camControl = MonoBehaviourSingleton<CameraControl>.instance;
        FeedbackPrototype.CameraParams cameraParams = camControl.cameraParams;

        deltaPosition = Vec2.zero;
        targetYaw = camControl.yaw;
        deltaZoom = 0f;
        reset = false;

        bool holdingLS     = Input.GetKey (KeyCode.Joystick1Button0);
        bool holdingCircle = Input.GetKey (KeyCode.Joystick1Button1);
        bool holdingSquare = Input.GetKey (KeyCode.Joystick1Button5);
        bool pressingDown  = Input.GetKeyDown (KeyCode.Joystick1Button9);
        
        if (((!isCameraLocked) && (!holdingLS) && (!holdingCircle)) || 
            (dragMode == DragMode.CommandAttackTurnWithDir
                && UnitCommand.IsNavalDeployCommand(selectedCommand)))
        {
            // Position
            float controllerPanSpeed = (!MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode) ? cameraParams.controllerPanSpeed : cameraParams.controllerPanSpeedMinimapMode;
            deltaPosition += camControl.right   * Input.GetAxis("HorizontalLS") * controllerPanSpeed;
            deltaPosition += camControl.forward * Input.GetAxis("VerticalLS")   * controllerPanSpeed;

            deltaPosition *= camControl.zoomParams.panSpeedMultiplier * Time.unscaledDeltaTime;

            // Rotation
            if (holdingSquare)
            {
                targetYaw += (Input.GetAxis("HorizontalRS") * cameraParams.controllerRotateSpeed) * Time.unscaledDeltaTime;

                deltaZoom = Input.GetAxis("VerticalRS") * camControl.zoomParams.controllerZoomSpeed * Time.unscaledDeltaTime;
                if (pressingDown)
                {
                    reset = true;
                }
            }
        }
    }

    /// <summary>
    /// Screen position used by every ray: the on-screen controller cursor in controller mode, the
    /// mouse otherwise.
    /// </summary>
    internal Vector3 GetInputPosition()
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            return MetaGameSingleton<InGameUI>.instance.controllerCursor.transform.position;
        }
        return Input.mousePosition;
    }

    /// <summary>
    /// Controller: stick angle plus camera yaw turns the stick direction into a world heading.
    /// Mouse: heading from the press point to the current ground point.
    /// </summary>
    internal float GetCommandDirection()
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            return MonoBehaviourSingleton<Controller>.instance.lastLStickAngle.degrees +
                MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees;
        }
        return Angle.FromDir(currentTerrainPos - terrainStartPos).degrees;
    }

    /// <summary>
    /// Chooses the aim direction by command, in this order: the heavy gun and torpedo cases, the
    /// naval torpedo bomber, any direction drag, then the default air strike and artillery
    /// directions. Returns 0 otherwise.
    /// </summary>
    internal float GetCommandDirectionForCommandAttackTurn()
    {
        // As some commands have complex GUI, we make exceptions here.
        if (selectedCommand == UnitCommandType.DeployHeavyGun)
            return GetHeavyMGDeployDirection(currentTerrainPos);
        else if (selectedCommand == UnitCommandType.LaunchTorpedoes)
            return GetTorpedoLaunchDirection(currentTerrainPos);
        else if (selectedCommand == UnitCommandType.DeployTorpedoBomber)
        {
            // A torpedo bomber dragged more than 30 world units faces from the pointer back toward
            // the press point. Otherwise it faces from the carrier to the pointer.
            if (dragStarted && IsActiveDraggingForNavalAirCraft())
                return Angle.FromDir(terrainStartPos - currentTerrainPos).degrees;
            else
                return GetNavalTorpedoLaunchDirection(currentTerrainPos);
        }
        else if (dragMode == DragMode.CommandAttackTurnWithDir)
        {
            if(selectedCommand == UnitCommandType.CallRecon)
                return GetDefaultAirstrikeDirection(terrainStartPos);
            return GetCommandDirection();
        }
        else if (selectedCommand == UnitCommandType.CallFighter ||
                   selectedCommand == UnitCommandType.CallTacBomber ||
                   selectedCommand == UnitCommandType.CallRecon ||
                   selectedCommand == UnitCommandType.CallHeavyBomber ||
                   selectedCommand == UnitCommandType.CallParatroopers)
        {
            return GetDefaultAirstrikeDirection(currentTerrainPos);
        }
        else if (selectedCommand == UnitCommandType.CallArtilleryStrike)
        {
            return GetDefaultArtilleryStrikeDirection(currentTerrainPos);
        }

        return 0f;
    }

    /// <summary>
    /// Formation depth from left-stick deflection d. It is 0 when the stick is centred and 2 + 2 *
    /// (int)(3d + 0.5) otherwise. Examples: d 0.1 gives 2, d 0.5 gives 6, d 1 gives 8.
    /// </summary>
    internal int GetMaxNumOfFormationRows()
    {
        float distance = MonoBehaviourSingleton<Controller>.instance.lStickDir.magnitude;
        if (distance == 0f)
            return 0;
        return 2 + 2 * (int)(3 * distance + 0.5f);
    }

    /// <summary>
    /// Asks the local player for its default air strike direction. Returns 0 without a local
    /// player.
    /// </summary>
    internal float GetDefaultAirstrikeDirection(Vec2 targetPoint)
    {
        float dir = 0f;

        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
        if (player)
        {
            dir = player.GetDefaultAirstrikeDirection(targetPoint);
        }
        return dir;
    }

    /// <summary>
    /// Heading from the chosen artillery unit to the target point. Returns 0 without a local player
    /// or without artillery.
    /// </summary>
    internal float GetDefaultArtilleryStrikeDirection(Vec2 targetPoint)
    {
        float dir = 0f;

        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
        float weaponsOffset = 0;
        int pointCount = 0;
        Unit artilleryUnit = player != null ? GetArtilleryInfo(ref pointCount, ref weaponsOffset) : null;
        if (artilleryUnit != null)
        {
            Vec2 unitPos = artilleryUnit.ServerPosition;
            dir = Angle.FromDir(targetPoint - unitPos).degrees;
        }
        return dir;
    }

    /// <summary>
    /// Heading from the first selected aircraft carrier to the target. Returns 0 when no carrier is
    /// selected.
    /// </summary>
    internal float GetNavalTorpedoLaunchDirection(Vec2 targetPoint)
    {
        float newDir = 0f;
        foreach(Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            if(selectedUnit.prototype.watercraftType == WatercraftType.AircraftCarrier)
            {
                newDir = Angle.FromDir(targetPoint - selectedUnit.ServerPosition).degrees;
                break;
            }
        }
        return newDir;
    }

    /// <summary>
    /// Faces from the centre of the selected units that still have torpedo ammunition toward the
    /// target.
    /// </summary>
    internal float GetTorpedoLaunchDirection(Vec2 targetPoint)
    {
        Vec2 targetCenterPos = targetPoint;

        HashSet<Unit> selectedUnits = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits;

        return GetFacingDirectionOfUnits(targetCenterPos, selectedUnits.Where(u => u.state.resources.ammoTorpedo > 0));
    }

    internal Vec2 GetHeavyMGCenterPos()
    {
        HashSet<Unit> selectedUnits = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits;
        IEnumerable<Unit> heavyGunUnits = selectedUnits.Where(ac => ac.state.resources.heavyGun != HeavyGunType.None);

        return UnitGroup.GetCenterPosOfUnits(heavyGunUnits.Select(ac => ac.serverUnit));
    }

    /// <summary>
    /// Heading for heavy guns. When the target is within 0.1 of the press point, the cached start
    /// is reused, since the press point cannot give a heading toward itself. Otherwise the start is
    /// the centre of the heavy-gun units in Command mode, or the press point during a direction
    /// drag, and that start is cached.
    /// </summary>
    internal float GetHeavyMGDeployDirection(Vec2 targetPoint)
    {
        float distance = Vector3.Distance(targetPoint, (Vec2)terrainStartPos);
        bool isDeployed = (distance < 0.1f);
        Vector3 startPos;

        if (isDeployed)
        {
            startPos = this.lastHeavyMGTerrainStartPos;
        }
        else
        {
            startPos = dragMode != DragMode.CommandAttackTurnWithDir ? (Vector3)GetHeavyMGCenterPos() : this.terrainStartPos;
        }

        if (!isDeployed)
            this.lastHeavyMGTerrainStartPos = dragMode != DragMode.CommandAttackTurnWithDir ? (Vector3)GetHeavyMGCenterPos() : this.terrainStartPos;

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            return MonoBehaviourSingleton<Controller>.instance.lastLStickAngle.degrees +
                MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees;
        }
        return Angle.FromDir((Vector3)targetPoint - startPos).degrees;
    }

    /// <summary>
    /// Averages the units' server positions and faces from that average toward targetPoint.
    /// Example: units at (0, 0) and (10, 0) with target (5, 10) give centre (5, 0) and the heading
    /// of (0, 10). With no units the result is 0.
    /// </summary>
    internal float GetFacingDirectionOfUnits(Vec2 targetPoint, IEnumerable<Unit> units)
    {
        Vec2 targetCenterPos = Vec2.zero;
        int numUnits = 0;
        foreach (Unit unit in units)
        {
            targetCenterPos += unit.ServerPosition;
            ++numUnits;
        }

        float newDir = 0f;

        if (numUnits > 0)
        {
            targetCenterPos /= numUnits;

            newDir = Angle.FromDir(targetPoint - targetCenterPos).degrees;
        }
        return newDir;
    }

    /// <summary>
    /// Returns the unit to aim from: the owner of the last listed unit that has both an owner and a
    /// primary weapon, or else the first listed unit with a weapon. pointCount is the full list
    /// length. weaponsOffset ends as the last weapon's scatter, floored at 0. Returns null and
    /// leaves both refs untouched when the list is missing or empty.
    /// </summary>
    private Unit GetArtilleryInfo(ref int pointCount, ref float weaponsOffset)
    {
        List<Unit> artilleryUnits = this.artilleryUnits[(int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer];
        if (artilleryUnits != null && artilleryUnits.Count > 0)
        {
            pointCount = artilleryUnits.Count;

            float highestWeaponOffset = 0f;
            
            Unit artilleryUnit = null;

            for (int i = 0; i < pointCount; i++)
            {
                Unit unit = artilleryUnits[i];
                ClientWeapon gunner = unit != null ? unit.GetPrimaryWeapon() : null;
                if (gunner != null)
                {
                    weaponsOffset = Mathf.Max(highestWeaponOffset, gunner.Scatter);
                    if (unit.ownerUnit != null)
                        artilleryUnit = unit.ownerUnit;
                    else if (artilleryUnit == null)
                        artilleryUnit = unit;
                }
            }
            return artilleryUnit;
        }
        return null;
    }

    /// <summary>
    /// Impact points around centre. The aim direction is turned by 90 degrees, with the sign chosen
    /// by whether the artillery unit's right vector points along or against the aim. It is then
    /// passed with the scatter and point count to Player.GetArtilleryTargetPoints. Without
    /// artillery the only point is centre.
    /// </summary>
    private Vector3[] GetArtilleryTargetPoints(Vector3 centre)
    {
        float weaponsOffset = 0;
        int pointCount = 0;
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
        Unit artilleryUnit = player != null ? GetArtilleryInfo(ref pointCount, ref weaponsOffset) : null;
        if (artilleryUnit != null)
        {
            Angle dir = Angle.FromDegrees(GetCommandDirectionForCommandAttackTurn());
                Vec2 unitDir = Vec2.Rotate(Vec2.right, artilleryUnit.ServerYaw.degrees);
                Vec2 targetDir = Vec2.Rotate(Vec2.forward, dir.degrees);
                if (Vec2.Dot(unitDir, targetDir) < 0f)
                {
                    dir += Angle.FromDegrees(90f);
                }
                else
                {
                    dir -= Angle.FromDegrees(90f);
                }
                    return Player.GetArtilleryTargetPoints(centre, dir.degrees, weaponsOffset, pointCount);
        }
        return new Vector3[]{centre};
    }


    /// <summary>
    /// Pings only exist in multiplayer. Arming one clears any armed command first.
    /// </summary>
    internal void SetPingDragMode(DragMode dragMode)
    {
        if (!Multiplayer.instance.IsMultiplayerGame)
            return;
        ClearCommand();
        this.dragMode = dragMode;
    }

    /// <summary>
    /// Hotkeys for the frame. The air support hotkeys form an else-if chain, so at most one of them
    /// arms per frame. The other hotkeys are independent, and a later SetCommand in the same frame
    /// replaces an earlier one. The method ends with pause, control groups, sub-group cycling, chat
    /// and debug input.
    /// </summary>
    void UpdateKeyInput()
    {
        bool controlKey = Input.GetKey( KeyCode.LeftControl ) || Input.GetKey( KeyCode.RightControl );
        bool commandQueueKey = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.Signal))
            SetPingDragMode(DragMode.Ping);
        if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.SignalAttack))
            SetPingDragMode(DragMode.PingAttack);
        if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.SignalDefense))
            SetPingDragMode(DragMode.PingDefense);

        if (MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.IsAvailable && KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.MinorRequest))
            MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.OnMinorAIHelpRequestButtonPressed();
        if (MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.IsAvailable && KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.MajorRequest))
            MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.OnMajorAIHelpRequestButtonPressed();

        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FighterButton) &&
            MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Fighter))
        {
            SetCommand(UnitCommandType.CallFighter);
        }
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TacBomberButton) &&
            MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.TacBomber))
        {
            SetCommand(UnitCommandType.CallTacBomber);
        }
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ReconButton) &&
            MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Recon))
        {
            SetCommand(UnitCommandType.CallRecon);
        }
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.HeavyBomberButton) &&
            MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.HeavyBomber))
        {
            SetCommand(UnitCommandType.CallHeavyBomber);
        }
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ParatrooperPlaneButton) &&
                    MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.ParatrooperPlane))
        {
            SetCommand(UnitCommandType.CallParatroopers);
        }
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ArtilleryButton) &&
                    MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallArtilleryStrike())
        {
            SetCommand(UnitCommandType.CallArtilleryStrike);
        }
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ArtilleryBarrageButton) &&
                    MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallArtilleryBarrage())
        {
            SetCommand(UnitCommandType.CallArtilleryStrike);
        }

        // Quick save and quick load are only available outside challenges and multiplayer.
        if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.QuickSave))
        {
            if (MetaGameSingleton<MetaGame>.instance.currentChallenge == Challenge.None &&
                !Multiplayer.instance.IsMultiplayerGame)
            {
                MonoBehaviourSingleton<GameLogic>.instance.SaveGame(SaveGameSerializer.GetQuickSaveLoadParam());
            }
        }
        else if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.QuickLoad))
        {
            if (MetaGameSingleton<MetaGame>.instance.currentChallenge == Challenge.None &&
                !Multiplayer.instance.IsMultiplayerGame)
            {
                // The save header is read first to check that the mission scene can be loaded, so
                // a missing asset bundle shows an error instead of starting a load.
                string quickSavePath = ((SaveGameSerializer.LoadParamFilename)SaveGameSerializer.GetQuickSaveLoadParam()).filename;
                if(File.Exists(quickSavePath))
                {
                    SaveGameSerializer.SavedGameInfo info = null;
                    using (FileStream fileStream = File.Open(quickSavePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (BinaryReader reader = new BinaryReader(fileStream))
                        {
                            info = SaveGameSerializer.SavedGameInfo.Deserialize(reader);
                        }
                    }
                    // A header that fails to deserialize is reported as an incompatible save.
                    if(info != null)
                    {
                        if(!AssetBundleManager.IsSceneAvailableInAssetBundles(info.mission))
                        {
                            MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("ContentUnavailable");
                        }
                        else
                        {
                            MetaGameSingleton<InGameUI>.instance.DisableCursorUpdate();
                            MetaGameSingleton<MetaGame>.instance.LoadGame(SaveGameSerializer.GetQuickSaveLoadParam());
                        }
                    }
                    else
                    {
                        MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("SaveIncompatiblePopup");
                    }
                }
                else
                {
                    MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("NoQuickSave");
                }
            }
        }

        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.StopButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MoveButton))
        {
            SetCommand(UnitCommandType.MoveToPoint);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RotateButton))
        {
            SetCommand(UnitCommandType.TurnToDir);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackGroundButton))
        {
            SetCommand(UnitCommandType.AttackGround);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackButton))
        {
            SetCommand(UnitCommandType.AttackMoveToPoint);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FocusTargetButton))
        {
            SetCommand(UnitCommandType.AttackUnit);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseLay);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.StandButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseStand);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.BackMoveButton))
        {
            SetCommand(UnitCommandType.BackMoveToPoint);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UnloadPassengersButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadPassengers);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UnloadAllButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadAllUnit);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LoadButton))
        {
            SetCommand(UnitCommandType.LoadUnit);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.OpenHatchButton))
        {
            MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.TipSkillHardcore);
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.OpenHatch);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.CloseHatchButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.CloseHatch);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UnloadToPointButton))
        {
            SetCommand(UnitCommandType.UnloadToPoint);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DetonateTNTButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DetonateTNT);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RAMButton))
        {
            SetCommand(UnitCommandType.AttackUnitWithRAM);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.BanzaiChargeButton))
        {
            SetCommand(UnitCommandType.AttackUnitWithBanzaiCharge);
        }
        // Issues one toggle command per qualifying unit of the local player: ClearFortified when
        // the unit is already fortified, SetFortified when it can be.
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FortifiedButton))
        {
            foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
            {
                if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
                    continue;
                // no mix selection
                Unit.UnitAlignment alignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
                if (alignment == Unit.UnitAlignment.None)
                    continue;
                // toggle command
                if (unit.state.isFortified || unit.state.isFortifiedBunker)
                {
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.ClearFortified);
                }
                else if (unit.CanHaveFortification())
                {
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetFortified);
                }
            }
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DigInButton))
        {
            SetCommand(UnitCommandType.DigIn);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ScatterButton))
        {
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Scatter);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.OffensiveButton))
        {
            // The stuck state of button entry 1 decides which way the toggle goes.
            if (MetaGameSingleton<InGameUI>.instance.buttonsStucked[1])
            {
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetDefensive);
            }
            else
            {
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetOffensive);
            }
            MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.FireAtWillHardcore);
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SmokeGrenadeTank))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseSmokeGrenade);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SmokeGrenadeSoldier))
            SetCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AmmoResupplyButton))
            SetCommand(UnitCommandType.AmmoResupply);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.HealingButton))
            SetCommand(UnitCommandType.Heal);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MedicineHealButton))
            SetCommand(UnitCommandType.MedicineHeal);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MedkitButton))
            SetCommand(UnitCommandType.MedicineHeal);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RepairButton))
            SetCommand(UnitCommandType.Repair);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployFighterButton) && IsNavalDeployerOffCooldown())
            SetCommand(UnitCommandType.DeployFighter);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.BridgeDeployButton))
            SetCommand(UnitCommandType.DeployBridge);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TransferSupplyButton))
            SetCommand(UnitCommandType.TransferSupply);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LaunchTorpedoButton) && IsModuleOffCooldown(InGameUI.CommandButtonType.LaunchTorpedoButton))
            SetCommand(UnitCommandType.LaunchTorpedoes);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FlakBarrageButton) && IsModuleOffCooldown(InGameUI.CommandButtonType.FlakBarrageButton))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.StartFlakBarrage);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SatchelChargeButton))
            SetCommand(UnitCommandType.AttackUnitWithSatchelCharge);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.PanzerfaustButton))
            SetCommand(UnitCommandType.AttackUnitWithPanzersfaust);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.GrenadeATButton))
            SetCommand(UnitCommandType.AttackUnitWithGrenadeAT);
        // Toggles per unit: a unit whose current command is already DeployHeavyGun gets Stop,
        // otherwise the deploy command is armed.
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployHeavyGunButton))
        {
            foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
            {
                if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
                    continue;
                // no mix selection
                Unit.UnitAlignment alignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
                if (alignment == Unit.UnitAlignment.None)
                    continue;

                // toggle command
                if (unit.serverUnit.currentCommand != null && 
                    unit.serverUnit.currentCommand.commandType == UnitCommandType.DeployHeavyGun)
                {
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop);
                }
                else
                {
                    SetCommand(UnitCommandType.DeployHeavyGun);
                }
            }
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UndeployHeavyGunButton))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UndeployHeavyGun);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayTNTButton))
            SetCommand(UnitCommandType.LayTNT);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DisarmMineButton))
            SetCommand(UnitCommandType.DisarmMine);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayMineButton))
            SetCommand(UnitCommandType.LayMine);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayMine2Button))
            SetCommand(UnitCommandType.LayMine);
        // Sea mines are laid at once at the ground point, with shift queuing them.
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SeaMineButton))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayMine, 
                currentTerrainPos, (commandQueueKey) ? CommandFlags.ShiftCommand : CommandFlags.None);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DemolishButton))
            SetCommand(UnitCommandType.Demolish);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FuelResupplyButton))
            SetCommand(UnitCommandType.FuelResupply);
        if ((KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TowButton)) ||
            (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RequestTowButton)))
        {
            // TowButton wins when both hotkeys are down. A stuck button issues the Consider
            // variant at once, otherwise the request command is armed for a target click.
            InGameUI.CommandButtonType cbType = KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TowButton) ?
                InGameUI.CommandButtonType.TowButton : InGameUI.CommandButtonType.RequestTowButton;
            bool consider = MetaGameSingleton<InGameUI>.instance.buttonsStucked[(int)cbType];
            UnitCommandType cType = consider ? UnitCommandType.ConsiderTow : UnitCommandType.RequestTow;
            if (consider)
            {
                CommandFlags flags = (commandQueueKey) ? CommandFlags.ShiftCommand : CommandFlags.None;
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(cType, flags);
            }
            else
            {
                SetCommand(cType);
            }
        }
        if ((KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RescueTowButton)) ||
            (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RequestRescueTowButton)))
        {
            InGameUI.CommandButtonType cbType = KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RescueTowButton) ?
                InGameUI.CommandButtonType.RescueTowButton : InGameUI.CommandButtonType.RequestRescueTowButton;
            bool consider = MetaGameSingleton<InGameUI>.instance.buttonsStucked[(int)cbType];
            UnitCommandType cType = consider ? UnitCommandType.ConsiderRescueTow : UnitCommandType.RequestRescueTow;
            if (consider)
            {
                CommandFlags flags = (commandQueueKey) ? CommandFlags.ShiftCommand : CommandFlags.None;
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(cType, flags);
            }
            else
            {
                SetCommand(cType);
            }
        }
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployBomberButton) && IsNavalDeployerOffCooldown())
            SetCommand(UnitCommandType.DeployBomber);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackWithFirepower2Button))
            SetCommand(UnitCommandType.AttackUnitWithFirepower2);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackWithAPCRButton))
            SetCommand(UnitCommandType.AttackUnitWithAPCR);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackWithImprovedHEButton))
            SetCommand(UnitCommandType.AttackUnitWithImprovedHE);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.GrenadeButton))
            SetCommand(UnitCommandType.AttackUnitWithGrenade);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployTorpedoBomberButton) && IsNavalDeployerOffCooldown())
            SetCommand(UnitCommandType.DeployTorpedoBomber);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FragGrenadesButton))
            SetCommand(UnitCommandType.AttackUnitWithGrenade);
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ReinforceButton))
            SetCommand(UnitCommandType.ReinforceUnit);
        if(KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.EmergencySuppliesButton))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseEmergencySupplies);
        if(KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MedkitButton))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseMedkit);
        if(KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RepairkitButton))
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseRepairkit);
        // Factory hotkeys 01 to 12 buy the slot at the same offset, 0 to 11, when the button
        // exists and is not cooling down.
        for (InGameUI.CommandButtonType ct = InGameUI.CommandButtonType.FactoryButton01; ct <= InGameUI.CommandButtonType.FactoryButton12; ct++)
        {
            if (KeyboardLayoutSchemes.GetHotkeyDown(ct))
            {
                InGameUI.CommandButton btn = MetaGameSingleton<InGameUI>.instance.GetButton(ct);
                if (btn != null && btn.cooldown.enabled == false)
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.BuyUnit,
                        (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer, ct - InGameUI.CommandButtonType.FactoryButton01);
            }
        }
        
        if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FactoryCancelButton))
            SetCommand(UnitCommandType.CancelBuying);
        else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FactoryConfirmButton))
            SetCommand(UnitCommandType.ConfirmBuying);
      
        UpdatePauseInput();

        // Number keys select control groups: 1 to 9 map to groups 0 to 8, and 0 maps to group 9.
        // Only the first key found down is used.
        for (KeyCode test = KeyCode.Alpha0; test <= KeyCode.Alpha9; ++test)
        {
            if (Input.GetKeyDown(test))
            {
                int value = (int)test - (int)KeyCode.Alpha0 - 1;
                if (value < 0) value = 9;
                MonoBehaviourSingleton<ControlGroupUI>.instance.SelectUnitGroup((ControlGroupID)value);
                break;
            }
        }

        // D-pad down is edge-triggered: one sub-group step per press, then locked until the axis
        // returns to 0.
        float DPadY = Input.GetAxis("DPadY");
        if (lockDPad)
        {
            if (DPadY == 0f)
                lockDPad = false;
        }
        else if (DPadY < 0)
        {
            lockDPad = true;
            MonoBehaviourSingleton<InfoPanelUI>.instance.SelectNextSubGroup();
        }

        if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.SubselectGeneral))
        {
            if (commandQueueKey)
            {
                MonoBehaviourSingleton<InfoPanelUI>.instance.SelectPrevSubGroup();
            }
            else
            {
                MonoBehaviourSingleton<InfoPanelUI>.instance.SelectNextSubGroup();
            }
        }
        // Enter opens chat only when chat is enabled, the UI canvas is on and another player is
        // connected. Shift, or Alt in controller mode, picks team chat.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Joystick1Button6))
        {
            if (MetaGameSingleton<MetaGame>.instance.chatEnabled && MetaGameSingleton<InGameUI>.instance.canvas.enabled && Multiplayer.instance.IsAnotherPlayerConnected)
            { 
                bool teamChatKeyPressed = MonoBehaviourSingleton<Controller>.instance.isControllerMode ? altKeyPressed : commandQueueKey;
                MonoBehaviourChatUISingleton<InGameChatUI>.instance.SetChatMode(teamChatKeyPressed ? ChatType.Team : ChatType.Global);
            }
        }
        if (controlKey && Input.GetKeyDown(KeyCode.W))
        {
            MetaGameSingleton<InGameUI>.instance.SelectNextHideState();
        }

        UpdateDebugInput();
    }

    void UpdateDebugInput()
    {
    }

    /// <summary>
    /// True when any selected unit has a naval deployer that is neither firing nor reloading.
    /// </summary>
    private bool IsNavalDeployerOffCooldown()
    {
        ClientWeapon navalDeployer = null;
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            navalDeployer = unit.GetWeapon(GunnerType.NavalDeployer);
            if (navalDeployer != null && navalDeployer.state.shotProgress == 0f && navalDeployer.state.reloadProgress == 0f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// False when any checked module weapon of a selected ship is mid-shot or reloading. True when
    /// none is.
    /// </summary>
    private bool IsModuleOffCooldown(InGameUI.CommandButtonType cmdBtnType)
    {
        ClientWeapon weapon = null;
        bool offCooldown = true;
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
        {
            if (!unit.IsModule() || unit.ownerUnit == null || !unit.ownerUnit.isSelected)
                continue;
            if (cmdBtnType == InGameUI.CommandButtonType.FlakBarrageButton)
                weapon = unit.GetWeapon(WeaponType.ManualFlak);
            else if (cmdBtnType == InGameUI.CommandButtonType.LaunchTorpedoButton)
                weapon = unit.GetPrimaryWeapon();
            if (weapon != null)
            {
                if (weapon.state.shotProgress != 0f || weapon.state.reloadProgress != 0f)
                    offCooldown = false;
            }
        }
        return offCooldown;
    }

    /// <summary>
    /// Escape acts in this order: resume from the menu, cancel an armed command or drag, or open
    /// the menu. Cancelling while the right button is held locks that button, so its release does
    /// not issue a move.
    /// </summary>
    void UpdatePauseInput()
    {
        if(Input.GetKeyDown(KeyCode.Escape))
        {
            MetaGameSingleton<InGameUI>.instance.ShowUI(true);
            if(MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
            {
                MonoBehaviourSingleton<InGameMenuUI>.instance.ResumeButtonEvent();
            }
            else if (dragMode != DragMode.None || selectedCommand != UnitCommandType.Stop)
            {
                selectedCommand = UnitCommandType.Stop;
                ClearCommand();
                if (Input.GetMouseButton(1))
                    isRightButtonLocked = true;
            }
            else
            {
                MetaGameSingleton<InGameUI>.instance.OpenIngameMenu();
            }
        }

        if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive)
            return;

        // Pause only works when no other player is connected and only during gameplay. Pausing
        // also makes ClientUpdate skip its next frame.
        bool pauseGame = !Multiplayer.instance.IsAnotherPlayerConnected && (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.PauseMode) || Input.GetKeyDown(KeyCode.Joystick1Button6));
        if (pauseGame && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.GamePlay)
        {
            if (MetaGameSingleton<MetaGame>.instance.isPaused)
            {
                MetaGameSingleton<MetaGame>.instance.ResumeGame();
            }
            else
            {
                MetaGameSingleton<MetaGame>.instance.PauseGame();
                skipNextUpdateBecauseOfUIEvent = true;
            }
        }
    }

    /// <summary>
    /// Sends a ping under two limits. A second ping within 0.5 seconds is dropped and disarms the
    /// mode. At most five pings go out in each 2 second window.
    /// </summary>
    internal void SendMinimapWarning(MinimapWarningType type)
    {
        bool isMiniMapHit = MetaGameSingleton<InGameUI>.instance.CheckMinimapHit();

        // disallow spamming (can have one warning per 0.5s)
        if (Time.unscaledTime - lastPingTime < 0.5f)
        {
            ClearCommand();
            return;
        }
        lastPingTime = Time.unscaledTime;

        // reset warning ability when enough time has passed since last warning
        if (Time.unscaledTime - minimapPingTime > 2.0f)
        {
            minimapPingTime = Time.unscaledTime;
            minimapPingCounter = 0;
        }

        if (minimapPingCounter < 5) // allow max 5 warnings per 2 seconds
        {
            Vector3 pos;
            if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
                pos = MonoBehaviourSingleton<CameraControl>.instance.position;
            else
            if (isMiniMapHit)
                pos = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
            else
                pos = currentTerrainPos;

            Multiplayer.instance.SendMinimapWarningMessage(type, pos, MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
            // Locking the left button keeps the rest of this click from selecting units or issuing
            // commands.
            isLeftButtonLocked = true;
            ClearCommand();
        }
        else if (minimapPingCounter == 5)
        {
            minimapPingTime = Time.unscaledTime + 10f; // delay next opportunity to warn for 10s
        }

        // Trace: pings 1 to 5 in a window are sent with the counter at 0 to 4. The sixth, at
        // counter 5, is not sent and moves minimapPingTime 10 seconds ahead, so the window only
        // resets more than 12 seconds after that call. Until then the counter keeps growing and
        // nothing is sent.
        ++minimapPingCounter;
    }

    /// <summary>
    /// The list is allocated on first use and then emptied. PlayerId must be below 8 to index the
    /// array.
    /// </summary>
    internal void ResetArtilleryUnits(PlayerId player)
    {
        if(artilleryUnits[(int)player] == null)
        {
            artilleryUnits[(int)player] = new List<Unit>();
        }
        artilleryUnits[(int)player].Clear();
    }

    internal void OnAddArtilleryUnitEvent(PlayerId player, Unit unit)
    {
        if (artilleryUnits[(int)player] == null)
        {
            artilleryUnits[(int)player] = new List<Unit>();
        }
        artilleryUnits[(int)player].Add(unit);
    }

    /// <summary>
    /// Shows the results menu with the new star count written into the mission progress only during
    /// Show, then writes the old count back. This method therefore leaves the stored progress
    /// unchanged.
    /// </summary>
    internal void Victory()
    {
        int oldStar = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star;
        MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star = MonoBehaviourSingleton<MissionHelper>.instance.GetCurrentVictoryStarNumber();
        bool easyModeProgress = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected;

        MonoBehaviourSingleton<ResultsMenuUI>.instance.Show(MetaGame.GameState.Victory, easyModeProgress);

        MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star = oldStar;
    }
}
