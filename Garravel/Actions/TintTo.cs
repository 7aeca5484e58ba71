using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Fades the color of an ISprite component on the target from its color at entry to a fixed
	/// target color. OnEnter finds the component through GetComponentByInterface and records its
	/// color. Each Update writes Color.Lerp of the two colors at timeRate and then marks the target
	/// as changed recursively.
	/// </summary>
	public class TintTo : ActionInterval
	{
		/// <summary>
		/// Giving pool.
		/// </summary>
		static PooledQueue<TintTo> _pool = new PooledQueue<TintTo>();
		/// <summary>
		/// Color to reach.
		/// </summary>
		public Color targetColor { get; protected set; }

		/// <summary>
		/// Original color before mutation
		/// </summary>
		public Color originalColor { get; protected set; }
		/// <summary>
		/// Giving by color.
		/// </summary>
		public static TintTo Give(Color color, float _duration)
		{
			TintTo res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				res.Init(color, _duration);
			}
			else
			{
				res = new TintTo(color, _duration);
			}
			return res;
		}
		/// <summary>
		/// Constructors
		/// </summary>
		protected TintTo(Color color, float _duration) : base(_duration)
		{
			targetColor = color;
		}
		public override void Clean()
		{
			base.Clean();
			originalColor = targetColor = Color.black;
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

		protected void Init(Color color, float _duration)
		{
			base.Init(_duration);
			targetColor = color;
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
			// Without a sprite, the start color is Color.clear and widget stays null, so Update
			// does nothing.
			originalColor = widget != null ? widget.color : Color.clear;
		}
		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			if (widget == null)
			{
				return;
			}
			// Color.Lerp clamps its parameter to 0..1, so going from white to red at 0.5 gives (1,
			// 0.5, 0.5, 1).
			widget.color = Color.Lerp(originalColor, targetColor, timeRate);
			if (target)
			{
				MarkAsChangedRecursive(target);
			}
		}
		private ISprite widget;
	}
}
