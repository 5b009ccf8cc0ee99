// Stand-in for the Unity engine: UnityEngine.Analytics and RemoteSettings. The analytics service cannot
// be had here: events are recorded nowhere and reported as sent. The remote settings service is a small
// working replacement on this machine: ForceUpdate reads the settings from the plain file
// RemoteSettings.txt under Application.persistentDataPath (one "key=value" a line, where the engine keeps
// its local copy of the remote settings) and raises Updated; a setting the file lacks reads as its default.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult { Ok }

	public static class Analytics
	{
		public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
		{
			return AnalyticsResult.Ok;
		}
	}
}

namespace UnityEngine
{
	public static class RemoteSettings
	{
		public delegate void UpdatedEventHandler();

		public static event UpdatedEventHandler Updated;

		static readonly Dictionary<string, string> s_Values = new Dictionary<string, string>();

		public static void ForceUpdate()
		{
			s_Values.Clear();
			string path = Path.Combine(Application.persistentDataPath, "RemoteSettings.txt");
			if (File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path))
				{
					int eq = line.IndexOf('=');
					if (eq > 0)
						s_Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}
			Updated?.Invoke();
		}

		internal static void ResetState()
		{
			Updated = null;
			s_Values.Clear();
		}

		public static bool GetBool(string key, bool defaultValue)
		{
			return s_Values.TryGetValue(key, out string value) && bool.TryParse(value, out bool b) ? b : defaultValue;
		}
	}
}
