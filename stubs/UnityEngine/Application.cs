// Stand-in for the Unity engine (UnityEngine): Application, the Android player that the build is (UNITY_ANDROID), off a
// device. persistentDataPath comes from Host.dataPath.
using System;
using System.IO;

namespace UnityEngine {
	public enum RuntimePlatform {
		OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11
	}

	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public enum SystemLanguage { English }

	public static class Application {
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		internal static void RaiseLog(string condition, string stackTrace, LogType type) {
			var handler = logMessageReceived;
			if (handler != null) handler(condition, stackTrace, type);
		}

		public static string persistentDataPath {
			get { var path = Host.dataPath; Directory.CreateDirectory(path); return path; }
		}
		public static string temporaryCachePath { get { return Path.Combine(persistentDataPath, "Cache"); } }
		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

		/// <summary>
		/// Always Android in this stub; Unity reports the platform the player actually runs on.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		public static bool isEditor { get { return false; } }
		public static bool isMobilePlatform { get { return true; } }
		public static bool isPlaying { get { return true; } }
		public static bool isWebPlayer { get { return false; } }
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
		public static SystemLanguage systemLanguage { get; } = SystemLanguage.English;
		public static string version { get { return "1.0"; } }
		public static string bundleIdentifier { get { return "com.example.game"; } }
		public static string productName { get { return "Bubble"; } }
		public static int targetFrameRate { get; set; } = -1;

		/// <summary>
		/// This stub only logs the URL, where Unity hands it to the system to open.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
		/// <summary>
		/// An empty body here, whereas Unity writes a screenshot file under this name.
		/// </summary>
		public static void CaptureScreenshot(string filename) { }
	}
}
