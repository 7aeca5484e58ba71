/*
 * Works like the UIPanel fade, but drives the alpha of the UIRect that target.GetUI() returns. It
 * uses the same pooling through Give, Init, GiveBack and Clean, where Clean zeroes the alphas
 * before the base cleanup.
 */
using UnityEngine;

namespace Garravel
{
	public class FadenGUIObject : ActionInterval
	{	
		protected FadenGUIObject (float alpha, float duration) : base (duration)
		{ 
			targetAlpha = alpha;
		}	

		static PooledQueue<FadenGUIObject> pool = new PooledQueue<FadenGUIObject>();
	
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
	
		
		public static FadenGUIObject Give(float alpha, float duration)
		{
			FadenGUIObject action;
			if (pool.Count > 0)
			{
				action = pool.Dequeue();
				action.Init(alpha, duration);
			}
			else
			{
				action = new FadenGUIObject(alpha, duration);
			}
			return action;
		}
		
		public override void Clean()
		{
			targetAlpha = originalAlpha = 0;
			base.Clean ();
		}
		
		public override bool GiveBack()
		{
			if (base.GiveBack()) 
			{
				pool.Enqueue(this);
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
			// The UIRect is cached at entry. When it is null, originalAlpha keeps its earlier
			// value and Update changes nothing.
			targetUIRect = target.GetUI();
			if(targetUIRect != null)
			{
				originalAlpha = targetUIRect.alpha;
			}
		}
		
		UIRect targetUIRect;
		
		
		public override void Update (float timeRate)
		{
			base.Update (timeRate);
if(targetUIRect != null)
{
			// Example: original 0, target 1, timeRate 0.25 gives an alpha of 0.25.
			targetUIRect.alpha = Mathf.Lerp(originalAlpha, targetAlpha, timeRate);
			}
		}
	}
 } // end namespace
