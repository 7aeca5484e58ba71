/*
 * Pooled wrapper that plays its inner action through MathUtils.EaseOut. GetEase uses it for
 * EaseEnum.SineOut. Give reuses a queued instance through Init or builds one, and GiveBack queues
 * the instance again when the base GiveBack returns true.
 */
namespace Garravel
{
	public class EaseSinOut : ActionEase
	{
		static PooledQueue<EaseSinOut> _pool = new PooledQueue<EaseSinOut>();

		protected EaseSinOut(ActionInterval action) : base(action)
		{}

		public static EaseSinOut Give(ActionInterval action)
		{
			EaseSinOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSinOut(action);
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

			// Only the inner action sees the eased rate.
			innerAction.Update(MathUtils.EaseOut(timeRate));
		}
	}
}
