using UnityEngine;

/// <summary>
/// The language choices of the settings menu, read from its Language page. The text language list
/// holds "SystemDefault" and then each UI language with the suffix "Translated"; each voice list
/// holds "Native", "SameAsText" and then the voice languages.
/// </summary>
internal static class LanguageSettings
{
	const string defaultLanguage = "English";
	const string translatedSuffix = "Translated";

	/// <summary>
	/// The UI language: the chosen one, or for SystemDefault the system's language when the game
	/// has it and English otherwise.
	/// </summary>
	internal static string textLanguage
	{
		get
		{
			string value = SettingsUI.settingsArray[(int)SettingsUI.SettingType.TextLanguage].stringValue;
			if (!string.IsNullOrEmpty(value) && value.EndsWith(translatedSuffix))
			{
				return value.Substring(0, value.Length - translatedSuffix.Length);
			}
			string system = Application.systemLanguage == SystemLanguage.ChineseSimplified ? "SimplifiedChinese" : Application.systemLanguage.ToString();
			string[] languages = LocalizationConfig.instance.availableUILanguages;
			return LocalizationConfig.GetLanguageIndex(languages, system) >= 0 ? system : defaultLanguage;
		}
	}

	/// <summary>
	/// The voice language of the menus and extras; SameAsText gives the text language.
	/// </summary>
	internal static string menuVoiceLanguage
	{
		get { return GetVoiceLanguage(SettingsUI.SettingType.MenuVoiceLanguage); }
	}

	/// <summary>
	/// The voice language of the mission chatter; Native follows the menu voice language, which is
	/// never Native.
	/// </summary>
	internal static string missionChatterVoiceLanguage
	{
		get
		{
			if (Mathf.RoundToInt(SettingsUI.settingsArray[(int)SettingsUI.SettingType.MissionChatterVoiceLanguage].value) == 0)
			{
				return menuVoiceLanguage;
			}
			return GetVoiceLanguage(SettingsUI.SettingType.MissionChatterVoiceLanguage);
		}
	}

	/// <summary>
	/// The voice of allied units as an index into LocalizationConfig.voiceLanguages; -1 is each
	/// unit's native language.
	/// </summary>
	internal static int allyVoiceType
	{
		get { return GetVoiceType(SettingsUI.SettingType.AllyVoiceLanguage); }
	}

	/// <summary>
	/// The voice of enemy units, as allyVoiceType.
	/// </summary>
	internal static int enemyVoiceType
	{
		get { return GetVoiceType(SettingsUI.SettingType.EnemyVoiceLanguage); }
	}

	static string GetVoiceLanguage(SettingsUI.SettingType type)
	{
		SettingsUI.SettingItem setting = SettingsUI.settingsArray[(int)type];
		return Mathf.RoundToInt(setting.value) == 1 ? textLanguage : setting.stringValue;
	}

	static int GetVoiceType(SettingsUI.SettingType type)
	{
		if (Mathf.RoundToInt(SettingsUI.settingsArray[(int)type].value) == 0)
		{
			return -1;
		}
		return LocalizationConfig.GetLanguageIndex(LocalizationConfig.instance.voiceLanguages, GetVoiceLanguage(type));
	}
}
