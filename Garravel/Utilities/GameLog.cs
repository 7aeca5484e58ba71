/*
 * Buffers tagged, prioritized log entries in memory and writes them as one JSON object per line to
 * a file under external persistent storage; Unity console messages are also captured through
 * ConsoleLogPropagator. On first use, the previous log file is renamed to a backup stamped with
 * its creation time and old backups are trimmed. Log fills the unlocked log list from the unlocked
 * pool, and Save hands entries to threadLog under a lock, then either writes them inline or starts
 * one background SaveWorker thread. That thread returns written entries through threadPool, which
 * GetLogEntry folds back into pool. Most methods are conditional on GF_GAME_LOG, so without that
 * symbol calls to them, including the setup in the static constructor, are removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

using Debug = UnityEngine.Debug;

namespace Garravel
{
	public static class GameLog
	{
		private const string LOG_FILE_NAME = "game_log";
		private const string LOG_FILE_EXT = "txt";
		private const string LOG_FILE_NAME_WITH_EXT = "game_log.txt";
		
		private const string DATE_TIME_FORMAT = "yyyy.MM.dd_HH.mm.ss";
		
		/// <summary>
		/// How many timestamped backups remain after startup trimming.
		/// </summary>
		private const int LOG_FILES_MAX_BACKUPS_COUNT = 10;
		
		private const int LOG_INITIAL_SIZE = 128;
		/// <summary>
		/// Once this many entries are buffered, Log triggers a background Save without waiting for
		/// Flush.
		/// </summary>
		private const int LOG_SIZE_TO_SYNC_POINT = 64;
		/// <summary>
		/// When both pools are empty, GetLogEntry allocates this many entries in total: one
		/// returned and 15 added to the pool.
		/// </summary>
		private const int LOG_POOL_INCREASE_COUNT = 16;
		
		private static readonly string[] UNITY_LOG_TAGS = new[] {"unity"};
		
		/// <summary>
		/// Instances are recycled through the pools, so every field is overwritten each time an
		/// entry is reused.
		/// </summary>
		private class LogEntry
		{
			public string[] tags;
			public string message;
			public LogPriority priority;
			public string stackTrace;
			public double timestamp;
		}
		/// <summary>
		/// Only touched without locks; entries move to threadLog when Save runs.
		/// </summary>
		private static readonly List<LogEntry> log = new List<LogEntry>(LOG_INITIAL_SIZE);
		private static readonly List<LogEntry> pool = new List<LogEntry>(LOG_INITIAL_SIZE);
		
		/// <summary>
		/// threadLog is the handoff queue guarded by lock(threadLog); saveThread is read and
		/// cleared under the same lock. threadPool receives written entries under lock(threadPool).
		/// </summary>
		private static readonly List<LogEntry> threadLog = new List<LogEntry>(LOG_INITIAL_SIZE);
		private static readonly List<LogEntry> threadPool = new List<LogEntry>(LOG_INITIAL_SIZE);

		/// <summary>
		/// When true, each Log call captures a StackTrace, which costs time on every message.
		/// </summary>
		private static bool keepStackTrace = false;

		private static StreamWriter logFile;
		private static Thread saveThread;
		
		static GameLog()
		{
			GameLog_Conditional();
		}
		
		/// <summary>
		/// A conditional method cannot be turned into a delegate, so these plain wrappers are what
		/// gets registered with the console propagator, the scheduler and the Thread.
		/// </summary>
		private static void HandleUnityLog_NotConditional(string arg1, string arg2, LogType arg3)
		{
			HandleUnityLog(arg1, arg2, arg3);
		}
		
		private static void Flush_NotConditional()
		{
			Flush();
		}
		
		private static void SaveWorker_NotConditional()
		{
			SaveWorker();
		}
		
		public static string SharedLogPath
		{
			get { return Path.Combine(
				PathsHelper.ExternalStoragePersistantPath, 
				LOG_FILE_NAME_WITH_EXT); }
		}
		
		public static string[] AllSharedLogBackupPaths
		{
			// The "game_log_*.txt" pattern matches only the timestamped backups, not the current
			// game_log.txt.
			get { return IOUtils.SafeGetDirectoryFiles(
				PathsHelper.ExternalStoragePersistantPath, 
				String.Format("{0}_*.{1}", LOG_FILE_NAME, LOG_FILE_EXT)); }
		}

		/// <summary>
		/// Blocks until everything buffered so far is written and flushed to disk.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		public static void Synchronize()
		{
			Save(true);
		}
		/// <summary>
		/// Returns at once; the writing happens on a background thread unless one is already
		/// running, in which case that thread picks the entries up.
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		public static void Flush()
		{
			Save(false);
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(string[] tags, LogPriority priority, string messageFormat, object formatArgument1)
		{
			// Skipping 2 frames drops this overload and the shared Log frame, so a captured trace
			// starts at the caller.
			Log(2, tags, priority, String.Format(messageFormat, formatArgument1));
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(string[] tags, LogPriority priority, string messageFormat, object formatArgument1, object formatArgument2)
		{
			Log(2, tags, priority, String.Format(messageFormat, formatArgument1, formatArgument2));
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(string[] tags, LogPriority priority, string messageFormat, object formatArgument1, object formatArgument2, object formatArgument3)
		{
			Log(2, tags, priority, String.Format(messageFormat, formatArgument1, formatArgument2, formatArgument3));
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(string[] tags, LogPriority priority, string messageFormat, params object[] formatArguments)
		{
			Log(2, tags, priority, String.Format(messageFormat, formatArguments));
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(string[] tags, LogPriority priority, string message)
		{
			Log(2, tags, priority, message);
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(string[] tags, Exception exception)
		{
			Log(2, tags, exception);
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(int stackFramesToSkip, string[] tags, LogPriority priority, string message)
		{
			string stackTrace = null;
			if (keepStackTrace) {
				StackTrace st = new StackTrace (stackFramesToSkip);
				stackTrace = st.ToString ();
			}
			Log(tags, priority, message, stackTrace);
		}
		
		[Conditional("GF_GAME_LOG")]
		public static void Log(int stackFramesToSkip, string[] tags, Exception exception)
		{
			Log(tags, LogPriority.Exception, exception.Message, exception.StackTrace);
		}
		
		[Conditional("GF_GAME_LOG")]
		private static void GameLog_Conditional()
		{
			string logToBackupPath = SharedLogPath;
			
			if (File.Exists(logToBackupPath))
			{
				try
				{
					FileInfo logToBackupFileInfo = new FileInfo(logToBackupPath);
					// The backup name is "game_log_" plus the old file's UTC creation time in
					// yyyy.MM.dd_HH.mm.ss form, plus ".txt". Two logs created in the same second
					// would produce the same name, and the Move would fail into the catch.
					string newLogBackupPath = Path.Combine(PathsHelper.ExternalStoragePersistantPath, 
						String.Format("{0}_{1}.{2}", 
						              LOG_FILE_NAME, 
						              logToBackupFileInfo.CreationTimeUtc.ToString(DATE_TIME_FORMAT), 
						              LOG_FILE_EXT));
					
					File.Move(logToBackupPath, newLogBackupPath);	
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
				
				string[] allSharedLogBackupPaths = AllSharedLogBackupPaths;
				// Runs even if the move failed, so earlier backups are still limited to the newest
				// ten.
				IOUtils.LimitFilesToLatest(allSharedLogBackupPaths, LOG_FILES_MAX_BACKUPS_COUNT, true);
			}
			
			// Only when a Scheduler instance exists at this point is a Flush scheduled with the
			// 0.5 argument.
			if (Scheduler.Instance)
				Scheduler.Instance.Schedule(Flush_NotConditional, 0.5f);
			
			// Pre-fills the pool so the first 128 messages need no allocation.
			for (int i = 0; i < LOG_INITIAL_SIZE; i++)
				pool.Add(new LogEntry());
			
			// FileShare.Read lets other processes read the log while it stays open for writing.
			logFile = new StreamWriter(new FileStream(logToBackupPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
			ConsoleLogPropagator.Register(HandleUnityLog_NotConditional);
		}

		/// <summary>
		/// Pops from the end of pool, which is cheap. When pool is empty, it first takes back every
		/// entry the save thread returned. Only if both are empty does it allocate a fresh batch.
		/// </summary>
		private static LogEntry GetLogEntry()
		{
			LogEntry res;
			
			int poolCount = pool.Count;
			if (poolCount <= 0)
			{
				lock(threadPool)
				{
					int threadPoolCount = threadPool.Count;
					for (int i = 0; i < threadPoolCount; i++)
						pool.Add(threadPool[i]);
					
					threadPool.Clear();
					
					poolCount = pool.Count;
				}
			}
			
			if (poolCount > 0)
			{
				int lastIndex = poolCount - 1;
				
				res = pool[lastIndex];
				pool.RemoveAt(lastIndex);
			}
			else
			{
				res = new LogEntry();
				for (int i = 1; i < LOG_POOL_INCREASE_COUNT; i++)
					pool.Add(new LogEntry());
			}
			
			return res;
		}
		
		[Conditional("GF_GAME_LOG")]
		private static void Save(bool sync)
		{
			bool isThreadRunning = false;
			Thread runningThread = null;
			// Moving entries under the same lock that SaveWorker uses to drain threadLog and clear
			// saveThread keeps a running thread from exiting while new work is queued.
			lock(threadLog)
			{
				for (int i = 0, count = log.Count; i < count; i++)
					threadLog.Add(log[i]);
				
				log.Clear();
				
				runningThread = saveThread;
				isThreadRunning = runningThread != null;
			}
			
			if (sync)
			{
				// Waiting for the background thread first keeps the file order and stops two
				// writers using logFile at once.
				if (isThreadRunning)
					runningThread.Join();
				
				if (threadLog.Count > 0)
					SaveWorker();
				
				logFile.Flush();
			}
			else if (!isThreadRunning)
			{
				// Only one worker exists at a time. A running worker keeps looping until threadLog
				// is empty, so it will also write the entries just queued.
				saveThread = new Thread(SaveWorker_NotConditional);
				saveThread.Start();
			}
		}
		
		[Conditional("GF_GAME_LOG")]
		private static void SaveWorker()
		{
			List<LogEntry> thisLog = new List<LogEntry>(LOG_INITIAL_SIZE);
			// Repeats until a pass finds threadLog empty. Entries added meanwhile are taken on the
			// next pass instead of starting a second thread.
			while (true)
			{
				lock(threadLog)
				{
					int tempLogCount = threadLog.Count;
					if (tempLogCount <= 0)
					{
						// Cleared inside the lock, so the next Save sees no thread and starts a
						// new one.
						saveThread = null;
						break;
					}
					
					for (int i = 0; i < tempLogCount; i++)
						thisLog.Add(threadLog[i]);
					
					threadLog.Clear();
				}
				
				WriteLogs(logFile, thisLog);
				
				// Written entries go back through threadPool for GetLogEntry to reuse, then the
				// local list is cleared for the next pass.
				lock(threadPool)
				{
					for (int i = 0, count = thisLog.Count; i < count; i++)
						threadPool.Add(thisLog[i]);
				}
				thisLog.Clear();
			}
		}
		
		[Conditional("GF_GAME_LOG")]
		private static void WriteLogs(StreamWriter stream, List<LogEntry> log)
		{
			// One dictionary is reused for every entry, so each entry's fields overwrite the
			// previous ones before encoding.
			Dictionary<string, object> entry = new Dictionary<string, object>();
			for (int i = 0, count = log.Count; i < count; i++)
			{
				LogEntry entryInfo = log[i];
				
				entry["time"] = entryInfo.timestamp;
				entry["tags"] = entryInfo.tags;
				entry["prio"] = (int)entryInfo.priority;
				entry["msg"] = entryInfo.message;
				if (!String.IsNullOrEmpty(entryInfo.stackTrace))
					entry["stack"] = entryInfo.stackTrace;
				
				// A failing write skips only that entry; logging never throws into the game.
				try
				{
					stream.WriteLine(JSON.Encode(entry, false));
				}
				catch (Exception)
				{
				}
			}
			
			try
			{
				stream.Flush();
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// Maps LogType onto LogPriority: Error, Exception and Warning map directly, Assert is
		/// treated as Exception, and anything else, such as plain Log, becomes Verbose. Everything
		/// is tagged "unity".
		/// </summary>
		[Conditional("GF_GAME_LOG")]
		private static void HandleUnityLog(string message, string stacktrace, LogType logtype)
		{
			// Unity Profiler send logs into main thread after begin profiling. hm... strange.
			// So put this strange logs into nirvana.
			if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
			{
				if (!Application.isPlaying)
					return;
			}

			LogPriority priority;
			switch (logtype)
			{
			case LogType.Error:
				priority = LogPriority.Error;
				break;
			case LogType.Exception:
				priority = LogPriority.Exception;
				break;
			case LogType.Warning:
				priority = LogPriority.Warning;
				break;
			case LogType.Assert:
				priority = LogPriority.Exception;
				break;
			default:
				priority = LogPriority.Verbose;
				break;
			}
			
			Log(UNITY_LOG_TAGS, priority, message, stacktrace);
		}
		
		[Conditional("GF_GAME_LOG")]
		private static void Log(string[] tags, LogPriority priority, string message, string stackTrace)
		{
			LogEntry entry = GetLogEntry();
			entry.tags = tags;
			entry.message = message;
			entry.priority = priority;
			// UTC time in milliseconds, stored as a double in the JSON "time" field.
			entry.timestamp = TimeUtils.DateTimeToTimestampInMiliseconds(DateTime.UtcNow);
			entry.stackTrace = stackTrace;
			
			log.Add(entry);
			if (log.Count >= LOG_SIZE_TO_SYNC_POINT)
				Save(false);
		}
	}
}
