/*
 * Declares the in-game UI's helper types (command buttons, cursor states, queue feedback records,
 * ghost entries, direction arrows) and runs its per-frame client update. Update wraps ClientUpdate
 * in a profiler section. ClientUpdate waits until the meta game is unpaused and game logic has
 * initialized, calls ClientStart once, then ticks timers and other UI singletons in a fixed order.
 * Several checks return early, so input, button refresh, decals and chatter run only when updates
 * are enabled, no tutorial popup is active and no common UI panel is open. The message and chatter
 * timers share this loop and hide their panels when they run out.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI> {
	/// <summary>
	/// Serializable lets Unity store and edit these fields as part of the owning component.
	/// </summary>
	[System.Serializable]
	public class AircraftMarker {
		public Material marker;
		public Material[] stageMarkers;
	}

	/// <summary>
	/// Pairs an arrow decal with a unit; the one-argument constructor leaves owner null.
	/// </summary>
	public class DirectionArrow {
		public Decal2 marker;
		public Unit owner;
		public DirectionArrow(Decal2 marker) {
			this.marker = marker;
		}
		public DirectionArrow(Decal2 marker, Unit owner) {
			this.marker = marker;
			this.owner = owner;
		}
	}

	public enum DefaultCommandButtonType {
		Button00, Button01, Button02, Button03, Button04, Button05, Button06, Button07, Button08, Button09,
		Button10, Button11, Button12, Button13, Button14, Button15S, Button16S, Button17S, Button18S, Button19S
	}
	/// <summary>
	/// NONE is the first member, so a default CommandButtonType value is NONE.
	/// </summary>
	public enum CommandButtonType {
		NONE, OffensiveButton, DefensiveButton, StopButton, AttackButton, AttackWithDirButton, AttackGroundButton,
		MoveButton, BackMoveButton, RotateButton, LoadButton, UnloadAllButton, UnloadPassengersButton, UnloadToPointButton, TowButton, RequestTowButton,
		RequestRescueTowButton, RescueTowButton, DeployHeavyGunButton, UndeployHeavyGunButton, OpenHatchButton, CloseHatchButton, LayButton, StandButton, HealingButton, RepairButton,
		DeployFighterButton, DemolishButton, LayTNTButton, DetonateTNTButton, LayMineButton, DisarmMineButton, GrenadeButton, DeployTorpedoBomberButton, SatchelChargeButton, PanzerfaustButton,
		GrenadeATButton, AttackWithAPCRButton, AttackWithImprovedHEButton, FortifiedButton, DigInButton, ScatterButton, MedkitButton, EmergencySuppliesButton, AttackWithFirepower2Button, RepairkitButton,
		FighterButton, TacBomberButton, ReconButton, HeavyBomberButton, ParatrooperPlaneButton, ArtilleryButton, ArtilleryBarrageButton, AmmoResupplyButton, FuelResupplyButton, TransferSupplyButton,
		BridgeDeployButton, DeployBomberButton, SmokeGrenadeTank, SmokeGrenadeSoldier, RAMButton, SeaMineButton, BanzaiChargeButton, LaunchTorpedoButton, FlakBarrageButton, FragGrenadesButton,
		ReinforceButton, LayMine2Button,
		FactoryButton01, FactoryButton02, FactoryButton03, FactoryButton04, FactoryButton05, FactoryButton06, FactoryButton07, FactoryButton08, FactoryButton09, FactoryButton10, FactoryButton11, FactoryButton12, FactoryButton13,
		FactoryCancelButton, FactoryConfirmButton, MedicineHealButton, FocusTargetButton,
		/// <summary>
		/// These aliases share FactoryButton01's value, so all four names are the same enum member
		/// and mark where the factory buttons begin.
		/// </summary>
		Buy00S = FactoryButton01, BuyUnitButtonStart = FactoryButton01, FirstItemButton = FactoryButton01,
	}

	internal enum CursorState {
		Default, Own, Enemy, Attack, Move, Unavaliable, Heal, Repair, Resupply,
		FuelResupply, Load, Block, Tow, Unload, Allied, BlockVehicle,
		ScreenSideUp, ScreenSideUpRight, ScreenSideRight, ScreenSideDownRight, ScreenSideDown, ScreenSideDownLeft, ScreenSideLeft, ScreenSideUpLeft,
		UnloadToPoint, SetFormation, DeployBridge, CameraPan, CameraRotate, ReinforceUnit, DefendCoopAction, AttackCoopAction, CaptureCoopAction, FocusTarget, Hide, Paint,
		/// <summary>
		/// Reinforce shares ReinforceUnit's value, so the two names compare equal.
		/// </summary>
		Reinforce = ReinforceUnit
	}


	/// <summary>
	/// One queued move target: the world position, the units sent there and the decal marking it.
	/// </summary>
	private class CommandQueueRecord {
		internal Vector3 targetPosition;
		internal List<Unit> unitList;
		internal Decal2 positionDecal;
	}

	/// <summary>
	/// The constructor creates commandQueue, so records can be appended to a new instance straight
	/// away.
	/// </summary>
	private class GroupCommandQueueFeedback {
		internal List<CommandQueueRecord> commandQueue;
		internal Mesh commandQueueMesh;
		internal Decal2 firstPositionDecal;
		internal GroupCommandQueueFeedback() { commandQueue = new List<CommandQueueRecord>(); }
	}

	private class GhostInfo {
		internal MovementGroup group;
		internal float lifeTime;
		internal GhostInfo(MovementGroup movementGroup) {
			group = movementGroup;
			// Every ghost starts with a lifetime of 0.5.
			lifeTime = 0.5f;
		}
	}

	internal class CommandButton {
		internal CommandButtonType type;
		internal Toggle button;
		internal bool visible;
		internal bool stuck;
		internal int num;
		internal GameObject numBack;
		internal Text numText;
		internal bool flash;

		internal Image imageDefault;
		internal Image image;
		internal Image imagePressed;
		internal UnitPrototype prototype;

		internal int price;
		internal int cap;
		internal GameObject priceBack;
		internal GameObject capBack;
		internal Text priceText;
		internal Text capText;

        internal Image cooldown;

		internal bool initialized;
		internal CommandButtonType currentType;
		internal UnitPrototype currentPrototype;
	}



	internal void ErrorMessageDialog(string text) {
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok, text, true);
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	/// <summary>
	/// The text is looked up as a localization key, and the panel stays visible for five seconds of
	/// unscaled time, counted down in ClientUpdate.
	/// </summary>
	internal void ShowMessage(string text) {
		messagePanel.SetActive(true);
		messagePanel.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
		messagePanelTimer = 5.0f;
	}

	/// <summary>
	/// These sections are static, so each is created once and shared by every instance; all of them
	/// report to the client frame.
	/// </summary>
	static Profiler.Section profileGhost = new Profiler.Section("InGameUI.UpdateGhost", Profiler.Frame.Client);
	static Profiler.Section profileGroupCommandQueue = new Profiler.Section("InGameUI.UpdateGroupCommandQueueFeedback", Profiler.Frame.Client);
	static Profiler.Section profileInGameUIUpdate = new Profiler.Section("InGameUI.Update", Profiler.Frame.Client);
	static Profiler.Section profileGameInputUpdate = new Profiler.Section("GameInput.ClientUpdate", Profiler.Frame.Client);
	static Profiler.Section profileUpdateCursor = new Profiler.Section("InGameUI.UpdateCursor", Profiler.Frame.Client);
	static Profiler.Section profileControlGroupUIUpdate = new Profiler.Section("ControlGroupUI.ClientUpdate", Profiler.Frame.Client);
	static Profiler.Section profileUnitRangeFeedbackManagerUpdate = new Profiler.Section("UnitRangeFeedbackManager.ClientUpdate", Profiler.Frame.Client);
	static Profiler.Section profileUpdateUnitButtons = new Profiler.Section("InGameUI.UpdateUnitButtons", Profiler.Frame.Client);

	private void Update() {
		profileInGameUIUpdate.Begin();
		ClientUpdate();
		profileInGameUIUpdate.End();
	}

	private void ClientUpdate() {
		// ClientStart runs only once, on the first frame where MetaGame exists and is not paused
		// and GameLogic reports successful initialization; until then nothing else in this update
		// runs.
		if (!initialized) {
			if (!MetaGameSingleton<MetaGame>.instance || MetaGameSingleton<MetaGame>.instance.isPaused)
				return;

			if (!MonoBehaviourSingleton<GameLogic>.instance || !MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded)
				return;

			ClientStart();
			initialized = true;
		}

		// After start, the update still stops whenever GameLogic is missing or a LoadingUI
		// instance exists.
		if (!MonoBehaviourSingleton<GameLogic>.instance || MonoBehaviourSingleton<LoadingUI>.instance)
			return;

		// Unscaled time keeps the message timing independent of time scale: a message shown with
		// timeScale at 0 still disappears after five real seconds.
		if (messagePanelTimer > 0.0f) {
			messagePanelTimer -= Time.unscaledDeltaTime;
			if (messagePanelTimer < 0.0f) {
				messagePanelTimer = 0.0f;
				messagePanel.SetActive(false);
			}
		}

		MonoBehaviourSingleton<InfoPanelUI>.instance.ClientUpdate();
		MonoBehaviourSingleton<MiniMap>.instance.ClientUpdate();

		UpdateMultiplayer();
		UpdatePaused();

		// The countdown starts at most once: game logic must allow it, it must not have started
		// yet, and another player must be connected. With no player connected, the countdown is
		// marked ended and terminated on every frame.
		if (MonoBehaviourSingleton<GameLogic>.instance.canStartCountDownProcess &&
				!MonoBehaviourSingleton<GameLogic>.instance.countDownProcessStarted &&
				Multiplayer.instance.IsAnotherPlayerConnected) {
			StartCountDownProcess();
		} else if (!Multiplayer.instance.IsAnotherPlayerConnected) {
			MonoBehaviourSingleton<GameLogic>.instance.countDownProecessEnded = true;
			MonoBehaviourSingleton<GameLogic>.instance.ImmediatelyTerminateCountDown();
		}

		UpdateUIFade();
		UpdateCutsceneTeleportFade();

		if (MonoBehaviourSingleton<IngameIntroUI>.instance)
			MonoBehaviourSingleton<IngameIntroUI>.instance.ClientUpdate();

		// While updates are disabled, only game input keeps running; cursor, selection, buttons,
		// decals and chatter are frozen.
		if (isUpdateDisabled) {
			profileGameInputUpdate.Begin();
			MonoBehaviourSingleton<GameInput>.instance.ClientUpdate();
			profileGameInputUpdate.End();
			return;
		}

		profileUpdateCursor.Begin();
		UpdateCursor();
		profileUpdateCursor.End();
		UpdatePlayerNameLabel();

		// An active tutorial popup stops the update here, after the cursor and player name label
		// have refreshed but before objectives, chat and input.
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive)
			return;

		MonoBehaviourSingleton<ObjectiveUI>.instance.ClientUpdate();

        // An open common UI panel blocks chat, input, selection and command buttons for this
        // frame.
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null)
            return;

        MonoBehaviourChatUISingleton<InGameChatUI>.instance.ClientUpdate();

		profileGameInputUpdate.Begin();
		MonoBehaviourSingleton<GameInput>.instance.ClientUpdate();
		profileGameInputUpdate.End();

		profileControlGroupUIUpdate.Begin();
		MonoBehaviourSingleton<ControlGroupUI>.instance.ClientUpdate();
		profileControlGroupUIUpdate.End();

		MonoBehaviourSingleton<CommandPanelPS4UI>.instance.ClientUpdate();

        MonoBehaviourSingleton<ResultsMenuUI>.instance.ClientUpdate();
        MonoBehaviourSingleton<TutorialSystemUI>.instance.ClientUpdate();

		profileUnitRangeFeedbackManagerUpdate.Begin();
		MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.ClientUpdate();
		profileUnitRangeFeedbackManagerUpdate.End();

		UpdateUnitSelection();

		profileUpdateUnitButtons.Begin();
		// In controller mode the pie panel replaces the command buttons. A selected factory shows
		// factory buttons; otherwise an empty selection gives the aircraft pie and any selection
		// gives the unit pie.
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			Unit factory = GetSelectedFactory();
			if (factory != null) {
				MonoBehaviourSingleton<PiePanelUI>.instance.SetType(PiePanelUI.PieType.Factory);
				UpdateFactoryButtons(factory);
			} else {
				if (MetaGameSingleton<InGameUI>.instance.selectedUnitCount == 0) {
					MonoBehaviourSingleton<PiePanelUI>.instance.SetType(PiePanelUI.PieType.AirCraft);
				} else {
					MonoBehaviourSingleton<PiePanelUI>.instance.SetType(PiePanelUI.PieType.Unit);
				}
				UpdatePiePanelButtons();
			}
		} else {
			UpdateUnitButtons();
		}
		profileUpdateUnitButtons.End();

		UpdateDecals();
		UpdateGhost();
		UpdateCommandQueueFeedback();
		UpdateGroupCommandQueueFeedback();
		UpdatePrestige();

		// preDelay is consumed first and starts the mission chatter when it reaches zero. Only
		// after that does missionChatterTimer count down; at zero it hides the chatter panel if
		// lastChatter is set and issues ChatterEnded. Both timers use scaled time, unlike the
		// message panel. For example, preDelay 2 starts chatter after two seconds of game time.
		if (preDelay > 0.0f) {
			preDelay -= Time.deltaTime;
			if (preDelay <= 0.0f) {
				StartMissionChatter();
			}
		} else if (missionChatterTimer > 0.0f) {
			missionChatterTimer -= Time.deltaTime;
			if (missionChatterTimer <= 0.0f) {
				if (lastChatter) {
					missionChatterPanel.SetActive (false);
				}
				missionChatterTimer = 0.0f;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.ChatterEnded);
			}
		}

		// The pie and D-pad panels are not updated while the minimap is in minimap mode.
		if (!MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode) {
			MonoBehaviourSingleton<PiePanelUI>.instance.ClientUpdate();
			MonoBehaviourSingleton<DPadPanelPS4UI>.instance.ClientUpdate();
		}
	}

	/// <summary>
	/// Entering controller mode hides the mouse command panel and shows the controller cursor;
	/// leaving it does the reverse.
	/// </summary>
	internal void UpdateControllerState(bool isControllerMode) {
		commandPanel.SetActive (!isControllerMode);
		controllerCursor.gameObject.SetActive(isControllerMode);
		UpdateLeftPanelButtonsVisibility ();
		MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.UpdateControllerMode (isControllerMode);
	}

	/// <summary>
	/// Ping and colour-mode buttons appear only in mouse play during a multiplayer game; reset
	/// camera needs only mouse play.
	/// </summary>
	private void UpdateLeftPanelButtonsVisibility() {
		pingButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
		colorModeRoot.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
		pingAttackButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
		pingDefenseButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
		resetCameraButton.SetActive (!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
	}
}
