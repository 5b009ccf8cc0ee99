// Stand-in for the Unity engine: UnityEngine.EventSystems. The EventSystem keeps the selected object and
// sends select/deselect to its handlers; pointer events reach handlers when sent through ExecuteEvents
// (no device feeds them here unless the host does). The StandaloneInputModule does the keyboard's part:
// arrow keys move the selection, Return submits to it (and clicks its parts that answer only a click, as
// there is no pointer), Escape cancels it (see there). EventTrigger calls
// the listeners of its entries.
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

	public interface ISubmitHandler : IEventSystemHandler
	{
		void OnSubmit(BaseEventData eventData);
	}

	public interface ICancelHandler : IEventSystemHandler
	{
		void OnCancel(BaseEventData eventData);
	}

	public interface IMoveHandler : IEventSystemHandler
	{
		void OnMove(AxisEventData eventData);
	}

	public enum MoveDirection { Left, Up, Right, Down, None }

	public class BaseEventData
	{
		public GameObject selectedObject;

		public BaseEventData(EventSystem eventSystem)
		{
			selectedObject = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
		}
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }

		public InputButton button;

		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}
	}

	public class AxisEventData : BaseEventData
	{
		public Vector2 moveVector;
		public MoveDirection moveDir;

		public AxisEventData(EventSystem eventSystem) : base(eventSystem)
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

		public static readonly Action<ISelectHandler, BaseEventData> selectHandler = (h, e) => h.OnSelect(e);
		public static readonly Action<IDeselectHandler, BaseEventData> deselectHandler = (h, e) => h.OnDeselect(e);
		public static readonly Action<ISubmitHandler, BaseEventData> submitHandler = (h, e) => h.OnSubmit(e);
		public static readonly Action<ICancelHandler, BaseEventData> cancelHandler = (h, e) => h.OnCancel(e);
		public static readonly Action<IMoveHandler, BaseEventData> moveHandler = (h, e) => h.OnMove((AxisEventData)e);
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

		// Each frame, after the scripts' Update, the first enabled input module beside the current EventSystem
		// processes its input: a UI event that a key sends reaches the game's Update in the next frame, so the
		// press that opens a page is not read again by that page.
		protected virtual void LateUpdate()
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

	// The keyboard's part (pointer raycasts need a renderer, so no pointer events). Each frame, with navigation
	// events on: an arrow key (or a fed "Horizontal"/"Vertical" axis leaving 0) sends a move to the selected
	// object (a Selectable moves the selection on); with nothing selected (or a Selectable that a CanvasGroup shuts
	// off, as its page closed under it: a pointer would leave it) it selects firstSelectedGameObject,
	// else the active scene's first active interactable Selectable in hierarchy order. Else Return/Enter or Space (the
	// engine's default Submit keys) sends a submit (with nothing selected, to the Button shown last) and Escape (or a fed
	// "Cancel") a cancel to the selected object.
	public class StandaloneInputModule : BaseInputModule
	{
		Vector2 lastAxes;

		public override void Process()
		{
			var eventSystem = EventSystem.current;
			if (eventSystem == null || !eventSystem.sendNavigationEvents)
				return;
			var axes = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
			var move = axes.x != 0f && lastAxes.x == 0f ? new Vector2(Mathf.Sign(axes.x), 0f) : axes.y != 0f && lastAxes.y == 0f ? new Vector2(0f, Mathf.Sign(axes.y)) : Vector2.zero;
			lastAxes = axes;
			var moveDir = Input.GetKeyDown(KeyCode.LeftArrow) ? MoveDirection.Left : Input.GetKeyDown(KeyCode.RightArrow) ? MoveDirection.Right
				: Input.GetKeyDown(KeyCode.UpArrow) ? MoveDirection.Up : Input.GetKeyDown(KeyCode.DownArrow) ? MoveDirection.Down
				: move.x < 0f ? MoveDirection.Left : move.x > 0f ? MoveDirection.Right : move.y > 0f ? MoveDirection.Up : move.y < 0f ? MoveDirection.Down : MoveDirection.None;
			var selected = eventSystem.currentSelectedGameObject;
			if (moveDir != MoveDirection.None)
			{
				var selectable = selected != null ? selected.GetComponent<UnityEngine.UI.Selectable>() : null;
				if (selected == null || !selected.activeInHierarchy || selectable != null && selectable.interactable && !selectable.IsInteractable())
					eventSystem.SetSelectedGameObject(FirstSelectable(eventSystem));
				else
					ExecuteEvents.Execute(selected, new AxisEventData(eventSystem) { moveDir = moveDir, moveVector = moveDir == MoveDirection.Left ? Vector2.left : moveDir == MoveDirection.Right ? Vector2.right : moveDir == MoveDirection.Up ? Vector2.up : Vector2.down }, ExecuteEvents.moveHandler);
			}
			else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space) || Input.GetButtonDown("Submit"))
			{
				ExecuteEvents.Execute(selected != null ? selected : UnityEngine.UI.Button.lastShown != null ? UnityEngine.UI.Button.lastShown.gameObject : null, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
				// There is no pointer: the selected item's parts that answer only a click (a key binding, an event
				// trigger) are clicked, as a pointer would click it.
				if (selected != null)
					foreach (var click in selected.GetComponents<IPointerClickHandler>())
						if (!(click is UnityEngine.UI.Selectable))
							click.OnPointerClick(new PointerEventData(eventSystem));
			}
			else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetButtonDown("Cancel"))
				ExecuteEvents.Execute(selected, new BaseEventData(eventSystem), ExecuteEvents.cancelHandler);
		}

		static GameObject FirstSelectable(EventSystem eventSystem)
		{
			if (eventSystem.firstSelectedGameObject != null && eventSystem.firstSelectedGameObject.activeInHierarchy)
				return eventSystem.firstSelectedGameObject;
			foreach (var root in SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
				foreach (var selectable in root.GetComponentsInChildren<UnityEngine.UI.Selectable>())
					if (selectable.IsInteractable() && selectable.enabled)
						return selectable.gameObject;
			return null;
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
