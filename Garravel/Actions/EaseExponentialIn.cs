/*
 * Pooled wrapper that feeds its inner action an exponential ease-in: the output is 2^(10(t−1)),
 * and a straight line replaces the curve near zero.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseExponentialIn : ActionEase
	{
		static PooledQueue<EaseExponentialIn> _pool = new PooledQueue<EaseExponentialIn>();

		protected EaseExponentialIn(ActionInterval action) : base(action)
		{}

		public static EaseExponentialIn Give(ActionInterval action)
		{
			EaseExponentialIn easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseExponentialIn(action);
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

			// For t ≤ 0.1 the output is t/51.2, which reaches 1/512 at t = 0.1. That matches
			// 2^(−9) from the curve, so the joint is continuous and t = 0 maps exactly to 0. At t
			// = 0.5 the curve gives 2^(−5) = 0.03125, and at t = 1 it gives 1.
			innerAction.Update(timeRate <= 0.1f ? timeRate * 1/512f / 0.1f : Mathf.Pow(2,10f * (timeRate/1f - 1)));
		}
	}
}
