using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Rotates the world Euler angles by totalRotation over the duration.
	/// </summary>
	public class RotateBy : ActionInterval
	{
		private static PooledQueue<RotateBy> _pool = new PooledQueue<RotateBy>();
		private Transform targetTransform;

		public Vector3 totalRotation
		{
			get;
			protected set;
		}

		public Vector3 originalRotation
		{
			get;
			protected set;
		}

		protected RotateBy(Vector3 rotation, float _duration)
			: base(_duration)
		{
			totalRotation = rotation;
		}

		public static RotateBy Give(Vector3 rotation, float _duration)
		{
			RotateBy action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(rotation, _duration);
			}
			else
			{
				action = new RotateBy(rotation, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			Vector3 z = Vector3.zero;
			originalRotation = totalRotation = z;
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

		protected void Init(Vector3 rotation, float _duration)
		{
			base.Init(_duration);
			totalRotation = rotation;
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
			
			// Captured on entry, so the turn is relative to the orientation at that moment.
			originalRotation = targetTransform.eulerAngles;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}
			
			// The addition is plain, with no wrapping: a start of 350° with totalRotation 30° at
			// timeRate 0.5 gives 365°.
			targetTransform.eulerAngles = originalRotation + totalRotation * timeRate;
		}
	}
}
