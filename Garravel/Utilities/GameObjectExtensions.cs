using System.Collections.Generic;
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

		/// <summary>
		/// A copy of the object beside it (same parent), keeping its local position, rotation, scale
		/// and name.
		/// </summary>
		public static GameObject Clone(this GameObject gameObject)
		{
			var clone = gameObject.transform.parent != null
				? gameObject.InstantiateWithParent(gameObject.transform.parent.gameObject)
				: (GameObject)Object.Instantiate(gameObject);
			clone.name = gameObject.name;
			return clone;
		}

		/// <summary>
		/// The object's T component, added when it has none.
		/// </summary>
		public static T SafeComponent<T>(this GameObject gameObject) where T : Component
		{
			var component = gameObject.GetComponent<T>();
			return component != null ? component : gameObject.AddComponent<T>();
		}

		public static T SafeComponent<T>(this Component component) where T : Component
		{
			return component.gameObject.SafeComponent<T>();
		}

		/// <summary>
		/// The first object named name among the object and all below it, or null.
		/// </summary>
		public static GameObject FindGameObjectWithNameInChilds(this GameObject gameObject, string name)
		{
			if (gameObject.name == name)
				return gameObject;
			foreach (Transform child in gameObject.transform)
			{
				var found = child.gameObject.FindGameObjectWithNameInChilds(name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// The object's T component, else the first T below it, active or not.
		/// </summary>
		public static T GetComponentOnSelfOrInChilds<T>(this GameObject gameObject) where T : Component
		{
			var component = gameObject.GetComponent<T>();
			if (component != null)
				return component;
			var below = gameObject.GetComponentsInChildren<T>(true);
			return below.Length > 0 ? below[0] : null;
		}

		/// <summary>
		/// The first T on the object or below it, active or not.
		/// </summary>
		public static T FindGameObjectWithComponentInChilds<T>(this GameObject gameObject) where T : Component
		{
			var found = gameObject.GetComponentsInChildren<T>(true);
			return found.Length > 0 ? found[0] : null;
		}

		/// <summary>
		/// Every T on the object and below it, active or not.
		/// </summary>
		public static List<T> FindAllGameObjectsWithComponentInChilds<T>(this GameObject gameObject) where T : Component
		{
			return new List<T>(gameObject.GetComponentsInChildren<T>(true));
		}

		/// <summary>
		/// The object's sprite widget, or null.
		/// </summary>
		public static ISprite GetISprite(this GameObject gameObject)
		{
			return gameObject.GetComponentByInterface<ISprite>();
		}

		/// <summary>
		/// Tells NGUI that the object has a new parent.
		/// </summary>
		public static void MarkParentAsChanged(this GameObject gameObject)
		{
			NGUITools.MarkParentAsChanged(gameObject);
		}
	}
}
