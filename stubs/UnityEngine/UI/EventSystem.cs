// Stand-in for the Unity engine: UnityEngine.EventSystems. The EventSystem keeps the selected object and
// sends select/deselect to its handlers; pointer events reach handlers when sent through ExecuteEvents
// (no device feeds them here unless the host does). EventTrigger calls the listeners of its entries.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake()
		{
		}

		protected virtual void OnEnable()
		{
		}

		protected virtual void Start()
		{
		}

		protected virtual void OnDisable()
		{
		}

		protected virtual void OnDestroy()
		{
		}
	}

	public interface IEventSystemHandler
	{
	}

	public interface IPointerEnterHandler : IEventSystemHandler
	{
		void OnPointerEnter(PointerEventData eventData);
	}

	public interface IPointerExitHandler : IEventSystemHandler
	{
		void OnPointerExit(PointerEventData eventData);
	}

	public interface IPointerDownHandler : IEventSystemHandler
	{
		void OnPointerDown(PointerEventData eventData);
	}

	public interface IPointerClickHandler : IEventSystemHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}

	public interface ISelectHandler : IEventSystemHandler
	{
		void OnSelect(BaseEventData eventData);
	}

	public interface IDeselectHandler : IEventSystemHandler
	{
		void OnDeselect(BaseEventData eventData);
	}

	public class BaseEventData
	{
		public GameObject selectedObject;
		public bool used;

		public BaseEventData(EventSystem eventSystem)
		{
			selectedObject = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
		}

		public void Use()
		{
			used = true;
		}
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }

		public InputButton button;
		public Vector2 position;
		public GameObject pointerEnter;
		public GameObject pointerPress;
		public int clickCount;

		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}
	}

	// Sends an event to every handler of type T among the components of a GameObject.
	public static class ExecuteEvents
	{
		public static bool Execute<T>(GameObject target, BaseEventData eventData, Action<T, BaseEventData> functor) where T : IEventSystemHandler
		{
			if (target == null)
				return false;
			var handled = false;
			foreach (var component in target.GetComponents<Component>())
				if (component is T handler && (!(component is Behaviour behaviour) || (behaviour.enabled && behaviour.gameObject.activeInHierarchy)))
				{
					functor(handler, eventData);
					handled = true;
				}
			return handled;
		}

		public static readonly Action<IPointerEnterHandler, BaseEventData> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);
		public static readonly Action<IPointerExitHandler, BaseEventData> pointerExitHandler = (h, e) => h.OnPointerExit((PointerEventData)e);
		public static readonly Action<IPointerDownHandler, BaseEventData> pointerDownHandler = (h, e) => h.OnPointerDown((PointerEventData)e);
		public static readonly Action<IPointerClickHandler, BaseEventData> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
		public static readonly Action<ISelectHandler, BaseEventData> selectHandler = (h, e) => h.OnSelect(e);
		public static readonly Action<IDeselectHandler, BaseEventData> deselectHandler = (h, e) => h.OnDeselect(e);
	}

	public class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; set; }

		public GameObject firstSelectedGameObject;
		public bool sendNavigationEvents = true;

		GameObject selected;
		bool selecting;

		public GameObject currentSelectedGameObject
		{
			get { return selected; }
		}

		public void SetSelectedGameObject(GameObject selected)
		{
			if (selecting || selected == this.selected)
				return;
			selecting = true;
			var eventData = new BaseEventData(this);
			ExecuteEvents.Execute(this.selected, eventData, ExecuteEvents.deselectHandler);
			this.selected = selected;
			ExecuteEvents.Execute(selected, eventData, ExecuteEvents.selectHandler);
			selecting = false;
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			current = this;
		}

		protected override void Start()
		{
			base.Start();
			if (firstSelectedGameObject != null)
				SetSelectedGameObject(firstSelectedGameObject);
		}

		protected override void OnDisable()
		{
			if (current == this)
				current = null;
			base.OnDisable();
		}

		// Each frame the first enabled input module beside the current EventSystem processes its input.
		protected virtual void Update()
		{
			if (current != this)
				return;
			foreach (var module in GetComponents<BaseInputModule>())
				if (module.enabled)
				{
					module.Process();
					break;
				}
		}
	}

	public abstract class BaseInputModule : UIBehaviour
	{
		public abstract void Process();
	}

	// Reads no device here: the host may feed Input, but pointer raycasts need a renderer, so it sends nothing.
	public class StandaloneInputModule : BaseInputModule
	{
		public override void Process()
		{
		}
	}

	public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerClick, Select, Deselect }

	public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler
	{
		[Serializable]
		public class TriggerEvent : UnityEvent<BaseEventData>
		{
		}

		[Serializable]
		public class Entry
		{
			public EventTriggerType eventID = EventTriggerType.PointerClick;
			public TriggerEvent callback = new TriggerEvent();
		}

		public List<Entry> triggers = new List<Entry>();

		void Execute(EventTriggerType id, BaseEventData eventData)
		{
			foreach (var entry in triggers)
				if (entry.eventID == id && entry.callback != null)
					entry.callback.Invoke(eventData);
		}

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			Execute(EventTriggerType.PointerEnter, eventData);
		}

		public virtual void OnPointerExit(PointerEventData eventData)
		{
			Execute(EventTriggerType.PointerExit, eventData);
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			Execute(EventTriggerType.PointerDown, eventData);
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			Execute(EventTriggerType.PointerClick, eventData);
		}

		public virtual void OnSelect(BaseEventData eventData)
		{
			Execute(EventTriggerType.Select, eventData);
		}

		public virtual void OnDeselect(BaseEventData eventData)
		{
			Execute(EventTriggerType.Deselect, eventData);
		}
	}
}
