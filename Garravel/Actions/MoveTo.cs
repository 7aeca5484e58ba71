using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Moves the world position to targetPosition; SetTargetPosition may retarget it to another
	/// transform's position.
	/// </summary>
	public class MoveTo : ActionInterval
	{
		private static PooledQueue<MoveTo> _pool = new PooledQueue<MoveTo>();
		private bool ngui;
		private Transform targetTransform;

		public Vector3 targetPosition
		{
			get;
			protected set;
		}

		public Vector3 originalPosition
		{
			get;
			protected set;
		}

		protected MoveTo(Vector3 position, float _duration, bool _ngui = false)
			: base(_duration)
		{
			targetPosition = position;
			ngui = _ngui;
		}

		public static MoveTo Give(Vector3 position, float _duration, bool _ngui = false)
		{
			MoveTo action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(position, _duration, _ngui);
			}
			else
			{
				action = new MoveTo(position, _duration, _ngui);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			
			Vector3 z = Vector3.zero;
			originalPosition = targetPosition = z;
			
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

		protected void Init(Vector3 position, float _duration, bool _ngui = false)
		{
			base.Init(_duration);
			targetPosition = position;
			ngui = _ngui;
		}

		public void SetTargetPosition(Transform target)
		{
			// Only the position at this call is copied; later motion of that transform is not
			// followed.
			targetPosition = target.position;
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
			
			// The start is captured on entry so the move runs from the object's world position at
			// that moment.
			originalPosition = targetTransform.position;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			// This checks target rather than targetTransform; both are set in OnEnter.
			if (target == null)
			{
				return;
			}
			
			Vector3 currentPos = MathUtils.Interpolate(originalPosition, targetPosition, timeRate);
			
			if (targetTransform.position != currentPos)
			{
				targetTransform.position = currentPos;
			}
			
			if (ngui)
			{
				MarkAsChangedRecursive(target);
			}
		}
	}
}
