using UnityEngine;

/// <summary>
/// A page of the main menu with no content of its own (credits, diary, mods): it opens over the
/// menu and goes back to it when closed.
/// </summary>
public class MainMenuPageUI<T> : MonoBehaviourSingleton<T> where T : MainMenuPageUI<T>
{
	public GameObject panel;

	internal bool isActive;

	internal void SetActive(bool state)
	{
		isActive = state;
		panel.SetActive(state);
		MetaGameSingleton<CommonUI>.instance.currentPanel = state ? gameObject : null;
	}

	/// <summary>
	/// While the page is open: Escape goes back.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
	}

	/// <summary>
	/// The back button calls this.
	/// </summary>
	public void Back()
	{
		SetActive(false);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainSubMenu();
	}
}
