using UnityEngine;

/// <summary>
/// The control choices of the settings menu.
/// </summary>
internal static class ControlSettings
{
	internal enum CameraZoomMode
	{
		Normal,
		Extended
	}

	internal enum CameraMouseInputMode
	{
		Normal,
		Alternative
	}

	internal static KeyboardLayoutScheme keyboardLayoutScheme
	{
		get { return (KeyboardLayoutScheme)Mathf.RoundToInt(Get(SettingsUI.SettingType.KeyboardLayoutScheme)); }
		set { SettingsUI.settingsArray[(int)SettingsUI.SettingType.KeyboardLayoutScheme].SetFloatValue((int)value); }
	}

	internal static CameraZoomMode cameraZoomMode
	{
		get { return (CameraZoomMode)Mathf.RoundToInt(Get(SettingsUI.SettingType.CameraZoomMode)); }
	}

	internal static CameraMouseInputMode cameraMouseInputMode
	{
		get { return (CameraMouseInputMode)Mathf.RoundToInt(Get(SettingsUI.SettingType.CameraMouseInputMode)); }
	}

	/// <summary>
	/// The slider value, 0 to 1, that scales the camera pan speed with the mouse.
	/// </summary>
	internal static float mousePanSensitivity
	{
		get { return Get(SettingsUI.SettingType.MousePanSensitivity); }
	}

	internal static float keyboardPanSensitivity
	{
		get { return Get(SettingsUI.SettingType.KeyboardPanSensitivity); }
	}

	static float Get(SettingsUI.SettingType type)
	{
		return SettingsUI.settingsArray[(int)type].value;
	}
}
