// Stand-in for the Unity engine (UnityEngine): SystemInfo of the desktop player; the device id is kept per data folder.
using System;
using System.IO;

namespace UnityEngine {
	public static class SystemInfo {
		/// <summary>A stable id for this data folder: made once, then read from the file beside the player's data.</summary>
		public static string deviceUniqueIdentifier {
			get {
				var path = Path.Combine(Application.persistentDataPath, "device_id");
				if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N"));
				return File.ReadAllText(path).Trim();
			}
		}
		public static int systemMemorySize { get { return 4096; } }
		public static int maxTextureSize { get { return 4096; } }
	}
}
