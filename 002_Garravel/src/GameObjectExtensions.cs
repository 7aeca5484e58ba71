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
	}
}
