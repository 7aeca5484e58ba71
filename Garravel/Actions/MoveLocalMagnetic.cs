using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Moves localPosition toward targetPosition, re-aiming from the current position on every
	/// update so the path follows a target that moves meanwhile.
	/// </summary>
	public class MoveLocalMagnetic : ActionInterval
	{
		private static PooledQueue<MoveLocalMagnetic> _pool = new PooledQueue<MoveLocalMagnetic>();
		
		public Vector3 targetPosition;
		private bool ngui;
		private float accumulatedDistance;
		private bool strict;
		private Transform targetTransform;

		protected MoveLocalMagnetic(Vector3 pos, float _duration, bool strict = false, bool _ngui = false)
			: base(_duration)
		{
			targetPosition = pos;
			ngui = _ngui;
			this.strict = strict;
		}

		public static MoveLocalMagnetic Give(Vector3 pos, float _duration, bool strict = false, bool _ngui = false)
		{
			MoveLocalMagnetic action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(pos, _duration, strict, _ngui);
			}
			else
			{
				action = new MoveLocalMagnetic(pos, _duration, strict, _ngui);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			targetPosition = Vector3.zero;
			ngui = false;
			accumulatedDistance = 0.0f;
			strict = false;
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

		protected void Init(Vector3 pos, float _duration, bool strict = false, bool _ngui = false)
		{
			base.Init(_duration);
			targetPosition = pos;
			ngui = _ngui;
			this.strict = strict;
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
			// The distance travelled must start at zero for each run, since the ratio in Update
			// depends on it.
			accumulatedDistance = 0.0f;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}

			// In strict mode the final frame snaps exactly onto the target instead of relying on
			// the proportional step.
			if (strict && timeRate == 1.0f)
			{
				Vector3 currentPos = targetPosition;
				
				if (targetTransform.localPosition != currentPos)
				{
					targetTransform.localPosition = currentPos;
				}
			}
			else
			{
				Vector3 difVector = targetPosition - target.transform.localPosition;
				float dif = difVector.magnitude;

				float totalDif = accumulatedDistance + dif;
				// This is the share of the whole path already covered. Covered 3 with 7 remaining
				// gives a ratio of 0.3; at timeRate 0.5 it moves 0.2 × 10 = 2 more.
				float ratio = accumulatedDistance / totalDif;
				// Clamped at zero so the object never steps backward when it is already ahead of
				// schedule.
				float remainingRatio = Mathf.Max(timeRate - ratio, 0.0f);
				float awaitingDistance = totalDif * remainingRatio;

				Vector3 dir = difVector.normalized * awaitingDistance;

				Vector3 currentPos = targetTransform.localPosition + dir;

				if (targetTransform.localPosition != currentPos)
				{
					targetTransform.localPosition = currentPos;
				}
				
				accumulatedDistance = accumulatedDistance + awaitingDistance;
			}
			
			if (ngui)
			{
				// The ngui flag makes the moved hierarchy get marked as changed so the UI redraws.
				MarkAsChangedRecursive(target);
			}
		}
	}
}
