using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Pooled step that scales the target relative to the local scale it had on entry, either by
	/// adding an offset or by multiplying component-wise.
	/// </summary>
	public class ScaleBy : ActionInterval
	{
		/// <summary>
		/// Giving pool
		/// </summary>
		static PooledQueue<ScaleBy> _pool = new PooledQueue<ScaleBy>();

		/// <summary>
		/// Offset point from original scale.
		/// </summary>
		public Vector3 offsetScale { get; protected set; }

		/// <summary>
		/// Original point before mutation
		/// </summary>
		public Vector3 originalScale { get; protected set; }

		/// <summary>
		/// If true offsetScale will be applied as a multiplier. E.g. originalScale * offsetScale.
		/// Otherwise it will be added to originalScale. E.g. originalScale + offsetScale.
		/// </summary>
		private bool mult;
		/// <summary>
		/// Giving by scale.
		/// </summary>
		public static ScaleBy Give(Vector3 scale, float _duration, bool _mult = false)
		{
			ScaleBy res;
			if (_pool.Count > 0)
			{
				// A reused instance must be re-initialised, because Clean zeroed its offset and
				// flag when it was given back.
				res = _pool.Dequeue();
				res.Init(scale, _duration, _mult);
			}
			else
			{
				res = new ScaleBy(scale, _duration, _mult);
			}
			return res;
		}
		/// <summary>
		/// Constructors
		/// </summary>
		protected ScaleBy(Vector3 scale, float _duration, bool _mult = false) : base(_duration)
		{
			offsetScale = scale;
			mult = _mult;
		}
		public override void Clean()
		{
			base.Clean();
			originalScale = offsetScale = Vector3.zero;
			mult = false;
		}
		public override bool GiveBack()
		{
			if (base.GiveBack())
			{
				// The instance is queued only when the base accepts the return, so the same object
				// is never queued twice.
				_pool.Enqueue(this);
				return true;
			}
			return false;
		}

		protected void Init(Vector3 scale, float _duration, bool _mult = false)
		{
			base.Init(_duration);
			offsetScale = scale;
			mult = _mult;
		}
		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			if (target == null)
			{
				Abort();
				return;
			}
			targetTransform = target.transform;
			originalScale = targetTransform.localScale;
		}
		public override void Update(float timeRate)
		{
			base.Update(timeRate);

			if (targetTransform == null)
			{
				return;
			}
			// In multiply mode the end scale is originalScale scaled by offsetScale, e.g. (2,2,1)
			// times (1.5,0.5,1) gives (3,1,1), and the scale moves from start to end by timeRate.
			if (mult)
			{
				Vector3 tolocalScale = originalScale;
				tolocalScale.Scale(offsetScale);
				targetTransform.localScale = MathUtils.Interpolate(originalScale, tolocalScale, timeRate);
			}
			else
			{
				// In additive mode, timeRate 0.5 with offset (1,0,0) adds (0.5,0,0) to the
				// starting scale.
				targetTransform.localScale = originalScale + offsetScale * timeRate;
			}
		}
		private Transform targetTransform;
	}
}
