using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Rotates localEulerAngles toward targetRotation, starting from the local angles at OnEnter.
	/// </summary>
	public class RotateLocalTo : ActionInterval
	{
		private static PooledQueue<RotateLocalTo> _pool = new PooledQueue<RotateLocalTo>();
		private Transform targetTransform;

		public Vector3 targetRotation
		{
			get;
			protected set;
		}

		public Vector3 originalRotation
		{
			get;
			protected set;
		}

		protected RotateLocalTo(Vector3 rotation, float _duration)
			: base(_duration)
		{
			targetRotation = rotation;
		}

		public static RotateLocalTo Give(Vector3 rotation, float _duration)
		{
			RotateLocalTo action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(rotation, _duration);
			}
			else
			{
				action = new RotateLocalTo(rotation, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();

			Vector3 z = Vector3.zero;
			originalRotation = targetRotation = z;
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
			targetRotation = rotation;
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
			
			// Unity reports Euler angles from 0 to 360, so the start value is read in that range.
			originalRotation = targetTransform.localEulerAngles;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}

			// The blend is done by MathUtils.Interpolate on the raw Euler values.
			targetTransform.localEulerAngles = MathUtils.Interpolate(originalRotation, targetRotation, timeRate);
		}
	}
}
