using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// A MonoBehaviour with one instance: instance takes the one in the scene, or creates it on a new
	/// GameObject, and Init runs once on it.
	/// </summary>
	public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
	{
		static T _instance;

		public static T instance
		{
			get
			{
				if (_instance == null)
				{
					T found = FindObjectOfType<T>();
					if (found == null)
					{
						found = new GameObject(typeof(T).Name).AddComponent<T>();
					}
					// Awake has already set it when the component was just added.
					if (_instance == null)
					{
						SetInstance(found);
					}
				}
				return _instance;
			}
		}

		/// <summary>
		/// True while an instance lives; unlike instance, it never creates one.
		/// </summary>
		public static bool exists
		{
			get { return _instance != null; }
		}

		public static void DestroyInstance()
		{
			if (_instance != null)
			{
				Destroy(_instance);
			}
			_instance = null;
		}

		static void SetInstance(T value)
		{
			_instance = value;
			value.Init();
		}

		void Awake()
		{
			if (_instance == null)
			{
				SetInstance((T)this);
			}
		}

		/// <summary>
		/// Called once, when this becomes the instance.
		/// </summary>
		public virtual void Init()
		{
		}
	}
}
