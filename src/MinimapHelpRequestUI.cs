/*
 * Drives the two minimap buttons that let the local player place or cancel a minor or major team
 * help request in a multiplayer game with a skirmish AI. Initialize calls Reset to clear
 * per-button state, then shows the panel only when the game is multiplayer and GameLogic supplies
 * a PlayerSkirmishAI. After that, Update re-reads the AI's current minor and major requests every
 * frame. SetButtonState maps each request onto an enabled, toggled or disabled look and touches
 * the button only when that state changes. Pressing a button either cancels the player's own
 * running request or starts a GameInput drag mode, whose type is kept in pendingRequestType until
 * the drag mode ends.
 */
using System.Collections.Generic;
using Kite.UI;
using UnityEngine;
using UnityEngine.UI;

public class MinimapHelpRequestUI : MonoBehaviourSingleton<MinimapHelpRequestUI>
{
	/// <summary>
	/// Pairs a button with the two sprites used as its disabled image while it is toggled:
	/// multiDisabledSprite when another player owns the request, cancelableDisabledSprite otherwise
	/// and after Reset.
	/// </summary>
	[System.Serializable]
	public class HelpRequestButton
	{
		public CooldownToggleButton button;

		public Sprite multiDisabledSprite;

		public Sprite cancelableDisabledSprite;
	}

	/// <summary>
	/// SetButtonState produces only Available, Toggled and Disabled. None is the seed value Reset
	/// stores, so the first computed state always differs from it and gets applied.
	/// </summary>
	public enum ButtonState
	{
		None = 0,
		Available = 1,
		Toggled = 2,
		Disabled = 3,
		DisabledInMulti = 4,
		PendingRequest = 5
	}

	public enum State
	{
		Disabled = 0,
		Hidden = 1,
		Shown = 2
	}

	public HelpRequestButton minorRequestButton;

	public HelpRequestButton majorRequestButton;

	public Text tooltip;

	public HorizontalLayoutGroup buttonLayout;

	/// <summary>
	/// Holds the last state applied to each button, so SetButtonState can skip repeated updates.
	/// Reset must run before SetButtonState, because the dictionary indexer throws for a button
	/// that has no entry.
	/// </summary>
	private Dictionary<HelpRequestButton, ButtonState> buttonStates = new Dictionary<HelpRequestButton, ButtonState>();

	private State currentState;

	/// <summary>
	/// The request type the player is currently placing by dragging; None means no placement is in
	/// progress. Update sets it back to None once GameInput leaves both team-request drag modes.
	/// </summary>
	public TeamRequestType pendingRequestType;

	private SkirmishAI skirmishAI;

	private bool isInitialized;

	/// <summary>
	/// Fetched from GameLogic on the first read and then cached. Reset and Initialize null the
	/// cache, so a new game fetches the AI again.
	/// </summary>
	public SkirmishAI SkirmishAI
	{
		get
		{
			if (skirmishAI == null)
			{
				skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.PlayerSkirmishAI;
			}
			return skirmishAI;
		}
	}

	/// <summary>
	/// Reads as Disabled whenever IsAvailable is false, whatever value is stored. The setter
	/// compares against this reported value, so while the panel is unavailable an assignment of
	/// Disabled is skipped. Any accepted change activates both buttons only for Shown while
	/// available, and deactivates them otherwise.
	/// </summary>
	public State CurrentState
	{
		get
		{
			if (!IsAvailable)
			{
				return State.Disabled;
			}
			return currentState;
		}
		set
		{
			if (value != CurrentState)
			{
				currentState = value;
				bool active = value == State.Shown && IsAvailable;
				minorRequestButton.button.gameObject.SetActive(active);
				majorRequestButton.button.gameObject.SetActive(active);
			}
		}
	}

	public bool HasPendingRequestClick => pendingRequestType != TeamRequestType.None;

	public bool IsAvailable
	{
		get
		{
			// Reads the cached field rather than the SkirmishAI property, so this stays false
			// until something such as Initialize has fetched the AI. Initialize is also the only
			// place that sets isInitialized.
			if (skirmishAI != null && isInitialized && Multiplayer.instance.IsMultiplayerGame)
			{
				return MonoBehaviourSingleton<GameLogic>.instance != null;
			}
			return false;
		}
	}

