using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Moves the world position by totalOffset over the duration, with an optional separate ease
	/// function for each axis.
	/// </summary>
	public class MoveBy : ActionInterval
	{
		public delegate float EaseDelegate(float timeRate);
		
		private static PooledQueue<MoveBy> _pool = new PooledQueue<MoveBy>();
		
		private EaseDelegate xDelegate;
		private EaseDelegate yDelegate;
		private EaseDelegate zDelegate;
		private bool anyDelegate;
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

		protected MoveBy(Vector3 offset, float _duration, EaseDelegate xEase = null, EaseDelegate yEase = null, EaseDelegate zEase = null)
			: base(_duration)
		{
			totalOffset = offset;
			
			xDelegate = xEase;
			yDelegate = yEase;
			zDelegate = zEase;
			
			// Cached so Update can take the plain vector path when no axis has an ease.
			anyDelegate = xDelegate != null || yDelegate != null || zDelegate != null;
		}

		public static MoveBy Give(Vector3 offset, float _duration, EaseDelegate xEase = null, EaseDelegate yEase = null, EaseDelegate zEase = null)
		{
			MoveBy action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(offset, _duration, xEase, yEase, zEase);
			}
			else
			{
				action = new MoveBy(offset, _duration, xEase, yEase, zEase);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			Vector3 v = Vector3.zero;
			originalPosition = totalOffset = v;
			
			anyDelegate = false;
			// Delegates are cleared so a pooled instance does not keep their targets alive.
			xDelegate = yDelegate = zDelegate = null;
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

		protected void Init(Vector3 offset, float _duration, EaseDelegate xEase = null, EaseDelegate yEase = null, EaseDelegate zEase = null)
		{
			base.Init(_duration);
			totalOffset = offset;
			
			xDelegate = xEase;
			yDelegate = yEase;
			zDelegate = zEase;
			
			anyDelegate = xDelegate != null || yDelegate != null || zDelegate != null;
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
			
			originalPosition = targetTransform.position;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetTransform == null)
			{
				return;
			}
			
			if (anyDelegate)
			{
				// An axis with no delegate keeps the linear rate, so easing one axis leaves the
				// other two linear.
				Vector3 timeRates = new Vector3(timeRate, timeRate, timeRate);
				
				if (xDelegate != null)
				{
					timeRates.x = xDelegate(timeRate);
				}
				
				if (yDelegate != null)
				{
					timeRates.y = yDelegate(timeRate);
				}
				
				if (zDelegate != null)
				{
					timeRates.z = zDelegate(timeRate);
				}
				
				// Each axis is scaled by its own eased rate; an offset of (10, 0, 0) with an x
				// ease returning 0.8 moves the object 8 units along x.
				Vector3 targetPos = originalPosition + new Vector3(totalOffset.x * timeRates.x, totalOffset.y * timeRates.y, totalOffset.z * timeRates.z);
				
				// The position is written only when it differs, which avoids redundant transform
				// writes.
				if (targetTransform.position != targetPos)
				{
					targetTransform.position = targetPos;
				}
			}
			else
			{
				Vector3 targetPos = originalPosition + totalOffset * timeRate;
				
				if (targetTransform.position != targetPos)
				{
					targetTransform.position = targetPos;
				}
			}
		}
	}
}
