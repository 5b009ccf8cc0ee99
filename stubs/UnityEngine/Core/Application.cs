// Stand-in for the Unity engine: UnityEngine.Application (paths, quit, log events).
// persistentDataPath is a folder under the user's home, moved by the environment variable GAME_DATA_PATH;
// dataPath and streamingAssetsPath are folders beside the host program.
using System;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		LinuxEditor = 16,
		PS4 = 25,
		XboxOne = 27,
		Switch = 32
	}

	public enum SystemLanguage
	{
		English = 10,
		French = 14,
		German = 15,
		Italian = 21,
		Japanese = 22,
		Polish = 27,
		Portuguese = 28,
		Russian = 30,
		Spanish = 34,
		ChineseSimplified = 40,
		Unknown = 42
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;
		public static event LogCallback logMessageReceivedThreaded;
		public static event Action quitting;

		static string Clean(string path) => path.Replace('\\', '/').TrimEnd('/');

		public static string persistentDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
				if (string.IsNullOrEmpty(path))
					path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Game");
				Directory.CreateDirectory(path);
				return Clean(path);
			}
		}
		public static string temporaryCachePath
		{
			get
			{
				string path = Path.Combine(Path.GetTempPath(), "Game");
				Directory.CreateDirectory(path);
				return Clean(path);
			}
		}
		public static string dataPath => Clean(Path.Combine(AppContext.BaseDirectory, "Data"));
		public static string streamingAssetsPath => Clean(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));

		public static bool isPlaying => true;
		public static bool isEditor => false;
		public static SystemLanguage systemLanguage => SystemLanguage.English;

		public static void Quit()
		{
			EngineLoop.quitRequested = true;
			quitting?.Invoke();
		}
		public static void Quit(int exitCode) { Quit(); }

		// Nothing is opened (no browser or store client); the request is logged.
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

		// Every level is part of the program, so it is always fully there.
		public static float GetStreamProgressForLevel(string levelName) => 1f;

		internal static void RaiseLog(string text, LogType type)
		{
			string stack = type == LogType.Log ? "" : Environment.StackTrace;
			logMessageReceived?.Invoke(text, stack, type);
			logMessageReceivedThreaded?.Invoke(text, stack, type);
		}
	}
}
