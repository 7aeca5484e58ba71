using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Fades an ISprite's alpha from its value at OnEnter to targetAlpha, marking the sprite
	/// changed on every update.
	/// </summary>
	public class FadeUISpriteTo : ActionInterval
	{
		private ISprite widget;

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

		private static PooledQueue<FadeUISpriteTo> _pool = new PooledQueue<FadeUISpriteTo>();

		protected FadeUISpriteTo(float alpha, float _duration)
			: base(_duration)
		{
			targetAlpha = alpha;
		}

		public static FadeUISpriteTo Give(float alpha, float _duration)
		{
			FadeUISpriteTo action;
			// Reuses a pooled instance when one is available; Init must overwrite every field the
			// constructor sets, or a reused action keeps stale state.
			if (_pool.Count > 0)
			{
				action = _pool.Dequeue();
				action.Init(alpha, _duration);
			}
			else
			{
				action = new FadeUISpriteTo(alpha, _duration);
			}

			return action;
		}

		public override void Clean()
		{
			base.Clean();
			float z = 0.0f;
			// The widget reference is not cleared here, so a pooled instance keeps its last sprite
			// until the next OnEnter replaces it.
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
			
			widget = target.GetComponentByInterface<ISprite>();
			
			if (widget == null)
			{
				Abort();
				return;
			}
			
			// The start alpha is read on entry rather than at Give time, so the fade begins from
			// whatever alpha the sprite has when the action starts.
			originalAlpha = widget.alpha;
		}

		public override void Update(float timeRate)
		{
			base.Update(timeRate);
			
			if (widget == null)
			{
				return;
			}

			widget.alpha = Mathf.Lerp(originalAlpha, targetAlpha, timeRate);
			widget.MarkAsChanged();
		}
	}
}
