using SettingType = SettingsUI.SettingType;

/// <summary>
/// The gameplay options of the settings menu, read from its current values.
/// </summary>
internal static class GameplaySettings
{
	/// <summary>
	/// The listbox shows these names in order, so the values are the listbox indices.
	/// </summary>
	public enum UnitRangeFeedbackMode
	{
		Off,
		OnlySingleUnit,
		On
	}

	public enum ColorBlindMode
	{
		Off,
		On
	}

	internal static bool unitSilhouettesEnabled { get { return IsOn(SettingType.UnitSilhouettes); } }
	internal static bool healthBarsEnabled { get { return IsOn(SettingType.HealthBars); } }
	internal static bool missionChattersEnabled { get { return IsOn(SettingType.MissionChatters); } }
	internal static bool hearingFeedbacksEnabled { get { return IsOn(SettingType.HearingFeedbacks); } }
	internal static bool unitStatusIconsEnabled { get { return IsOn(SettingType.UnitStatusIcons); } }
	internal static bool helpCallingFlaresEnabled { get { return IsOn(SettingType.HelpCallingFlares); } }
	internal static bool pauseOnFocusLostEnabled { get { return IsOn(SettingType.PauseOnFocusLost); } }
	internal static bool resumeOnFocusGainedEnabled { get { return IsOn(SettingType.ResumeOnFocusGained); } }

	internal static UnitRangeFeedbackMode unitRangeFeedbackMode
	{
		get { return (UnitRangeFeedbackMode)(int)SettingsUI.settingsArray[(int)SettingType.UnitRangeFeedbacks].value; }
	}

	/// <summary>
	/// Off/on options keep 0 for off and 1 for on.
	/// </summary>
	private static bool IsOn(SettingType type)
	{
		return SettingsUI.settingsArray[(int)type].value >= 1f;
	}
}
