/*
 * Keeps the command buttons' toggle, visibility, graphics and flashing in step with stored state,
 * and picks the mouse cursor shape each time UpdateCursor runs. The cursor choice reads the
 * hovered unit from GameInput.targetUnit and the selection from GameLogic.selectedClientUnits. The
 * many Can… predicates test those two sources for possible actions: loading into the target,
 * towing it, healing, repairing, ammo or fuel resupply, and digging in. UpdateCursor walks a fixed
 * priority order, and the first rule that matches sets the cursor. The order is ping drags, then
 * blocking UI or game states, camera drags, screen edges, drags that call or deploy, restricted
 * surfaces and towing blocks, and last the selected command or the hovered unit.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = System.Random;

public partial class InGameUI : MetaGameSingleton<InGameUI> {
    /// <summary>
    /// Runs over every button, even unchanged ones. Visual updates are pushed to the Unity toggle
    /// only when the visibility, stuck flag, type or prototype differs from what was last applied.
    /// Flashing runs on every call so the fade keeps animating.
    /// </summary>
    private void ApplyNewStates() {
        for (int i = 0; i < buttons.Length; i++) {
            InGameUI.CommandButton commandButton = buttons[i];
            // The stuck flag is looked up by the button's type cast to int, so buttonsStucked
            // needs an entry for every type value used by a button.
            commandButton.stuck               = buttonsStucked[(int) commandButton.type];

            // currentType and currentPrototype record what was last applied. Comparing them to
            // type and prototype catches a button that was reassigned while its visibility and
            // toggle state stayed the same.
            if (commandButton.visible != commandButton.button.gameObject.activeSelf ||
                commandButton.stuck   != commandButton.button.isOn ||
                commandButton.currentType != commandButton.type || commandButton.currentPrototype != commandButton.prototype) {

                commandButton.button.isOn = commandButton.stuck;
                commandButton.button.gameObject.SetActive(commandButton.visible);
                commandButton.currentType      = commandButton.type;
                commandButton.currentPrototype = commandButton.prototype;

                // Hides the tooltip only when the button it belongs to has just been hidden, so no
                // tooltip is left showing for a button that is gone.
                if (!commandButton.visible && commandButton.button == selectedTooltip) {
                    tooltipPanel.gameObject.SetActive(false);
                }

                // image.enabled records which graphic set the button uses. A swap happens only
                // when that flag disagrees with whether the button is a factory button, so the
                // swap is not repeated on each state change.
                if (commandButton.image) {

                    // Factory buttons use the separate image as the toggle's target graphic with
                    // imageDefault as the checked graphic. Other buttons hide that image and use
                    // imageDefault and imagePressed.
                    if (IsFactoryButton(commandButton.type)) {
                        if (!commandButton.image.enabled) {
                            commandButton.button.gameObject.SetActive(false);
                            commandButton.image.enabled = true;
                            commandButton.button.targetGraphic = commandButton.image;
                            commandButton.button.graphic  = commandButton.imageDefault;
                            commandButton.button.gameObject.SetActive(true);
                        }
                    }
                    else if (commandButton.image.enabled) {
                        commandButton.button.gameObject.SetActive(false);
                        commandButton.image.enabled = false;
                        commandButton.button.targetGraphic = commandButton.imageDefault;
                        commandButton.button.graphic  = commandButton.imagePressed;
                        commandButton.button.gameObject.SetActive(true);
                    }
                }


            }

            if (commandButton.visible && commandButton.flash) {
                // sin(t·π/0.5) equals sin(2πt), so one cycle takes one second, and (x+1)/2 maps it
                // into 0..1. At t=0.25 s alpha is 1, and at t=0.75 s it is 0. Unscaled time keeps
                // the flash running when Time.timeScale is 0.
                float alpha = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1.0f) / 2.0f;
                Image image = commandButton.button.image;
                Color color    = image.color;
                color.a     = alpha;
                image.color = color;
            }
        }
    }

    /// <summary>
    /// Places a confirmation decal at the ground position given (converted to Kite.Vec2), using
    /// cutsceneBarsAnimDuration as its duration, then shrinks it to zero over half a second.
    /// </summary>
    internal void CreateConfirmation(Vector3 pos) {
        Decal2 confirmationMarker =
            MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(confirmationMaterial, (Kite.Vec2)pos, 0,
                                                                              cutsceneBarsAnimDuration, false, 5, true,
                                                                              true, true);
        confirmationMarker.ScaleTo(Vector2.zero, 0.5f);
    }

    /// <summary>
    /// Capacity is crew + prototype passengers + skill extra passengers + skill extra operator. For
    /// example, crew 2, passengers 4, extra 2 and SupportGunner 1 give 9, so with 9 already stored
    /// this returns false. Below capacity, the unit's canStoreUnits flag decides.
    /// </summary>
    internal bool CanStoreUnit(Unit unit) {
        if (unit.state.storedCrewMember >= unit.GetCrewNumber() + unit.prototype.passengerNumber + GetExtraPassengerNumber(unit) +
            GetExtraOperatorNumber(unit)) {
            return false;
        }
        return unit.state.canStoreUnits;
    }

    /// <summary>
    /// Extra passenger slots count only when the owning player has TravelOnVehicles for this
    /// prototype's subtype.
    /// </summary>
    private int GetExtraPassengerNumber(Unit unit) {
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.TravelOnVehicles,
            unit.prototype.subtype)) {
            return unit.prototype.extraPassengerNumber;
        }

        return 0;
    }

    /// <summary>
    /// A deployed heavy gun with no crew gets no extra operator, even with the skill. Any other
    /// unit gets exactly one extra slot when its player has SupportGunner.
    /// </summary>
    private int GetExtraOperatorNumber(Unit unit) {
        if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && unit.GetCrewNumber() == 0) {
            return 0;
        }

        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SupportGunner)) {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Decides whether crewMember may enter unit. Infantry go through the crew rules below, and any
    /// other type is passed to the server-side cargo manager. The method is static so cursor checks
    /// can call it for each selected unit.
    /// </summary>
    internal static bool CanStoreThisUnit(Unit unit, Unit crewMember) {
        if (crewMember.prototype.type == UnitType.Infantry) {
            if (!unit.state.canStoreUnits) {
                return false;
            }

            // A deployed heavy gun holds its crew count plus one with SupportGunner. It refuses
            // entry once exactly that many are stored, and it refuses infantry whose heavyGun
            // resource is non-zero.
            if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun) {
                int operatorNumber = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SupportGunner) ? unit.GetCrewNumber() + 1 : unit.GetCrewNumber();
                bool isStoredFull = unit.state.storedCrewMember == operatorNumber;
                if (isStoredFull || crewMember.prototype.type != UnitType.Infantry || crewMember.state.resources.heavyGun != 0) {
                    return false;
                }
            }

            Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
            // Alignment is measured against the local player. A target the local player owns that
            // has any crew or passenger slot is accepted at once, skipping the crew manager,
            // ownership, towing and crew type tests below.
            if (unitAlignment == Unit.UnitAlignment.Own && unit.GetCrewNumber() + unit.prototype.passengerNumber > 0) {
                return true;
            }

            if (!unit.serverUnit.crewManager.CanStoreUnit(true)) {
                return false;
            }

            // A unit already holding crew accepts only members of the same player as itself.
            if (unit.state.storedCrewMember > 0 && unit.state.player != crewMember.state.player) {
                return false;
            }

            // A unit being towed or rescue-towed refuses members whose player differs from the
            // towing master unit's player.
            if (unit.IsBeingTowedOrRescueTowed() && unit.HasMasterUnit() &&
                unit.state.masterUnit.state.player != crewMember.state.player) {
                return false;
            }

            // When the prototype names a crew type, only members of that unit type may board.
            if (unit.prototype.crewType != null) {
                UnitPrototype prototype = unit.prototype.crewType;
                if (crewMember.prototype.type != prototype.type) {
                    return false;
                }
            }
        }
        else {
            if (!unit.serverUnit.cargoManager.CanStoreThisUnit(crewMember.serverUnit, false)) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Digging needs four things at the cursor's terrain point. The terrain must be Field. The
    /// block map must be free of the listed flags over the foxhole prototype's unitSize. No
    /// deployable unit may block that spot. The hovered unit must be absent or infantry.
    /// </summary>
    internal bool CanDig() {
        Kite.Vec2 terrainPos = (Kite.Vec2)MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
        float blockSize = DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize;
        bool validSurface = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType((Vector3)terrainPos) == SurfaceTypes.TerrainType.Field;
        bool freeBlock = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree(
            terrainPos, blockSize, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle |
                                   BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater |
                                   BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Ice);
        bool freeDeployableUnit =
            MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.IsBlockFree(null, terrainPos,
                                                                                              blockSize);
        bool freeUnit = null == MonoBehaviourSingleton<GameInput>.instance.targetUnit ||
                        UnitType.Infantry == MonoBehaviourSingleton<GameInput>.instance.targetUnit.GetUnitType();

        return freeDeployableUnit && freeBlock && validSurface && freeUnit;
    }

    /// <summary>
    /// DenyEmpty makes "no target" count as failure. DenyBlock makes a watercraft or critically
    /// damaged target fail outright instead of only setting the block output.
    /// </summary>
    [Flags]
    internal enum StorageOptions {
        DenyEmpty = 0x1,
        DenyBlock = 0x2
    }

    /// <summary>
    /// Returns whether any selected unit could enter the hovered unit. block is true when the
    /// target is a watercraft or critically damaged. Without DenyBlock such a target can still
    /// return true with block set, and the hover branch of UpdateCursor turns that into a Block
    /// cursor.
    /// </summary>
    internal static bool CanTargetUnitStoreAnySelectedUnit(StorageOptions options, out bool block) {
        block = false;
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

        // The Unity null check also treats destroyed objects as absent. With no target the result
        // depends only on DenyEmpty, and block stays false.
        if (!targetUnit) {
            return !Utils.HasFlag(options, StorageOptions.DenyEmpty);
        }

        if (targetUnit.isDead)
            return false;

        if (targetUnit.IsWatercraft()) {
            block = true;
            if (Utils.HasFlag(options, StorageOptions.DenyBlock))
                return false;
        }

        if (targetUnit.state.isCriticalDamaged) {
            block = true;
            if (Utils.HasFlag(options, StorageOptions.DenyBlock))
                return false;
        }

        // Null or destroyed entries in the selection are skipped. The first selected unit that
        // CanStoreThisUnit accepts is enough.
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (!unit) {
                continue;
            }

            if (CanStoreThisUnit(targetUnit, unit)) {
                return true;
            }
        }

        return false;
    }
    
    
    /// <summary>
    /// The parameter is used only for the null test, and the towing evaluation itself reads
    /// GameInput.targetUnit. With no target the Tow cursor stays allowed. With a target, the result
    /// is true only when the evaluation finds no live target or ends in the Tow state.
    /// </summary>
    private bool CanTargetUnitTowAnySelectedUnit(Unit targetUnit) {
        if (null == targetUnit) {
            return true;
        }

        CursorState state = CursorState.Default;
        TowingCursorResult result = GetCursorTypeByRescueTowPotential(out state);
        return result == TowingCursorResult.NoTarget || state == CursorState.Tow;
    }

    /// <summary>
    /// NoTarget means nothing live is hovered, and NotTowing means no pair of units has towing
    /// potential. Towing means at least one pair has potential, and the output state then says Tow
    /// or Block.
    /// </summary>
    enum TowingCursorResult {
        NoTarget,
        NotTowing,
        Towing
    }

    /// <summary>
    /// Checks two directions. First it asks whether a selected unit can tow the target. Only if no
    /// such pair has potential does it ask whether the target can tow a selected unit. Whenever
    /// potential is found the state is set to Tow or Block, so a Towing result always carries one
    /// of those two.
    /// </summary>
    private TowingCursorResult GetCursorTypeByRescueTowPotential(out CursorState state) {
        state = CursorState.Default;
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (!targetUnit || targetUnit.isDead)
            return TowingCursorResult.NoTarget;

        bool towingPotential = false;
        
        // Highlighted units are left out, and only units able to tow or rescue-tow are tried as
        // the tower in this direction.
        foreach (Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Where(cu =>
            !cu.isHighlighted && (cu.CanRescueTow() || cu.CanTow()))) {
            if (Unit.CheckTowingOrRescueTowingPotential(selectedUnit, targetUnit)) {
                towingPotential = true;
                // The first pair that passes the full check sets Tow and stops. A pair with
                // potential that fails sets Block, but a later passing pair still replaces it with
                // Tow. For example, if A has potential but fails and B passes, the result is Tow.
                if (Unit.CheckTowingOrRescueTowing(selectedUnit, targetUnit)) {
                    state = CursorState.Tow;
                    break;
                }

                state = CursorState.Block;
            }
        }

        if (!towingPotential) {
            // The reverse direction is tried only when the target itself can tow or rescue-tow.
            if (targetUnit.CanRescueTow() || targetUnit.CanTow()) {
                foreach (Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Where(
                    cu => !cu.isHighlighted)) {
                    if (!selectedUnit) {
                        continue;
                    }

                    if (Unit.CheckTowingOrRescueTowingPotential(targetUnit, selectedUnit)) {
                        towingPotential = true;
                        if (Unit.CheckTowingOrRescueTowing(targetUnit, selectedUnit)) {
                            state = CursorState.Tow;
                            break;
                        }

                        state = CursorState.Block;
                    }
                }
            }
        }

        return towingPotential ? TowingCursorResult.Towing : TowingCursorResult.NotTowing;
    }

    /// <summary>
    /// Only infantry targets qualify. "Wounded" means hp below 1.0. A wounded target needs a
    /// selected unit with MedicineHealManager, while a suffering one accepts Medkit or
    /// MedicineHealManager. A suffering target at full hp can be helped by a Medkit unit, but a
    /// wounded, non-suffering one cannot.
    /// </summary>
    private bool CanTargetUnitBeHealedOrMedicineHealed() {
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (!targetUnit.prototype.IsInfantry())
            return false;

        bool suffering = targetUnit.state.isSuffering;
        bool wounded = targetUnit.state.hp < 1.0f;
        if (!targetUnit || (!suffering && !wounded)) {
            return false;
        }

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (!unit || unit.state.isDead) {
                continue;
            }

            if (wounded && unit.HasGunner(GunnerType.MedicineHealManager)) {
                return true;
            }

            if (suffering && (unit.HasGunner(GunnerType.Medkit) || unit.HasGunner(GunnerType.MedicineHealManager))) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Needs a target that NeedRepair reports true for, and any live selected unit carrying a
    /// Repairkit or RepairManager gunner. Callers check the alignment separately.
    /// </summary>
    private bool CanTargetUnitRepaired() {
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (!targetUnit || !targetUnit.NeedRepair()) {
            return false;
        }

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (!unit || unit.state.isDead) {
                continue;
            }

            if (unit.HasGunner(GunnerType.Repairkit) || unit.HasGunner(GunnerType.RepairManager)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With no target (None) resupply is always allowed, so the cursor shows Resupply over open
    /// ground. Own targets may receive or give supplies, Allied targets may only receive, and Enemy
    /// targets are refused.
    /// </summary>
    private bool CanResupply(Unit.UnitAlignment targetAlign) {
        if (targetAlign == Unit.UnitAlignment.None) return true;
        if (targetAlign == Unit.UnitAlignment.Own) return CanTargetUnitBeResupplied() || CanTargetUnitResupply();
        if (targetAlign == Unit.UnitAlignment.Allied) return CanTargetUnitBeResupplied();
        return false;
    }

    /// <summary>
    /// The target must need ammo, and some live selected unit must be an AmmoSupplyManager. An
    /// infantry supply depot counts as a supplier only when the target is infantry.
    /// </summary>
    private bool CanTargetUnitBeResupplied() {
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (targetUnit.GetRequiredAmmoSupply() <= 0) {
            return false;
        }

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (!unit || unit.state.isDead) {
                continue;
            }

            if (unit.HasGunner(GunnerType.AmmoSupplyManager)) {
                if (targetUnit.prototype.type != UnitType.Infantry && unit.IsInfantrySupplyDepot()) {
                    continue;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reverse direction: the target is the supplier. Abandoned selected units are skipped, and
    /// non-infantry units cannot draw from a target that is an infantry supply depot.
    /// </summary>
    private bool CanTargetUnitResupply() {
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (!targetUnit.HasGunner(GunnerType.AmmoSupplyManager)) {
            return false;
        }

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (!unit || unit.state.isDead || unit.IsAbandoned()) {
                continue;
            }

            if (unit.prototype.type != UnitType.Infantry && targetUnit.IsInfantrySupplyDepot()) {
                continue;
            }

            if (unit.GetRequiredAmmoSupply() > 0) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same alignment rules as CanResupply, applied to fuel.
    /// </summary>
    private bool CanFuelResupply(Unit.UnitAlignment targetAlign) {
        if (targetAlign == Unit.UnitAlignment.None) return true;
        if (targetAlign == Unit.UnitAlignment.Own) return CanTargetUnitBeFuelResupplied() || CanTargetUnitFuelResupply();
        if (targetAlign == Unit.UnitAlignment.Allied) return CanTargetUnitBeFuelResupplied();
        return false;
    }

    /// <summary>
    /// The target is skipped in the selection, so a selected supplier cannot count as fuelling
    /// itself. The ammo check above has no such exclusion.
    /// </summary>
    private bool CanTargetUnitBeFuelResupplied() {
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (targetUnit.GetRequiredFuelSupply() <= 0) {
            return false;
        }

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (unit == targetUnit) {
                continue;
            }

            if (!unit || unit.state.isDead) {
                continue;
            }

            if (unit.HasGunner(GunnerType.FuelSupplyManager)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reverse direction for fuel: the target must be a FuelSupplyManager and some other live
    /// selected unit must need fuel.
    /// </summary>
    private bool CanTargetUnitFuelResupply() {
        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (!targetUnit.HasGunner(GunnerType.FuelSupplyManager)) {
            return false;
        }

        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
            if (unit == targetUnit) {
                continue;
            }

            if (!unit || unit.state.isDead) {
                continue;
            }

            if (unit.GetRequiredFuelSupply() > 0) {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Every branch that sets a cursor returns at once, so the order of the checks is the priority
    /// order. Only the final command and hover branches reach UpdateControllerCursorPulse at the
    /// end.
    /// </summary>
    private void UpdateCursor() {
        if (MonoBehaviourSingleton<GameInput>.instance.IsDragModePing()) {
            // For help-request pings, the team-request destination is looked up at a world
            // position. That position is the camera position in minimap mode, the point under the
            // mouse when it is over the minimap, and the terrain hit otherwise.
            if (MonoBehaviourSingleton<GameInput>.instance.IsDragModeHelpRequest()) {
                // When the restricting-surface check reports a hit, this method sets no cursor
                // itself.
                if (!CheckTeamRequestRestrictingSurfaceHit()) {
                    Vector3           pos;
                    SkirmishAI.CapturableInfo spHelpRequestDestinationInfo;
                    if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode) {
                        pos = (Vector3)MonoBehaviourSingleton<CameraControl>.instance.position;
                    }
                    else if (CheckMinimapHit()) {
                        pos = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
                    }
                    else {
                        pos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
                    }

                    // The switch has no default, so any other TeamRequestAction leaves the cursor
                    // as it was.
                    switch (MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.SkirmishAI
                                                                        .GetTeamRequestDestinationByPosition(pos,
                                                                             out spHelpRequestDestinationInfo)) {
                        case TeamRequestAction.None:
                            SetCursor(CursorState.Attack);
                            break;
                        case TeamRequestAction.DefendLocation: {
                            SetCursor(CursorState.DefendCoopAction);
                            break;
                        }
                        case TeamRequestAction.AttackAtLocation: {
                            SetCursor(CursorState.AttackCoopAction);
                            break;
                        }
                        case TeamRequestAction.CaptureLocation: {
                            SetCursor(CursorState.CaptureCoopAction);
                            break;
                        }
                    }
                }
            }
            else {
                SetCursor(CursorState.Attack);
            }

            return;
        }

        // Pointer over UI or the minimap, any game state other than GamePlay, an open results
        // menu, an existing LoadingUI instance, a tutorial popup or a cutscene all force the
        // default cursor.
        if (CheckUIHit() || CheckHit(minimapPanel) ||
            MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay ||
            MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive || MonoBehaviourSingleton<LoadingUI>.instance ||
            MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive
            || MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode) {
            SetCursor(CursorState.Default);
            return;
        }

        Vector3 inputPosition = MonoBehaviourSingleton<GameInput>.instance.GetInputPosition();
        // Camera drags come before the screen-edge checks, so panning or rotating near an edge
        // still shows the drag cursor.
        if (MonoBehaviourSingleton<GameInput>.instance.isDraggingPosition) {
            SetCursor(CursorState.CameraPan);
            return;
        }

        if (MonoBehaviourSingleton<GameInput>.instance.isDraggingRotation) {
            SetCursor(CursorState.CameraRotate);
            return;
        }

        // The edge band is 5 pixels wide, and y below 5 maps to the Down cursors. Corners are
        // tested before single edges. For example, input (3, Screen.height − 2) gives
        // ScreenSideUpLeft, not ScreenSideLeft.
        if (inputPosition.x < 5 && inputPosition.y < 5) {
            SetCursor(CursorState.ScreenSideDownLeft);
            return;
        }

        if (inputPosition.x < 5 && inputPosition.y >= Screen.height - 5) {
            SetCursor(CursorState.ScreenSideUpLeft);
            return;
        }

        if (inputPosition.x >= Screen.width - 5 && inputPosition.y < 5) {
            SetCursor(CursorState.ScreenSideDownRight);
            return;
        }

        if (inputPosition.x >= Screen.width - 5 && inputPosition.y >= Screen.height - 5) {
            SetCursor(CursorState.ScreenSideUpRight);
            return;
        }

        if (inputPosition.x < 5) {
            SetCursor(CursorState.ScreenSideLeft);
            return;
        }

        if (inputPosition.x >= Screen.width - 5) {
            SetCursor(CursorState.ScreenSideRight);
            return;
        }

        if (inputPosition.y < 5) {
            SetCursor(CursorState.ScreenSideDown);
            return;
        }

        if (inputPosition.y >= Screen.height - 5) {
            SetCursor(CursorState.ScreenSideUp);
            return;
        }

        // During command drags, call and deploy commands show Paint or Block depending on whether
        // the map edge was hit now or where the drag started. The call commands are also blocked
        // when the cave interior is hit. Other commands fall through to the later checks.
        if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command ||
            MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurn ||
            MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir ||
            MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandTurn ||
            MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandMoveTurn) {
            switch (MonoBehaviourSingleton<GameInput>.instance.selectedCommand) {
                case UnitCommandType.CallFighter:
                case UnitCommandType.CallTacBomber:
                case UnitCommandType.CallRecon:
                case UnitCommandType.CallHeavyBomber:
                case UnitCommandType.CallParatroopers:
                case UnitCommandType.CallArtilleryStrike: {
                    SetCursor(!MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit &&
                              !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit &&
                              !MonoBehaviourSingleton<GameInput>.instance.mapEdgeHitAtStart
                                  ? CursorState.Paint
                                  : CursorState.Block);
                    return;
                }
                case UnitCommandType.DeployHeavyGun:
                case UnitCommandType.DeployFighter:
                case UnitCommandType.DeployTorpedoBomber: {
                    SetCursor(!MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit &&
                              !MonoBehaviourSingleton<GameInput>.instance.mapEdgeHitAtStart
                                  ? CursorState.Paint
                                  : CursorState.Block);
                    return;
                }
                // DeployBomber uses the DeployBridge cursor where the others use Paint.
                case UnitCommandType.DeployBomber: {
                    SetCursor((!MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit &&
                               !MonoBehaviourSingleton<GameInput>.instance.mapEdgeHitAtStart
                                  ? CursorState.DeployBridge
                                  : CursorState.Block));
                    return;
                }
            }
        }

        // The surface check is skipped only for a Command drag with AttackGround or
        // LaunchTorpedoes. It runs when nothing is hovered, or when amphibians or watercraft are
        // selected and docking has to be checked. A hit ends the method here.
        if (MonoBehaviourSingleton<GameInput>.instance.dragMode != GameInput.DragMode.Command ||
            MonoBehaviourSingleton<GameInput>.instance.selectedCommand != UnitCommandType.AttackGround &&
            MonoBehaviourSingleton<GameInput>.instance.selectedCommand != UnitCommandType.LaunchTorpedoes) {
            // Cleared before the check, so it stays set only when this call's surface check sets
            // it again.
            needWatercraftLandingGhosts = false;
            bool shouldCheckDock = selectedAmphibianCount > 0 || selectedWatercraftCount > 0;
            bool roughnessCondition = !MonoBehaviourSingleton<GameInput>.instance.targetUnit || shouldCheckDock;
            if (roughnessCondition && MonoBehaviourSingleton<GameInput>.instance.rayCastSuccess &&
                CheckMapEdgeOrRestrictingSurfaceHit(shouldCheckDock, BlockMap.EBlockFlag.None)) {
                return;
            }
        }

        // When every target unit is being towed or rescue-towed, no command is possible, so Block
        // is shown.
        if (MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed()) {
            SetCursor(CursorState.Block);
            return;
        }

        Unit                    targetUnit  = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        // Alignment stays None when nothing is hovered. The resupply predicates treat None as
        // allowed.
        Unit.UnitAlignment      targetAlign = Unit.UnitAlignment.None;
        if (MonoBehaviourSingleton<GameInput>.instance.targetUnit) {
            targetAlign = targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
        }

        if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command) {
            switch (MonoBehaviourSingleton<GameInput>.instance.selectedCommand) {
                case UnitCommandType.AttackMoveToPoint:
                case UnitCommandType.AttackMoveToPointWithDir:
                case UnitCommandType.AttackUnitWithAPCR:
                case UnitCommandType.AttackUnitWithImprovedHE:
                case UnitCommandType.AttackUnitWithGrenade:
                case UnitCommandType.AttackUnitWithPanzersfaust:
                case UnitCommandType.AttackUnitWithGrenadeAT:
                case UnitCommandType.AttackGroundWithSmokeGrenade:
                case UnitCommandType.AttackGround:
                case UnitCommandType.AttackUnitWithRAM:
                case UnitCommandType.AttackGroundWithGrenade:
                case UnitCommandType.AttackGroundWithPanzerfaust:
                case UnitCommandType.AttackGroundWithGrenadeAT:
                case UnitCommandType.Demolish:
                case UnitCommandType.LayTNT:
                case UnitCommandType.LayMine:
                case UnitCommandType.DisarmMine:
                case UnitCommandType.AttackUnitWithSatchelCharge:
                case UnitCommandType.AttackGroundWithSatchelCharge:
                case UnitCommandType.UndeployHeavyGun:
                case UnitCommandType.AttackUnitWithBanzaiCharge:
                case UnitCommandType.AttackMoveWithBanzaiCharge:
                case UnitCommandType.AttackUnitWithFirepower2: {
                    SetCursor(CursorState.Attack);
                } break;
                // Shows FocusTarget when any selected unit is a warship that is not an aircraft
                // carrier. Unlike the hover branch, the target's own type is not checked here.
                case UnitCommandType.AttackUnit: {
                    bool unitIsWarship = false;
                    foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
                        if (unit.IsWarship() && !Utils.HasFlag(unit.prototype.watercraftType, WatercraftType.AircraftCarrier)) {
                            unitIsWarship = true;
                        }
                    }

                    if (unitIsWarship) {
                        SetCursor(CursorState.FocusTarget);
                    }
                    else {
                        SetCursor(CursorState.Attack);
                    }
                } break;
                case UnitCommandType.DigIn: {
                    SetCursor(CanDig() ? CursorState.Paint : CursorState.Block);
                } break;
                case UnitCommandType.MoveToPoint:
                case UnitCommandType.BackMoveToPoint:
                    {
                    SetCursor(CursorState.Move);
                } break;
                case UnitCommandType.Heal:
                case UnitCommandType.MedicineHeal: {
                    SetCursor(CursorState.Heal);
                } break;
                case UnitCommandType.Repair: {
                    // Repair is allowed over empty ground, or over a non-enemy target that needs
                    // repair when a selected unit can repair.
                    bool availableCondition =
                        null == targetUnit || (targetAlign != Unit.UnitAlignment.Enemy && CanTargetUnitRepaired());
                    SetCursor(availableCondition ? CursorState.Repair : CursorState.Block);
                } break;
                case UnitCommandType.ReinforceUnit: {
                    SetCursor(CanReinforce(targetUnit) ? CursorState.Reinforce : CursorState.Block);
                } break;
                case UnitCommandType.DeployBridge: {
                    SetCursor(CursorState.DeployBridge);
                } break;
                case UnitCommandType.AmmoResupply: {
                    SetCursor(CanResupply(targetAlign) ? CursorState.Resupply : CursorState.Block);
                } break;
                case UnitCommandType.FuelResupply: {
                    SetCursor(CanFuelResupply(targetAlign) ? CursorState.FuelResupply : CursorState.Block);
                } break;
                case UnitCommandType.TransferSupply: {
                    // Transfer is allowed over empty ground, or onto a Supply-subtype target whose
                    // fuel or ammo is below 1.0. It shares the FuelResupply cursor.
                    bool transferAllowed = null == targetUnit || targetUnit.prototype.subtype == Subtype.Supply && (
                                               targetUnit.state.resources.supply.fuel < 1.0f ||
                                               targetUnit.state.resources.supply.ammo < 1.0f);
                    SetCursor(transferAllowed ? CursorState.FuelResupply : CursorState.Block);
                    break;
                }
                case UnitCommandType.TurnToDir: {
                    SetCursor(CursorState.Move);
                } break;
                // This case sets no cursor. When the arrow list is empty it creates the primary
                // direction arrow decal once and resets the ghost formation mode. Every call then
                // moves all arrows to selectedUnit's position.
                case UnitCommandType.MoveToPointWithDir: {
                    if (directionArrows.Count == 0) {
                        ghostFormationMode = MovementGroup.FormationMode.None;
                        primaryDirectionArrow =
                            MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(directionArrowMaterial,
                                                                                        Kite.Vec2.zero, Kite.Angle.FromDegrees(-90.0f),
                                                                                        2.5f, false, 120.0f, false, true,
                                                                                        true);
                        DirectionArrow primaryArrow = new DirectionArrow(primaryDirectionArrow);
                        directionArrows.Add(primaryArrow);
                    }

                    foreach (DirectionArrow directionArrow in directionArrows) {
                        directionArrow.marker.position = (Kite.Vec2)selectedUnit.transform.position;
                    }
                } break;
                case UnitCommandType.LoadUnit: {
                    bool block = false;
                    // DenyBlock without DenyEmpty means empty ground shows Load, while a
                    // watercraft or critically damaged target shows Block.
                    if (CanTargetUnitStoreAnySelectedUnit(StorageOptions.DenyBlock, out block)) {
                        SetCursor(CursorState.Load);
                    } else {
                        SetCursor(CursorState.Block);
                    }
                } break;
                case UnitCommandType.UnloadToPoint: {
                    SetCursor(CursorState.UnloadToPoint);
                } break;
                case UnitCommandType.RequestTow:
                case UnitCommandType.RequestRescueTow: {
                    SetCursor(CanTargetUnitTowAnySelectedUnit(targetUnit) ? CursorState.Tow : CursorState.Block);
                } break;
                default: {
                    SetCursor(CursorState.Default);
                } break;
            }
        }
        else {
            // The hover priority is: enemy, heal, repair, load, own-unit ammo exchange, towing,
            // resupply, fuel, repairable bridge, selected own unit, allied unit, then default. An
            // earlier match hides any later one.
            if (targetUnit) {
                CursorState stateByTowing = CursorState.Default;

                if (targetAlign == Unit.UnitAlignment.Enemy) {
                    bool unitIsWarship = false;
                    foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
                        if (unit.IsWarship() && !Utils.HasFlag(unit.prototype.watercraftType, WatercraftType.AircraftCarrier)) {
                            unitIsWarship = true;
                        }
                    }

                    // FocusTarget needs both a warship target and a selected warship that is not
                    // an aircraft carrier. Any other enemy shows Enemy.
                    if (targetUnit.IsWarship() && unitIsWarship) {
                        SetCursor(CursorState.FocusTarget);
                    } else {
                        SetCursor(CursorState.Enemy);
                    }
                }
                else if ((targetAlign == Unit.UnitAlignment.Own || targetAlign == Unit.UnitAlignment.Allied) &&
                         CanTargetUnitBeHealedOrMedicineHealed()) {
                    SetCursor(CursorState.Heal);
                }
                else if (targetAlign != Unit.UnitAlignment.Enemy && CanTargetUnitRepaired()) {
                    SetCursor(CursorState.Repair);
                }
                else if (CanTargetUnitStoreAnySelectedUnit(StorageOptions.DenyEmpty, out bool block)) {
                    SetCursor(!block ? CursorState.Load : CursorState.Block);
                }
                else if (targetAlign == Unit.UnitAlignment.Own && (CanTargetUnitBeResupplied() || CanTargetUnitResupply())) {
                    SetCursor(CursorState.Resupply);
                }
                else if (GetCursorTypeByRescueTowPotential(out stateByTowing) == TowingCursorResult.Towing) {
                    SetCursor(stateByTowing);
                }
                else if (CanResupply(targetAlign)) {
                    SetCursor(CursorState.Resupply);
                }
                else if (CanFuelResupply(targetAlign)) {
                    SetCursor(CursorState.FuelResupply);
                }
                else if (targetUnit.IsRepairableBridge()) {
                    SetCursor(CursorState.Repair);
                }
                else if (targetAlign == Unit.UnitAlignment.Own && targetUnit.isSelected) {
                    SetCursor(CursorState.Own);
                }
                else if (targetAlign == Unit.UnitAlignment.Allied) {
                    SetCursor(CursorState.Allied);
                }
                else {
                    SetCursor(CursorState.Default);
                }
            }
            else {
                SetCursor(CursorState.Default);
            }
        }
        UpdateControllerCursorPulse();
    }

    /// <summary>
    /// The flag set passed to the surface check depends on the drag mode. MajorTeamRequest passes
    /// infantry, light-vehicle and heavy-vehicle restrictions plus deep water and ice, while other
    /// modes pass only the infantry restriction and deep water. Docking is never checked here.
    /// </summary>
    public bool CheckTeamRequestRestrictingSurfaceHit() {
        BlockMap.EBlockFlag ignoredBlockFlags =
            (GameInput.DragMode.MajorTeamRequest == MonoBehaviourSingleton<GameInput>.instance.dragMode)
                ? BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle |
                  BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.Ice
                : BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.DeepWater;
        return CheckMapEdgeOrRestrictingSurfaceHit(false, ignoredBlockFlags);
    }
}
