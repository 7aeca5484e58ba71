using System;

namespace Garravel
{
	/// <summary>
	/// A weak reference to a T. A Unity object that has been destroyed counts as gone.
	/// </summary>
	public class TypedWeakReference<T> where T : class
	{
		private readonly WeakReference reference;

		public TypedWeakReference() : this(null)
		{
		}

		public TypedWeakReference(T target)
		{
			reference = new WeakReference(target);
		}

		public bool IsAlive
		{
			get { return Get() != null; }
		}

		public T Get()
		{
			var target = reference.Target as T;
			var unityObject = target as UnityEngine.Object;
			if (!ReferenceEquals(unityObject, null) && unityObject == null)
				return null;
			return target;
		}
	}
}
