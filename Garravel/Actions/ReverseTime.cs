using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Plays the inner action backwards by feeding it 1 − timeRate over the same duration.
	/// </summary>
	public class ReverseTime : ActionInterval
	{
		private static PooledQueue<ReverseTime> _pool = new PooledQueue<ReverseTime>();
		
		private ActionInterval innerAction;

		protected ReverseTime(ActionInterval action)
			: base(action.duration)
		{
			innerAction = action;
		}

		public static ReverseTime Give(ActionInterval action)
		{
			ReverseTime reverseTime;
			if (_pool.Count > 0)
			{
				reverseTime = _pool.Dequeue();
				reverseTime.Init(action);
			}
			else
			{
				reverseTime = new ReverseTime(action);
			}

			return reverseTime;
		}

		public override void Clean()
		{
			base.Clean();

			if (innerAction != null)
			{
				// The wrapper owns its inner action and returns it to its pool along with itself.
				innerAction.GiveBack();
			}
			
			innerAction = null;
		}

		public override bool GiveBack()
		{
			if (base.GiveBack())
			{
				_pool.Enqueue(this);
				return true;
			}

			return false;
		}

		protected void Init(ActionInterval action)
		{
			base.Init(action.duration);
			innerAction = action;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			// At timeRate 0.25 the inner action is updated at 0.75, so it starts at its end state.
			innerAction.Update(1.0f - timeRate);
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			// Entering the inner action captures its start values, which the reversed updates then
			// run back toward.
			innerAction.OnEnter(target);
		}

		public override void OnExit()
		{
			base.OnExit();
			innerAction.OnExit();
		}
	}
}
