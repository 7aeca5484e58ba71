// Stand-in for the Unity engine (UnityEngine): Debug, printing to the console and raising Application.logMessageReceived.
using System;

namespace UnityEngine {
	public enum LogType { Error, Assert, Warning, Log, Exception }

	public static class Debug {
		public static bool isDebugBuild { get { return true; } }

		public static void Log(object message) { Write(message, LogType.Log, null); }
		public static void Log(object message, Object context) { Write(message, LogType.Log, null); }
		public static void LogFormat(string format, params object[] args) { Write(string.Format(format, args), LogType.Log, null); }
		public static void LogWarning(object message) { Write(message, LogType.Warning, null); }
		public static void LogWarning(object message, Object context) { Write(message, LogType.Warning, null); }
		public static void LogWarningFormat(string format, params object[] args) { Write(string.Format(format, args), LogType.Warning, null); }
		public static void LogError(object message) { Write(message, LogType.Error, null); }
		public static void LogError(object message, Object context) { Write(message, LogType.Error, null); }
		public static void LogErrorFormat(string format, params object[] args) { Write(string.Format(format, args), LogType.Error, null); }
		public static void LogException(Exception exception) { Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace); }
		public static void LogException(Exception exception, Object context) { LogException(exception); }
		public static void Assert(bool condition) { if (!condition) Write("Assertion failed", LogType.Assert, null); }
		public static void Assert(bool condition, object message) { if (!condition) Write(message, LogType.Assert, null); }
		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void Break() { }

		static void Write(object message, LogType type, string stackTrace) {
			var text = message == null ? "Null" : message.ToString();
			var line = type == LogType.Log ? text : "[" + type + "] " + text;
			if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) line += "\n" + stackTrace;
			if (type == LogType.Log || type == LogType.Warning) Console.Out.WriteLine(line); else Console.Error.WriteLine(line);
			Application.RaiseLog(text, stackTrace ?? "", type);
		}
	}
}