	private void Update()
	{
		if (!IsAvailable)
		{
			return;
		}
		// While a placement is pending, the current drag mode decides its type. If the player has
		// left both team-request drag modes, the type becomes None and the buttons are refreshed.
		if (HasPendingRequestClick)
		{
			if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MajorTeamRequest)
			{
				pendingRequestType = TeamRequestType.Major;
			}
			else if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MinorTeamRequest)
			{
				pendingRequestType = TeamRequestType.Minor;
			}
			else
			{
				pendingRequestType = TeamRequestType.None;
			}
			if (!HasPendingRequestClick)
			{
				InitButtons();
			}
		}
		// Runs every frame, so cooldown fills and toggle states follow the AI's requests as they
		// change.
		InitButtons();
	}

	public void UpdateControllerMode(bool isControllerMode)
	{
		State state = (isControllerMode ? State.Hidden : State.Shown);
		// When the visible state changes while a team-request drag mode is active, that command is
		// cleared, so no placement carries on after the buttons are switched.
		if (state != CurrentState)
		{
			CurrentState = state;
			if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MajorTeamRequest || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MinorTeamRequest)
			{
				MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
			}
		}
	}

	public void Initialize()
	{
		// Reset runs first so that buttonStates has an entry for each button before InitButtons
		// reads them. When there is no multiplayer game or no AI, the whole GameObject is
		// deactivated.
		Reset();
		skirmishAI = null;
		bool isActive = Multiplayer.instance.IsMultiplayerGame && SkirmishAI != null;
		base.gameObject.SetActive(isActive);
		if (isActive)
		{
			buttonLayout.enabled = true;
			isInitialized = true;
			InitButtons();
			// Reset has already stored Hidden with both buttons deactivated, so setting Hidden
			// here changes nothing, while setting Shown activates the buttons.
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
			{
				CurrentState = State.Hidden;
			}
			else
			{
				CurrentState = State.Shown;
			}
		}
		else
		{
			CurrentState = State.Disabled;
		}
	}

	/// <summary>
	/// Seeds both buttons with None and their cancelable sprite, then applies a null request so
	/// that no cooldown is shown. SetButtonState reads GameLogic.instance, so that instance must
	/// exist when Reset runs.
	/// </summary>
	public void Reset()
	{
		skirmishAI = null;
		buttonStates.Clear();
		buttonStates.Add(minorRequestButton, ButtonState.None);
		buttonStates.Add(majorRequestButton, ButtonState.None);
		minorRequestButton.button.transition.disabledSprite = minorRequestButton.cancelableDisabledSprite;
		majorRequestButton.button.transition.disabledSprite = majorRequestButton.cancelableDisabledSprite;
		SetButtonState(minorRequestButton, null);
		SetButtonState(majorRequestButton, null);
		CurrentState = State.Hidden;
	}

	private void InitButtons()
	{
		if (SkirmishAI != null)
		{
			SetButtonState(minorRequestButton, SkirmishAI.CurrentMinorTeamRequest);
			SetButtonState(majorRequestButton, SkirmishAI.CurrentMajorTeamRequest);
		}
	}

	private void SetButtonState(HelpRequestButton requestButton, SkirmishTeamRequest request)
	{
		CooldownToggleButton button = requestButton.button;
		ButtonState buttonState = ButtonState.None;
		float cooldownProgress = 0f;
		if (request != null)
		{
			// A positive CooldownNormalized is shown as 1 minus its value; for example, 0.25 gives
			// a progress of 0.75, which disables the button below. A value of zero or less, or no
			// request at all, passes -1. A value of 1 gives a progress of 0, which does not
			// disable the button.
			cooldownProgress = ((!(request.CooldownNormalized > 0f)) ? (-1f) : (1f - request.CooldownNormalized));
			button.SetCooldown(cooldownProgress);
		}
		else
		{
			button.SetCooldown(-1f);
		}
		// The checks run in priority order: everything is Disabled until the countdown has ended,
		// the type being placed stays Available, a running cooldown disables the button, and an
		// active request (neither Finished nor state 0) is Toggled. Otherwise the button is
		// Available.
		if (!MonoBehaviourSingleton<GameLogic>.instance.countDownProecessEnded)
		{
			buttonState = ButtonState.Disabled;
		}
		else if (HasPendingRequestClick && request != null && pendingRequestType == request.type)
		{
			buttonState = ButtonState.Available;
		}
		else if (cooldownProgress > 0f)
		{
			buttonState = ButtonState.Disabled;
		}
		else if (request != null && request.CurrentState != SkirmishTeamRequest.State.Finished && request.CurrentState != 0)
		{
			buttonState = ButtonState.Toggled;
		}
		else
		{
			buttonState = ButtonState.Available;
		}
		// Returns early when the state is unchanged, so the tooltip and button properties are
		// touched only on a transition.
		if (buttonState == buttonStates[requestButton])
		{
			return;
		}
		// The tooltip is hidden on every transition; ShowTooltip rebuilds its text from the
		// request's current state the next time it is called.
		HideTooltip(button.gameObject);
		buttonStates[requestButton] = buttonState;
		switch (buttonState)
		{
		case ButtonState.Available:
			button.Interactable = true;
			button.IsToggled = false;
			break;
		case ButtonState.Toggled:
		{
			// Only the requester can press a toggled button, which cancels the request. For other
			// players the button is not interactable and shows multiDisabledSprite.
			bool isOwnRequest = request != null && request.requester.ident == MonoBehaviourSingleton<GameLogic>.instance.localPlayer;
			button.Interactable = isOwnRequest;
			button.transition.disabledSprite = ((!isOwnRequest) ? requestButton.multiDisabledSprite : requestButton.cancelableDisabledSprite);
			button.IsToggled = true;
			break;
		}
		case ButtonState.Disabled:
			button.Interactable = false;
			button.IsToggled = false;
			break;
		}
	}

	/// <summary>
	/// If a request of this type exists, the press issues a CancelTeamRequest command, but only
	/// when the local player made the request; for anyone else's request it does nothing. With no
	/// current request, it sets the pending type and the matching GameInput drag mode together,
	/// which Update relies on to keep the pending type alive.
	/// </summary>
	private void SetPendingHelpRequest(TeamRequestType requestType)
	{
		SkirmishTeamRequest skirmishTeamRequest = null;
		if (SkirmishAI != null)
		{
			skirmishTeamRequest = ((requestType == TeamRequestType.Minor) ? SkirmishAI.CurrentMinorTeamRequest : SkirmishAI.CurrentMajorTeamRequest);
		}
		if (skirmishTeamRequest != null)
		{
			if (skirmishTeamRequest.requester.ident == MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
			{
				CommandQueue.Command command = new CommandQueue.Command
				{
					commandType = UnitCommandType.CancelTeamRequest,
					teamRequestType = requestType
				};
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(command);
			}
		}
		else
		{
			pendingRequestType = requestType;
			MonoBehaviourSingleton<GameInput>.instance.dragMode = ((requestType == TeamRequestType.Minor) ? GameInput.DragMode.MinorTeamRequest : GameInput.DragMode.MajorTeamRequest);
			InitButtons();
		}
	}

	public void ShowTooltip(GameObject requestButton)
	{
		// Any GameObject other than the major button is treated as the minor one.
		TeamRequestType teamRequestType = ((!(requestButton == majorRequestButton.button.gameObject)) ? TeamRequestType.Minor : TeamRequestType.Major);
		SkirmishTeamRequest skirmishTeamRequest = null;
		if (SkirmishAI != null)
		{
			skirmishTeamRequest = ((teamRequestType == TeamRequestType.Minor) ? SkirmishAI.CurrentMinorTeamRequest : SkirmishAI.CurrentMajorTeamRequest);
		}
		// The cancel text is used while the request is pending or executing. The unavailable text
		// is used while CooldownNormalized is not exactly 1. The plain text is used when there is
		// no request or the cooldown is complete.
		bool isRunning = skirmishTeamRequest != null && (skirmishTeamRequest.CurrentState == SkirmishTeamRequest.State.PendingNextCommandExecution || skirmishTeamRequest.CurrentState == SkirmishTeamRequest.State.ExecutingCommand);
		bool cooldownDone = skirmishTeamRequest == null || skirmishTeamRequest.CooldownNormalized == 1f;
		string tooltipKey = string.Empty;
		switch (teamRequestType)
		{
		case TeamRequestType.Minor:
			if (isRunning)
			{
				tooltipKey = "MinorHelpRequestCancelButton_Tooltip";
				break;
			}
			tooltipKey = ((!cooldownDone) ? "MinorHelpRequestUnavailableButton_Tooltip" : "MinorRequestButtonTooltip");
			break;
		case TeamRequestType.Major:
			if (isRunning)
			{
				tooltipKey = "MajorHelpRequestCancelButton_Tooltip";
				break;
			}
			tooltipKey = ((!cooldownDone) ? "MajorHelpRequestUnavailableButton_Tooltip" : "MajorRequestButtonTooltip");
			break;
		}
		KeyboardCommand command = ((teamRequestType != TeamRequestType.Minor) ? KeyboardCommand.ToggleMajorNumbersTeamRequest : KeyboardCommand.ToggleMinorNumbersTeamRequest);
		// The bound keyboard shortcut is appended in parentheses, and the tooltip's parent object
		// is activated to show it.
		tooltip.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(tooltipKey) + " (" + KeyboardLayoutSchemes.GetLocalizationForKeyCommand(command) + ")";
		tooltip.transform.parent.gameObject.SetActive(value: true);
	}

	public void HideTooltip(GameObject requestButton)
	{
		tooltip.transform.parent.gameObject.SetActive(value: false);
	}

	/// <summary>
	/// Button callbacks; each one passes its own type to SetPendingHelpRequest.
	/// </summary>
	public void OnMinorAIHelpRequestButtonPressed()
	{
		SetPendingHelpRequest(TeamRequestType.Minor);
	}

	public void OnMajorAIHelpRequestButtonPressed()
	{
		SetPendingHelpRequest(TeamRequestType.Major);
	}
}
