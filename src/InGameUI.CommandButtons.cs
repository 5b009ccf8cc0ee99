/*
 * Handles the in-game command panel: its hover tooltips, the mouse hit tests that tell whether the
 * pointer is over HUD elements, how a clicked command toggle becomes a unit command, and how each
 * toolbar slot is drawn. Each toggle's GameObject name is a DefaultCommandButtonType name, and
 * that enum value indexes the shared buttons array, whose entries carry the CommandButtonType
 * currently shown in that slot. The ShowButton overloads fill those slots, with GetUIPositions
 * mapping a button type to its slot. GetButton and the click handler then read the slot state
 * (visible, cooldown, stuck) back. The buttonsStucked flags are indexed by the button type's
 * integer value.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
    public void CommandPanelPointerEnter(Toggle toggle)
	{
		// Tooltips are suppressed while the intro overlay is active, so hovering during it changes
		// nothing.
		if (IngameIntroUI.instance && IngameIntroUI.instance.isActive)
		{
			return;
		}

        tooltipPanel.gameObject.SetActive(true);
				
		// The toggle's own label is the fallback text, and factory buttons keep it because their
		// caption is not a localization key.
		var textComp = toggle.GetComponentInChildren<Text>(true);

		var text = textComp.text;
		// Tracks whether the hotkey suffix is appended; it is cleared only when weather has
		// disabled air support.
		var sav = true;
		// Enum.Parse throws if the toggle's name is not a DefaultCommandButtonType name, so toggle
		// names must match that enum exactly.
		var state = (DefaultCommandButtonType)System.Enum.Parse(typeof(DefaultCommandButtonType), toggle.gameObject.name);
		var type = buttons[(int)state].type;
		// A weather setup with air support disabled replaces the tooltip of every button in the
		// IsAirSupportButton range with the unavailable message and leaves out the hotkey, since
		// it cannot be used.
		if (IsAirSupportButton(type) && WeatherControl.Instance && WeatherControl.Instance.currentWeatherSetup != null && WeatherControl.Instance.currentWeatherSetup.airSupportDisabled)
		{
			text = Localization.instance.GetLocalizedText("AirSupportUnavailable");
			sav = false;
		}else
		if (!IsFactoryButton(type))
		{
			// Non-factory buttons are localized with the CommandButtonType name as the key.
			text = Localization.instance.GetLocalizedText(type.ToString());
		}
		if (sav == true)
		{
			// Appends the hotkey in parentheses, giving for example "Stop (S)" when the key layout
			// returns "S".
			var postfix = " ("+KeyboardLayoutSchemes.GetHotkey(type) +")";
			text += postfix;
		}
		tooltipPanel.GetComponentInChildren<Text>().text = text;

        // Remembers which toggle owns the shared tooltip panel until the pointer leaves it.
        selectedTooltip = toggle;
	}

	public void CommandPanelPointerExit(Toggle toggle)
	{
        tooltipPanel.gameObject.SetActive(false);
        selectedTooltip = null;
	}
	/// <summary>
	/// 插입 Tooltip 관련 함수
	/// </summary>
	public void MinimapButtonPointerEnter(Button button)
	{
		if (IngameIntroUI.instance && IngameIntroUI.instance.isActive)
		{
			return;
		}
		// Each minimap button carries its own child "TooltipPanel" rather than sharing the command
		// panel's tooltip.
		var pannel = button.transform.Find("TooltipPanel").gameObject;
		string labelText = pannel.GetComponentInChildren<Text>().text;
		// Strips a hotkey suffix left by an earlier hover so suffixes do not pile up. Cutting at
		// IndexOf("(") - 1 also drops the space added before the parenthesis, so "Ping (G)"
		// becomes "Ping".
		if (labelText.Contains("("))
		{
			labelText = labelText.Substring(0, labelText.IndexOf("(") - 1);
		}
		labelText += GetMinimapBtnTooltip(button);
		pannel.GetComponentInChildren<Text>().text = labelText;
		pannel.gameObject.SetActive(true);
	}
	/// <summary>
	/// Maps a minimap button to its keyboard command by name substring and returns " (key)", or an
	/// empty string when the name matches none of the four or the key has no localized text.
	/// </summary>
	private string GetMinimapBtnTooltip(Button button)
	{
		string text = string.Empty;
		KeyboardCommand keyInfo = KeyboardCommand.None;
		if (button.name.Contains("PingButton"))
		{
			keyInfo = KeyboardCommand.Signal;
		}
		else if (button.name.Contains("PingAttackButton"))
		{
			keyInfo = KeyboardCommand.SignalAttack;
		}
		else if (button.name.Contains("PingDefenseButton"))
		{
			keyInfo = KeyboardCommand.SignalDefense;
		}
		else if(button.name.Contains("CameraReset"))
		{
			keyInfo = KeyboardCommand.ResetCamera;
		}

		if (keyInfo == KeyboardCommand.None)
		{
			return string.Empty;
		}
		
		var localizedHotKeyText = KeyboardLayoutSchemes.GetLocalizationForKeyCommand(keyInfo);
		// An empty localization means no hotkey is shown, so no empty parentheses appear.
		if (localizedHotKeyText != string.Empty)
		{
			text += " (" + localizedHotKeyText + ")";
		}
		return text;
	}
	public void MinimapButtonPointerExit(Button button)
	{
		var pannel = button.transform.Find("TooltipPanel").gameObject;
		pannel.gameObject.SetActive(false);
	}
	/// <summary>
	/// 이상 Tooltip관련 함수
	/// </summary>

	internal bool ColorModeButtonHit()
	{
		foreach(var o in colorModeButtons )
		{
			if ( CheckHit ( o ) )
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Controller mode never counts as a minimap hit, so gamepad input is not blocked by the
	/// minimap rectangle.
	/// </summary>
	internal bool CheckMinimapHit()
	{
		if (Controller.instance.isControllerMode)
		{
			return false;
		}

		if (CheckHit(minimapPanel))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tests the mouse against the object's axis-aligned screen rectangle. Unity returns world
	/// corners in the order bottom-left, top-left, top-right, bottom-right, so index 0 is the
	/// minimum and index 2 the maximum corner.
	/// </summary>
	internal bool CheckHit(GameObject obj)
	{
		Vector3[] positions = new Vector3[4];
		obj.GetComponent<RectTransform>().GetWorldCorners(positions);
		// Only an overlay canvas already has corners in screen pixels; other render modes project
		// them through the canvas camera first.
		if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
		{
			for (int i = 0; i < 4; ++i)
			{
				positions[i] = canvas.worldCamera.WorldToScreenPoint(positions[i]);
			}
		}
		Vector2 m = Input.mousePosition;
		// The test is inclusive on the left and bottom edges and exclusive on the right and top.
		// With corners (100,50) and (200,90), a mouse at (100,50) hits and one at (200,70) misses.
		if (m.x >= positions[0].x && m.x < positions[2].x &&
			m.y >= positions[0].y && m.y < positions[2].y)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	/// <summary>
	/// Returns true when the mouse is over any HUD element, so a world click there can be ignored.
	/// It is always false in controller mode or while a selection box is being dragged, so a drag
	/// can pass over the HUD.
	/// </summary>
	internal bool CheckUIHit()
	{
		if (Controller.instance.isControllerMode)
		{
			return false;
		}

		if (GameInput.instance.dragMode == GameInput.DragMode.Select)
		{
			return false;
		}

        // Only visible command slots count, because hidden slots keep their rectangles.
        foreach (var o in buttons)
        {
            if (o.visible && CheckHit(o.button.gameObject))
            {
                return true;
            }
        }

        if (CheckHit(commandPanel))
        {
            return true;
        }

		if (CheckHit(ObjectiveUI.instance.button))
		{
			return true;
		}

		if (CheckHit(playButton))
		{
			return true;
		}

		if (CheckHit(menuButton))
		{
			return true;
		}

		// The info panel area counts only while the panel is active.
		if (CheckHit(InfoPanelUI.instance.panel) && InfoPanelUI.instance.isActive)
		{
			return true;
		}

		// Tab buttons and control group buttons count only when their own GameObject is active.
		foreach (var p in InfoPanelUI.instance.tabButtonsSelections)
		{
			if( p.gameObject.activeSelf && CheckHit(p.gameObject))
			{
				return true;
			}
		}

		foreach (var p in ControlGroupUI.instance.buttons)
		{
			if (p.gameObject.activeSelf && CheckHit(p.gameObject))
			{
				return true;
			}
		}

		if (CheckHit(pingButton))
		{
			return true;
		}
		if (CheckHit(pingAttackButton))
		{
			return true;
		}
		if (CheckHit(pingDefenseButton))
		{
			return true;
		}

		if (CheckHit(resetCameraButton))
		{
			return true;
		}

		if (CheckHit(colorModeRoot))
		{
			return true;
		}

		if(CheckHit(MinimapHelpRequestUI.instance.minorRequestButton.button.gameObject)){
			return true;
		}

		if (CheckHit(MinimapHelpRequestUI.instance.majorRequestButton.button.gameObject))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Resolves a toggle to the command type in its slot by the same name parsing as the tooltip,
	/// so a non-matching toggle name throws here too.
	/// </summary>
	public CommandButtonType GetCommandButtonTypeByToggle(Toggle toggle)
	{
        var state = (DefaultCommandButtonType)System.Enum.Parse(typeof(DefaultCommandButtonType), toggle.gameObject.name);
        return buttons[(int)state].type;
	}

	/// <summary>
	/// Turns a toggle click into a command. It returns early while tutorial input is locked,
	/// outside the GamePlay state, for an inactive toggle, or when the event comes from a right
	/// mouse release.
	/// </summary>
	public void CommandButtonEvent(Toggle toggle)
	{	
		if (TutorialSystemUI.instance.isGameInputLocked)
		{
			return;
		}
		if (MetaGame.instance.gameState != MetaGame.GameState.GamePlay)
		{
			return;
		}
		if (toggle.gameObject.activeSelf  == false )
		{
			return;

		}
		if ( Input.GetMouseButtonUp(1))
		{
			return;
		}

		// Any command still waiting for a target is cleared before the new one is chosen, so only
		// one targeting command is pending at a time.
		GameInput.instance.ClearCommand(false);

		// Either Shift key, or joystick button 4 on a gamepad, adds the command to the existing
		// orders through CommandFlags.Add instead of replacing them.
		bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
		CommandFlags flags = shift ? CommandFlags.Add : CommandFlags.None;

		var type = GetCommandButtonTypeByToggle(toggle);
        // Two patterns appear below: CommandQueue.IssueCommand sends an order at once, while
        // GameInput.SetCommand enters a targeting mode that waits for a point or unit to be
        // picked.
        switch (type)
        {
			case CommandButtonType.OffensiveButton:
                // The stuck flag at this button's index makes the same slot switch the stance back
                // instead of setting it again.
                if (buttonsStucked[1])
                {
                    CommandQueue.instance.IssueCommand(UnitCommandType.SetDefensive, flags);
                }
                else
                {
                    CommandQueue.instance.IssueCommand(UnitCommandType.SetOffensive, flags);
                }
                TutorialSystemUI.instance.SendEvent(TutorialType.FireAtWillHardcore, true);
                break;

			case CommandButtonType.StopButton:
				CommandQueue.instance.IssueCommand(UnitCommandType.Stop, flags);
				break;

            case CommandButtonType.AttackButton:
                GameInput.instance.SetCommand(UnitCommandType.AttackMoveToPoint);
                break;

			case CommandButtonType.FocusTargetButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnit);
				break;
			case CommandButtonType.AttackWithAPCRButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithAPCR);
				break;
			case CommandButtonType.AttackWithImprovedHEButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithImprovedHE);
				break;
			case CommandButtonType.AttackWithFirepower2Button:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithFirepower2);
				break;
			case CommandButtonType.FortifiedButton:
                // As with the offensive toggle, a stuck flag turns the button into its clear
                // action.
                if (buttonsStucked[39])
                {
                    CommandQueue.instance.IssueCommand(UnitCommandType.ClearFortified, flags);
                }
                else
                {
                    CommandQueue.instance.IssueCommand(UnitCommandType.SetFortified, flags);
                }
                break;

            case CommandButtonType.DigInButton:
                GameInput.instance.SetCommand(UnitCommandType.DigIn);
                break;

			case CommandButtonType.ScatterButton:
				// Issued without flags, so holding Shift does not queue it.
				CommandQueue.instance.IssueCommand(UnitCommandType.Scatter);
				break;
			case CommandButtonType.GrenadeButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithGrenade);
				break;
			case CommandButtonType.DeployTorpedoBomberButton:
				// Cooldown-limited abilities do nothing while the slot's cooldown overlay is
				// enabled. GetButton finds the visible slot holding this type.
				if (!GetButton(type).cooldown.enabled)
				{
					GameInput.instance.SetCommand(UnitCommandType.DeployTorpedoBomber);
				}
				break;
			case CommandButtonType.SatchelChargeButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithSatchelCharge);
				break;
			case CommandButtonType.PanzerfaustButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithPanzersfaust);
				break;
            case CommandButtonType.GrenadeATButton:
                GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithGrenadeAT);
                break;

			case CommandButtonType.AttackWithDirButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackMoveToPointWithDir);
				break;

			case CommandButtonType.AttackGroundButton:
				GameInput.instance.SetCommand(UnitCommandType.AttackGround);
				break;

			case CommandButtonType.MoveButton:
                GameInput.instance.SetCommand(UnitCommandType.MoveToPoint);
                break;
            case CommandButtonType.BackMoveButton:
                GameInput.instance.SetCommand(UnitCommandType.BackMoveToPoint);
                break;

            case CommandButtonType.RotateButton:
                GameInput.instance.SetCommand(UnitCommandType.TurnToDir);
                break;
				
			case CommandButtonType.LoadButton:
                GameInput.instance.SetCommand(UnitCommandType.LoadUnit);
                break;

            case CommandButtonType.UnloadAllButton:
				CommandQueue.instance.IssueCommand(UnitCommandType.UnloadAllUnit, flags);
				break;

            case CommandButtonType.UnloadPassengersButton:
                CommandQueue.instance.IssueCommand(UnitCommandType.UnloadPassengers, flags);
                break;

			case CommandButtonType.UnloadToPointButton:
				GameInput.instance.SetCommand(UnitCommandType.UnloadToPoint);
				break;
			
            case CommandButtonType.OpenHatchButton:
                TutorialSystemUI.instance.SendEvent(TutorialType.TipSkillHardcore, true);
                CommandQueue.instance.IssueCommand(UnitCommandType.OpenHatch, flags);
				break;

            case CommandButtonType.CloseHatchButton:
				CommandQueue.instance.IssueCommand(UnitCommandType.CloseHatch, flags);
				break;

            case CommandButtonType.LayButton:
                CommandQueue.instance.IssueCommand(UnitCommandType.SetBaseLay, flags);
                break;

            case CommandButtonType.StandButton:
				CommandQueue.instance.IssueCommand(UnitCommandType.SetBaseStand, flags);
				break;

			case CommandButtonType.HealingButton:
                GameInput.instance.SetCommand(UnitCommandType.Heal);
                break;

            case CommandButtonType.MedicineHealButton:
                GameInput.instance.SetCommand(UnitCommandType.MedicineHeal);
				break;
			case CommandButtonType.RepairButton:
                GameInput.instance.SetCommand(UnitCommandType.Repair);
                break;

			case CommandButtonType.DeployFighterButton:
				if ( !GetButton(type).cooldown.enabled)
				{
					GameInput.instance.SetCommand(UnitCommandType.DeployFighter);
				}
				break;
			case CommandButtonType.LaunchTorpedoButton:
				if (!GetButton(type).cooldown.enabled)
				{
					GameInput.instance.SetCommand(UnitCommandType.LaunchTorpedoes);
				}
				break;
			case CommandButtonType.FlakBarrageButton:
				if (!GetButton(type).cooldown.enabled)
				{
					CommandQueue.instance.IssueCommand(UnitCommandType.StartFlakBarrage, flags);
				}
				break;
			case CommandButtonType.BridgeDeployButton:
				GameInput.instance.SetCommand(UnitCommandType.DeployBridge);
				break;
			case CommandButtonType.DeployBomberButton:
				if (!GetButton(type).cooldown.enabled)
				{
					GameInput.instance.SetCommand(UnitCommandType.DeployBomber);
				}
				break;
			case CommandButtonType.DemolishButton:
				GameInput.instance.SetCommand(UnitCommandType.Demolish);
				break;
			case CommandButtonType.DeployHeavyGunButton:
                // When the stuck flag at this index is set, the button issues Stop instead of
                // starting a new deployment.
                if (buttonsStucked[18])
                {
                    CommandQueue.instance.IssueCommand(UnitCommandType.Stop, flags);
                }
                else
                {
                    GameInput.instance.SetCommand(UnitCommandType.DeployHeavyGun);
                }
                break;
			case CommandButtonType.UndeployHeavyGunButton:
                CommandQueue.instance.IssueCommand(UnitCommandType.UndeployHeavyGun);
				break;
            case CommandButtonType.LayTNTButton:
                GameInput.instance.SetCommand(UnitCommandType.LayTNT);
                break;
            case CommandButtonType.DetonateTNTButton:
                CommandQueue.instance.IssueCommand(UnitCommandType.DetonateTNT, flags);
                break;
            case CommandButtonType.LayMineButton:
                GameInput.instance.SetCommand(UnitCommandType.LayMine);
                break;
            case CommandButtonType.DisarmMineButton:
                GameInput.instance.SetCommand(UnitCommandType.DisarmMine);
                break;
			case CommandButtonType.AmmoResupplyButton:
				GameInput.instance.SetCommand(UnitCommandType.AmmoResupply);
				break;
			case CommandButtonType.FuelResupplyButton:
				GameInput.instance.SetCommand(UnitCommandType.FuelResupply);
				break;
            case CommandButtonType.TransferSupplyButton:
                GameInput.instance.SetCommand(UnitCommandType.TransferSupply);
                break;
            // Air support buttons enter targeting only if the local player can call that aircraft
            // type right now; otherwise the click does nothing.
            case CommandButtonType.FighterButton:
                if (GameLogic.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Fighter))
                {
                    GameInput.instance.SetCommand(UnitCommandType.CallFighter);
                }
                break;
            case CommandButtonType.TacBomberButton:
                if (GameLogic.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.TacBomber))
                {
                    GameInput.instance.SetCommand(UnitCommandType.CallTacBomber);
                }
                break;
            case CommandButtonType.ReconButton:
                if (GameLogic.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Recon))
                {
                    GameInput.instance.SetCommand(UnitCommandType.CallRecon);
                }
                break;
            case CommandButtonType.HeavyBomberButton:
				if (GameLogic.instance.GetLocalPlayer().CanCallAirSupport( AircraftType.HeavyBomber))
				{
					GameInput.instance.SetCommand(UnitCommandType.CallHeavyBomber);
				}
                break;
			case CommandButtonType.ParatrooperPlaneButton:
				// Paratroopers need both the slot to be off cooldown and the air support check to
				// pass.
				if (!GetButton(type).cooldown.enabled && GameLogic.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.ParatrooperPlane))
				{
					GameInput.instance.SetCommand(UnitCommandType.CallParatroopers);
				}
				break;
			case CommandButtonType.ArtilleryButton:
				if (GameLogic.instance.GetLocalPlayer().CanCallArtilleryStrike())
				{
					GameInput.instance.SetCommand(UnitCommandType.CallArtilleryStrike);
				}
				break;
			// The barrage button passes its own availability check but then enters the same
			// targeting command as the artillery button.
			case CommandButtonType.ArtilleryBarrageButton:
				if (GameLogic.instance.GetLocalPlayer().CanCallArtilleryBarrage())
				{
					GameInput.instance.SetCommand(UnitCommandType.CallArtilleryStrike);
				}
				break;
			case CommandButtonType.EmergencySuppliesButton:
                    CommandQueue.instance.IssueCommand(UnitCommandType.UseEmergencySupplies, flags);
                break;
            case CommandButtonType.MedkitButton:
                CommandQueue.instance.IssueCommand(UnitCommandType.UseMedkit, flags);
                break;
            case CommandButtonType.RepairkitButton:
                CommandQueue.instance.IssueCommand(UnitCommandType.UseRepairkit, flags);
                break;
            case CommandButtonType.TowButton:
                // Both tow button types share one behavior: a stuck slot releases the current tow,
                // and otherwise targeting starts for a tow request.
                case CommandButtonType.RequestTowButton:
				if (GetButton(type).stuck == true)
				{
					CommandQueue.instance.IssueCommand(UnitCommandType.UnTow, flags);
				}
				else
				{
					GameInput.instance.SetCommand(UnitCommandType.RequestTow);
				}
				break;
            case CommandButtonType.RequestRescueTowButton:
            case CommandButtonType.RescueTowButton:
				if(GetButton(type).stuck == true)
				{
					CommandQueue.instance.IssueCommand(UnitCommandType.RescueUnTow, flags);
				}
				else
				{
					GameInput.instance.SetCommand(UnitCommandType.RequestRescueTow);
				}
				break;
            case CommandButtonType.SmokeGrenadeTank:
                CommandQueue.instance.IssueCommand(UnitCommandType.UseSmokeGrenade, flags);
                break;
            case CommandButtonType.SmokeGrenadeSoldier:
                GameInput.instance.SetCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
                break;
            case CommandButtonType.RAMButton:
                GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithRAM);
                break;
            case CommandButtonType.BanzaiChargeButton:
                GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithBanzaiCharge);
                break;
            case CommandButtonType.FragGrenadesButton:
                GameInput.instance.SetCommand(UnitCommandType.AttackUnitWithGrenade);
                break;
            case CommandButtonType.ReinforceButton:
                GameInput.instance.SetCommand(UnitCommandType.ReinforceUnit);
                break;
			case CommandButtonType.LayMine2Button:
				GameInput.instance.SetCommand(UnitCommandType.LayMine);
				break;
            case CommandButtonType.SeaMineButton:
                // The sea mine is issued at once at the terrain position under the cursor instead
                // of waiting for a target pick.
                CommandQueue.instance.IssueCommand(UnitCommandType.LayMine, GameInput.instance.currentTerrainPos, flags);
                break;
            case CommandButtonType.FactoryCancelButton:
                if (!GetButton(type).cooldown.enabled)
                {
                    // The cancel and confirm purchase commands carry the local player's index as
                    // their argument.
                    CommandQueue.instance.IssueCommand(UnitCommandType.CancelBuying, (int)GameLogic.instance.localPlayer);
                }
                break;
            case CommandButtonType.FactoryConfirmButton:
                if (!GetButton(type).cooldown.enabled)
                {
                    CommandQueue.instance.IssueCommand(UnitCommandType.ConfirmBuying, (int)GameLogic.instance.localPlayer);
                }
                break;
            // Any other type is treated as a unit purchase. The unit index is the type's offset
            // from Buy00S, so the type three entries after Buy00S buys index 3.
            default:
                if (!GetButton(type).cooldown.enabled)
                {
                    int index = (int)type - (int)CommandButtonType.Buy00S;
                    CommandQueue.instance.IssueCommand(UnitCommandType.BuyUnit, (int)GameLogic.instance.localPlayer, index);
                }
                break;
        }
        {
            // The click sound plays only for an interactable toggle, so clicks on a disabled slot
            // stay silent.
            if (toggle.interactable)
            {
                MetaGameSingleton<CommonUI>.instance.PlayClickSound();
            }
        }
	}

    /// <summary>
    /// Scans the default slots from Button00 through Button19S and returns the first visible slot
    /// showing the given type, or null when no visible slot shows it.
    /// </summary>
    internal InGameUI.CommandButton GetButton(CommandButtonType button)
    {
        for (var i = DefaultCommandButtonType.Button00; i <= DefaultCommandButtonType.Button19S; ++i)
        {
            if (buttons[(int)i].visible && buttons[(int)i].type == button)
            {
                return buttons[(int)i];
            }
        }
        return null;
    }

    /// <summary>
    /// Relies on the enum order: every type from Buy00S through FactoryConfirmButton counts as a
    /// factory button.
    /// </summary>
    private bool IsFactoryButton(CommandButtonType button)
    {
        return button >= CommandButtonType.Buy00S && button <= CommandButtonType.FactoryConfirmButton;
    }

    private bool IsAirSupportButton(CommandButtonType button)
	{
		return (int)button >= 46 && (int)button <= 50;
	}

	/// <summary>
	/// Gives the map from button type to slot index; controller mode uses its own layout, so one
	/// type can sit in different slots per input mode.
	/// </summary>
	internal Dictionary<CommandButtonType, int> GetUIPositions()
	{
		if (Controller.instance.isControllerMode)
		{
			return GameParams.UIParams.commandUIPS4Positions;
		}
		else
		{
			return GameParams.UIParams.commandUIPositions;
		}
	}
    /// <summary>
    /// Puts a button type into its slot for the current layout and marks the slot visible; types
    /// with no slot in this layout are ignored.
    /// </summary>
    private void ShowButton(CommandButtonType button, float cooldown = 0.0f)
    {
        if ( GetUIPositions().ContainsKey(button) == false )
        {
            return;
        }

        var pos = GetUIPositions()[button];
        // Non-factory buttons drop any unit prototype left in the slot from an earlier factory
        // button.
        if (!IsFactoryButton(button))
        {
            buttons[pos].prototype = null;
        }

        // The slot is rebuilt only when it changes type or has never been set, so calling this
        // every frame for the same button keeps the sprites and badges as they are.
        if (buttons[pos].type != button || !buttons[pos].initialized)
        {
            buttons[pos].type = button;
            // The "_pushed" and "_hl" icons are read with the indexer, so whenever the base icon
            // exists those two keys must exist as well.
            if (commandIcons.ContainsKey(button.ToString()))
            {
                buttons[pos].imageDefault.sprite = commandIcons[button.ToString()];
                buttons[pos].imagePressed.sprite = commandIcons[button.ToString() + "_pushed"];

                // Toggle의 Transition 설정 변경 
                var buttonState = new SpriteState();
                buttonState.highlightedSprite = commandIcons[button.ToString() + "_hl"];
                buttonState.pressedSprite = commandIcons[button.ToString() + "_pushed"];
                buttons[pos].button.spriteState = buttonState;

            }
            else
            {
                buttons[pos].imageDefault.sprite = InfoPanelUI.instance.missingIcon;
            }

            // A rebuilt slot starts with no count badge, no price or cap badge, no cooldown and
            // not stuck. Setting num to -1 also makes the count overload repaint its badge.
            buttons[pos].numBack.SetActive(false);
            buttons[pos].num = -1;

            buttons[pos].priceBack.SetActive(false);
            if (buttons[pos].capBack)
            {
                buttons[pos].capBack.SetActive(false);
            }

            buttons[pos].button.interactable = true;
            buttons[pos].cooldown.enabled = false;
            buttons[pos].stuck = false;

            buttons[pos].initialized = true;
        }

        // A positive cooldown disables the slot and picks a frame from cooldowns. With 11 frames
        // the highest index is 10, so a cooldown of 0.5 picks frame 10 - 5 = 5, and 1.0 picks
        // frame 0.
        if (cooldown > 0.0f)
        {
            buttons[pos].button.interactable = false;
            buttons[pos].cooldown.enabled = true;

            var maxIndex = cooldowns.Length - 1;
            var index = (int)(maxIndex - cooldown * maxIndex);
            buttons[pos].cooldown.sprite = cooldowns[index];
        }
        else
        {
            buttons[pos].button.interactable = true;
            buttons[pos].cooldown.enabled = false;
        }
        buttons[pos].visible = true;

    }

    /// <summary>
    /// Only records the stuck flag at the type's integer value; it does not touch the slot's
    /// visuals.
    /// </summary>
    private void StuckButton(CommandButtonType button)
    {
        buttonsStucked[(int)button] = true;
    }

    /// <summary>
    /// Looks up the slot without checking the layout map, so the type must have a position in the
    /// current layout or the lookup throws.
    /// </summary>
    private void StuckButton(CommandButtonType button, float cooldown )
    {

		var pos = GetUIPositions()[button];
		// Uses the same frame mapping as ShowButton, but leaves interactable unchanged while the
		// cooldown shows, so a stuck button can still be clicked.
		if (cooldown > 0.0f)
		{
			var maxIndex = cooldowns.Length - 1;
			var index = (int)(maxIndex - cooldown * maxIndex);

			buttons[pos].cooldown.enabled = true;
			buttons[pos].cooldown.sprite = cooldowns[index];
		}
		else
		{
			buttons[pos].button.interactable = true;
			buttons[pos].cooldown.enabled = false;
		}

		buttonsStucked[(int)button] = true;
	}

    /// <summary>
    /// Shows the button and then its count badge. The badge is rewritten only when the count
    /// changes, which avoids text updates on every call.
    /// </summary>
    private void ShowButton(CommandButtonType button, int num, float cooldown = 0.0f)
    {
        ShowButton(button, cooldown);

		if (GetUIPositions().ContainsKey(button) == false)
		{
			return;
		}

		var pos = GetUIPositions()[button];
        if (buttons[pos].num == num)
        {
            return;
        }
        string nText = num.ToString();

        // Counts above 19 show as "+", and -1 means no count. For example 25 shows "+", 7 shows
        // "7", and -1 hides the badge.
        if (num > 19)
        {
            nText = "+";
        }
        else if (num == -1)
        {
            nText = string.Empty;
        }

        if (buttons[pos].numBack)
        {
            buttons[pos].numBack.SetActive(num > -1);
        }
        if (buttons[pos].numText)
        {
			buttons[pos].numText.text = nText;
        }
        buttons[pos].num = num;
    }

    /// <summary>
    /// A price other than -1 forces the count to -1, so a button showing a price never also shows a
    /// count badge.
    /// </summary>
    private void ShowButton(CommandButtonType button, UnitPrototype prototype, int queueCount, int passengerCount, int price, float cooldown, int num )
    {
        if (price != -1) {
            num = -1;
        }
		// The count overload runs first with zero cooldown; the cooldown is passed only to the
		// prototype overload.
		ShowButton(button, num, 0.0f);
		ShowButton(button, prototype, queueCount, passengerCount, price, cooldown);

    }
}
