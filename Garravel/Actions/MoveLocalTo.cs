using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Moves localPosition to targetPosition, which stays public and writable while the action
	/// runs.
	/// </summary>
	public class MoveLocalTo : ActionInterval
	{
		private static PooledQueue<MoveLocalTo> _pool = new PooledQueue<MoveLocalTo>();
		
		public Vector3 targetPosition;
		private bool ngui;
		private Transform targetTransform;

		public Vector3 originalPosition
		{
			get;
			protected set;
		}

		protected MoveLocalTo(Vector3 pos, float _duration, bool _ngui = false)
			: base(_duration)
		{
			targetPosition = pos;
			ngui = _ngui;
		}

		public static MoveLocalTo Give(Vector3 pos, float _duration, bool _ngui = false)
		{
			MoveLocalTo action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();

				action.Init(pos, _duration, _ngui);
			}
			else
			{
				action = new MoveLocalTo(pos, _duration, _ngui);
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

		protected void Init(Vector3 pos, float _duration, bool _ngui = false)
		{
			base.Init(_duration);
			targetPosition = pos;
			ngui = _ngui;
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
			
			// The start is captured on entry, so interpolation always runs from the object's local
			// position at that moment.
			originalPosition = targetTransform.localPosition;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}
			
			// The blend is done by MathUtils.Interpolate, not a direct lerp.
			Vector3 currentPos = MathUtils.Interpolate(originalPosition, targetPosition, timeRate);
			
			if (targetTransform.localPosition != currentPos)
			{
				targetTransform.localPosition = currentPos;
			}
			
			// Marks the moved hierarchy changed when ngui is set, so the UI picks up the new
			// position.
			if (ngui)
			{
				MarkAsChangedRecursive(target);
			}
		}
	}
}
