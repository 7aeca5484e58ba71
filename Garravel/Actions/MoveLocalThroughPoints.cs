using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Moves localPosition along a polyline through positions, spending an equal share of the time
	/// on each segment.
	/// </summary>
	public class MoveLocalThroughPoints : ActionInterval
	{
		private static PooledQueue<MoveLocalThroughPoints> _pool = new PooledQueue<MoveLocalThroughPoints>();
		private float amount;
		private Transform targetTransform;

		public Vector3[] positions
		{
			get;
			protected set;
		}

		protected MoveLocalThroughPoints(Vector3[] positions, float _duration)
			: base(_duration)
		{
			this.positions = positions;
			// amount is the segment count: 4 points give 3 segments.
			amount = positions != null ? positions.Length - 1.0f : 0.0f;
		}

		public static MoveLocalThroughPoints Give(Vector3[] positions, float _duration)
		{
			MoveLocalThroughPoints action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(positions, _duration);
			}
			else
			{
				action = new MoveLocalThroughPoints(positions, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			positions = null;
			amount = 0.0f;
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

		protected void Init(Vector3[] positions, float _duration)
		{
			base.Init(_duration);
			this.positions = positions;
			// Unlike the constructor, this has no null guard, so a null array throws on a pooled
			// reuse.
			amount = positions.Length - 1.0f;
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
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}

			float value = timeRate * amount;
			
			// At timeRate 0.5 with 3 segments, value is 1.5, so the object is halfway between
			// points 1 and 2.
			int from = Mathf.FloorToInt(value);
			int to = Mathf.CeilToInt(value);
			timeRate = value - Mathf.Floor(value);
			
			// The clamps keep both indices inside the array when timeRate is at or past its ends.
			from = Mathf.Clamp(from, 0, positions.Length - 1);
			to = Mathf.Clamp(to, 0, positions.Length - 1);
			
			Vector3 pos = Vector3.Lerp(positions[from], positions[to], timeRate);
			
			if (targetTransform.localPosition != pos)
			{
				targetTransform.localPosition = pos;
			}
		}
	}
}
