using System.Collections.Generic;
using Garravel;
using UnityEngine;

namespace Bubble
{
	/// <summary>
	/// Pools the wave effects played over the board: a wave is taken from the pool (or made from
	/// its prefab), plays, and comes back to the pool when it has played.
	/// </summary>
	public class FlexiWavePool : MonoSingleton<FlexiWavePool>
	{
		private readonly Dictionary<GameObject, Stack<Wave>> free = new Dictionary<GameObject, Stack<Wave>>();

		public Wave InstantiateWave(GameObject prefab, Vector3 position)
		{
			Stack<Wave> stack;
			if (!free.TryGetValue(prefab, out stack))
				free.Add(prefab, stack = new Stack<Wave>());

			Wave wave = null;
			while (wave == null && stack.Count > 0)
				wave = stack.Pop();
			if (wave == null)
			{
				var go = prefab.InstantiateWithParent(gameObject);
				wave = go.GetComponent<Wave>() ?? go.AddComponent<Wave>();
				wave.prefab = prefab;
			}
			wave.transform.position = position;
			return wave;
		}

		public class Wave : MonoBehaviour
		{
			public float duration = 1f;
			internal GameObject prefab;

			/// <summary>
			/// Shows the wave and plays its animation; afterwards it is hidden and pooled again.
			/// </summary>
			public void PerformWaveActivities()
			{
				gameObject.SetActive(true);
				var animation = GetComponent<Animation>();
				if (animation)
					animation.Play();
				Delayed.Call(duration, delegate
				{
					if (this == null)
						return;
					gameObject.SetActive(false);
					if (FlexiWavePool.exists)
						FlexiWavePool.instance.free[prefab].Push(this);
				});
			}
		}
	}
}
