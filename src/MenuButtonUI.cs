/*
 * Drives the text colour and panel messaging of one menu button, and provides static helpers that
 * configure a whole column of such buttons. Pointer and selection events move a button between
 * normal, highlighted, pushed and disabled colours. Clicks, hovers and resets are forwarded by
 * SendMessage to the owning panel together with the button's integer type. SetupButtons fills the
 * column from a list of menu types, hides surplus buttons and then wires up/down navigation
 * through SetNavigation. The other static helpers find a button by its type to enable, select or
 * flag it. The panel field must be set before any click, hover or reset, since those paths send to
 * it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuButtonUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, ISelectHandler, IDeselectHandler {
	public Text text;

	internal GameObject panel;

	/// <summary>
	/// Integer form of a MenuType, written by SetupButtons and compared against (int)MenuType by
	/// the static lookup helpers; it is also the argument of every message sent to the panel.
	/// </summary>
	internal int buttonType;

	/// <summary>
	/// Found in Start under Text/warningstar and left null when that child is absent, so
	/// SetupWarning needs the matching button to have one.
	/// </summary>
	internal GameObject warning;

	/// <summary>
	/// Resting text is mid grey (140), highlight and pushed are both full white, and disabled is
	/// dark grey (64), so a press looks the same as a hover.
	/// </summary>
	private static Color normal = new Color32(140, 140, 140, 255);

	private static Color hl = new Color32(255, 255, 255, 255);

	private static Color pushed = new Color32(255, 255, 255, 255);

	private static Color disabledColor = new Color32(64, 64, 64, 255);

	/// <summary>
	/// Buttons start interactable, so a first SetInteractable(true) does nothing and only a real
	/// change of state repaints the text.
	/// </summary>
	private bool interactable = true;

	private void Start() {
		// The button needs a child named Text, because Find on the missing child's null result
		// would throw; a missing warningstar only yields null, which is checked below.
		Transform warningStar = base.gameObject.transform.Find("Text").Find("warningstar");
		if ((bool)warningStar) {
			warning = warningStar.gameObject;
		}
	}

	public void OnClick() {
		// A disabled button still reports clicks, under a separate message name, so the panel
		// learns of the click without receiving OnClick.
		if (interactable) {
			panel.SendMessage("OnClick", buttonType);
		}
		else {
			panel.SendMessage("OnDisabledClick", buttonType);
		}
	}

	internal void SetNormal() {
		// While disabled, neither the colour nor the OnNormal message changes, so pointer-exit and
		// deselect leave the dark disabled colour in place.
		if (interactable) {
			text.color = normal;
			// OnNormal is only sent while the panel object itself is active, so resetting buttons
			// on a hidden panel only recolours them.
			if (panel.gameObject.activeSelf) {
				panel.SendMessage("OnNormal", buttonType);
			}
		}
	}

	internal void SetHighlight() {
		// OnHighlight is sent before the interactable check, so the panel hears about hovering
		// over or selecting a disabled button too, though its colour stays unchanged.
		panel.SendMessage("OnHighlight", buttonType);
		if (interactable) {
			text.color = hl;
		}
	}

	internal void SetPushed() {
		if (interactable) {
			text.color = pushed;
		}
	}

	internal void SetDisabled() {
		text.color = disabledColor;
	}

	internal void SetInteractable(bool state) {
		if (interactable != state) {
			interactable = state;
			if (state) {
				SetNormal();
			}
			else {
				SetDisabled();
			}
		}
	}

	public void OnPointerEnter(PointerEventData eventData) {
		SetHighlight();
	}

	public void OnPointerExit(PointerEventData eventData) {
		SetNormal();
	}

	public void OnPointerDown(PointerEventData eventData) {
		SetPushed();
	}

	public void OnPointerUp(PointerEventData eventData) {
		SetNormal();
	}

	public void OnSelect(BaseEventData eventData) {
		SetHighlight();
	}

	public void OnDeselect(BaseEventData eventData) {
		SetNormal();
	}

	/// <summary>
	/// Wraps up/down over the first wrapCount buttons, where wrapCount is the smaller length; with 3 types,
	/// button 0 goes up to button 2 and button 2 goes down to button 0. Throws if either array is
	/// empty in controller mode.
	/// </summary>
	internal static void SetNavigation(MenuButtonUI[] buttons, MenuType[] menuTypes) {
		// wrapCount limits the cycle to buttons that have a menu type: for 4 buttons and 3 types,
		// button 2 wraps down to button 0 rather than to hidden button 3, and button 3 itself gets
		// up to button 2 and down to button 0.
		int wrapCount = Mathf.Min(buttons.Length, menuTypes.Length);
		int i = 0;
		int buttonCount = buttons.Length;
		while (i < buttonCount) {
			Navigation navigation = default(Navigation);
			if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				// Mode.None turns off both automatic and explicit selection movement between the
				// buttons when no controller is in use.
				navigation.mode = Navigation.Mode.None;
				buttons[i].GetComponent<Button>().navigation = navigation;
			}
			else {
				navigation.mode = Navigation.Mode.Explicit;
				if (i == 0) {
					navigation.selectOnUp = buttons[wrapCount - 1].GetComponent<Button>();
				}
				else {
					navigation.selectOnUp = buttons[i - 1].GetComponent<Button>();
				}
				if (i + 1 < wrapCount) {
					navigation.selectOnDown = buttons[i + 1].GetComponent<Button>();
				}
				else {
					navigation.selectOnDown = buttons[0].GetComponent<Button>();
				}
				buttons[i].GetComponent<Button>().navigation = navigation;
			}
			i++;
		}
	}

	/// <summary>
	/// Appends toggle below lastCreated: lastCreated keeps its up link and now points down to
	/// toggle, while toggle points up to lastCreated and down to nothing. Calling it once per new
	/// toggle with the previous one yields a linear chain with no wrap; a null lastCreated makes
	/// toggle the head, with no up link.
	/// </summary>
	internal static void SetNavigation(Toggle lastCreated, Toggle toggle) {
		Navigation navigation = default(Navigation);
		if ((bool)lastCreated) {
			navigation.mode = Navigation.Mode.Explicit;
			navigation.selectOnUp = lastCreated.navigation.selectOnUp;
			navigation.selectOnDown = toggle;
			lastCreated.navigation = navigation;
		}
		navigation.mode = Navigation.Mode.Explicit;
		navigation.selectOnUp = lastCreated;
		navigation.selectOnDown = null;
		toggle.navigation = navigation;
	}

	internal static void SetupWarning(MenuButtonUI[] buttons, MenuType menuType) {
		int i = 0;
		int buttonCount = buttons.Length;
		while (i < buttonCount) {
			// Only the first button with a matching type is flagged; SetupButtons clears the
			// warnings again.
			if (buttons[i].buttonType == (int)menuType) {
				buttons[i].warning.SetActive(true);
				break;
			}
			i++;
		}
	}

	internal static void SetInteractable(MenuButtonUI[] buttons, MenuType menuType, bool state) {
		int i = 0;
		int buttonCount = buttons.Length;
		while (i < buttonCount) {
			if (buttons[i].buttonType == (int)menuType) {
				buttons[i].SetInteractable(state);
				break;
			}
			i++;
		}
	}

	internal static void SetupButtons(MenuButtonUI[] buttons, MenuType[] menuTypes) {
		int typeIndex = 0;
		bool selectedOne = false;
		int i = 0;
		int buttonCount = buttons.Length;
		// Types are assigned to buttons in order, one per button: for 5 buttons and 3 types,
		// buttons 0-2 get labels and types, and buttons 3-4 are reset and hidden.
		while (i < buttonCount) {
			if (typeIndex >= menuTypes.Length) {
				// Resetting before hiding clears a highlight or pushed colour, so the button does
				// not reappear in that state.
				buttons[i].gameObject.GetComponent<MenuButtonUI>().SetNormal();
				buttons[i].gameObject.SetActive(false);
			}
			else {
				buttons[i].gameObject.SetActive(true);
				buttons[i].SetInteractable(true);
				if (MonoBehaviourSingleton<Controller>.instance.isControllerMode && !selectedOne) {
					selectedOne = true;
					buttons[i].gameObject.GetComponent<Button>().Select();
				}
				MenuType menuType = menuTypes[typeIndex];
				// The label is the localized text for the enum name, upper-cased.
				string label = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(menuType.ToString()).ToUpper();
				buttons[i].text.text = label;
				buttons[i].buttonType = (int)menuType;
				if ((bool)buttons[i].warning) {
					buttons[i].warning.SetActive(false);
				}
				typeIndex++;
			}
			i++;
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			// Controller mode needs a non-empty buttons array here, because buttons[0] is selected
			// unconditionally.
			buttons[0].gameObject.GetComponent<Button>().Select();
		}
		SetNavigation(buttons, menuTypes);
	}

	internal static void SetInteractable(MenuButtonUI[] buttons, MenuType[] menuTypes) {
		int i = 0;
		int buttonCount = buttons.Length;
		while (i < buttonCount) {
			// A button is enabled exactly when its type appears in menuTypes; with menuTypes {A,
			// C}, buttons typed A and C are enabled and one typed B is disabled.
			bool state = Array.IndexOf(menuTypes, (MenuType)buttons[i].buttonType) >= 0;
			buttons[i].SetInteractable(state);
			i++;
		}
	}

	internal static void SelectButton(MenuButtonUI[] buttons, MenuType type) {
		// Selection only moves under controller input; with a mouse this does nothing.
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			int i = 0;
			int buttonCount = buttons.Length;
			while (i < buttonCount) {
				if (buttons[i].buttonType == (int)type) {
					buttons[i].gameObject.GetComponent<Button>().Select();
					break;
				}
				i++;
			}
		}
	}

	internal void ClientUpdate() {
	}
}
