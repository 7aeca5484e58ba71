/*
 * Pooled wrapper that passes its inner action MathUtils.EaseElasticInOut of the time rate. Give
 * reuses a queued instance after Init or constructs a new one, and GiveBack queues the instance
 * again only when the base GiveBack returns true.
 */
namespace Garravel
{
	public class EaseElasticInOut : ActionEase
	{
		static PooledQueue<EaseElasticInOut> _pool = new PooledQueue<EaseElasticInOut>();

		protected EaseElasticInOut(ActionInterval action) : base(action)
		{}

		public static EaseElasticInOut Give(ActionInterval action)
		{
			EaseElasticInOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseElasticInOut(action);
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

			// The raw rate goes to the base and the remapped rate goes to the inner action.
			innerAction.Update(MathUtils.EaseElasticInOut(timeRate));
		}
	}
}
