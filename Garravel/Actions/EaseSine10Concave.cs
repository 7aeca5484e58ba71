/*
 * Pooled wrapper whose rate runs backward from 1 to 0, falling fast first and flattening near the
 * end. The inner action therefore plays from its end state to its start.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSine10Concave : ActionEase
	{
		static PooledQueue<EaseSine10Concave> _pool = new PooledQueue<EaseSine10Concave>();

		protected EaseSine10Concave(ActionInterval action) : base(action)
		{}

		public static EaseSine10Concave Give(ActionInterval action)
		{
			EaseSine10Concave easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSine10Concave(action);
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

			// At t = 0 the sine of π is 0, giving 1. At t = 0.5 it is ≈−0.7071, giving ≈0.2929. At
			// t = 1 the sine of 1.5π is −1, giving 0.
			innerAction.Update(1 + Mathf.Sin((float)((1+(timeRate*0.5))*System.Math.PI)));
		}
	}
}
