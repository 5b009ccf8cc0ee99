using UnityEngine;

/// <summary>
/// The earlier save and load page, which the controller still sets up buttons for; it is open
/// while its panel is shown.
/// </summary>
public class LoadSaveUI : MonoBehaviourSingleton<LoadSaveUI>
{
	public GameObject panel;

	internal bool isActive { get { return panel && panel.activeSelf; } }
}
