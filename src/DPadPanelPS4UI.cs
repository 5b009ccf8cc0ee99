using UnityEngine;

/// <summary>
/// The hints of the controller's direction pad, shown while the controller is in use and the game
/// is not paused.
/// </summary>
public class DPadPanelPS4UI : MonoBehaviourSingleton<DPadPanelPS4UI>
{
	public GameObject panel;

	internal void ClientUpdate()
	{
		bool shown = MonoBehaviourSingleton<Controller>.instance.isControllerMode && !MetaGameSingleton<MetaGame>.instance.isPaused;
		if (panel && panel.activeSelf != shown)
		{
			panel.SetActive(shown);
		}
	}
}
