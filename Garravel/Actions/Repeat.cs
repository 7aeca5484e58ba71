using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Runs innerAction amount times in a row on the same target. Its duration is the inner
	/// duration times amount: 0.5 s × 4 gives 2 s.
	/// </summary>
	public class Repeat : ActionInterval
	{
		private static PooledQueue<Repeat> _pool = new PooledQueue<Repeat>();
		
		private ActionInterval innerAction;
		private float previousInterval;
		private int count;

		public int amount
		{
			get;
			private set;
		}

		public override bool isDone
		{
			get
			{
				// The action is done only once count reaches amount, not when the base duration
				// runs out.
				return count >= amount;
			}
		}

		protected Repeat(ActionInterval action, int num)
			: base(action != null ? action.duration * num : 0.0f)
		{
			innerAction = action;
			amount = num;
		}

		public static Repeat Give(ActionInterval action, int num)
		{
			Repeat actionRepeat;
			if (_pool.Count > 0)
			{
				actionRepeat = _pool.Dequeue();
				actionRepeat.Init(action, num);
			}
			else
			{
				actionRepeat = new Repeat(action, num);
			}

			return actionRepeat;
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
			previousInterval = 0.0f;
			count = 0;
			amount = 0;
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

		protected void Init(ActionInterval action, int num)
		{
			// Unlike the constructor, this reads action.duration with no null check.
			base.Init(action.duration * num);
			innerAction = action;
			amount = num;
		}

		public override void Step(float dt)
		{
			base.Step(dt);
			previousInterval = innerAction.interval;
			innerAction.Step(dt);

			while (innerAction.isDone)
			{
				// If the action has been disabled, abort.
				if (!active || aborted)
				{
					return;
				}

				// Time left over after the inner run finished is carried into the next repetition
				// so no time is lost between loops.
				dt -= (innerAction.interval - previousInterval);
				innerAction.OnExit();
				++count;

				if (isDone)
				{
					break;
				}

				// The inner action is restarted on the same target for the next pass.
				innerAction.OnEnter(target);
				previousInterval = innerAction.interval;

				if (dt > 0)
				{
					innerAction.Step(dt);
				}
				else
				{
					break;
				}
			}
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			innerAction.OnEnter(target);
			// previousInterval records the inner action's interval before each step, which the
			// leftover-time calculation subtracts.
			previousInterval = innerAction.interval;
			count = 0;
		}

		public override void OnExit()
		{
			base.OnExit();
			
			// The inner action is exited only if it is still active, since it may already have
			// been exited in Step.
			if (innerAction.active)
			{
				innerAction.OnExit();
			}
		}
	}
}
