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
	}
}
