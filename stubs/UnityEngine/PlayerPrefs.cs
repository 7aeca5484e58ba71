// Stand-in for the Unity engine (UnityEngine): PlayerPrefs, kept in a file in the data folder (Application.persistentDataPath).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine {
	public static class PlayerPrefs {
		static Dictionary<string, object> values;
		static string loadedFrom;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

		/// <summary>The values of the current data folder (read again when the folder changes).</summary>
		static Dictionary<string, object> Values {
			get {
				var path = FilePath;
				if (values != null && loadedFrom == path) return values;
				values = new Dictionary<string, object>();
				loadedFrom = path;
				if (File.Exists(path)) {
					foreach (var line in File.ReadAllLines(path)) {
						var parts = line.Split('\t');
						if (parts.Length != 3) continue;
						var key = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
						var raw = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
						if (parts[0] == "i") values[key] = int.Parse(raw, CultureInfo.InvariantCulture);
						else if (parts[0] == "f") values[key] = float.Parse(raw, CultureInfo.InvariantCulture);
						else values[key] = raw;
					}
				}
				return values;
			}
		}

		static void Set(string key, object value) { Values[key] = value; Save(); }

		static T Get<T>(string key, T defaultValue) {
			object v;
			return Values.TryGetValue(key, out v) && v is T ? (T)v : defaultValue;
		}

		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value ?? ""); }
		public static int GetInt(string key) { return Get(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public static float GetFloat(string key) { return Get(key, 0f); }
		public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
		public static string GetString(string key) { return Get(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
		public static void DeleteAll() { Values.Clear(); Save(); }

		public static void Save() {
			var sb = new StringBuilder();
			foreach (var pair in Values) {
				var kind = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
				var raw = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
				sb.Append(kind).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Key)))
					.Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(raw))).Append('\n');
			}
			File.WriteAllText(FilePath, sb.ToString());
		}
	}
}
