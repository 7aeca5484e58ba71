/*
 * Fades a target's UIPanel alpha from its value at the start of the action to a chosen value over
 * the action's duration. Give takes an instance from the static pool and re-initializes it with
 * Init, or constructs a new one. GiveBack queues the instance for reuse only when the base accepts
 * it, and Clean zeroes both alphas. OnEnter records the starting alpha, or aborts when there is no
 * target.
 */
using UnityEngine;

namespace Garravel
{
    public class FadeUIPanelTo : ActionInterval
    { 
        protected FadeUIPanelTo (float alpha, float _duration) : base(_duration)
        {
            targetAlpha = alpha; 
        }	
 
        static PooledQueue<FadeUIPanelTo> _pool = new PooledQueue<FadeUIPanelTo>();
 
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
 
  
       public static FadeUIPanelTo Give(float alpha, float _duration)
        {
            FadeUIPanelTo action;
            // Pooled instances get their values through Init; new ones get them through the
            // constructor.
            if (_pool.Count > 0)
            {
                action = _pool.Dequeue();
                action.Init(alpha, _duration);
            }
            else
            {
                action = new FadeUIPanelTo(alpha, _duration);
            }
            return action;
        }

        public override void Clean()
        {
            base.Clean();
            targetAlpha = originalAlpha = 0;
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
            // Read once at entry, so every Update interpolates from the same starting alpha.
            originalAlpha = target.GetComponent<UIPanel>().alpha; 
        }
 
        public override void Update(float timeRate)
        {
            base.Update(timeRate);
            if (target == null)
                return;
            UIPanel panel = target.GetComponent<UIPanel>();
            // Example: original 1, target 0.2, timeRate 0.5 gives 0.6. Mathf.Lerp clamps timeRate
            // to 0..1.
            panel.alpha = Mathf.Lerp(originalAlpha, targetAlpha, timeRate); 
        }
    }
}
