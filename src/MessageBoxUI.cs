/*
 * Runs a single modal message box that shows localized text, a set of accept/back buttons chosen
 * by dialog type, and an optional text input. Opening it records the shared CommonUI current panel
 * and the event system's selection, then takes both over; closing hands them back and plays the
 * fade-out. By default, opening clears selectAction and backAction, so callers open with SetActive
 * first and then assign them. Accept and Back close the box and run the matching action once.
 * ClientUpdate maps Escape to Back and, for input dialogs, Return to Accept.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class MessageBoxUI : MonoBehaviourSingleton<MessageBoxUI> {
	/// <summary>
	/// Serializable so the references can be assigned in the inspector; the plain buttons serve
	/// mouse input and the controller variants replace them in controller mode.
	/// </summary>
	[Serializable]
	public struct Panel {
		public GameObject panel;

		public Text text;

		public Button backButton;

		public Button acceptButton;

		public Button backControllerButton;

		public Button acceptControllerButton;

		public GameObject inputPanel;

		public Text inputFieldTitle;

		public InputField inputField;

		public GameObject PS4TouchPad;
	}

	/// <summary>
	/// Selects which buttons SetupDialogByType shows; None shows no buttons at all.
	/// </summary>
	public enum MessageBoxType {
		Ok,
		YesNo,
		None,
		OkCancel,
		Cancel,
		InputDialog,
		YesQuit
	}

	public Panel panel;

	/// <summary>
	/// Set last in SetActive, so during an open it still holds the previous state, which tells a
	/// repeat open apart from a first one.
	/// </summary>
	internal bool isActive;

	internal GameObject parent;

	/// <summary>
	/// Restored as the event system selection on close, so focus returns to where it was before the
	/// dialog opened.
	/// </summary>
	internal GameObject originalSelectedObject;

	internal Action selectAction;

	internal Action backAction;

	private MessageBoxType type;

	/// <summary>
	/// Shows text that the caller has already localized.
	/// </summary>
	internal void SetText(string text) {
		SetText(text, false);
	}

	/// <summary>
	/// With shouldLocalize, text is treated as a localization key rather than as display text.
	/// </summary>
	internal void SetText(string text, bool shouldLocalize) {
		if (shouldLocalize) {
			panel.text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
		}
		else {
			panel.text.text = text;
		}
	}

	internal void SetInputText(string text) {
		panel.inputFieldTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
		// Clears the previous entry, puts keyboard focus in the field and blanks the body text, so
		// only the title shows above the input.
		panel.inputField.text = string.Empty;
		panel.inputField.ActivateInputField();
		panel.inputField.Select();
		panel.text.text = string.Empty;
	}

	internal void SetActive(bool state, MessageBoxType type = MessageBoxType.YesNo, string text = "", bool clearActions = true) {
		if (state) {
			this.type = type;
			SetupDialogByType();
			base.transform.GetComponent<Animator>().Play("FadeIn");
			// Panel and selection are captured only on the first open; re-opening a box that is
			// already shown, to change its type or text, keeps the original restore targets
			// instead of recording the box itself.
			if (!isActive) {
				SetCurrentPanel();
				SetSelectedObject();
			}
			if (type == MessageBoxType.InputDialog) {
				SetInputText(text);
			}
			else {
				SetText(text, shouldLocalize: true);
			}
		}
		else {
			// A close hands back whatever parent holds and then nulls it, so each close is meant
			// to follow exactly one open.
			MetaGameSingleton<CommonUI>.instance.currentPanel = parent;
			parent = null;
			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(originalSelectedObject);
			originalSelectedObject = null;
			base.transform.GetComponent<Animator>().Play("FadeOut");
		}
		// Clearing runs on both open and close, so actions assigned before opening are lost unless
		// clearActions is false.
		if (clearActions) {
			ClearActions();
		}
		isActive = state;
	}

	internal void SetSelectedObject() {
		originalSelectedObject = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
	}

	internal void SetCurrentPanel() {
		parent = MetaGameSingleton<CommonUI>.instance.currentPanel;
		MetaGameSingleton<CommonUI>.instance.currentPanel = panel.panel;
	}

	internal void SetupDialogByType() {
		// Every optional element is hidden first, so nothing enabled for a previous dialog type
		// stays visible.
		panel.backButton.gameObject.SetActive(false);
		panel.acceptButton.gameObject.SetActive(false);
		panel.backControllerButton.gameObject.SetActive(false);
		panel.acceptControllerButton.gameObject.SetActive(false);
		panel.PS4TouchPad.SetActive(false);
		panel.inputPanel.SetActive(false);
		// button is the back or negative slot and button2 the accept or positive slot; both switch
		// to the controller variants in controller mode.
		Button button = panel.backButton;
		Button button2 = panel.acceptButton;
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			button = panel.backControllerButton;
			button2 = panel.acceptControllerButton;
		}
		switch (type) {
		case MessageBoxType.Ok:
			button2.gameObject.SetActive(true);
			button2.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Ok");
			break;
		case MessageBoxType.YesNo:
			button.gameObject.SetActive(true);
			button.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("No");
			button2.gameObject.SetActive(true);
			button2.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Yes");
			break;
		case MessageBoxType.None:
			break;
		case MessageBoxType.OkCancel:
			button.gameObject.SetActive(true);
			button.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Cancel");
			button2.gameObject.SetActive(true);
			button2.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Ok");
			break;
		case MessageBoxType.Cancel:
			button.gameObject.SetActive(true);
			button.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Cancel");
			break;
		case MessageBoxType.InputDialog:
			button.gameObject.SetActive(true);
			button.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Cancel");
			button2.gameObject.SetActive(true);
			button2.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Ok");
			panel.inputPanel.SetActive(true);
			break;
		case MessageBoxType.YesQuit:
			button.gameObject.SetActive(true);
			button.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Quit");
			button2.gameObject.SetActive(true);
			button2.GetComponentInChildren<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Yes");
			break;
		}
	}

	private void ClearActions() {
		// Empty delegates rather than null let Accept and Back invoke the stored action without a
		// check.
		selectAction = delegate {
		};
		backAction = delegate {
		};
	}

	/// <summary>
	/// The dialog is closed before the callback runs, so the callback can open a new dialog;
	/// actions are cleared just before it runs rather than by SetActive.
	/// </summary>
	public void Accept() {
		SetActive(state: false, MessageBoxType.YesNo, string.Empty, clearActions: false);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
		Action action = selectAction;
		ClearActions();
		action();
	}

	/// <summary>
	/// Mirrors Accept, but runs backAction.
	/// </summary>
	public void Back() {
		SetActive(state: false, MessageBoxType.YesNo, string.Empty, clearActions: false);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
		Action action = backAction;
		ClearActions();
		action();
	}

	internal void ClientUpdate() {
		// Escape triggers Back for every dialog type, including those that show no back button.
		if (Input.GetKeyDown(KeyCode.Escape)) {
			Back();
		}
		if (type == MessageBoxType.InputDialog && Input.GetKeyDown(KeyCode.Return)) {
			Accept();
		}
	}

	internal bool IsPlayingFadeIn() {
		// True whenever the CanvasGroup alpha is anything but exactly 1, which covers a fade in
		// progress and also a fully faded-out box.
		return 1f != base.GetComponent<CanvasGroup>().alpha;
	}
}
