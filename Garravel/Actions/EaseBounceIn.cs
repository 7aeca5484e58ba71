namespace Garravel
{
	/// <summary>
	/// Bounce-in easing wrapper: Update drives the action by MathUtils.EaseBounceIn, which hops off
	/// its start in growing bounces before it ends.
	/// </summary>
	public class EaseBounceIn : ActionEase
	{
		static PooledQueue<EaseBounceIn> _pool = new PooledQueue<EaseBounceIn>();

		protected EaseBounceIn(ActionInterval action) : base(action)
		{}

		public static EaseBounceIn Give(ActionInterval action)
		{
			EaseBounceIn easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseBounceIn(action);
			}

			return easeAction;
		}

		protected override void Init(ActionInterval action)
		{
			base.Init(action);
		}

		/// <summary>
		/// The pool is per-type static, so any pooled instance can be handed out again by the next
		/// Give.
		/// </summary>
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

			innerAction.Update(MathUtils.EaseBounceIn(timeRate));
		}
	}
}
