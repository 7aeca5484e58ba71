using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Keeps returned instances of each prefab, inactive under the pool (or the given parent), and hands them out again
	/// before making new ones.
	/// </summary>
	public class GameObjectPool : MonoBehaviour
	{
		private readonly Dictionary<GameObject, List<GameObject>> instances = new Dictionary<GameObject, List<GameObject>>();

		/// <summary>
		/// A pooled or new instance of the prefab, active, under parent when one is given.
		/// </summary>
		public GameObject GetInstance(GameObject prefab, Transform parent = null)
		{
			GameObject instance = null;
			List<GameObject> list;
			if (instances.TryGetValue(prefab, out list))
			{
				while (instance == null && list.Count > 0)
				{
					instance = list[list.Count - 1];
					list.RemoveAt(list.Count - 1);
				}
			}
			if (instance == null)
			{
				instance = (GameObject)Instantiate(prefab);
				var element = instance.GetComponent<PoolElement>();
				if (element != null)
				{
					element.pool = this;
					element.prefab = prefab;
				}
			}
			if (parent != null)
			{
				instance.transform.SetParentWithoutLoosingLocalTransforms(parent);
			}
			instance.SetActive(true);
			return instance;
		}

		public void ReturnInstance(GameObject prefab, GameObject instance, Transform parent = null)
		{
			instance.SetActive(false);
			instance.transform.SetParentWithoutLoosingLocalTransforms(parent != null ? parent : transform);
			List<GameObject> list;
			if (!instances.TryGetValue(prefab, out list))
			{
				instances[prefab] = list = new List<GameObject>();
			}
			list.Add(instance);
		}
	}
}
