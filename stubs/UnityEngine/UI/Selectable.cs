// Stand-in for the Unity engine: UnityEngine.UI selectables (Selectable, Button, Toggle, ToggleGroup,
// Dropdown, InputField, Scrollbar, Slider) as state and events: a Button's onClick calls its listeners, a
// Toggle's isOn, a Dropdown's value, an InputField's text and a Scrollbar's or Slider's value raise their
// onValueChanged.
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

	public class Selectable : UIBehaviour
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

		protected bool Usable { get { return interactable && enabled && gameObject.activeInHierarchy; } }

		public virtual void Select()
		{
			if (EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject);
		}
	}

	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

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

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		public Graphic graphic;
		public ToggleEvent onValueChanged = new ToggleEvent();
		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;

		public ToggleGroup group
		{
			get { return m_Group; }
			set
			{
				if (m_Group != null)
					m_Group.UnregisterToggle(this);
				m_Group = value;
				if (m_Group != null)
				{
					m_Group.RegisterToggle(this);
					if (m_IsOn)
						m_Group.NotifyToggleOn(this);
				}
			}
		}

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
	}

	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public string text;
			public Sprite image;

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

		public bool IsExpanded { get { return expanded; } }

		public void RefreshShownValue()
		{
			if (captionText != null)
				captionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : string.Empty;
		}

		public void Show()
		{
			if (Usable)
				expanded = true;
		}

		public void Hide()
		{
			expanded = false;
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

		public bool isFocused { get { return focused; } }

		public void ActivateInputField()
		{
			if (Usable)
				focused = true;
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
