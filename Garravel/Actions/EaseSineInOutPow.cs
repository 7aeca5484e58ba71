/*
 * Pooled wrapper that raises the sine S-curve to the fifth power. It still maps 0 to 0 and 1 to 1,
 * but the output stays far below the linear rate until late in the interval.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSineInOutPow : ActionEase
	{
		static PooledQueue<EaseSineInOutPow> _pool = new PooledQueue<EaseSineInOutPow>();

		protected EaseSineInOutPow(ActionInterval action) : base(action)
		{}

		public static EaseSineInOutPow Give(ActionInterval action)
		{
			EaseSineInOutPow easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSineInOutPow(action);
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

			float sin = 0.5f + 0.5f * Mathf.Sin((float)((timeRate+1.5)*System.Math.PI));
			// Example: t = 0.5 gives an S-curve value of 0.5, which becomes 0.03125. At t = 0.75
			// the value ≈0.8536 becomes ≈0.453.
			sin = Mathf.Pow(sin, 5);

			innerAction.Update(sin);
		}
	}
}
