/*
 * Records, per key, the largest count ever reported for type T, in editor and debug builds only.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Diagnostics;

public static class CollectionCountCounter<T> {

	private static Dictionary<string, int> counter = new Dictionary<string, int>();

	/// <summary>
	/// Calls are compiled out unless UNITY_EDITOR or DEBUG is defined where they are made.
	/// </summary>
	[Conditional("UNITY_EDITOR")]
	[Conditional("DEBUG")]
	public static void Count(string key, int count) {
		key = typeof(T).Name + ":" + key;
		if (counter.ContainsKey(key)) {
			counter[key] = System.Math.Max(counter[key], count);
		} else {
			counter.Add(key, count);
		}
	}

	[Conditional("UNITY_EDITOR")]
	[Conditional("DEBUG")]
	public static void PrintAll() {
		var str = string.Empty;
		foreach(var pair in counter) {
			str += pair.Key + ": " + pair.Value + "\n";
		}
	}
}
