using System;
using UnityEngine;

namespace Garravel
{
	public static class TransformExtension
	{
		/// <summary>
		/// Moves the transform under parent (null for the root) keeping its local position, rotation and scale.
		/// </summary>
		public static void SetParentWithoutLoosingLocalTransforms(this Transform transform, Transform parent)
		{
			transform.SetParent(parent, false);
		}

		/// <summary>
		/// Calls visitor for each component of type T on the transform and all its descendants, parents first.
		/// </summary>
		public static void VisitComponentInHierarchy<T>(this Transform transform, Action<T> visitor)
		{
			foreach (T component in transform.GetComponents<T>())
			{
				visitor(component);
			}
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).VisitComponentInHierarchy(visitor);
			}
		}

		/// <summary>
		/// Destroys every child of the transform (at the end of the frame, as Object.Destroy does).
		/// </summary>
		public static void DestroyAllChilds(this Transform transform)
		{
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
			}
		}

		/// <summary>
		/// The component of type T on the transform's object, with a warning in the log when there is none.
		/// </summary>
		public static T GetComponentAndWarnIfMissing<T>(this Transform transform) where T : Component
		{
			T component = transform.GetComponent<T>();
			if (component == null)
			{
				Debug.LogWarning(string.Format("{0} has no {1}.", transform.name, typeof(T).Name));
			}
			return component;
		}

		/// <summary>
		/// The first component of type T on the transform's object or one of its parents.
		/// </summary>
		public static T FindInParents<T>(this Transform transform) where T : Component
		{
			return transform.GetComponentInParent<T>();
		}

		/// <summary>
		/// The first component of type T on the transform or below it, active or not.
		/// </summary>
		public static T FindInHierarchy<T>(this Transform transform) where T : Component
		{
			return transform.GetComponentInChildren<T>(true);
		}

		/// <summary>
		/// The first transform named name below the transform, searched depth first; null if there is none.
		/// </summary>
		public static Transform FindInHierarchyByName(this Transform transform, string name)
		{
			for (int i = 0; i < transform.childCount; i++)
			{
				Transform child = transform.GetChild(i);
				Transform found = child.name == name ? child : child.FindInHierarchyByName(name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
	}
}
