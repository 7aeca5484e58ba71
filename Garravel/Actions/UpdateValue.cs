/*
 * Tweens a number instead of an object: each Update calls the supplied delegate with a value
 * lerped from fromValue to toValue at timeRate. It needs no target, so OnEnter does not abort on a
 * null one. It can also step in time that ignores Time.timeScale.
 */
using UnityEngine;

namespace Garravel
{
	public class UpdateValue : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<UpdateValue> _pool = new PooledQueue<UpdateValue>();
		/// <summary>
		/// Value to reach.
		/// </summary>
		public float toValue { get; protected set; }
		public float fromValue { get; protected set; }
		/// <summary>
		/// Giving by value.
		/// </summary>
		public static UpdateValue Give(float _from, float _to, float _duration, UpdateValueDelegate _del,
			bool timeScaleIndependent = false)
		{
			UpdateValue res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(_from, _to, _duration, _del, timeScaleIndependent);
			}
			else
			{
				res = new UpdateValue(_from, _to, _duration, _del, timeScaleIndependent);
			}
			return res;
		}

		public delegate void UpdateValueDelegate(float val);
		/// <summary>
		/// Constructors
		/// </summary>
		protected UpdateValue(float _from, float _to, float _duration, UpdateValueDelegate _del,
			bool timeScaleIndependent = false)
			: base(_duration)
		{
			toValue = _to;
			fromValue = _from;
			_set = _del;
			_timeScaleIndependent = timeScaleIndependent;
		}
		public override void Clean()
		{
			base.Clean();
			toValue = 0f;
			fromValue = 0f;
			_timeScaleIndependent = false;
			_set = null;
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

		protected void Init(float _from, float _to, float _duration, UpdateValueDelegate _del,
			bool timeScaleIndependent = false)
		{
			base.Init(_duration);
			toValue = _to;
			fromValue = _from;
			_set = _del;
			_timeScaleIndependent = timeScaleIndependent;
		}
		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
		}
		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			// _set must be non-null here. Mathf.Lerp clamps, so going from 10 to 20 at 0.25 passes
			// 12.5, and any rate above 1 passes 20.
			_set(Mathf.Lerp(fromValue, toValue, timeRate));
		}
		public override void Step(float dt)
		{
			if (_timeScaleIndependent)
			{
				// dt is divided by the time scale, so 0.05 at timeScale 0.5 becomes 0.1. A zero
				// time scale steps by 0 instead of dividing by zero.
				float timeScale = Time.timeScale;
				base.Step(timeScale != 0f ? (dt / timeScale) : 0f);
			}
			else
			{
				base.Step(dt);
			}
		}
		private bool _timeScaleIndependent;
		/// <summary>
		/// Public, so callers can replace the callback; Clean sets it to null.
		/// </summary>
		public UpdateValueDelegate _set;
	}
}
