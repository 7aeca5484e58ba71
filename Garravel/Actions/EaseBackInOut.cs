/*
 * Pooled wrapper that drives its inner action by MathUtils.EaseBackInOut. Give reuses a queued
 * instance through Init or builds a new one, and GiveBack queues the instance again only when the
 * base GiveBack returns true.
 */
namespace Garravel
{
	public class EaseBackInOut : ActionEase
	{
		static PooledQueue<EaseBackInOut> _pool = new PooledQueue<EaseBackInOut>();

		protected EaseBackInOut(ActionInterval action) : base(action)
		{}

		public static EaseBackInOut Give(ActionInterval action)
		{
			EaseBackInOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseBackInOut(action);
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

		/// <summary>
		/// The base update sees the raw rate, while only the inner action sees the eased one.
		/// </summary>
		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			innerAction.Update(MathUtils.EaseBackInOut(timeRate));
		}
	}
}
