/*
 * Pooled wrapper that drives its inner action with MathUtils.EaseElasticOut. Instances come from a
 * static per-class queue through Give and return to it through GiveBack, but only when the base
 * GiveBack returns true.
 */
namespace Garravel
{
	public class EaseElasticOut : ActionEase
	{
		static PooledQueue<EaseElasticOut> _pool = new PooledQueue<EaseElasticOut>();

		protected EaseElasticOut(ActionInterval action) : base(action)
		{}

		public static EaseElasticOut Give(ActionInterval action)
		{
			EaseElasticOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseElasticOut(action);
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

			// The base update tracks the linear rate, while the inner action follows the elastic
			// curve.
			innerAction.Update(MathUtils.EaseElasticOut(timeRate));
		}
	}
}
