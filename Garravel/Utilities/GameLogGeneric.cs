/*
 * Lets a class T derived from GameLogGeneric<T> act as a static logger with its own default tags
 * and priority, because each closed generic type keeps separate static fields. The Log overloads
 * build the message and pass it, with those defaults, to GameLog.Log. When GF_GAME_LOG is defined,
 * the static constructor creates one T so that T can set its defaults. Without that symbol, calls
 * to every method here are removed and their arguments are never evaluated.
 */
using UnityEngine;
using System.Diagnostics;

namespace Garravel
{
	public class GameLogGeneric<T> where T: GameLogGeneric<T>, new()
	{
		/// <summary>
		/// These stay null and the enum's zero value until T sets them, and Log passes them on as
		/// they are.
		/// </summary>
		private static string[] defaultTags;
		private static LogPriority defaultPriority;

		// Initializes all this thing
		static GameLogGeneric()
		{
			GameLogGeneric_Conditional();
		}

		[Conditional("GF_GAME_LOG")]
		private static void GameLogGeneric_Conditional()
		{
			// The new() constraint allows this call, and it runs T's constructors. That gives T a
			// place to call SetDefaultTags and SetDefaultPriority before any Log body reads the
			// fields.
			new T();	// Séquence magique
		}

		#region Configurar

		/// <summary>
		/// The passed array itself is stored, so a caller who later changes it also changes the
		/// tags of later messages.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		protected static void SetDefaultTags(params string[] value)
		{
			defaultTags = value;
		}

		[Conditional("GF_GAME_LOG")]
		protected static void SetDefaultPriority(LogPriority value)
		{
			defaultPriority = value;
		}

		#endregion

		#region Envío de mensajes con prioridad

		[Conditional("GF_GAME_LOG")]
		public static void Log(LogPriority priority, string messageFormat, object formatArgument1)
		{
			GameLog.Log(2, defaultTags, priority, string.Format(messageFormat, formatArgument1));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(LogPriority priority, string messageFormat, object formatArgument1, object formatArgument2)
		{
			GameLog.Log(2, defaultTags, priority, string.Format(messageFormat, formatArgument1, formatArgument2));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(LogPriority priority, string messageFormat, object formatArgument1, object formatArgument2, object formatArgument3)
		{
			GameLog.Log(2, defaultTags, priority, string.Format(messageFormat, formatArgument1, formatArgument2, formatArgument3));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(LogPriority priority, string messageFormat, params object[] formatArguments)
		{
			GameLog.Log(2, defaultTags, priority, string.Format(messageFormat, formatArguments));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(LogPriority priority, string message)
		{
			// A message with no format arguments skips string.Format, so any braces in it are sent
			// literally instead of raising FormatException.
			GameLog.Log(2, defaultTags, priority, message);
		}

		#endregion

		
		#region Envío de mensajes con prioridad por defecto

		[Conditional("GF_GAME_LOG")]
		public static void Log(string messageFormat, object formatArgument1)
		{
			GameLog.Log(2, defaultTags, defaultPriority, string.Format(messageFormat, formatArgument1));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(string messageFormat, object formatArgument1, object formatArgument2)
		{
			GameLog.Log(2, defaultTags, defaultPriority, string.Format(messageFormat, formatArgument1, formatArgument2));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(string messageFormat, object formatArgument1, object formatArgument2, object formatArgument3)
		{
			GameLog.Log(2, defaultTags, defaultPriority, string.Format(messageFormat, formatArgument1, formatArgument2, formatArgument3));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(string messageFormat, params object[] formatArguments)
		{
			GameLog.Log(2, defaultTags, defaultPriority, string.Format(messageFormat, formatArguments));
		}

		[Conditional("GF_GAME_LOG")]
		public static void Log(string message)
		{
			GameLog.Log(2, defaultTags, defaultPriority, message);
		}

		/// <summary>
		/// This overload ignores defaultPriority and always uses LogPriority.Info.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		public static void Info(string message)
		{
			GameLog.Log(2, defaultTags, LogPriority.Info, message);
		}
		
		#endregion

		/// <summary>
		/// Exceptions go to GameLog's exception overload with the default tags and no priority.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		public static void Log(System.Exception exception)
		{
			GameLog.Log(2, defaultTags, exception);
		}
	}
}
