using UnityEngine;

/// <summary>
/// The developer options of the main menu.
/// </summary>
public class MainMenuDebugUI : MonoBehaviourSingleton<MainMenuDebugUI>
{
	/// <summary>
	/// Whether the profile menu offers the saved replays.
	/// </summary>
	public bool showReplays;
}
