/*
 * Splits the time rate into three normalized spans: an ease-in span, a linear span and an ease-out
 * span. The shares passed to Give or the constructor are clamped to non-negative values and scaled
 * to sum to 1. Update remaps the rate inside the first span with MathUtils.EaseIn and inside the
 * last span with MathUtils.EaseOut, and passes the middle through unchanged. Pooled like the other
 * wrappers.
 */
namespace Garravel
{
	public class EaseCombined : ActionEase
	{
		static PooledQueue<EaseCombined> _pool = new PooledQueue<EaseCombined>();

		float easeInPercent;
		float easeOutPercent;
		/// <summary>
		/// Boundaries on the 0..1 rate: the ease-in span ends at easeInPercentEnd, and the ease-out
		/// span starts at linearPercentEnd.
		/// </summary>
		float easeInPercentEnd;
		float linearPercentEnd;

		protected EaseCombined(ActionInterval action, float easeInPercent, float linearPercent, float easeOutPercent) : base(action)
		{
			InternalInit(action, easeInPercent, linearPercent, easeOutPercent);
		}

		public override void Clean()
		{
			base.Clean();

			// Zeroes the span fields so a pooled instance keeps nothing until Init sets them
			// again.
			easeInPercent = easeOutPercent = easeInPercentEnd = linearPercentEnd = 0;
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

		public static EaseCombined Give(ActionInterval action, float easeInPercent, float linearPercent, float easeOutPercent)
		{
			EaseCombined easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action, easeInPercent, linearPercent, easeOutPercent);
			}
			else
			{
				easeAction = new EaseCombined(action, easeInPercent, linearPercent, easeOutPercent);
			}

			return easeAction;
		}

		protected void Init(ActionInterval action, float easeInPercent, float linearPercent, float easeOutPercent)
		{
			base.Init(action);
			InternalInit(action, easeInPercent, linearPercent, easeOutPercent);
		}

		void InternalInit(ActionInterval action, float easeInPercent, float linearPercent, float easeOutPercent)
		{
			if(easeInPercent < 0)
			{
				Dev.LogError("Ease in percent can't be negative.");
				easeInPercent = 0;
			}
			if(linearPercent < 0)
			{
				Dev.LogError("Linear percent can't be negative.");
				linearPercent = 0;
			}
			if(easeOutPercent < 0)
			{
				Dev.LogError("Ease out percent can't be negative.");
				easeOutPercent = 0;
			}

			// Example: shares 1, 2 and 1 sum to 4, so they scale to 0.25, 0.5 and 0.25, and the
			// boundaries become 0.25 and 0.75.
			float sum = easeInPercent + linearPercent + easeOutPercent;

			if(sum > 0)
			{
				float invertedSum = 1 / sum;

				easeInPercent *= invertedSum;
				linearPercent *= invertedSum;
				easeOutPercent *= invertedSum;
			}
			else
			{
				// If all shares are zero, the whole range becomes linear. Both boundaries are then
				// 0 and 1, and Update passes the rate through.
				linearPercent = 1;
				sum = 1;
			}

			this.easeInPercent = easeInPercent;
			this.easeOutPercent = easeOutPercent;

			easeInPercentEnd = easeInPercent;
			linearPercentEnd = easeInPercent + linearPercent;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			// The share check keeps a zero-width span from dividing by zero. With a 0.25 ease-in
			// share, a rate of 0.1 becomes EaseIn(0.4) × 0.25.
			if(timeRate < easeInPercentEnd && easeInPercent > 0)
			{
				timeRate = MathUtils.EaseIn (timeRate / easeInPercent) * easeInPercent;
			}
			else if(timeRate > linearPercentEnd && easeOutPercent > 0)
			{
				// Offsets from the start of the ease-out span. With boundary 0.75 and share 0.25,
				// a rate of 0.9 becomes 0.75 + EaseOut(0.6) × 0.25.
				timeRate = linearPercentEnd + MathUtils.EaseOut((timeRate-linearPercentEnd) / easeOutPercent) * easeOutPercent;
			}

			innerAction.Update(timeRate);
		}
	}
}
