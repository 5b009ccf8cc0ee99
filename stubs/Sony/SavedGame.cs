// Stand-in for the PS4 saved-game plugin (Sony.PS4.SavedGame): the console's save-data service is
// absent on this machine. Requests finish at once with the plugin's error events, lookups answer
// that nothing is there, and no data is ever loaded.
using System;

namespace Sony.PS4.SavedGame
{
	public class PluginMessage
	{
		public string Text = "";
		public int type;
		public IntPtr data = IntPtr.Zero;
	}

	namespace Messages
	{
		public delegate void MessageEventHandler(PluginMessage msg);
	}

	public static class Main
	{
		public static event Messages.MessageEventHandler OnLog;
		public static event Messages.MessageEventHandler OnLogWarning;
		public static event Messages.MessageEventHandler OnLogError;

		public static void Initialise()
		{
			OnLogWarning?.Invoke(new PluginMessage { Text = "save-data service not present" });
		}

		public static void Update()
		{
		}
	}

	public static class SaveLoad
	{
		/// <summary>The plugin's "does not exist" result code.</summary>
		public const uint ErrorNotFound = 0x809F0008;

		public enum DialogSysmsgType
		{
			NOSPACE,
			NOSPACE_CONTINUABLE,
			TRIPHIES,
		}

		public struct SavedGameSlotParams
		{
			public int userId;
			public string titleId;
			public string dirName;
			public string fileName;
			public string title;
			public string newTitle;
			public string subTitle;
			public string detail;
			public string iconPath;
			public string searchPath;
			public DialogSysmsgType noSpaceSysMsg;
		}

		public struct SaveGameSlotDetails
		{
			public string title;
			public string subTitle;
			public string detail;
			public UnityEngine.Texture2D icon;
		}

		public static event Messages.MessageEventHandler OnGameSaved;
		public static event Messages.MessageEventHandler OnGameLoaded;
		public static event Messages.MessageEventHandler OnGameDeleted;
		public static event Messages.MessageEventHandler OnCanceled;
		public static event Messages.MessageEventHandler OnSaveError;
		public static event Messages.MessageEventHandler OnLoadError;
		public static event Messages.MessageEventHandler OnLoadNoData;

		public static bool IsBusy
		{
			get { return false; }
		}

		public static void PassDataToSave(byte[] data)
		{
		}

		public static uint Exists(SavedGameSlotParams slotParams)
		{
			return ErrorNotFound;
		}

		public static void SaveGame(byte[] data, SavedGameSlotParams slotParams, bool useDialogs)
		{
			OnSaveError?.Invoke(new PluginMessage { Text = "save-data service not present" });
		}

		public static void LoadGame(SavedGameSlotParams slotParams, bool useDialogs)
		{
			OnLoadNoData?.Invoke(new PluginMessage { Text = "save-data service not present" });
		}

		public static void Delete(SavedGameSlotParams slotParams, bool useDialogs)
		{
			OnCanceled?.Invoke(new PluginMessage { Text = "save-data service not present" });
		}

		public static byte[] GetLoadedGame()
		{
			return null;
		}

		public static string GetLastLoadedGameDir()
		{
			return "";
		}

		public static void GetOldSavesBefore109(SavedGameSlotParams slotParams, ref byte[] foundDirs, ref int foundDirCount)
		{
			foundDirCount = 0;
		}

		public static uint GetDetails(SavedGameSlotParams slotParams, ref SaveGameSlotDetails details)
		{
			return ErrorNotFound;
		}
	}
}
