/*
 * Static helpers for joining and splitting paths, building URL query strings, and reading,
 * writing, copying and deleting files. Joining adds '/', while splitting and trimming accept both
 * '/' and '\'. The Safe* methods catch only IOException, log it when asked, and return false,
 * null, an empty array or DateTime.MinValue; other exceptions, such as
 * UnauthorizedAccessException, still propagate. LimitFilesToLatest combines SortByUpdateTime and
 * SafeFileDelete to remove the oldest files from a list.
 */
using System;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Garravel
{
	public static class IOUtils
	{
		public const string UNITY_DIRECTORY_SEPARATOR = "/";
		public const char UNITY_DIRECTORY_SEPARATOR_CHAR = '/';

		public static readonly string[] ALL_SUPPORTED_DIRECTORY_SEPARATORS =
		{
			"/",
			"\\",
		};

		public static readonly char[] ALL_SUPPORTED_DIRECTORY_SEPARATOR_CHARS =
		{
			'/',
			'\\',
		};

		/// <summary>
		/// A '/' is added only when neither side already has one at the join. For example,
		/// ("a","b") gives "a/b" and ("a/","b") gives "a/b", but ("a/","/b") gives "a//b" because
		/// no separator is ever removed. If either side is null or empty, the other side is
		/// returned unchanged.
		/// </summary>
		public static string CombineUnityPath(string a, string b)
		{
			int lengthA = string.IsNullOrEmpty(a) ? 0 : a.Length;
			int lengthB = string.IsNullOrEmpty(b) ? 0 : b.Length;
			if (lengthA > 0 && lengthB > 0)
			{
				char lastA = a[lengthA - 1];
				char firstB = b[0];
				if (lastA != UNITY_DIRECTORY_SEPARATOR_CHAR && firstB != UNITY_DIRECTORY_SEPARATOR_CHAR)
				{
					return a + UNITY_DIRECTORY_SEPARATOR_CHAR + b;
				}
				else
				{
					return a + b;
				}
			}
			else if (lengthA > 0)
			{
				return a;
			}
			else
			{
				return b;
			}
		}

		public static string FormGetURL(string basePath, string[] keys, string[] values)
		{
			if (keys.Length != values.Length)
			{
				throw new ArgumentException("Keys and values arrays must have this same length.");
			}

			// Empty arrays return basePath without a '?'.
			if (keys.Length <= 0)
			{
				return basePath;
			}

			string url = basePath + "?";
			string sep = string.Empty;
			for (int i = 0, iCount = keys.Length; i < iCount; ++i)
			{
				url += sep + WWW.EscapeURL(keys[i]) + "=" + WWW.EscapeURL(values[i]);
				sep = "&";
			}

			return url;
		}

		/// <summary>
		/// Creates a directory, creating each missing parent directory one by one.
		/// </summary>
		public static void CreateDirectory(string path)
		{
			if (Directory.Exists(path))
			{
				return;
			}

			// Empty entries are kept, so a leading separator gives an empty first element:
			// "/data/x" gives ["", "data", "x"].
			string[] paths = path.Split(ALL_SUPPORTED_DIRECTORY_SEPARATOR_CHARS);
			if (paths.Length > 0)
			{
				string current = paths[0];

				// Quizás la raiz sea '/', uno de los valores que acepta Path.Combine
				// y en el proceso de split perderíamos el primer '/', así que
				// comprobamos ese caso excepcional y se lo devolvemos.
				if (current.Length == 0)
				{
					// The one character taken here is always a separator, so "/data/x" restores
					// "/" as the root.
					int lastIndex = path.LastIndexOfAny(ALL_SUPPORTED_DIRECTORY_SEPARATOR_CHARS);
					current = path.Substring(lastIndex, 1);
				}

				// Revisamos todas las partes del path.
				// Creamos lo que no exista e ignoramos lo que exista para continuar
				// con la siguiente componente. Con este método es posible crear
				// un directorio aunque tengamos falta de permisos si estamos
				// usando dos niveles directos dentro del base, por eejmplo:
				// Provided path: '/data/data/com.example.game/files/tokenApplet'
				//	Revised directories: 
				//			1: '/data'
				//			2: '/data/data'
				//			3: '/data/data/com.example.game'
				//			4: '/data/data/com.example.game/files'
				//			5: '/data/data/com.example.game/files/tokenApplet'
				// Con el método genérico de Directory.CreateDirectory(path) eso sería imposible.

				int index = 1;
				int splitCount = paths.Length;
				while (true)
				{
					try
					{
						if (!Directory.Exists(current))
						{
							Directory.CreateDirectory(current);
						}
					}
					catch (UnauthorizedAccessException exception)
					{
						// A directory level that cannot be accessed is logged (except in the macOS
						// and Windows editors) and then skipped, and the loop goes on to the next
						// deeper level.
						if (Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.WindowsEditor)
						{
							Debug.LogException(exception);
						}
					}

					if (index >= splitCount)
					{
						break;
					}

					// Path.Combine with an empty component, from a doubled or trailing separator,
					// returns current unchanged, so that level is only checked again.
					current = Path.Combine(current, paths[index++]);
				}
			}
		}

		/// <summary>
		/// Deletes the whole tree and then recreates the directory empty. IOExceptions from either
		/// step are ignored, and the create step runs even when the delete failed.
		/// </summary>
		public static void CleanDirectory(string path)
		{
			try
			{
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
				}
			}
			catch (IOException)
			{
			}

			try
			{
				CreateDirectory(path);
			}
			catch (IOException)
			{
			}
		}

		public static bool HasPathOneOfExtensions(string path, params string[] extensions)
		{
			int pathLength = path.Length;

			for (int i = 0, iCount = extensions.Length; i < iCount; ++i)
			{
				string extension = extensions[i];
				int length = extension.Length;

				if (pathLength < length)
				{
					continue;
				}

				// Each extension is compared case-insensitively against the end of the path: for
				// "a.png" with ".PNG" (length 4), the comparison starts at index 1 and matches.
				// Extensions are plain suffixes, so "png" also matches "apng"; include the dot to
				// require one.
				if (string.Compare(extension, 0, path, pathLength - length, length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
			}

			return false;
		}

		public static bool SafeSaveFile(string path, byte[] data, bool verboseLog = false)
		{
			// In the web player these helpers do nothing and report failure.
			if (Application.isWebPlayer)
			{
				return false;
			}

			try
			{
				File.WriteAllBytes(path, data);
			}
			catch (IOException exception)
			{
				if (verboseLog)
				{
					UnityEngine.Debug.LogError("File '" + path + "' write fail with exception: " + exception);
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns null both on the web player and on an IOException, so null does not say which
		/// case happened.
		/// </summary>
		public static byte[] SafeLoadFile(string path, bool verboseLog = false)
		{
			if (Application.isWebPlayer)
			{
				return null;
			}

			try
			{
				return File.ReadAllBytes(path);
			}
			catch (IOException exception)
			{
				if (verboseLog)
				{
					UnityEngine.Debug.LogError("File '" + path + "' read fail with exception: " + exception);
				}
			}

			return null;
		}

		public static bool SafeSaveFile(string path, string[] lines, bool verboseLog = false)
		{
			if (Application.isWebPlayer)
			{
				return false;
			}

			try
			{
				File.WriteAllLines(path, lines);
			}
			catch (IOException exception)
			{
				if (verboseLog)
				{
					UnityEngine.Debug.LogError("File '" + path + "' write fail with exception: " + exception);
				}

				return false;
			}

			return true;
		}

		public static bool SafeSaveFile(string path, string text, bool verboseLog = false)
		{
			if (Application.isWebPlayer)
			{
				return false;
			}

			try
			{
				File.WriteAllText(path, text);
			}
			catch (IOException exception)
			{
				if (verboseLog)
				{
					UnityEngine.Debug.LogError("File '" + path + "' write fail with exception: " + exception);
				}

				return false;
			}

			return true;
		}

		public static bool SafeFileDelete(string path, bool verboseError = false)
		{
			try
			{
				File.Delete(path);
			}
			catch (IOException exception)
			{
				if (verboseError)
				{
					Debug.LogError("Removing file '" + path + "' fail with exception: " + exception);
				}

				return false;
			}

			return true;
		}

		public static bool SafeFileCopy(string pathSource, string pathDestination, bool overwrite = false,
										bool verboseError = false)
		{
			try
			{
				File.Copy(pathSource, pathDestination, overwrite);
			}
			catch (IOException exception)
			{
				if (verboseError)
				{
					// Only the exception message is logged here, not the full exception.
					Debug.LogError(string.Format("File copy from '{0}' to '{1}' fail with exception: {2}", pathSource, pathDestination, exception.Message));
				}

				return false;
			}

			return true;
		}

		public static string[] SafeGetDirectoryFiles(string path, bool verboseError = false)
		{
			try
			{
				return Directory.GetFiles(path);
			}
			catch (IOException exception)
			{
				if (verboseError)
				{
					UnityEngine.Debug.LogException(exception);
				}
			}

			// A new empty array on failure lets callers loop over the result without a null check.
			return new string[0];
		}

		public static string[] SafeGetDirectoryFiles(string path, string searchPattern, bool verboseError = false)
		{
			try
			{
				return Directory.GetFiles(path, searchPattern);
			}
			catch (IOException exception)
			{
				if (verboseError)
				{
					UnityEngine.Debug.LogException(exception);
				}
			}

			return new string[0];
		}

		public static DateTime SafeGetFileUpdateTime(string path, bool verboseError = false)
		{
			try
			{
				var info = new FileInfo(path);

				return info.UpdateTime();
			}
			catch (IOException exception)
			{
				if (verboseError)
				{
					UnityEngine.Debug.LogException(exception);
				}
			}

			return DateTime.MinValue;
		}

		/// <summary>
		/// Returns the later of the UTC last-write time and the UTC creation time, so a file
		/// created after its recorded last write is dated by its creation.
		/// </summary>
		public static DateTime UpdateTime(this FileInfo fileInfo)
		{
			DateTime lastWriteTime = fileInfo.LastWriteTimeUtc;
			DateTime creationTime = fileInfo.CreationTimeUtc;
			DateTime updateTime = lastWriteTime > creationTime ? lastWriteTime : creationTime;

			return updateTime;
		}

		public static string MakeRelativePath(string basePath, string absolutePath)
		{
			// Uri.MakeRelativeUri treats a last segment with no trailing slash as a file. Without
			// the added '/', base "C:/game" and "C:/game/data/a.txt" would give "game/data/a.txt"
			// instead of "data/a.txt". Both arguments must be absolute, or the Uri constructor
			// throws, and the result is URI-escaped.
			if (!basePath.EndsWith(UNITY_DIRECTORY_SEPARATOR) && !basePath.EndsWith(@"\"))
			{
				basePath += UNITY_DIRECTORY_SEPARATOR;
			}

			Uri folder = new Uri(basePath);
			Uri file = new Uri(absolutePath);

			Uri relative = folder.MakeRelativeUri(file);

			return relative.ToString();
		}

		public static string[] SplitPath(string path)
		{
			// Empty entries are removed, unlike the split in CreateDirectory, so "/a//b/" gives
			// ["a","b"].
			return path.Split(ALL_SUPPORTED_DIRECTORY_SEPARATOR_CHARS, StringSplitOptions.RemoveEmptyEntries);
		}

		public static string TrimPath(string path)
		{
			return path.Trim(ALL_SUPPORTED_DIRECTORY_SEPARATOR_CHARS);
		}

		/// <summary>
		/// Only spaces and tabs are escaped, and UnescapeFromURL reverses exactly these two; every
		/// other character passes through unchanged in both directions.
		/// </summary>
		public static string EscapeForURL(string value)
		{
			return value.Replace(" ", "%20").Replace("\t", "%09");
		}

		public static string UnescapeFromURL(string value)
		{
			return value.Replace("%20", " ").Replace("%09", "\t");
		}

		public static string GetURLForPath(string path)
		{
			if (path.Contains("://"))
			{
				return path;
			}

			return "file://" + EscapeForURL(path);
		}

		public static string GetPathForURL(string path)
		{
			string separator = "://";

			int index = path.IndexOf(separator);
			if (index < 0)
			{
				return path;
			}

			return UnescapeFromURL(path.Substring(index + separator.Length));
		}

		/// <summary>
		/// Adjusts a relative path to the streaming assets folder.
		/// </summary>
		public static string GetStreamingAssetsPath(string relativePath)
		{
			return Path.Combine(Application.streamingAssetsPath, relativePath);
		}

		[Conditional("UNITY_IOS")]
		public static void SetNoBackupFlag(string path)
		{
			// Calls are removed unless UNITY_IOS is defined, and this check also skips the call
			// outside the iPhone player.
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				UnityEngine.iOS.Device.SetNoBackupFlag(path);
			}
		}

		[Conditional("UNITY_IOS")]
		public static void SetBackupFlag(string path)
		{
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				UnityEngine.iOS.Device.ResetNoBackupFlag(path);
			}
		}

		/// <summary>
		/// Sorts paths in place, oldest first. Each file's UpdateTime goes into a parallel key
		/// array, and Array.Sort reorders both arrays together. A file whose time cannot be read
		/// keeps the default DateTime.MinValue and sorts to the front.
		/// </summary>
		public static void SortByUpdateTime(string[] paths, bool verboseError = false)
		{
			int pathsCount = paths.Length;
			if (pathsCount < 2)
			{
				return;
			}

			DateTime[] updateTime = new DateTime[pathsCount];

			for (int j = 0; j < pathsCount; ++j)
			{
				try
				{
					var info = new FileInfo(paths[j]);
					var ut = info.UpdateTime();

					updateTime[j] = ut;
				}
				catch (IOException exception)
				{
					if (verboseError)
					{
						UnityEngine.Debug.LogException(exception);
					}
				}
			}

			Array.Sort(updateTime, paths);
		}

		public static void LimitFilesToLatest(string[] paths, int maximum, bool verboseError = false)
		{
			if (maximum < 1)
			{
				throw new ArgumentOutOfRangeException("maximum", "must be bigger than 0");
			}

			if (paths == null || paths.Length <= maximum)
			{
				return;
			}

			// Sort them by modified date
			SortByUpdateTime(paths);

			// With 5 paths and maximum 2, limit is 3: the three oldest are deleted and paths[3]
			// and paths[4] are kept. The array stays reordered and still lists the deleted paths.
			int limit = paths.Length - maximum;
			for (int i = 0; i < limit; ++i)
			{
				SafeFileDelete(paths[i], verboseError);
			}
		}
	}
}
