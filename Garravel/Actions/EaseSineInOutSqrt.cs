/*
 * Pooled wrapper that averages a sine S-curve with its signed square root. The result still runs
 * from 0 to 1 and passes 0.5 at the midpoint, but it rises much more steeply around the middle.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseSineInOutSqrt : ActionEase
	{
		static PooledQueue<EaseSineInOutSqrt> _pool = new PooledQueue<EaseSineInOutSqrt>();

		protected EaseSineInOutSqrt(ActionInterval action) : base(action)
		{}

		public static EaseSineInOutSqrt Give(ActionInterval action)
		{
			EaseSineInOutSqrt easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSineInOutSqrt(action);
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

			// Yes, I am aware that we are computing both.
			float sin = Mathf.Sin((float)((timeRate+1.5)*System.Math.PI));
			// Takes the root of the magnitude and restores the sign, because Mathf.Sqrt of the
			// negative half of the sine would give NaN. The slope of the root becomes unbounded as
			// the sine nears 0 at t = 0.5.
			float sqrt = sin < 0 ? -Mathf.Sqrt(-sin) : Mathf.Sqrt(sin);
			// Maps the average from −1..1 to 0..1. At t = 0.25 the sine is ≈−0.7071 and its root
			// is ≈−0.8409, so the output is ≈0.113.
			sin = 0.5f + 0.5f * ((sin+sqrt) * 0.5f);
			
			innerAction.Update(sin);
		}
	}
}
