/*
 * This is the main class for circle selection
 * 
 */

using UnityEngine;

/// <summary>
/// Singleton component that, while enabled, shows an on-screen circle and each frame marks the
/// units under it as highlighted or selected. It starts disabled, and Update turns it off again
/// when the button is released or when a menu, a popup or the minimap takes over.
/// </summary>
public class SelectionCircle : MonoBehaviourSingleton<SelectionCircle>
{
	public GameObject selectionCircle;

	/// <summary>
	/// Mirrors whether the component is enabled. OnEnable sets it to true and OnDisable sets it to
	/// false, so other code can read it.
	/// </summary>
	internal bool isActive;

	/// <summary>
	/// Set when the button is released after the circle had been resized. While it is set, Update
	/// only waits for the left stick to return to idle, then disables the component.
	/// </summary>
	private bool isLeftStickLocked;
	private RectTransform rect;
	/// <summary>
	/// Current scale of the circle. It is reset to 0 on enable and stays 0 inside the dead zone,
	/// which lets Update tell a plain tap (size 0) from a resize.
	/// </summary>
	private float size;

	void Start()
	{
		rect = selectionCircle.GetComponent<RectTransform> ();
		// The component begins disabled, so it only runs once something enables it and OnEnable
		// shows the circle.
		enabled = false;
	}

