/*
 * Keeps a settings slider in step with its setting: SetValue writes it silently, arrow keys step
 * it by keyStep while it is selected, and greying out blocks input.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A setting with a value from 0 to 1 on a slider; a change goes to SettingsUI.OnValueChanged.
/// </summary>
public class SliderUI : MonoBehaviour
{
	public Slider slider;
	public GameObject greyedOutOverlay;
	public float keyStep = 0.05f;

	internal SettingsUI.SettingType settingType;

	/// <summary>
	/// Set only during SetValue, so the onValueChanged callback does not echo a value written from
	/// settings back to them.
	/// </summary>
	bool settingValue;

	void Start()
	{
		slider.onValueChanged.AddListener(OnSliderChanged);
	}

	void OnSliderChanged(float newValue)
	{
		if (!settingValue)
		{
			MonoBehaviourSingleton<SettingsUI>.instance.OnValueChanged(settingType, newValue);
		}
	}

	internal void SetValue(float newValue)
	{
		settingValue = true;
		slider.value = newValue;
		settingValue = false;
	}

	internal void SetGreyedOut(bool state)
	{
		slider.interactable = !state;
		if (greyedOutOverlay)
		{
			greyedOutOverlay.SetActive(state);
		}
	}

	internal void ClientUpdate()
	{
		if (!slider.interactable || MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject != gameObject)
		{
			return;
		}
		if (Input.GetKeyDown(KeyCode.RightArrow))
		{
			// Clamped so stepping stays within 0 to 1; for example 0.98 + 0.05 gives 1.
			slider.value = Mathf.Clamp01(slider.value + keyStep);
		}
		else if (Input.GetKeyDown(KeyCode.LeftArrow))
		{
			slider.value = Mathf.Clamp01(slider.value - keyStep);
		}
	}
}
