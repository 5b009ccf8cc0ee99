/*
 * Asset listing the UI and voice language names, with English as the only voice default.
 */
using UnityEngine;

public class LanguageDataConfig : ScriptableObject
{
    public string[] uiLanguages = new string[] { };
    public string[] voiceLanguages = new string[] { "English" };
}
