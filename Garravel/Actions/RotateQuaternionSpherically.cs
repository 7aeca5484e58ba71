using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Slerps from the rotation at OnEnter to targetRotation, in local or world space.
	/// </summary>
	public class RotateQuaternionSpherically : ActionInterval
	{
		private static PooledQueue<RotateQuaternionSpherically> _pool = new PooledQueue<RotateQuaternionSpherically>();
		
		private bool local;
		private Transform targetTransform;

		public Quaternion targetRotation
		{
			get;
			protected set;
		}

		public Quaternion originalRotation
		{
			get;
			protected set;
		}

		protected RotateQuaternionSpherically(Quaternion rotation, float _duration, bool _local = false)
			: base(_duration)
		{
			targetRotation = rotation;
			local = _local;
		}

		public static RotateQuaternionSpherically Give(Quaternion rotation, float _duration, bool _local = false)
		{
			RotateQuaternionSpherically action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(rotation, _duration, _local);
			}
			else
			{
				action = new RotateQuaternionSpherically(rotation, _duration, _local);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			Quaternion q = Quaternion.identity;
			// Identity is the rest value for a pooled instance instead of an all-zero quaternion.
			originalRotation = targetRotation = q;
			local = false;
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

		protected void Init(Quaternion rotation, float _duration, bool _local = false)
		{
			base.Init(_duration);
			targetRotation = rotation;
			local = _local;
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

			// The local flag must choose the same space here and in Update, or the start and the
			// applied rotation would be in different frames.
			originalRotation = local ? targetTransform.localRotation : targetTransform.rotation;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}
			
			if (local)
			{
				// Slerp interpolates along the shortest arc at a constant angular rate.
				targetTransform.localRotation = Quaternion.Slerp(originalRotation, targetRotation, timeRate);
			}
			else
			{
				targetTransform.rotation = Quaternion.Slerp(originalRotation, targetRotation, timeRate);
			}
		}
	}
}
