using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Moves localPosition by totalOffset over the duration, starting from the local position at
	/// OnEnter.
	/// </summary>
	public class MoveLocalBy : ActionInterval
	{
		private static PooledQueue<MoveLocalBy> _pool = new PooledQueue<MoveLocalBy>();
		private Transform targetTransform;

		public Vector3 totalOffset
		{
			get;
			protected set;
		}

		public Vector3 originalPosition
		{
			get;
			protected set;
		}

		protected MoveLocalBy(Vector3 offset, float _duration)
			: base(_duration)
		{
			totalOffset = offset;
		}

		public static MoveLocalBy Give(Vector3 offset, float _duration)
		{
			MoveLocalBy action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();

				action.Init(offset, _duration);
			}
			else
			{
				action = new MoveLocalBy(offset, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			Vector3 z = Vector3.zero;
			originalPosition = totalOffset = z;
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

		protected void Init(Vector3 offset, float _duration)
		{
			base.Init(_duration);
			totalOffset = offset;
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
			
			// The start is captured on entry, so the move is relative to where the object is when
			// the action begins.
			originalPosition = targetTransform.localPosition;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			// This checks target rather than targetTransform; both are set together in OnEnter.
			if (target == null)
			{
				return;
			}
			
			// With an offset of (0, 4, 0) at timeRate 0.5, the object sits 2 units above its
			// start.
			Vector3 targetPos = originalPosition + totalOffset * timeRate;
			
			if (targetTransform.localPosition != targetPos)
			{
				targetTransform.localPosition = targetPos;
			}
		}
	}
}
