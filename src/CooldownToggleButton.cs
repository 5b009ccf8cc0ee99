using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A toggle button that shows a cooldown: its fill image grows with the cooldown's progress, and
/// its sprites follow the transition set on it.
/// </summary>
public class CooldownToggleButton : MonoBehaviour
{
	public Toggle toggle;
	public Image cooldownImage;
	/// <summary>
	/// The sprites of the button's states; the help request buttons change the disabled one.
	/// </summary>
	public SpriteState transition;

	internal bool Interactable
	{
		get { return toggle.interactable; }
		set
		{
			toggle.spriteState = transition;
			toggle.interactable = value;
		}
	}

	internal bool IsToggled
	{
		get { return toggle.isOn; }
		set { toggle.isOn = value; }
	}

	/// <summary>
	/// Shows the cooldown's progress from 0 to 1; a negative value hides it.
	/// </summary>
	internal void SetCooldown(float progress)
	{
		if (cooldownImage)
		{
			cooldownImage.gameObject.SetActive(progress >= 0f);
			cooldownImage.fillAmount = Mathf.Clamp01(progress);
		}
	}
}
