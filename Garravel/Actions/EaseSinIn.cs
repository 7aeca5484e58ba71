/*
 * Pooled wrapper that plays its inner action through MathUtils.EaseIn. GetEase uses it for
 * EaseEnum.SineIn. Give pulls from the static queue or constructs a new instance, and GiveBack
 * returns the instance to the queue only on base success.
 */
namespace Garravel
{
	public class EaseSinIn : ActionEase
	{
		static PooledQueue<EaseSinIn> _pool = new PooledQueue<EaseSinIn>();

		protected EaseSinIn(ActionInterval action) : base(action)
		{}

		public static EaseSinIn Give(ActionInterval action)
		{
			EaseSinIn easeAction;
			if(_pool.Count > 0)
			{
				easeAction = _pool.Dequeue();
				easeAction.Init(action);
			}
			else
			{
				easeAction = new EaseSinIn(action);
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

			// The base gets the linear rate, and the inner action gets the eased one.
			innerAction.Update(MathUtils.EaseIn(timeRate));
		}
	}
}
