using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Keeps instances of prefabs for reuse. PopInstance hands out a kept instance of the prefab (or
	/// a new one) and PushInstance takes it back, inactive, under the pool's object.
	/// </summary>
	public class Pool : MonoBehaviour
	{
		private readonly Dictionary<GameObject, Stack<GameObject>> instances = new Dictionary<GameObject, Stack<GameObject>>();

		/// <summary>
		/// parent: where the instance goes; with inParent false it stays under the pool's object.
		/// keepLocal: the instance keeps its local position, rotation and scale under its new
		/// parent, rather than its place in the world.
		/// reset: the local position, rotation and scale picked by the resetLocal flags are set to
		/// the prefab's.
		/// count: the instance is taken into use at once (activated); with false the caller
		/// activates it.
		/// </summary>
		public GameObject PopInstance(GameObject prefab, GameObject parent, bool keepLocal = true,
			bool resetLocalPosition = true, bool resetLocalRotation = true, bool resetLocalScale = true,
			bool inParent = true, bool reset = true, bool count = true)
		{
			GameObject instance = null;
			Stack<GameObject> stack;
			if (instances.TryGetValue(prefab, out stack))
			{
				// Instances destroyed while kept (with their parent, say) are dropped.
				while (stack.Count > 0 && instance == null)
					instance = stack.Pop();
			}

			if (instance == null)
			{
				instance = (GameObject)Instantiate(prefab, transform, false);
				instance.name = prefab.name;
				instance.SetActive(false);
			}

			var instanceTransform = instance.transform;
			if (inParent && parent != null)
				instanceTransform.SetParent(parent.transform, !keepLocal);

			if (reset)
			{
				var prefabTransform = prefab.transform;
				if (resetLocalPosition)
					instanceTransform.localPosition = prefabTransform.localPosition;
				if (resetLocalRotation)
					instanceTransform.localRotation = prefabTransform.localRotation;
				if (resetLocalScale)
					instanceTransform.localScale = prefabTransform.localScale;
			}

			if (count)
				instance.SetActive(true);
			return instance;
		}

		/// <summary>
		/// Takes back an instance of prefab: its PoolObject.CleanCode components are told, and it
		/// waits inactive under the pool's object for the next PopInstance.
		/// </summary>
		public void PushInstance(GameObject prefab, GameObject instance)
		{
			foreach (var cleanCode in instance.GetComponentsInChildren<PoolObject.CleanCode>(true))
				cleanCode.OnPushInstance();

			instance.SetActive(false);
			instance.transform.SetParent(transform, false);

			Stack<GameObject> stack;
			if (!instances.TryGetValue(prefab, out stack))
				instances[prefab] = stack = new Stack<GameObject>();
			stack.Push(instance);
		}
	}
}
