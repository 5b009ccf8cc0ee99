using UnityEngine;

/// <summary>
/// The command panel of controller mode. It shows while the controller is in use, and its support
/// tabs flash when the local player receives air or other support.
/// </summary>
public class CommandPanelPS4UI : MonoBehaviourSingleton<CommandPanelPS4UI>
{
	public GameObject panel;
	/// <summary>
	/// One animator per support type, indexed by the type's value.
	/// </summary>
	public Animator[] supportReceivedAnimators;

	internal void ClientStart()
	{
		ClientUpdate();
	}

	internal void ClientUpdate()
	{
		bool controller = MonoBehaviourSingleton<Controller>.instance.isControllerMode;
		if (panel && panel.activeSelf != controller)
		{
			panel.SetActive(controller);
		}
	}

	internal void OnAddAirSupportEvent(AircraftType type, PlayerId player)
	{
		Flash((int)type);
	}

	internal void OnAddExternalSupportEvent(int type, PlayerId player)
	{
		Flash(type);
	}

	void Flash(int index)
	{
		if (index >= 0 && index < supportReceivedAnimators.Length && supportReceivedAnimators[index])
		{
			supportReceivedAnimators[index].Play("TabFlash");
		}
	}
}
