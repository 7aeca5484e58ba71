using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Prefabs set in the inspector, found by name.
/// </summary>
public class GameObjectList : MonoBehaviour
{
	public List<GameObject> list = new List<GameObject>();

	/// <summary>
	/// The first object named name, or null.
	/// </summary>
	public GameObject GetObject(string name)
	{
		for (int i = 0; i < list.Count; i++)
		{
			if (list[i] != null && list[i].name == name)
				return list[i];
		}
		return null;
	}
}
