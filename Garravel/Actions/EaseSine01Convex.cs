/*
 * Pooled wrapper that feeds its inner action sin(tπ/2), which rises from 0 to 1 quickly at first
 * and flattens near the end. It is reused through the static queue.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSine01Convex : ActionEase
	{
		static PooledQueue<EaseSine01Convex> _pool = new PooledQueue<EaseSine01Convex>();

		protected EaseSine01Convex(ActionInterval action) : base(action)
		{}

		public static EaseSine01Convex Give(ActionInterval action)
		{
			EaseSine01Convex easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSine01Convex(action);
			}

			return easeAction;
		}

		protected override void Init(ActionInterval action)
		{
			base.Init(action);
		}

		public override bool GiveBack()
		{
			if(base.GiveBack())
			{
				_pool.Enqueue(this);
				return true;
			}
			return false;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			// At t = 0 the output is 0, at t = 0.5 it is ≈0.7071, and at t = 1 it is 1.
			innerAction.Update(Mathf.Sin((float)(timeRate * 0.5f * System.Math.PI)));
		}
	}
}
