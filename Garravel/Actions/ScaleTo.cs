/*
 * Animates a target's localScale from the scale it had on entry to a fixed target scale,
 * optionally on only some axes. It can also mark the target as changed for NGUI after every
 * update. Give reuses a pooled instance through Init or constructs a new one. OnEnter records the
 * starting scale, and Update interpolates between that scale and targetScale at timeRate.
 */
using UnityEngine;

namespace Garravel
{
	public class ScaleTo : ActionInterval
	{
		/// <summary>
		/// Giving pool
		/// </summary>
		static PooledQueue<ScaleTo> _pool = new PooledQueue<ScaleTo>();
		/// <summary>
		/// Scale to reach.
		/// </summary>
		public Vector3 targetScale { get; protected set; }

		/// <summary>
		/// Original point before mutation
		/// </summary>
		public Vector3 originalScale { get; protected set; }

		/// <summary>
		/// Circumvents buggy NGUI interaction.
		/// </summary>
		private bool ngui;
		/// <summary>
		/// Giving by scale.
		/// </summary>
		public static ScaleTo Give(Vector3 scale, float _duration, bool _ngui = false,
			bool x = true, bool y = true, bool z = true)
		{
			ScaleTo res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(scale, _duration, _ngui, x, y, z);
			}
			else
			{
				res = new ScaleTo(scale, _duration, _ngui, x, y, z);
			}
			return res;
		}
		/// <summary>
		/// Constructors
		/// </summary>
		protected ScaleTo(Vector3 scale, float _duration, bool _ngui = false,
			bool x = true, bool y = true, bool z = true) : base(_duration)
		{
			targetScale = scale;
			ngui = _ngui;
			this.x = x;
			this.y = y;
			this.z = z;
			// xyz caches whether all three axes are animated, so Update can write the whole vector
			// at once.
			xyz = x && y && z;
		}
		public override void Clean()
		{
			base.Clean();
			// The axis flags are left as they are here, but Init sets all of them again before
			// reuse.
			originalScale = targetScale = Vector3.zero;
			ngui = false;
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

		protected void Init(Vector3 scale, float _duration, bool _ngui = false,
			bool x = true, bool y = true, bool z = true)
		{
			base.Init(_duration);
			targetScale = scale;
			ngui = _ngui;

			this.x = x;
			this.y = y;
			this.z = z;
			xyz = x && y && z;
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
			// This checks target rather than targetTransform; targetTransform is set only after
			// OnEnter passed the null check.
			if (target == null)
			{
				return;
			}
			if (xyz)
			{
				targetTransform.localScale = MathUtils.Interpolate(originalScale, targetScale, timeRate);
			}
			else
			{
				// Axes that are not selected keep the transform's current value each frame. With
				// only x selected and a target of (2,3,4), x moves toward 2 while y and z stay
				// whatever they currently are.
				Vector3 localScale = targetTransform.localScale;
				Vector3 loc = MathUtils.Interpolate(originalScale, targetScale, timeRate);
				if (x) localScale.x = loc.x;
				if (y) localScale.y = loc.y;
				if (z) localScale.z = loc.z;
				targetTransform.localScale = localScale;
			}
			// When set, MarkAsChangedRecursive runs after every update, not only at the end.
			if (ngui)
			{
				MarkAsChangedRecursive(target);
			}
		}
		private Transform targetTransform;

		private bool x = true, y = true, z = true;
		private bool xyz;
	}
}
