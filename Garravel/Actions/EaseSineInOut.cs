/*
 * Pooled wrapper giving a symmetric S-curve from 0 to 1: it is slow at both ends and fastest at
 * the midpoint. It is reused through its static queue.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSineInOut : ActionEase
	{
		static PooledQueue<EaseSineInOut> _pool = new PooledQueue<EaseSineInOut>();

		protected EaseSineInOut(ActionInterval action) : base(action)
		{}

		public static EaseSineInOut Give(ActionInterval action)
		{
			EaseSineInOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSineInOut(action);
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

			// The sine runs from −1 to 1 as t goes from 0 to 1 and is rescaled to 0..1. At t =
			// 0.25 the output is ≈0.1464, and at t = 0.5 it is 0.5.
			innerAction.Update(0.5f + 0.5f * Mathf.Sin((float)((timeRate+1.5)*System.Math.PI)));
		}
	}
}
