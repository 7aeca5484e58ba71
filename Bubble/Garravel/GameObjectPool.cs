using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Keeps inactive instances of prefabs for reuse; GetInstance hands one out active, ReturnInstance
	/// takes it back.
	/// </summary>
	public class GameObjectPool : MonoBehaviour
	{
		private readonly Dictionary<GameObject, Stack<GameObject>> instances = new Dictionary<GameObject, Stack<GameObject>>();

		public GameObject GetInstance(GameObject prefab)
		{
			return GetInstance(prefab, transform);
		}

		/// <summary>
		/// An instance under parent, keeping the local position, rotation and scale it has.
		/// </summary>
		public GameObject GetInstance(GameObject prefab, Transform parent)
		{
			var stack = GetStack(prefab);
			GameObject instance = null;
			while (stack.Count > 0 && instance == null)
				instance = stack.Pop();

			if (instance == null)
				instance = NewInstance(prefab, parent);
			else
				instance.transform.SetParent(parent, false);

			instance.SetActive(true);
			return instance;
		}

		public void ReturnInstance(GameObject prefab, GameObject instance, Transform parent)
		{
			instance.SetActive(false);
			instance.transform.SetParent(parent, false);
			GetStack(prefab).Push(instance);
		}

		public void PreparePoolForPrefab(GameObject prefab, int count)
		{
			PreparePoolForPrefab(prefab, count, transform);
		}

		/// <summary>
		/// Makes instances of prefab under parent until count are kept.
		/// </summary>
		public void PreparePoolForPrefab(GameObject prefab, int count, Transform parent)
		{
			var stack = GetStack(prefab);
			while (stack.Count < count)
			{
				var instance = NewInstance(prefab, parent);
				instance.SetActive(false);
				stack.Push(instance);
			}
		}

		private Stack<GameObject> GetStack(GameObject prefab)
		{
			Stack<GameObject> stack;
			if (!instances.TryGetValue(prefab, out stack))
				instances[prefab] = stack = new Stack<GameObject>();
			return stack;
		}

		/// <summary>
		/// A new instance; its PoolElement, if any, is told where to return.
		/// </summary>
		private GameObject NewInstance(GameObject prefab, Transform parent)
		{
			var instance = (GameObject)Instantiate(prefab, parent, false);
			instance.name = prefab.name;
			var element = instance.GetComponent<PoolElement>();
			if (element != null)
			{
				element.pool = this;
				element.prefab = prefab;
			}
			return instance;
		}
	}
}
