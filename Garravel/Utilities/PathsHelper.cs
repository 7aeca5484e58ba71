/*
 * Works out where persistent data is stored. On Android, Initialize resolves the internal and
 * external paths once, on the first access to any of the three Android-dependent properties, using
 * JNI calls with fixed-path fallbacks, and caches them in static fields. On other platforms those
 * properties return Application.persistentDataPath and report the two locations as the same.
 * InternalStorageCachePath always returns Application.temporaryCachePath.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Garravel
{
	public static class PathsHelper
	{
		private static bool initialized;
		private static bool internalAndExternalAreTheSame;
		private static string internalStoragePersistantPath;
		private static string externalStoragePersistantPath;

		public static string InternalStoragePersistantPath
		{
			get
			{
				if (Application.isMobilePlatform && Application.platform == RuntimePlatform.Android)
				{
					Initialize();

					return internalStoragePersistantPath;
				}

				return Application.persistentDataPath;
			}
		}

		public static string ExternalStoragePersistantPath
		{
			get
			{
				if (Application.isMobilePlatform && Application.platform == RuntimePlatform.Android)
				{
					Initialize();

					return externalStoragePersistantPath;
				}

				return Application.persistentDataPath;
			}
		}

		public static string InternalStorageCachePath
		{
			get
			{
				return Application.temporaryCachePath;
			}
		}

		// Indica si el almacenamiento interno y externo
		// son de hecho el mismo lugar o no.
		public static bool InternalAndExternalAreTheSame
		{
			get
			{
				if (Application.isMobilePlatform && Application.platform == RuntimePlatform.Android)
				{
					Initialize();

					return internalAndExternalAreTheSame;
				}

				return true;
			}
		}

		private static void Initialize()
		{
			if (initialized)
			{
				return;
			}
			// The flag is set before any work, so a failure later in this method is not retried,
			// and the fields keep whatever had been assigned by then.
			initialized = true;

			VersionInfoSource versionInfoSource = VersionInfo.GetDefaultVersionInfo();

			string bundleId = versionInfoSource.bundleIdentifier;

			// Primera intentaremos pedir primero el directorio interno de la propia app.
			string path = null;
			// Asks the current activity for getFilesDir().getAbsolutePath() through raw JNI. Any
			// exception is logged and leaves path null, which moves on to the fallbacks below.
			try
			{
				IntPtr contextWrapperClazz = AndroidJNI.FindClass("android/content/ContextWrapper");
				IntPtr filesDirMethodId = AndroidJNIHelper.GetMethodID(contextWrapperClazz, "getFilesDir", "()Ljava/io/File;");

				using (AndroidJavaClass unityPlayerClazz = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
				{
					using (AndroidJavaObject activity = unityPlayerClazz.GetStatic<AndroidJavaObject>("currentActivity"))
					{
						// .currentActivity.getFilesDir().getAbsolutePath();
						IntPtr filesDirResult = AndroidJNI.CallObjectMethod(activity.GetRawObject(), filesDirMethodId, new jvalue[0]);

						IntPtr fileClazz = AndroidJNI.FindClass("java/io/File");
						IntPtr getAbsolutePathMethodId = AndroidJNIHelper.GetMethodID(fileClazz, "getAbsolutePath", "()Ljava/lang/String;");

						path = AndroidJNI.CallStringMethod(filesDirResult, getAbsolutePathMethodId, new jvalue[0]);
					}
				}
			}
			catch (Exception e)
			{
				Debug.Log(e.ToString());
			}

			// Si al final no nos ha sido posible obtener la ruta por código, usaremos la fija por defecto.
			if (string.IsNullOrEmpty(path))
			{
				// This path is built from the bundle identifier and used only if the directory
				// already exists; it is never created here.
				path = string.Format("/data/data/{0}/files", bundleId);

				if (!Directory.Exists(path))
				{
					Debug.Log(string.Format("Can't obtain internal storage directory, fallback directory '{0}' doesn't exists.", path));

					path = null;
				}
			}

			// Si todo lo demás falla, el persistantPath sirve...
			if (string.IsNullOrEmpty(path))
			{
				path = Application.persistentDataPath;
			}

			internalStoragePersistantPath = path;

			// El sdcard es compartido por todas las apps android de un dispositivo.
			string defaultExternalStorageEnvironmentPath = null;
			// Environment.getExternalStorageDirectory() gives the shared storage root. A failure
			// is logged and leaves the root null.
			try
			{
				IntPtr environmentClazz = AndroidJNI.FindClass("android/os/Environment");
				IntPtr fileClazz = AndroidJNI.FindClass("java/io/File");

				// File sdcardDirectory = Environment.getExternalStorageDirectory();
				IntPtr getExternalStorageDirectoryMethodId = AndroidJNI.GetStaticMethodID(environmentClazz, "getExternalStorageDirectory", "()Ljava/io/File;");
				IntPtr sdcardDirectory = AndroidJNI.CallStaticObjectMethod(environmentClazz, getExternalStorageDirectoryMethodId, new jvalue[0]);

				// String sdcardBaseDirectory = sdcardDirectory.getAbsolutePath();
				IntPtr getAbsolutePathMethodId = AndroidJNIHelper.GetMethodID(fileClazz, "getAbsolutePath", "()Ljava/lang/String;");
				defaultExternalStorageEnvironmentPath = AndroidJNI.CallStringMethod(sdcardDirectory, getAbsolutePathMethodId, new jvalue[0]);
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
			}

			// Intentar contruir el path del storage externo.
			if (!string.IsNullOrEmpty(defaultExternalStorageEnvironmentPath))
			{
				// The app's own folder under that root: for example, "/storage/emulated/0" becomes
				// "/storage/emulated/0/Android/data/<bundle>/files". It is created if missing and
				// discarded if it still does not exist afterwards.
				defaultExternalStorageEnvironmentPath = Path.Combine(defaultExternalStorageEnvironmentPath, string.Format("Android/data/{0}/files", bundleId));
				try
				{
					IOUtils.CreateDirectory(defaultExternalStorageEnvironmentPath);
				}
				catch (Exception exception)
				{
					Debug.LogException(exception);
				}

				if (!Directory.Exists(defaultExternalStorageEnvironmentPath))
				{
					defaultExternalStorageEnvironmentPath = null;
				}
			}

			// La creación del directorio en /sdcard ha fallado, probemos todas estas opciones
			if (string.IsNullOrEmpty(defaultExternalStorageEnvironmentPath))
			{
				string[] testPaths = new string[]
				{
					"/sdcard",
					"/mnt/sdcard",
					"/storage/sdcard0",
					"/storage/emulated/0",
					"/storage/emulated/legacy",
				};

				// Candidates are tried in order, and the first whose app folder exists after the
				// create attempt is kept. An exception on one candidate is logged and the loop
				// moves on to the next.
				foreach (var item in testPaths)
				{
					string candidatePath = string.Format("{0}/Android/data/{1}/files", item, bundleId);

					try
					{
						IOUtils.CreateDirectory(candidatePath);
						if (Directory.Exists(candidatePath))
						{
							defaultExternalStorageEnvironmentPath = candidatePath;
							break;
						}
					}
					catch (Exception exception)
					{
						Debug.LogException(exception);
					}
				}
			}

			// No hay manera de obtener el storage externo, usamos el persistentDataPath.
			if (string.IsNullOrEmpty(defaultExternalStorageEnvironmentPath))
			{
				defaultExternalStorageEnvironmentPath = Application.persistentDataPath;
			}

			externalStoragePersistantPath = defaultExternalStorageEnvironmentPath;
			// This is true only when both paths resolved to the identical string, for example when
			// both fell back to persistentDataPath.
			internalAndExternalAreTheSame = string.Equals(internalStoragePersistantPath, externalStoragePersistantPath, StringComparison.Ordinal);
			Initialize_Debug();
		}

		/// <summary>
		/// The resolved paths are logged only in builds with DEBUG defined.
		/// </summary>
		[Conditional("DEBUG")]
		private static void Initialize_Debug()
		{
			Debug.Log(string.Format("Internal storage path: '{0}'", internalStoragePersistantPath));
			Debug.Log(string.Format("External storage path: '{0}'", externalStoragePersistantPath));
		}
	}
}
