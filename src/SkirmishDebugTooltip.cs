using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The skirmish debug panel's tooltip: a text box shown at a screen position.
/// </summary>
public class SkirmishDebugTooltip : MonoBehaviour
{
	public Text label;

	public void ShowTooltip(string text, Vector2 position)
	{
		label.text = text;
		transform.position = position;
		gameObject.SetActive(true);
	}

	public void HideTooltip()
	{
		gameObject.SetActive(false);
	}
}
