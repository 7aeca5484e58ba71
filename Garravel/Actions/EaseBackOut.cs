/*
 * Pooled wrapper that feeds its inner action MathUtils.EaseBackOut of the time rate. Give takes
 * from the static queue when it has entries and otherwise constructs a new instance.
 */
namespace Garravel
{
	public class EaseBackOut : ActionEase
	{
		/// <summary>
		/// Static, so a single queue serves every EaseBackOut instance.
		/// </summary>
		static PooledQueue<EaseBackOut> _pool = new PooledQueue<EaseBackOut>();

		protected EaseBackOut(ActionInterval action) : base(action)
		{}

		public static EaseBackOut Give(ActionInterval action)
		{
			EaseBackOut easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseBackOut(action);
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

			// The wrapper keeps the linear rate, and the inner action receives the curved one.
			innerAction.Update(MathUtils.EaseBackOut(timeRate));
		}
	}
}
