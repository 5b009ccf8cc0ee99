using UnityEngine;

/// <summary>
/// The title screen with the intro videos. It ends at the first key, click or controller button,
/// and remembers whether that came from a controller, so the main menu starts in controller mode.
/// </summary>
public class TitleUI : MonoBehaviourSingleton<TitleUI>
{
	internal static bool TitleUIEnded;
	internal static bool WasEngagedWithController;

	void Update()
	{
		if (TitleUIEnded)
		{
			return;
		}
		for (KeyCode key = KeyCode.JoystickButton0; key <= KeyCode.JoystickButton19; key++)
		{
			if (Input.GetKeyDown(key))
			{
				WasEngagedWithController = true;
				TitleUIEnded = true;
				return;
			}
		}
		if (Input.anyKeyDown)
		{
			WasEngagedWithController = false;
			TitleUIEnded = true;
		}
	}
}
