using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Animates an ISprite's integer height from its height at OnEnter to targetHeight.
	/// </summary>
	public class HeightTo : ActionInterval
	{
		private ISprite widget;
		
		public int targetHeight
		{
			get;
			protected set;
		}
		
		public int originalHeight
		{
			get;
			protected set;
		}
		
		private static PooledQueue<HeightTo> _pool = new PooledQueue<HeightTo>();

		protected HeightTo(int height, float _duration)
			: base(_duration)
		{
			targetHeight = height;
		}

		public static HeightTo Give(int height, float _duration)
		{
			HeightTo action;
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(height, _duration);
			}
			else
			{
				action = new HeightTo(height, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			int z = 0;
			originalHeight = z;
			targetHeight = z;
			// Dropping the sprite reference keeps a pooled instance from holding onto a destroyed
			// object.
			widget = null;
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

		protected void Init(int height, float _duration)
		{
			base.Init(_duration);
			targetHeight = height;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			
			if (target == null)
			{
				Abort();
				return;
			}

			widget = target.GetComponentByInterface<ISprite>();

			if (widget == null)
			{
				Abort();
				return;
			}
			
			originalHeight = widget.height;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (widget == null)
			{
				return;
			}

			// Heights are whole numbers, so the lerp is rounded; from 10 to 20 at timeRate 0.25
			// gives 12.5, which rounds to 12.
			widget.height = Mathf.RoundToInt(Mathf.Lerp(originalHeight, targetHeight, timeRate));
		}
	}
}
