using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Fades an IWidget's alpha from its value at OnEnter to targetAlpha, marking the widget
	/// changed on every update.
	/// </summary>
	public class FadeUIWidgetTo : ActionInterval
	{
		private IWidget targetWidget;

		public float targetAlpha
		{
			get;
			protected set;
		}

		public float originalAlpha
		{
			get;
			protected set;
		}

		private static PooledQueue<FadeUIWidgetTo> _pool = new PooledQueue<FadeUIWidgetTo>();

		protected FadeUIWidgetTo(float alpha, float _duration)
			: base(_duration)
		{
			targetAlpha = alpha;
		}

		public static FadeUIWidgetTo Give(float alpha, float _duration)
		{
			FadeUIWidgetTo action;
			// Reuses a pooled instance when one is available; Init must reset every field the
			// constructor sets so that nothing carries over from an earlier use.
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();

				action.Init(alpha, _duration);
			}
			else
			{
				action = new FadeUIWidgetTo(alpha, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			float z = 0.0f;
			// targetWidget is not cleared here; the next OnEnter overwrites it before any update
			// reads it.
			originalAlpha = targetAlpha = z;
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

		protected void Init(float alpha, float _duration)
		{
			base.Init(_duration);
			targetAlpha = alpha;
		}

		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);
			
			if (target == null)
			{
				Abort();
				return;
			}
			
			targetWidget = target.GetComponentByInterface<IWidget>();
			
			if (targetWidget == null)
			{
				Abort();
				return;
			}

			// Captured on entry so the lerp starts from the live alpha; with timeRate 0.5, a fade
			// from 1 to 0 gives 0.5.
			originalAlpha = targetWidget.alpha;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (targetWidget == null)
			{
				return;
			}

			targetWidget.alpha = Mathf.Lerp(originalAlpha, targetAlpha, timeRate);
			targetWidget.MarkAsChanged();
		}
	}
}
