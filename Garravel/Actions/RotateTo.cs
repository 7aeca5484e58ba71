using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Rotates the world Euler angles toward targetRotation, starting from the angles at OnEnter.
	/// </summary>
	public class RotateTo : ActionInterval
	{
		private static PooledQueue<RotateTo> _pool = new PooledQueue<RotateTo>();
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

		protected RotateTo(Vector3 rotation, float _duration)
			: base(_duration)
		{
			targetRotation = rotation;
		}

		public static RotateTo Give(Vector3 rotation, float _duration)
		{
			RotateTo action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(rotation, _duration);
			}
			else
			{
				action = new RotateTo(rotation, _duration);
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
			originalRotation = targetTransform.eulerAngles;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}
			
			// The blend is done by MathUtils.Interpolate on the raw Euler values.
			targetTransform.eulerAngles = MathUtils.Interpolate(originalRotation, targetRotation, timeRate);
		}
	}
}
