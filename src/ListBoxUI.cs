using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A setting that picks one of its options with a previous and a next arrow (or left and right
/// while it is selected); a change goes to SettingsUI.OnValueChanged.
/// </summary>
public class ListBoxUI : MonoBehaviour
{
	public Text valueText;
	public GameObject greyedOutOverlay;

	internal SettingsUI.SettingType settingType;
	internal List<string> options = new List<string>();

	int value;
	bool greyedOut;

	internal void SetValue(float newValue)
	{
		value = Mathf.RoundToInt(newValue);
		UpdateValue();
	}

	internal void UpdateValue()
	{
		value = Mathf.RoundToInt(SettingsUI.settingsArray[(int)settingType].value);
		if (valueText)
		{
			valueText.text = value >= 0 && value < options.Count ? options[value] : string.Empty;
		}
	}

	internal void SetGreyedOut(bool state)
	{
		greyedOut = state;
		if (greyedOutOverlay)
		{
			greyedOutOverlay.SetActive(state);
		}
	}

	/// <summary>
	/// The next option, wrapping to the first; the right arrow calls this.
	/// </summary>
	public void Next()
	{
		Step(1);
	}

	/// <summary>
	/// The previous option, wrapping to the last; the left arrow calls this.
	/// </summary>
	public void Prev()
	{
		Step(-1);
	}

	void Step(int direction)
	{
		if (greyedOut || options.Count == 0)
		{
			return;
		}
		int next = (value + direction + options.Count) % options.Count;
		MonoBehaviourSingleton<SettingsUI>.instance.OnValueChanged(settingType, next);
		UpdateValue();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	internal void ClientUpdate()
	{
		if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject != gameObject)
		{
			return;
		}
		if (Input.GetKeyDown(KeyCode.RightArrow))
		{
			Next();
		}
		else if (Input.GetKeyDown(KeyCode.LeftArrow))
		{
			Prev();
		}
	}
}
