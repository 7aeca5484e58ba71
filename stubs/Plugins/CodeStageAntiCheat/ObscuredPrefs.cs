// Stand-in for CodeStage Anti-Cheat Toolkit: ObscuredPrefs, kept in the engine's PlayerPrefs.
using System.Globalization;
using UnityEngine;

namespace CodeStage.AntiCheat.ObscuredTypes
{
	public static class ObscuredPrefs
	{
		public static void SetNewCryptoKey(string newKey) { }

		public static bool HasKey(string key) { return PlayerPrefs.HasKey(key); }
		public static void DeleteKey(string key) { PlayerPrefs.DeleteKey(key); }
		public static void Save() { PlayerPrefs.Save(); }

		public static void SetString(string key, string value) { PlayerPrefs.SetString(key, value); }
		public static string GetString(string key) { return PlayerPrefs.GetString(key); }
		public static string GetString(string key, string defaultValue) { return PlayerPrefs.GetString(key, defaultValue); }

		public static void SetInt(string key, int value) { PlayerPrefs.SetInt(key, value); }
		public static int GetInt(string key) { return PlayerPrefs.GetInt(key); }
		public static int GetInt(string key, int defaultValue) { return PlayerPrefs.GetInt(key, defaultValue); }

		public static void SetFloat(string key, float value) { PlayerPrefs.SetFloat(key, value); }
		public static float GetFloat(string key) { return PlayerPrefs.GetFloat(key); }
		public static float GetFloat(string key, float defaultValue) { return PlayerPrefs.GetFloat(key, defaultValue); }

		public static void SetBool(string key, bool value) { PlayerPrefs.SetInt(key, value ? 1 : 0); }
		public static bool GetBool(string key) { return GetBool(key, false); }
		public static bool GetBool(string key, bool defaultValue) { return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0; }

		public static void SetLong(string key, long value) { PlayerPrefs.SetString(key, value.ToString(CultureInfo.InvariantCulture)); }
		public static long GetLong(string key) { return GetLong(key, 0L); }
		public static long GetLong(string key, long defaultValue)
		{
			long value;
			return long.TryParse(PlayerPrefs.GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		public static void SetDouble(string key, double value) { PlayerPrefs.SetString(key, value.ToString("R", CultureInfo.InvariantCulture)); }
		public static double GetDouble(string key) { return GetDouble(key, 0.0); }
		public static double GetDouble(string key, double defaultValue)
		{
			double value;
			return double.TryParse(PlayerPrefs.GetString(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}
	}
}
