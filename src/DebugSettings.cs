using UnityEngine;

/// <summary>
/// The debug choices of the settings menu.
/// </summary>
internal static class DebugSettings
{
	/// <summary>
	/// Which skills are unlocked: those of the campaign, all or none.
	/// </summary>
	internal enum SkillMode
	{
		Campaign,
		All,
		None
	}

	internal enum DamageMode
	{
		Normal
	}

	internal enum EvasionMode
	{
		Off,
		On
	}

	internal static bool isEasyMode
	{
		get { return IsOn(SettingsUI.SettingType.EasyMode); }
		set { SettingsUI.settingsArray[(int)SettingsUI.SettingType.EasyMode].SetFloatValue(value ? 1 : 0); }
	}

	internal static bool lineFormationsEnabled
	{
		get { return IsOn(SettingsUI.SettingType.LineFormationsEnabled); }
	}

	/// <summary>
	/// 0 is off; 1 to 3 are protanopia, deuteranopia and tritanopia, as the setting lists them.
	/// </summary>
	internal static int simulateColorBlindnessType
	{
		get { return Mathf.RoundToInt(SettingsUI.settingsArray[(int)SettingsUI.SettingType.SimulateColorBlindness].value); }
	}

	static bool IsOn(SettingsUI.SettingType type)
	{
		return Mathf.RoundToInt(SettingsUI.settingsArray[(int)type].value) > 0;
	}
}
