using UnityEngine;

/// <summary>
/// The sound choices of the settings menu.
/// </summary>
internal static class SoundSettings
{
	/// <summary>
	/// Whether the game keeps playing sound while its window is not in focus.
	/// </summary>
	internal static bool playSoundInBackground
	{
		get { return Mathf.RoundToInt(SettingsUI.settingsArray[(int)SettingsUI.SettingType.PlaySoundInBackground].value) > 0; }
	}
}
