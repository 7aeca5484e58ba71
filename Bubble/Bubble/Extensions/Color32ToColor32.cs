/*
 * Tweens a widget's colour as a pooled interval action. Give takes an instance from the pool or
 * builds a new one. OnEnter finds the target's UIWidget and records its colour, Update blends that
 * colour toward the target colour, and GiveBack puts the instance back in the pool when the base
 * allows it.
 */
using Garravel;
using UnityEngine;

namespace Bubble.Extensions
{
	/// <summary>
	/// Pooled step that blends the colour of the target's widget, in 32-bit colour, from its colour
	/// on entry to a target colour.
	/// </summary>
	public class Color32ToColor32 : ActionInterval
	{
		static PooledQueue<Color32ToColor32> _pool = new PooledQueue<Color32ToColor32>();

		private Color32 targetColor;
		private Color32 originalColor;
		private UIWidget widget;

		public static Color32ToColor32 Give(Color32 color, float _duration)
		{
			Color32ToColor32 res;
			if (_pool.Count > 0)
			{
				res = _pool.Dequeue();
				// A reused instance gets its duration reset by Init and its target colour
				// overwritten; the widget and original colour are read again on entry.
				res.Init(_duration);
				res.targetColor = color;
			}
			else
			{
				res = new Color32ToColor32(color, _duration);
			}
			return res;
		}

		protected Color32ToColor32(Color32 color, float _duration) : base(_duration)
		{
			targetColor = color;
		}

		public override void Clean()
		{
			base.Clean();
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

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			widget = target != null ? target.GetComponent<UIWidget>() : null;
			if (widget != null)
				originalColor = widget.color;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			// Color32.Lerp clamps timeRate to 0..1, so halfway from black to white each channel
			// becomes 127.
			if (widget != null)
				widget.color = Color32.Lerp(originalColor, targetColor, timeRate);
		}
	}
}
