using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// An object that a GameObjectPool hands out; ReturnToPool gives it back for reuse.
	/// </summary>
	public class PoolElement : MonoBehaviour
	{
		internal GameObjectPool pool;
		internal GameObject prefab;

		/// <summary>
		/// Back to the pool it came from; an object not from a pool, or whose pool is gone, is destroyed.
		/// </summary>
		public void ReturnToPool()
		{
			if (pool != null)
			{
				pool.ReturnInstance(prefab, gameObject, pool.transform);
			}
			else
			{
				Destroy(gameObject);
			}
		}

		protected virtual void OnDestroy()
		{
			pool = null;
			prefab = null;
		}
	}
}
