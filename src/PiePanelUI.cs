using UnityEngine;

/// <summary>
/// The radial command panel of controller mode. It shows the unit, aircraft or factory commands,
/// opens while the controller's right shoulder is held, and while it is open the left stick picks
/// a command instead of moving the camera.
/// </summary>
public class PiePanelUI : MonoBehaviourSingleton<PiePanelUI>
{
	internal enum PieType
	{
		Unit,
		AirCraft,
		Factory
	}

	public GameObject panel;
	public GameObject unitPie;
	public GameObject aircraftPie;
	public GameObject factoryPie;

	internal PieType pieType;
	internal bool isLeftStickLocked;

	internal bool IsActive { get { return panel && panel.activeSelf; } }

	internal void SetType(PieType type)
	{
		pieType = type;
		if (unitPie)
		{
			unitPie.SetActive(type == PieType.Unit);
		}
		if (aircraftPie)
		{
			aircraftPie.SetActive(type == PieType.AirCraft);
		}
		if (factoryPie)
		{
			factoryPie.SetActive(type == PieType.Factory);
		}
	}

	internal void SetActive(bool active)
	{
		if (panel)
		{
			panel.SetActive(active);
		}
		isLeftStickLocked = active;
	}

	internal void ClientUpdate()
	{
		bool held = MonoBehaviourSingleton<Controller>.instance.isControllerMode && Input.GetKey(KeyCode.JoystickButton5);
		if (held != IsActive)
		{
			SetActive(held);
		}
	}
}
