/*
 * Pooled wrapper that feeds its inner action an exponential ease-out of the form 1 − 2^(−10t).
 * From the threshold onward the curve is blended up to exactly 1. When scale is below 1, the
 * result is also mixed with the linear rate. The three Give overloads set the default, a custom
 * threshold, or a custom scale, and each reuses the shared queue with the matching Init.
 */
using UnityEngine;

namespace Garravel
{
	public class EaseExponentialOut : ActionEase
	{
		static PooledQueue<EaseExponentialOut> _pool = new PooledQueue<EaseExponentialOut>();

		/// <summary>
		/// Weight of the curve against the linear rate. Only values below 1 change the output.
		/// </summary>
		float scale_ = 1f;

		/// <summary>
		/// Rate at which the curve begins blending toward 1.
		/// </summary>
		float threshold = 0.7f;

		protected EaseExponentialOut(ActionInterval action) : base(action)
		{}

		protected EaseExponentialOut(ActionInterval action, float scale) : base(action)
		{
			scale_ = scale;
		}

		protected EaseExponentialOut(float threshold, ActionInterval action) : base(action)
		{
			this.threshold = threshold;
		}

		protected override void Init(ActionInterval action)
		{
			base.Init(action);
		}

		protected void Init(ActionInterval action, float scale)
		{
			base.Init(action);
			scale_ = scale;
		}

		public override void Clean()
		{
			base.Clean();
			// Restores both initializer values because each Init overload sets at most one of
			// them.
			scale_ = 1f;
			threshold = 0.7f;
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

		public static EaseExponentialOut Give(ActionInterval action)
		{
			EaseExponentialOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseExponentialOut(action);
			}

			return easeAction;
		}

		public static EaseExponentialOut Give(float threshold, ActionInterval action)
		{
			EaseExponentialOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(threshold, action);
			}
			else
			{
				easeAction = new EaseExponentialOut(threshold, action);
			}

			return easeAction;
		}

		public static EaseExponentialOut Give(ActionInterval action, float scale)
		{
			EaseExponentialOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action, scale);
			}
			else
			{
				easeAction = new EaseExponentialOut(action, scale);
			}

			return easeAction;
		}

		protected void Init(float threshold, ActionInterval action)
		{
			base.Init(action);
			this.threshold = threshold;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			// The raw curve gives 0 at t = 0 but only 1 − 1/1024 at t = 1, which is why the tail
			// is adjusted below.
			float effectRate = -Mathf.Pow(2, -10 * timeRate/1f) + 1;
			if(timeRate >= threshold)
			{
				// Lerps from the curve value at the threshold to 1 at t = 1. Example with
				// threshold 0.7 and t = 0.85: the curve gives ≈0.99724, halfway toward 1 is
				// ≈0.99862.
				effectRate = (timeRate-threshold) / (1f-threshold) * (1f - effectRate) + effectRate;
			}

			if(scale_ < 1f)
			{
				// Example with scale 0.5 and t = 0.2: the curve gives 0.75, so the result is 0.375
				// + 0.1 = 0.475.
				effectRate = (effectRate * scale_) + (timeRate * (1f-scale_));
			}

			innerAction.Update(effectRate);
		}
	}
}
