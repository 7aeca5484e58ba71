/*
 * Pooled wrapper that feeds its inner action a quarter-sine rising from 0 to 1 with a slow start,
 * equal to 1 − cos(tπ/2). It is reused through the static queue.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSine01Concave : ActionEase
	{
		static PooledQueue<EaseSine01Concave> _pool = new PooledQueue<EaseSine01Concave>();

		protected EaseSine01Concave(ActionInterval action) : base(action)
		{}

		public static EaseSine01Concave Give(ActionInterval action)
		{
			EaseSine01Concave easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSine01Concave(action);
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

			// At t = 0 the sine of 1.5π is −1, giving 0. At t = 0.5 it is ≈−0.7071, giving
			// ≈0.2929. At t = 1 the sine of 2π is 0, giving 1.
			innerAction.Update(1 + Mathf.Sin((float)((1.5f+(timeRate*0.5))*System.Math.PI)));
		}
	}
}
