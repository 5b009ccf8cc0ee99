/*
 * Drives the PS4 saved-game plugin from Unity. Start subscribes handlers to the plugin's log and
 * SaveLoad events and initialises it, and Update pumps Main.Update every frame. The save, load and
 * delete requests return early while SaveLoad.IsBusy; otherwise they build slot parameters from
 * SetupGameParams and call SaveLoad, and results arrive only through the event handlers. Loaded
 * data is checked against a ten-byte marker before it goes to MetaGame. A coroutine rewrites saves
 * found under the older "SAVEDATA" naming as marker saves under a "V109-" prefix, waiting between
 * steps on flags that the handlers set.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Sony.PS4.SavedGame;
using System.Text;
using Sony.PS4.SavedGame.Messages;

public class PS4SaveGameDialog : MetaGameSingleton<PS4SaveGameDialog>
{
    const int kSaveDataMaxSize = 19922944;  //19 MiB

    /// <summary>
    /// Completion flags for the marking coroutine. The delete and save handlers set them only while
    /// MarkingIncompatibles is true, and the coroutine clears both before each directory.
    /// </summary>
    private bool deletedIncompatible;
    private bool savedIncompatible;

    const int SCE_SAVE_DATA_DIRNAME_MAX_COUNT = 1024;
    const int SCE_SAVE_DATA_DIR_NAME_LENGTH = 32;

    /// <summary>
    /// Payload written into each marked save. OnSavedGameLoaded treats loaded data whose first ten
    /// bytes equal these as incompatible.
    /// </summary>
    readonly byte[] INCOMPATIBLE_BYTES = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

    void Start()
    {
        Main.OnLog += OnLog;
        Main.OnLogWarning += OnLogWarning;
        Main.OnLogError += OnLogError;

        SaveLoad.OnGameSaved += OnSavedGameSaved;
        SaveLoad.OnGameLoaded += OnSavedGameLoaded;
        SaveLoad.OnGameDeleted += OnSavedGameDeleted;
        SaveLoad.OnCanceled += OnSavedGameCanceled;
        SaveLoad.OnSaveError += OnSaveError;
        SaveLoad.OnLoadError += OnLoadError;
        SaveLoad.OnLoadNoData += OnLoadNoData;

        Main.Initialise();
    }

    /// <summary>
    /// Called to refresh processing
    /// </summary>
    void Update()
    {
        Main.Update();
    }

    /// <summary>
    /// Called to setup the common plugin parameters
    /// Initialisation (licensedTitleId, publisherId, clientId) should have already been called via Main.Initalise()
    /// </summary>
    private void SetupGameParams(ref SaveLoad.SavedGameSlotParams saveParams)
    {
        saveParams.userId = 0;           // see SavedGame.Control.SetupUser() for mechanism to control multiple concurrent users
        saveParams.titleId = null;       // if null licensedTitleId is used
        saveParams.dirName = string.Empty;
        saveParams.fileName = "SuS4";
    }

    string GetSaveGameName(string timeElapsedStr)
    {
        string activeSceneName = SceneManager.GetActiveScene().name;

        // Enum.Parse throws if the active scene's name is not a Missions member. For a mission
        // title T and time "01:02:05" the result is "T (01:02:05)".
        Missions gameMission = (Missions)Enum.Parse(typeof(Missions), activeSceneName);
        string missionTitle = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(gameMission + "_Title");

        return missionTitle +" (" + timeElapsedStr + ")";
    }

    internal void PassDataToSave(byte[] buffer)
    {
        SaveLoad.PassDataToSave(buffer);
    }

    internal void ShowSaveDialog()
    {
        if (SaveLoad.IsBusy)
        {
            return; // Prevent multiple dialog events running concurrently...
        }
        
        // The game's async save routine starts before the dialog opens. OnSavedGameCanceled calls
        // CancelSaveGameAsync to stop it.
        GameLogic.instance.StartSaveGameAsyncRoutine();
        SetupDialog();
    }
    private void SetupDialog()
    {
        string filePath = TakeScreenShot.TakeShot();

        SaveLoad.SavedGameSlotParams saveParams = new SaveLoad.SavedGameSlotParams();
        SetupGameParams(ref saveParams);

        bool doesntExist = false;
        // Each pass rebuilds every field with a fresh timestamp-based directory name, and the loop
        // repeats until SaveLoad.Exists returns a nonzero code for that candidate.
        while (!doesntExist)
        {
            // Seconds since a fixed epoch, formatted with the invariant culture so the decimal
            // separator in the directory name does not depend on locale.
            string timestampStr = (DateTime.UtcNow - new DateTime(2016, 1, 1)).TotalSeconds.ToString(CultureInfo.InvariantCulture);

            int sec = (int)GameLogic.instance.elapsedTime;
            int hour, min, tempSec;
            // Worked example: elapsedTime 3725.4 truncates to 3725, giving hour 1 and remainder
            // 125, so min is 2; 3725 % 60 gives sec 5, and timeStr is "01:02:05".
            hour = sec / 3600;
            tempSec = sec % 3600;
            min = tempSec / 60;
            tempSec = sec % 60;
            sec = tempSec;
            string timeStr = hour.ToString("D2") + ":" + min.ToString("D2") + ":" + sec.ToString("D2");

            saveParams.title = GetSaveGameName(timeStr);     // Name: Title    -name of the saved game
            saveParams.newTitle = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("NEW SAVE GAME");    // Name: Subtitle - sub title of the save e.g. 'New...'
            saveParams.subTitle = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Mission time: ") + timeStr;    // Name: Details  - detail for the save - text should change depending on the save you are doing
            saveParams.detail = string.Empty;
            saveParams.iconPath = filePath;     // Path to your icon file. It must be a valid, 228 x 128 .png.
            // The "V109-" prefix matches searchPath and the load dialog's filter, which keeps
            // these saves apart from the older "SAVEDATA" names that GetOldSavesDirNames looks
            // for.
            saveParams.dirName = "V109-" + "SAVEDATA" + timestampStr;                                            // Save directory to use
            saveParams.searchPath = "V109-SAVEDATA%%";

            uint result = SaveLoad.Exists(saveParams);

            if (result != 0x00000000)
            {
                doesntExist = true;
            }
        }

        saveParams.noSpaceSysMsg = Sony.PS4.SavedGame.SaveLoad.DialogSysmsgType.TRIPHIES;

        // An empty array is passed here; this class supplies save bytes only through
        // PassDataToSave.
        SaveLoad.SaveGame(new byte[0], saveParams, true);
    }

    internal void ShowLoadDialog()
    {
        if (SaveLoad.IsBusy)
        {
            return; // Prevent multiple dialog events running concurrently...
        }

        SaveLoad.SavedGameSlotParams saveParams = new SaveLoad.SavedGameSlotParams();
        SetupGameParams(ref saveParams);
        saveParams.searchPath = "V109-SAVEDATA%%";
        // Only directories matching the "V109-" pattern are offered, so older saves are not
        // listed.
        SaveLoad.LoadGame(saveParams, true);
    }

    internal void DebugQuickLoad(string saveDirName)
    {
        if (SaveLoad.IsBusy)
        {
            return; // Prevent multiple dialog events running concurrently...
        }

        SaveLoad.SavedGameSlotParams saveParams = new SaveLoad.SavedGameSlotParams();
        SetupGameParams(ref saveParams);
        // Targets one known directory instead of searching, and passes false where ShowLoadDialog
        // passes true.
        saveParams.dirName = saveDirName;

        SaveLoad.LoadGame(saveParams, false);
    }

    internal void ShowDeleteDialog()
    {
        if (SaveLoad.IsBusy)
        {
            return; // Prevent multiple dialog events running concurrently...
        }

        SaveLoad.SavedGameSlotParams saveParams = new SaveLoad.SavedGameSlotParams();
        SetupGameParams(ref saveParams);

        SaveLoad.Delete(saveParams, true);
    }

    private void OnLog(PluginMessage msg)
    {
        Debug.Log("OnLog: " + msg.Text);
    }

    private void OnLogWarning(PluginMessage msg)
    {
        Debug.Log("WARNING: " + msg.Text);
    }

    private void OnLogError(PluginMessage msg)
    {
        Debug.Log("OnLogError: " + msg.Text);
    }

    private void OnSavedGameSaved(PluginMessage msg)
    {
        Debug.Log("Game Saved!");
        // While marking is running, this completion ends the coroutine's wait on its save;
        // OnSavedGameDeleted does the same for the delete wait.
        if (MarkingIncompatibles)
        {
            savedIncompatible = true;
        }
    }

    private void OnSavedGameDeleted(PluginMessage msg)
    {
        Debug.Log("Game deleted!");
        if (MarkingIncompatibles)
        {
            deletedIncompatible = true;
        }
    }

    private void OnSavedGameLoaded(PluginMessage msg)
    {
        Debug.Log("Game Loaded...");

        {
            byte[] incomingData = SaveLoad.GetLoadedGame();
            // A null result is treated as a corrupt save: DeleteLastSave removes the directory
            // that was last loaded, and nothing reaches MetaGame.
            if (incomingData == null)
            {
                //temp fix for corrupted saves
                DeleteLastSave();
                return;
            }

            var incompatible = true;
            // The data counts as incompatible only if all ten leading bytes match the marker; the
            // first mismatch clears the flag.
            for (var i = 0; i < INCOMPATIBLE_BYTES.Length; i++)
            {
                if (INCOMPATIBLE_BYTES[i] != incomingData[i])
                {
                    incompatible = false;
                    break;
                }
            }

            if (incompatible)
            {
                // Marker saves are reported to the user and never passed to MetaGame.LoadGame.
                Sony.PS4.Dialog.Common.ShowUserMessage(Sony.PS4.Dialog.Common.UserMessageType.OK, true, MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("IncompatibleSaveLoaded"));
                
            }
            else
            {
                if (incomingData != null)
                    MetaGameSingleton<MetaGame>.instance.LoadGame(incomingData);
                else
                {
                    Debug.Log(" ERROR: No data");
                }
            }
        }
    }

    void DeleteLastSave()
    {
        Sony.PS4.Dialog.Common.ShowUserMessage(Sony.PS4.Dialog.Common.UserMessageType.OK, true, MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("CorruptSaveWillBeDeleted"));

        SaveLoad.SavedGameSlotParams saveParams = new SaveLoad.SavedGameSlotParams();
        saveParams.userId = 0;           // see SavedGame.Control.SetupUser() for mechanism to control multiple concurrent users
        saveParams.titleId = null;       // if null licensedTitleId is used
        saveParams.fileName = "SuS4";
        // Deletes the directory of the load that returned null, without the interactive flag.
        saveParams.dirName = SaveLoad.GetLastLoadedGameDir();

        SaveLoad.Delete(saveParams, false);
    }

    private void OnSavedGameCanceled(PluginMessage msg)
    {
        //forbid saving from main menu
        if (null != GameLogic.instance)
        {
            GameLogic.instance.CancelSaveGameAsync();
        }
        Debug.Log("OnSaveCanceled: " + msg);
    }

    private void OnSaveError(PluginMessage msg)
    {
        // HACK - have to see result code from save error
        if (msg.data != IntPtr.Zero)
        {
            // When the pointer is non-null, the first 32 bits it points at are read as a result
            // code and logged in hex.
            int result = System.Runtime.InteropServices.Marshal.ReadInt32(msg.data);
            Debug.Log("save result code : 0x" + result.ToString("X"));
        }

        Debug.Log(String.Format("OnSaveError : {0}", msg.type));
        // Errors also count as completions, so the marking coroutine does not stall on a step that
        // failed.
        EndIncompatibleWaitOnError();
    }

    private void EndIncompatibleWaitOnError()
    {
        // The first error for a directory ends the delete wait and any later one ends the save
        // wait. This works because the coroutine sets deletedIncompatible to false before each
        // delete.
        if (!MarkingIncompatibles)
        {
            return;
        }
        if (!deletedIncompatible)
        {
            deletedIncompatible = true;
        }
        else
        {
            savedIncompatible = true;
        }
    }

    private void OnLoadError(PluginMessage msg)
    {
        // HACK - have to see result code from load error
        if (msg.data != IntPtr.Zero)
        {
            int result = System.Runtime.InteropServices.Marshal.ReadInt32(msg.data);
            Debug.Log("load result code : 0x" + result.ToString("X"));
        }
        Debug.Log("Failed to load");
        EndIncompatibleWaitOnError();
    }

    private void OnLoadNoData(PluginMessage msg)
    {
        Debug.Log("Nothing to load");
    }

    /// <summary>
    /// Progress for the marking coroutine. CurrentIncompatibleIndex is 1-based, so it equals
    /// AllIncompatibleCount while the last directory is being processed.
    /// </summary>
    internal bool MarkingIncompatibles { get; private set; }
    internal int AllIncompatibleCount { get; private set; }
    internal int CurrentIncompatibleIndex { get; private set; }
    public bool AreThereIncompatibleSaves()
    {
        var oldSaves = GetOldSavesDirNames();
        return oldSaves.Length != 0;
    }

    public void MarkSavesIncompatible()
    {
        // Runs as a coroutine because each delete and save finishes only when a SaveLoad handler
        // fires on a later frame.
        StartCoroutine(MarkSavesIncompatibleRoutine());
    }

    private IEnumerator MarkSavesIncompatibleRoutine()
    {
        MarkingIncompatibles = true;

        // The order for each directory is fixed: read the old save's details, delete it, wait,
        // write INCOMPATIBLE_BYTES under "V109-" plus the same name, then wait again.
        var dirNames = GetOldSavesDirNames();
        AllIncompatibleCount = dirNames.Length;
        for (var i = 0; i < dirNames.Length; ++i)
        {
            CurrentIncompatibleIndex = i + 1;
            deletedIncompatible = false;
            savedIncompatible = false;
            var slotParamsForDelete = new SaveLoad.SavedGameSlotParams();
            var slotParamsForIncompatibleSave = new SaveLoad.SavedGameSlotParams();
            SetupSlotParamsForDelete(dirNames[i], ref slotParamsForDelete);
            SetupSlotParamsForIncompatibleSave(dirNames[i], ref slotParamsForIncompatibleSave);

            SaveLoad.Delete(slotParamsForDelete, false);

            while (!deletedIncompatible)
            {
                yield return null;
            }

            // The slot parameters were built before the delete, so GetDetails read the old title
            // and icon while the old save still existed.
            SaveLoad.SaveGame(INCOMPATIBLE_BYTES, slotParamsForIncompatibleSave, false);

            while (!savedIncompatible)
            {
                yield return null;
            }
        }
        MarkingIncompatibles = false;
    }

    private string[] GetOldSavesDirNames()
    {
        var allSavesRequest = new SaveLoad.SavedGameSlotParams();
        SetupGameParams(ref allSavesRequest);
        allSavesRequest.searchPath = "SAVEDATA%%";

        // Space for 1024 names of 32 bytes each, 32768 bytes in all; the plugin fills foundDirs
        // and sets foundDirCount.
        const int bufferSize = SCE_SAVE_DATA_DIRNAME_MAX_COUNT * SCE_SAVE_DATA_DIR_NAME_LENGTH;
        var foundDirs = new byte[bufferSize];
        int foundDirCount = 0;
        SaveLoad.GetOldSavesBefore109(allSavesRequest, ref foundDirs, ref foundDirCount);
        var namedDirs = new string[foundDirCount];
        for (var i = 0; i < foundDirCount; ++i)
        {
            var temp = new byte[SCE_SAVE_DATA_DIR_NAME_LENGTH];
            // Name i is the 32-byte slot that starts at 32 * i, so name 2 is bytes 64 to 95. The
            // whole slot is decoded, including any padding.
            for (var j = 0; j < SCE_SAVE_DATA_DIR_NAME_LENGTH; j++)
            {
                temp[j] = foundDirs[SCE_SAVE_DATA_DIR_NAME_LENGTH * i + j];
            }

            namedDirs[i] = Encoding.UTF8.GetString(temp);
        }

        return namedDirs;
    }

    private void SetupSlotParamsForDelete(string dirName, ref SaveLoad.SavedGameSlotParams slotParamsForIncompatibleSave)
    {
        // Uses the original directory name, without the "V109-" prefix.
        SetupGameParams(ref slotParamsForIncompatibleSave);
        slotParamsForIncompatibleSave.userId = 0;           // see SavedGame.Control.SetupUser() for mechanism to control multiple concurrent users
        slotParamsForIncompatibleSave.titleId = null;       // if null licensedTitleId is used
        slotParamsForIncompatibleSave.fileName = "SuS4";
        slotParamsForIncompatibleSave.dirName = dirName;
    }

    private void SetupSlotParamsForIncompatibleSave(string dirName, ref SaveLoad.SavedGameSlotParams slotParamsForIncompatibleSave)
    {
        //get detail information about the save file such as save time, icon path etc.
        slotParamsForIncompatibleSave.userId = 0;           // see SavedGame.Control.SetupUser() for mechanism to control multiple concurrent users
        slotParamsForIncompatibleSave.titleId = null;       // if null licensedTitleId is used
        slotParamsForIncompatibleSave.fileName = "SuS4";
        slotParamsForIncompatibleSave.dirName = dirName;

        var foundDetailParams = new SaveLoad.SavedGameSlotParams();
        foundDetailParams.userId = 0;           // see SavedGame.Control.SetupUser() for mechanism to control multiple concurrent users
        foundDetailParams.titleId = null;       // if null licensedTitleId is used
        foundDetailParams.fileName = "SuS4";
        foundDetailParams.dirName = dirName;

        SaveLoad.SaveGameSlotDetails foundDetailStruct = default(SaveLoad.SaveGameSlotDetails);
        // On success the new title is the localized "SaveIncompatible" text, " - " and the old
        // title, and the icon is built from the old icon.
        uint detailResult = SaveLoad.GetDetails(foundDetailParams, ref foundDetailStruct);
        if (detailResult == 0x00000000)
        {
            slotParamsForIncompatibleSave.title = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("SaveIncompatible") + " - " + foundDetailStruct.title;
            slotParamsForIncompatibleSave.subTitle = foundDetailStruct.subTitle;
            slotParamsForIncompatibleSave.detail = foundDetailStruct.detail;
            slotParamsForIncompatibleSave.noSpaceSysMsg = Sony.PS4.SavedGame.SaveLoad.DialogSysmsgType.TRIPHIES;
            slotParamsForIncompatibleSave.iconPath = TakeScreenShot.MergeShotToIncompatible(foundDetailStruct.icon);
        }
        else if (detailResult == 0x809F0008)   //DOESNT EXIST
        {
            Debug.Log(string.Format("SaveData DOES NOT exist"));
        }
        else
        {
            Debug.Log(string.Format("SaveData Exists returned 0x{0:X} ", detailResult));
        }

        // Set last so the marker save is stored under "V109-" plus the old name, where the load
        // dialog finds it. For example, "SAVEDATA123" becomes "V109-SAVEDATA123".
        slotParamsForIncompatibleSave.searchPath = "V109-SAVEDATA%%";
        slotParamsForIncompatibleSave.dirName = "V109-" + dirName;

    }

}
