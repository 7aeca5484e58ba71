/*
 * Pooled wrapper whose rate is cos(tπ/2): it falls from 1 to 0, slowly at first. The inner action
 * is therefore played in reverse.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSine10Convex : ActionEase
	{
		static PooledQueue<EaseSine10Convex> _pool = new PooledQueue<EaseSine10Convex>();

		protected EaseSine10Convex(ActionInterval action) : base(action)
		{}

		public static EaseSine10Convex Give(ActionInterval action)
		{
			EaseSine10Convex easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSine10Convex(action);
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

			// At t = 0 the sine of 0.5π is 1. At t = 0.5 the sine of 0.75π is ≈0.7071. At t = 1
			// the sine of π is 0.
			innerAction.Update(Mathf.Sin((float)((0.5f+(timeRate*0.5))*System.Math.PI)));
		}
	}
}
