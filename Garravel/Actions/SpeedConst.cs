/*
 * Wraps another interval action and plays it at a fixed speed factor. Its own duration is the
 * inner duration divided by speed, and each step passes dt times speed to the inner action. Entry
 * and exit are forwarded to the inner action, and Clean gives it back to its pool.
 */
namespace Garravel
{
	public class SpeedConst : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<SpeedConst> _pool = new PooledQueue<SpeedConst>();
		/// <summary>
		/// Gives by inner action and new speed.
		/// </summary>
		public static SpeedConst Give(ActionInterval action, float newSpeed)
		{
			SpeedConst res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(action, newSpeed);
			}
			else
			{
				res = new SpeedConst(action, newSpeed);
			}
			return res;
		}
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected SpeedConst(ActionInterval action, float newSpeed)
			: base(action.duration / newSpeed)
		{
			innerAction = action;
			speed = newSpeed;
		}

		public float speed { get; private set; }

		public override void Clean()
		{
			base.Clean();
			speed = 0;
			if (innerAction != null)
			{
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
		protected void Init(ActionInterval action, float newSpeed)
		{
			base.Init(action.duration / newSpeed);
			innerAction = action;
			speed = newSpeed;
		}

		public override void Step(float dt)
		{
			base.Step(dt);
			// An inner action of 2 seconds at speed 2 lasts 1 second, and a 0.05 step reaches it
			// as 0.1. A speed of 0 makes the float duration infinite, and the inner action gets
			// zero steps.
			innerAction.Step(dt * speed);
		}

		public override void OnEnter(UnityEngine.GameObject newTarget)
		{
			base.OnEnter(newTarget);
			innerAction.OnEnter(target);
		}

		public override void OnExit()
		{
			base.OnExit();
			innerAction.OnExit();
		}

		ActionInterval innerAction;
	}
}
