using UnityEngine;

namespace Garravel
{
	public static class GameObjectExtensions
	{
		/// <summary>
		/// A copy of the prefab under parent, keeping the prefab's local position, rotation and scale.
		/// </summary>
		public static GameObject InstantiateWithParent(this GameObject prefab, GameObject parent)
		{
			return (GameObject)Object.Instantiate(prefab, parent != null ? parent.transform : null, false);
		}

		/// <summary>
		/// The first component of the object that implements the interface T, or null.
		/// </summary>
		public static T GetComponentByInterface<T>(this GameObject gameObject) where T : class
		{
			return gameObject.GetComponent(typeof(T)) as T;
		}
	}
}
