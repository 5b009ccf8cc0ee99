// Stand-in for the Unity engine: UnityEngine.Debug and its logger, printing to the console.
using System;

namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public interface ILogHandler
	{
		void LogFormat(LogType logType, Object context, string format, params object[] args);
		void LogException(Exception exception, Object context);
	}

	public interface ILogger : ILogHandler
	{
		LogType filterLogType { get; set; }
	}

	// Writes each message on its own line; warnings and errors are marked.
	class ConsoleLogHandler : ILogHandler
	{
		public void LogFormat(LogType logType, Object context, string format, params object[] args)
		{
			string text = args == null || args.Length == 0 ? format : string.Format(format, args);
			Write(logType, text);
		}
		public void LogException(Exception exception, Object context)
		{
			Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
		}
		internal static void Write(LogType logType, string text)
		{
			switch (logType)
			{
				case LogType.Log: Console.WriteLine(text); break;
				case LogType.Warning: Console.WriteLine("Warning: " + text); break;
				default: Console.WriteLine(logType + ": " + text); break;
			}
			Application.RaiseLog(text, logType);
		}
	}

	public class Logger : ILogger
	{
		public Logger(ILogHandler logHandler)
		{
			this.logHandler = logHandler;
			logEnabled = true;
			filterLogType = LogType.Log;
		}
		public ILogHandler logHandler { get; set; }
		public bool logEnabled { get; set; }
		public LogType filterLogType { get; set; }
		public bool IsLogTypeAllowed(LogType logType)
		{
			if (!logEnabled) return false;
			if (logType == LogType.Exception) return true;
			return filterLogType != LogType.Exception && logType <= filterLogType;
		}
		static string Text(object message) => message == null ? "Null" : message.ToString();
		public void Log(LogType logType, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}", Text(message)); }
		public void Log(LogType logType, object message, Object context) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, "{0}", Text(message)); }
		public void LogFormat(LogType logType, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, format, args); }
		public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args); }
		public void LogException(Exception exception, Object context) { if (logEnabled) logHandler.LogException(exception, context); }
	}

	public static class Debug
	{
		static readonly Logger s_Logger = new Logger(new ConsoleLogHandler());
		public static ILogger unityLogger => s_Logger;

		public static void Log(object message) { s_Logger.Log(LogType.Log, message); }
		public static void LogFormat(string format, params object[] args) { s_Logger.LogFormat(LogType.Log, format, args); }
		public static void LogWarning(object message) { s_Logger.Log(LogType.Warning, message); }
		public static void LogWarning(object message, Object context) { s_Logger.Log(LogType.Warning, message, context); }
		public static void LogError(object message) { s_Logger.Log(LogType.Error, message); }
		public static void LogError(object message, Object context) { s_Logger.Log(LogType.Error, message, context); }
		public static void LogErrorFormat(string format, params object[] args) { s_Logger.LogFormat(LogType.Error, format, args); }
		public static void LogException(Exception exception) { s_Logger.LogException(exception, null); }

		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
		// Pauses the editor; a player has none, so nothing happens.
		public static void Break() { }
	}
}
