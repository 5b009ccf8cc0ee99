/*
 * Drives the platform's on-screen text input dialog and records what the player typed. ShowDialog
 * opens a multiline dialog with a given title and length limit, choosing its input language from
 * the game's text language setting. The handler subscribed in Start turns each dialog result into
 * ImeText and ShouldSend for other code to read. Update pumps the dialog plugin every frame, and
 * CloseIfOpened aborts a dialog still on screen.
 */
using UnityEngine;
using Sony.PS4.Dialog;
using static Sony.PS4.Dialog.Ime;
using Sony.PS4.Dialog.Messages;

public class PS4ImeDialog : MetaGameSingleton<PS4ImeDialog> {
    /// <summary>
    /// Holds the text of the last dialog that ended with OK; it is set to empty after any other
    /// result and is null before the first result.
    /// </summary>
    public string ImeText { get; private set; }

    private const uint MAX_TEXT_LENGTH = 256;

    /// <summary>
    /// Results are only recorded after this subscription is made, so Start must run before a
    /// dialog's result arrives.
    /// </summary>
    private void Start() {
        Sony.PS4.Dialog.Ime.OnGotIMEDialogResult += OnGotIMEDialogResult;
    }

    private void Update() {
        //Run the DialogMain plugin each frame so that the plugin continues WebAPIs 
        // and get warned if an event occures
        Sony.PS4.Dialog.Main.Update();
    }

    /// <summary>
    /// Does nothing while a dialog is already open, so a second call cannot replace the title or
    /// limit of the dialog on screen.
    /// </summary>
    internal void ShowDialog(string title, uint maxTextLength) {
        if (Ime.IsDialogOpen)
            return;

        SceImeDialogParam param = new SceImeDialogParam();
        SceImeParamExtended extended = new SceImeParamExtended();

        // Follows the game's text language: for example "German" yields GERMAN, and any
        // unrecognised name yields ENGLISH.
        param.supportedLanguages = GetImeLanguage();
        param.option = Option.MULTILINE;
        param.title = title;
        param.maxTextLength = maxTextLength;
        // Each dialog opens with an empty input field rather than the previous ImeText.
        param.inputTextBuffer = string.Empty;

        Ime.Open(param, extended);
    }

    internal void CloseIfOpened() {
        if (Ime.IsDialogOpen)
            Ime.Abort();                        // close the dialog.    
    }

    public bool ShouldSend { get; set; }
    /// <summary>
    /// ShouldSend stays true for OK and for any result other than ABORTED; only an aborted dialog
    /// clears it, and every non-OK result empties ImeText.
    /// </summary>
    private void OnGotIMEDialogResult(PluginMessage msg) {
        ImeDialogResult result = Ime.GetResult();
        ShouldSend = true;

        if (result.result == EnumImeDialogResult.RESULT_OK) {
            ImeText = result.text;
        }
        else if (result.result == EnumImeDialogResult.RESULT_ABORTED) {
            ShouldSend = false;
            ImeText = string.Empty;
        }
        else {
            ImeText = string.Empty;
        }
    }

    /// <summary>
    /// Uses exact, case-sensitive equality, so a value such as "english" matches nothing and falls
    /// through to the ENGLISH default.
    /// </summary>
    private FlagsSupportedLanguages GetImeLanguage() {
        string currentLangI = LanguageSettings.textLanguage;


        if ("English" == currentLangI) {
            return FlagsSupportedLanguages.ENGLISH;
        }

        if ("French" == currentLangI) {
            return FlagsSupportedLanguages.FRENCH;
        }

        if ("German" == currentLangI) {
            return FlagsSupportedLanguages.GERMAN;
        }

        if ("Italian" == currentLangI) {
            return FlagsSupportedLanguages.ITALIAN;
        }

        if ("Japanese" == currentLangI) {
            return FlagsSupportedLanguages.JAPANESE;
        }

        if ("Korean" == currentLangI) {
            return FlagsSupportedLanguages.KOREAN;
        }

        if ("Polish" == currentLangI) {
            return FlagsSupportedLanguages.POLISH;
        }

        if ("Russian" == currentLangI) {
            return FlagsSupportedLanguages.RUSSIAN;
        }

        if ("Spanish" == currentLangI) {
            return FlagsSupportedLanguages.SPANISH;
        }
        if ("SimplifiedChinese" == currentLangI) {
            return FlagsSupportedLanguages.SIMPLIFIED_CHINESE;
        }
        if ("TraditionalChinese" == currentLangI) {
            return FlagsSupportedLanguages.TRADITIONAL_CHINESE;
        }


        return FlagsSupportedLanguages.ENGLISH;

    }



}
