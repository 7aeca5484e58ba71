/*
 * ScriptableObject loaded from Resources at Data/GameConfig that holds string key/value pairs. The
 * first lookup builds a dictionary from the pair list, and later lookups read from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
	public class GameConfig : ScriptableObject
	{
		public const string DEFAULT_PATH = "Data/GameConfig";

		public static GameConfig LoadDefault()
		{
			return Resources.Load<GameConfig>(DEFAULT_PATH);
		}

		[HideInInspector]
		[SerializeField]
		public List<PairStringString> values;

		public string GetValueForKey(string key)
		{
			Initialize();

			// Throws KeyNotFoundException for an unknown key; use TryGetValueForKey when a key may
			// be missing.
			return cache[key];
		}

		public bool TryGetValueForKey(string key, out string value)
		{
			Initialize();

			return cache.TryGetValue(key, out value);
		}

		private Dictionary<string, string> cache;

		void OnOnEnable()
		{
			Initialize();
		}

		void Initialize()
		{
			// The dictionary is built once, so edits to values after the first lookup are not
			// seen.
			if (cache != null) return;

			cache = new Dictionary<string, string>();

			if (values == null) return;

			for (int i=0,e=values.Count;i<e;i++)
			{
				var pair = values[i];

				// The indexer overwrites, so with duplicate keys the last pair wins.
				cache[pair.Key] = pair.Value;
			}
		}
	}
}
