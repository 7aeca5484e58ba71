/*
 * Pooled wrapper that plays its inner action along MathUtils.EaseElasticIn. Give either pulls an
 * instance from the shared static queue and reinitializes it or constructs one, and GiveBack
 * queues the instance again only on base success.
 */
namespace Garravel
{
	public class EaseElasticIn : ActionEase
	{
		static PooledQueue<EaseElasticIn> _pool = new PooledQueue<EaseElasticIn>();

		protected EaseElasticIn(ActionInterval action) : base(action)
		{}

		public static EaseElasticIn Give(ActionInterval action)
		{
			EaseElasticIn easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseElasticIn(action);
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

			// Only the inner action gets the elastic rate. The base keeps the linear one.
			innerAction.Update(MathUtils.EaseElasticIn(timeRate));
		}
	}
}
