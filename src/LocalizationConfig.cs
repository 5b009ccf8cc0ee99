using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The languages the game offers. The built-in LanguageDataConfig lists the UI and voice languages;
/// voice languages that are no UI language come as additional language bundles, and the language
/// bundles that are installed may add more languages when they are merged.
/// </summary>
internal class LocalizationConfig
{
	static LocalizationConfig _instance;

	internal static LocalizationConfig instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new LocalizationConfig();
				_instance.LoadConfigurations();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Languages with built-in text; the first one is built into the game, the others each have a
	/// language bundle.
	/// </summary>
	internal string[] uiLanguages = new string[0];
	/// <summary>
	/// Voice-only languages, whose bundles follow those of uiLanguages.
	/// </summary>
	internal string[] additionalLanguages = new string[0];
	internal string[] voiceLanguages = new string[0];
	/// <summary>
	/// Languages whose mission and briefing voices are built into the game.
	/// </summary>
	internal string[] campaignLanguages = new string[0];
	internal string[] availableUILanguages = new string[0];
	internal string[] availableVoiceLanguages = new string[0];

	internal void LoadConfigurations()
	{
		LanguageDataConfig config = Resources.Load<LanguageDataConfig>("LanguageDataConfig");
		if (config == null)
		{
			config = ScriptableObject.CreateInstance<LanguageDataConfig>();
		}
		uiLanguages = config.uiLanguages;
		voiceLanguages = config.voiceLanguages;
		campaignLanguages = config.voiceLanguages;
		List<string> additional = new List<string>();
		foreach (string language in voiceLanguages)
		{
			if (GetLanguageIndex(uiLanguages, language) < 0)
			{
				additional.Add(language);
			}
		}
		additionalLanguages = additional.ToArray();
		MergeConfigurations();
	}

	/// <summary>
	/// Makes available the built-in languages and those whose language bundle is installed, and
	/// adds the languages that the installed bundles' own configurations list.
	/// </summary>
	internal void MergeConfigurations()
	{
		List<string> ui = new List<string>();
		List<string> voice = new List<string>(voiceLanguages);
		for (int i = 0; i < uiLanguages.Length; i++)
		{
			if (i == 0 || File.Exists(BundlePath(uiLanguages[i])))
			{
				ui.Add(uiLanguages[i]);
			}
		}
		string[] languages = Concat(uiLanguages, additionalLanguages);
		for (int i = 1; i < languages.Length; i++)
		{
			string path = BundlePath(languages[i]);
			if (!File.Exists(path))
			{
				continue;
			}
			LanguageDataConfig bundleConfig = AssetBundleManager.LoadLanguageAsset<LanguageDataConfig>(i, "Assets/LanguageDataConfig.asset");
			if (bundleConfig == null)
			{
				continue;
			}
			foreach (string language in bundleConfig.uiLanguages)
			{
				if (!ui.Exists(l => l.Equals(language, StringComparison.OrdinalIgnoreCase)))
				{
					ui.Add(language);
				}
			}
			foreach (string language in bundleConfig.voiceLanguages)
			{
				if (!voice.Exists(l => l.Equals(language, StringComparison.OrdinalIgnoreCase)))
				{
					voice.Add(language);
				}
			}
		}
		availableUILanguages = ui.ToArray();
		availableVoiceLanguages = voice.ToArray();
		voiceLanguages = availableVoiceLanguages;
	}

	/// <summary>
	/// The position of the language in the list, ignoring case, or -1.
	/// </summary>
	internal static int GetLanguageIndex(string[] languages, string language)
	{
		for (int i = 0; i < languages.Length; i++)
		{
			if (languages[i].Equals(language, StringComparison.OrdinalIgnoreCase))
			{
				return i;
			}
		}
		return -1;
	}

	internal int GetAvailableVoiceLanguageIndex(string language)
	{
		return GetLanguageIndex(availableVoiceLanguages, language);
	}

	/// <summary>
	/// The language bundle index of the language (0 is built in), or -1 when no bundle has it.
	/// </summary>
	internal int GetLanguageGlobalIndexEx(string language)
	{
		return GetLanguageIndex(Concat(uiLanguages, additionalLanguages), language);
	}

	static string BundlePath(string language)
	{
		return "AssetBundles/" + language.ToLowerInvariant();
	}

	static string[] Concat(string[] first, string[] second)
	{
		string[] result = new string[first.Length + second.Length];
		first.CopyTo(result, 0);
		second.CopyTo(result, first.Length);
		return result;
	}
}
