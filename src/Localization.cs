using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's strings. They come from the "Localization" text asset, a spreadsheet in Excel XML
/// form: the first row names the languages above their columns, the first column holds the keys.
/// A key without text in the loaded language takes the first language's text; an unknown key is
/// its own text, so labels that hold no key show unchanged.
/// </summary>
public class Localization : MonoBehaviourSingleton<Localization>
{
	const string stringsAsset = "Localization";

	Dictionary<string, string> texts = new Dictionary<string, string>();

	/// <summary>
	/// The language whose strings are loaded, empty before the first load.
	/// </summary>
	internal string LoadedLanguage { get; private set; } = string.Empty;

	/// <summary>
	/// Loads the strings of the language chosen in the settings.
	/// </summary>
	internal void ResetLanguage()
	{
		LoadLanguage(LanguageSettings.textLanguage);
	}

	internal void LoadLanguage(string language)
	{
		TextAsset textAsset = Resources.Load<TextAsset>(stringsAsset);
		if (textAsset == null)
		{
			texts.Clear();
			LoadedLanguage = language;
			Debug.LogError("Localization: no strings asset " + stringsAsset);
			return;
		}
		LoadStrings(language, textAsset);
	}

	/// <summary>
	/// Reads the language's strings from the spreadsheet.
	/// </summary>
	internal void LoadStrings(string language, TextAsset textAsset)
	{
		texts.Clear();
		LoadedLanguage = language;
		int languageColumn = -1;
		Dictionary<int, string> keysByRow = new Dictionary<int, string>();
		Dictionary<string, string> fallback = new Dictionary<string, string>();
		new ExcelReader().ReadFromFile(textAsset, (worksheet, row, cell, text) =>
		{
			if (worksheet != 0)
			{
				return;
			}
			if (row == 0)
			{
				if (cell > 0 && text.Equals(language, StringComparison.OrdinalIgnoreCase))
				{
					languageColumn = cell;
				}
			}
			else if (cell == 0)
			{
				keysByRow[row] = text;
			}
			else if (keysByRow.ContainsKey(row))
			{
				if (cell == 1)
				{
					fallback[keysByRow[row]] = text;
				}
				if (cell == languageColumn)
				{
					texts[keysByRow[row]] = text;
				}
			}
		});
		foreach (KeyValuePair<string, string> pair in fallback)
		{
			if (!texts.ContainsKey(pair.Key))
			{
				texts[pair.Key] = pair.Value;
			}
		}
	}

	internal bool ContainsKey(string key)
	{
		return key != null && texts.ContainsKey(key);
	}

	internal string GetLocalizedText(string key)
	{
		string text;
		if (key != null && texts.TryGetValue(key, out text))
		{
			return text;
		}
		return key;
	}
}
