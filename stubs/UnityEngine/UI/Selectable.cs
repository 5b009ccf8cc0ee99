// Stand-in for the Unity engine: UnityEngine.UI selectables (Selectable, Button, Toggle, ToggleGroup,
// Dropdown, InputField, Scrollbar, Slider) as state and events: a Button's onClick calls its listeners, a
// Toggle's isOn, a Dropdown's value, an InputField's text and a Scrollbar's or Slider's value raise their
// onValueChanged; a focused InputField takes the typed text. A Selectable is interactable while it and each
// enabled CanvasGroup on it or above it are; one under a disabled Canvas is not shown, and no key reaches it.
// A move event selects the Selectable its navigation gives (explicit targets, else the nearest usable one that
// way by position); a submit clicks a Button, flips a Toggle and opens a Dropdown's list (the arrows move in
// it, a submit picks, a cancel closes).
// Enter with nothing selected clicks the Button shown last (the stand-in has no pointer; a dialog that clears
// the selection shows its confirm button last).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[Serializable]
	public struct Navigation
	{
		public enum Mode { None = 0, Explicit = 4 }

		public Mode mode;
		public Selectable selectOnUp;
		public Selectable selectOnDown;
		public Selectable selectOnLeft;
		public Selectable selectOnRight;
	}

	[Serializable]
	public struct SpriteState
	{
		public Sprite highlightedSprite;
		public Sprite pressedSprite;
		public Sprite disabledSprite;
	}

	public class Selectable : UIBehaviour, IMoveHandler
	{
		public enum Transition { None, ColorTint, SpriteSwap, Animation }

		public Navigation navigation;
		public Transition transition = Transition.ColorTint;
		public SpriteState spriteState;
		public Graphic targetGraphic;
		[SerializeField] bool m_Interactable = true;

		public bool interactable
		{
			get { return m_Interactable; }
			set { m_Interactable = value; }
		}

		public Image image
		{
			get { return targetGraphic as Image; }
			set { targetGraphic = value; }
		}

		protected bool Usable { get { return IsInteractable() && enabled && gameObject.activeInHierarchy && Array.TrueForAll(gameObject.GetComponentsInParent<Canvas>(true), canvas => canvas.enabled); } }

		public bool IsInteractable()
		{
			foreach (CanvasGroup group in gameObject.GetComponentsInParent<CanvasGroup>(true))
			{
				if (group.enabled && !group.interactable)
					return false;
			}
			return interactable;
		}

		public virtual void Select()
		{
			if (EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject);
		}

		// Explicit navigation gives its targets. Any other mode is found by position: the stand-in has no pointer,
		// so the mode None the game gives its menu buttons in mouse mode does not shut out the keyboard here.
		public Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : FindSelectable(Vector3.left);
		public Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : FindSelectable(Vector3.right);
		public Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : FindSelectable(Vector3.up);
		public Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : FindSelectable(Vector3.down);

		// The usable Selectable that lies most nearly and most closely that way. Selectables of one root at this
		// one's own position count as stacked top to bottom in hierarchy order (as a vertical layout places them).
		public Selectable FindSelectable(Vector3 dir)
		{
			if (dir.y != 0f)
			{
				var stacked = transform.root.GetComponentsInChildren<Selectable>();
				for (int i = Array.IndexOf(stacked, this) + (dir.y < 0f ? 1 : -1); i >= 0 && i < stacked.Length; i += dir.y < 0f ? 1 : -1)
					if (stacked[i].Usable && stacked[i].transform.position == transform.position)
						return stacked[i];
			}
			Selectable best = null;
			float bestScore = 0f;
			foreach (var other in FindObjectsOfType<Selectable>())
			{
				var offset = other.transform.position - transform.position;
				float score = offset.sqrMagnitude > 0f ? Vector3.Dot(dir, offset) / offset.sqrMagnitude : 0f;
				if (other.Usable && score > bestScore)
				{
					best = other;
					bestScore = score;
				}
			}
			return best;
		}

		// Where explicit navigation gives no target up or down (the ends of a list the game links), the keyboard
		// goes on by position too, as a pointer would leave the list (left and right stay the list's own).
		public virtual void OnMove(AxisEventData eventData)
		{
			var target = eventData.moveDir == MoveDirection.Left ? FindSelectableOnLeft() : eventData.moveDir == MoveDirection.Right ? FindSelectableOnRight()
				: eventData.moveDir == MoveDirection.Up ? FindSelectableOnUp() : eventData.moveDir == MoveDirection.Down ? FindSelectableOnDown() : null;
			if (target == null && (eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down))
				target = FindSelectable(eventData.moveVector);
			if (target != null && target.Usable)
				target.Select();
		}
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		// The button shown last (what a dialog shows last is its confirm button): the input module presses it
		// when Enter meets no selection, as a pointer would click it.
		internal static Button lastShown;

		protected override void OnEnable()
		{
			base.OnEnable();
			lastShown = this;
		}

		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && Usable)
				m_OnClick.Invoke();
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (Usable)
				m_OnClick.Invoke();
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		public bool allowSwitchOff;
		readonly List<Toggle> toggles = new List<Toggle>();

		internal void RegisterToggle(Toggle toggle)
		{
			if (!toggles.Contains(toggle))
				toggles.Add(toggle);
		}

		internal void UnregisterToggle(Toggle toggle)
		{
			toggles.Remove(toggle);
		}

		public bool AnyTogglesOn()
		{
			return toggles.Exists(t => t.isOn);
		}

		// One toggle of the group on: the others go off.
		public void NotifyToggleOn(Toggle toggle)
		{
			foreach (var other in toggles.ToArray())
				if (other != toggle)
					other.isOn = false;
		}
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		public Graphic graphic;
		public ToggleEvent onValueChanged = new ToggleEvent();
		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;

		public bool isOn
		{
			get { return m_IsOn; }
			set
			{
				if (m_IsOn == value)
					return;
				m_IsOn = value;
				// A group that may not be all off keeps its last toggle on.
				if (m_Group != null && enabled && gameObject.activeInHierarchy && (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)))
				{
					m_IsOn = true;
					m_Group.NotifyToggleOn(this);
				}
				onValueChanged.Invoke(m_IsOn);
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (m_Group != null)
				m_Group.RegisterToggle(this);
		}

		protected override void OnDisable()
		{
			if (m_Group != null)
				m_Group.UnregisterToggle(this);
			base.OnDisable();
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left || !Usable)
				return;
			isOn = !isOn;
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (Usable)
				isOn = !isOn;
		}
	}

	public class Dropdown : Selectable, ISubmitHandler, ICancelHandler
	{
		[Serializable]
		public class OptionData
		{
			public string text;

			public OptionData()
			{
			}

			public OptionData(string text)
			{
				this.text = text;
			}
		}

		[Serializable]
		public class DropdownEvent : UnityEvent<int>
		{
		}

		public Text captionText;
		public DropdownEvent onValueChanged = new DropdownEvent();
		[SerializeField] List<OptionData> m_Options = new List<OptionData>();
		[SerializeField] int m_Value;
		bool expanded;
		int highlighted;

		// The option the list highlights while open, else the chosen one (null without options).
		internal string shownOption => m_Options.Count == 0 ? null : m_Options[Mathf.Clamp(expanded ? highlighted : m_Value, 0, m_Options.Count - 1)].text;

		public List<OptionData> options
		{
			get { return m_Options; }
			set { m_Options = value; RefreshShownValue(); }
		}

		public int value
		{
			get { return m_Value; }
			set
			{
				// Without options there is nothing to choose; the value stays.
				if (m_Options.Count == 0)
					return;
				var clamped = Mathf.Clamp(value, 0, m_Options.Count - 1);
				if (m_Value == clamped)
					return;
				m_Value = clamped;
				RefreshShownValue();
				onValueChanged.Invoke(m_Value);
			}
		}

		public void RefreshShownValue()
		{
			if (captionText != null)
				captionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : string.Empty;
		}

		public void Show()
		{
			if (Usable)
			{
				expanded = true;
				highlighted = m_Value;
			}
		}

		public void Hide()
		{
			expanded = false;
		}

		// While the list is open, up and down move among its options; else the selection moves on.
		public override void OnMove(AxisEventData eventData)
		{
			if (!expanded)
				base.OnMove(eventData);
			else if (eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down)
				highlighted = Mathf.Clamp(highlighted + (eventData.moveDir == MoveDirection.Down ? 1 : -1), 0, Math.Max(m_Options.Count - 1, 0));
		}

		// Submit opens the list; on the open list it picks the highlighted option (value raises onValueChanged)
		// and closes it. Cancel closes it.
		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (!expanded)
			{
				Show();
				return;
			}
			value = highlighted;
			Hide();
		}

		public virtual void OnCancel(BaseEventData eventData)
		{
			Hide();
		}
	}

	public class InputField : Selectable
	{
		[Serializable]
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		[Serializable]
		public class SubmitEvent : UnityEvent<string>
		{
		}

		public OnChangeEvent onValueChanged = new OnChangeEvent();
		public SubmitEvent onEndEdit = new SubmitEvent();
		[SerializeField] string m_Text = string.Empty;
		bool focused;

		public string text
		{
			get { return m_Text; }
			set
			{
				value = value ?? string.Empty;
				if (m_Text == value)
					return;
				m_Text = value;
				onValueChanged.Invoke(m_Text);
			}
		}

		public void ActivateInputField()
		{
			if (Usable)
				focused = true;
		}

		// A focused field takes the text typed in the frame; Backspace takes back its last character.
		void LateUpdate()
		{
			if (focused)
				text = (Input.GetKeyDown(KeyCode.Backspace) && m_Text.Length > 0 ? m_Text.Substring(0, m_Text.Length - 1) : m_Text) + Input.inputString;
		}

		// Ending the edit reports the text to onEndEdit.
		public void DeactivateInputField()
		{
			if (!focused)
				return;
			focused = false;
			onEndEdit.Invoke(m_Text);
		}
	}

	public class Scrollbar : Selectable
	{
		[Serializable]
		public class ScrollEvent : UnityEvent<float>
		{
		}

		public ScrollEvent onValueChanged = new ScrollEvent();
		[SerializeField] float m_Value;
		[SerializeField] float m_Size = 0.2f;

		public float value
		{
			get { return m_Value; }
			set
			{
				var clamped = Mathf.Clamp01(value);
				if (m_Value == clamped)
					return;
				m_Value = clamped;
				onValueChanged.Invoke(m_Value);
			}
		}

		public float size
		{
			get { return m_Size; }
			set { m_Size = Mathf.Clamp01(value); }
		}
	}

	public class Slider : Selectable
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		public SliderEvent onValueChanged = new SliderEvent();
		[SerializeField] float m_Value;

		public float value
		{
			get { return m_Value; }
			set
			{
				var clamped = Mathf.Clamp01(value);
				if (m_Value == clamped)
					return;
				m_Value = clamped;
				onValueChanged.Invoke(m_Value);
			}
		}
	}
}