	void SelectUnits ()
	{
		//peform selection by circle
		if (!CameraControl.main) 
		{
			return;
		}

		// calculate the threshold dot product
		float radius = selectionCircle.GetComponent<RectTransform>().lossyScale.x * rect.sizeDelta.x / 2;
		// The circle is tested as a cone from the camera rather than by projecting units to the
		// screen. This ray goes through the circle's centre, and the next goes through a point one
		// radius to the right.
		Ray ray = CameraControl.main.ScreenPointToRay (MonoBehaviourSingleton<GameInput>.instance.GetInputPosition ());
		Ray ray2 = CameraControl.main.ScreenPointToRay (MonoBehaviourSingleton<GameInput>.instance.GetInputPosition () + new Vector3(radius, 0));

		// Cosine of the cone's half-angle. A bigger radius gives a smaller threshold and so a
		// wider cone.
		float thresholdDot = Vector3.Dot (ray.direction, ray2.direction);

		// Joystick button 4 acts as the additive modifier. While it is held, units outside the
		// circle keep their selection.
		bool shiftIsDown = Input.GetKey (KeyCode.Joystick1Button4);
		int nbSelectedUnits = 0;

		// select them!
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
		{
			if (!unit) 
			{
				continue;
			}

			bool isSelectableUnit = !unit.IsAbandoned() && !unit.IsZeppelin() && unit.IsSelectable();
			if( isSelectableUnit )
			{
				Vector3 unitPos = unit.transform.position;
				// Aircraft are tested at their patrol position instead of their current transform
				// position.
				if (unit.prototype.type == UnitType.Aircraft)
				{
					unitPos = unit.state.patrolPosition;
				}
				Vector3 topos = unitPos - ray.origin;
				float dot = Vector3.Dot (ray.direction, topos.normalized);

				// A unit is inside when its direction is closer to the centre ray than the edge
				// ray is. For example, with a threshold of 0.99, a unit at dot 0.995 passes and
				// one at 0.98 does not.
				if (dot > thresholdDot)
				{
					// In Select drag mode, units inside are only highlighted. In any other mode
					// they are selected at once, pulsed and counted.
					if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Select)
					{
						unit.isHighlighted = true;
					}
					else
					{
						unit.isSelected = true;
						unit.feedback.PulseOutline ();
						++nbSelectedUnits;
					}
					// Skips the clearing below, so units inside the circle keep the state just
					// set.
					continue;
				}
			}

			// Reached by units outside the circle or not selectable. The highlight is always
			// cleared, but the selection is cleared only outside Select mode and when the modifier
			// is not held.
			unit.isHighlighted = false;
			if (!shiftIsDown && MonoBehaviourSingleton<GameInput>.instance.dragMode != GameInput.DragMode.Select)
			{
				unit.isSelected = false;
			}
		}
		// The tutorial is notified only when this pass actually selected at least one unit.
		// Highlight-only passes in Select mode never count.
		if(nbSelectedUnits > 0)
		{
			if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitMultiSelectionTutorial () || 
				MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitSelectionTutorial ()) 
			{
				MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent (MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial, true);
			}
			MonoBehaviourSingleton<TutorialSystemUI>.instance.UpdateNavalSelectionTutorial ();
		}
	}

	void OnEnable()
	{
		selectionCircle.SetActive (true);
		isActive = true;
		size = 0f;
	}

	void OnDisable()
	{
		selectionCircle.SetActive (false);
		isActive = false;
	}

	void Update()
	{
		if (!MonoBehaviourSingleton<GameInput>.instance) 
		{
			return;
		}

		// A menu, a tutorial popup or minimap mode cancels the circle outright and drops the stick
		// lock, so the next enable starts fresh.
		if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu || 
			MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive || 
			MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode )
		{
			selectionCircle.SetActive (false);
			enabled = false;
			isLeftStickLocked = false;
			return;
		}

		// lock the stick until the double select action is complete (otherwise you'll get a delay before you can do a double press RT + stick)
		if( isLeftStickLocked)
		{
			// The lock ends only when the stick is idle, and the component then turns itself off.
			if( MonoBehaviourSingleton<Controller>.instance.IsLeftStickInIdlelPosition() )
			{
				enabled = false;
				isLeftStickLocked = false;
			}
			return;
		}

		// Releasing button 0 ends the circle. If it was resized, the stick is locked; otherwise
		// the component is disabled at once. The circle is hidden and the pending command is
		// cleared. SelectUnits still runs once more on this frame.
		if (Input.GetKeyUp (KeyCode.Joystick1Button0))
		{
			if (size > 0)
				isLeftStickLocked = true;
			else
				enabled = false;

			selectionCircle.SetActive (false);
			MonoBehaviourSingleton<GameInput>.instance.ClearCommand (false);
		} 
		else if(!selectionCircle.gameObject.activeSelf)
		{
			selectionCircle.SetActive (true);
		}

		// Selection runs before the size update, so it uses the scale set on the previous frame.
		SelectUnits ();

		// Only Select mode resizes the circle from the stick. In other modes the last scale is
		// kept.
		if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Select)
		{
			float distStick = MonoBehaviourSingleton<Controller>.instance.lStickDir.magnitude;
			float DEADZONE = 0.01f;
			if (distStick < DEADZONE)
			{
				size = 0;
			}
			else
			{
				// Remaps the magnitude from [DEADZONE, 1] to [0, 1]. For example, 0.505 becomes
				// 0.495 / 0.99 = 0.5.
				distStick = (distStick - DEADZONE) / (1f - DEADZONE);

				// customize speed depening on wether the movement is on a diagonal
				if( Mathf.Abs( MonoBehaviourSingleton<Controller>.instance.lStickDir.x ) > Mathf.Abs( MonoBehaviourSingleton<Controller>.instance.lStickDir.z ) ||  
					Mathf.Abs( MonoBehaviourSingleton<Controller>.instance.lStickDir.z ) > Mathf.Abs( MonoBehaviourSingleton<Controller>.instance.lStickDir.x ) )
				{
					float zoomMax = 2f;
					float zoomMin = 0.85f;
					// Maps 0..1 onto 0.85..2. For example, 0.5 gives 0.85 + 0.5 × 1.15 = 1.425.
					size = zoomMin + (distStick * (zoomMax - zoomMin));
				}
				else
				{
					float zoomMax =  0.85f;
					float zoomMin = 0.4f;
					// On an exact diagonal, 0..1 maps onto 0.4..0.85.
					size = zoomMin + (distStick * (zoomMax - zoomMin));
				}
			}

			rect.localScale = new Vector3 (size, size, 0f);
		}
	}
}
