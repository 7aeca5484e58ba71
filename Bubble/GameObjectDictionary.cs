using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Objects set in the inspector under names; dict holds them by name.
/// </summary>
public class GameObjectDictionary : MonoBehaviour
{
	[Serializable]
	public class Entry
	{
		public string key;
		public GameObject value;
	}

	public List<Entry> entries = new List<Entry>();

	private Dictionary<string, GameObject> _dict;

	public Dictionary<string, GameObject> dict
	{
		get
		{
			if (_dict == null)
			{
				_dict = new Dictionary<string, GameObject>();
				foreach (var entry in entries)
					_dict[entry.key] = entry.value;
			}
			return _dict;
		}
	}
}
