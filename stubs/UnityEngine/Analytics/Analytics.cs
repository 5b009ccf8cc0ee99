// Stand-in for the Unity engine: UnityEngine.Analytics and RemoteSettings. The analytics service and
// the remote settings service cannot be had here: events are recorded nowhere and reported as sent,
// and remote settings never arrive, so every setting reads as its default.
using System.Collections.Generic;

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

#pragma warning disable 67
		public static event UpdatedEventHandler Updated;
#pragma warning restore 67

		public static void ForceUpdate()
		{
		}

		public static bool GetBool(string key, bool defaultValue)
		{
			return defaultValue;
		}
	}
}
