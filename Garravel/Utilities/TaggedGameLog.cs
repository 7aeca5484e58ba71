/*
 * An instance counterpart to GameLogGeneric. Each object holds its own non-empty tag array and
 * default priority. Each Log overload with format arguments builds the text with string.Format,
 * and the overloads send it with those tags to GameLog.Log. Calls are removed, arguments included,
 * from builds without GF_GAME_LOG.
 */
using System;
using System.Diagnostics;

namespace Garravel
{
	public sealed class TaggedGameLog
	{
		private string[] tags;
		private LogPriority priority;

		/// <summary>
		/// The constructor that takes only tags sets the default priority to Info.
		/// </summary>
		public TaggedGameLog(params string[] tags): this(LogPriority.Info, tags)
		{
		}

		public TaggedGameLog(LogPriority defaultPriority, params string[] tags)
		{
			// Null or empty tags are rejected here, so every message carries at least one tag. The
			// array is stored by reference, so a caller's later changes to it show up in later
			// messages.
			if (tags == null)
			{
				throw new ArgumentNullException("tags");
			}

			if (tags.Length == 0)
			{
				throw new ArgumentException("is empty", "tags");
			}

			this.tags = tags;
			this.priority = defaultPriority;
		}

		#region Envío de mensajes con prioridad

		[Conditional("GF_GAME_LOG")]
		public void Log(LogPriority priority, string messageFormat, object formatArgument1)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArgument1));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(LogPriority priority, string messageFormat, object formatArgument1, object formatArgument2)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArgument1, formatArgument2));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(LogPriority priority, string messageFormat, object formatArgument1, object formatArgument2, object formatArgument3)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArgument1, formatArgument2, formatArgument3));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(LogPriority priority, string messageFormat, params object[] formatArguments)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArguments));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(LogPriority priority, string message)
		{
			// A plain message is not passed through string.Format, so braces in it are sent
			// literally.
			GameLog.Log(2, tags, priority, message);
		}

		#endregion

		
		#region Envío de mensajes con prioridad por defecto

		/// <summary>
		/// Overloads without a priority use the one given to the constructor.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		public void Log(string messageFormat, object formatArgument1)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArgument1));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(string messageFormat, object formatArgument1, object formatArgument2)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArgument1, formatArgument2));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(string messageFormat, object formatArgument1, object formatArgument2, object formatArgument3)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArgument1, formatArgument2, formatArgument3));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(string messageFormat, params object[] formatArguments)
		{
			GameLog.Log(2, tags, priority, string.Format(messageFormat, formatArguments));
		}

		[Conditional("GF_GAME_LOG")]
		public void Log(string message)
		{
			GameLog.Log(2, tags, priority, message);
		}

		#endregion

		/// <summary>
		/// Exceptions are sent with the tags but without any priority.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		public void Log(System.Exception exception)
		{
			GameLog.Log(2, tags, exception);
		}
	}
}
