// Stand-in for the Unity engine (UnityEngine): Debug, printing to the console and raising Application.logMessageReceived.
using System;

namespace UnityEngine {
	public enum LogType { Error, Assert, Warning, Log, Exception }

	public static class Debug {
		/// <summary>
		/// Always true in this stub; Unity reports whether the player was built as a development
		/// build.
		/// </summary>
		public static bool isDebugBuild { get { return true; } }

		public static void Log(object message) { Write(message, LogType.Log, null); }
		public static void LogWarning(object message) { Write(message, LogType.Warning, null); }
		public static void LogError(object message) { Write(message, LogType.Error, null); }
		public static void LogException(Exception exception) { Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace); }

		static void Write(object message, LogType type, string stackTrace) {
			var text = message == null ? "Null" : message.ToString();
			var line = type == LogType.Log ? text : "[" + type + "] " + text;
			if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) line += "\n" + stackTrace;
			if (type == LogType.Log || type == LogType.Warning) Console.Out.WriteLine(line); else Console.Error.WriteLine(line);
			Application.RaiseLog(text, stackTrace ?? "", type);
		}
	}
}
