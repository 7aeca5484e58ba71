/*
 * Base class for HUD counters: a subclass supplies GetValue, and OnChange(old, new, diff) shrinks
 * the label over 0.2 seconds, then AnimationEnd writes the new text and springs it back. An
 * optional HudFloater shows the diff. HudDebug destroys its object on Awake.
 */
using System;
using UnityEngine;

using Garravel;

namespace GameMap
{
	public abstract class Hud : MonoBehaviour
	{
		[NotEmptyReference]
		public UILabel valueLabel;
		
		int newValue;
        HudFloater floater;

		protected virtual void Awake()
		{
            floater = GetComponent<HudFloater>();
		}

        protected virtual void OnDestroy()
        {
            floater = null;
        }

		protected virtual void OnEnable ()
		{
            // The current value is shown immediately and the label's tweens are stopped and its
            // scale reset, so no half-finished tween carries over.
            newValue = GetValue();
			valueLabel.text = newValue.ToString();
			nGUIGameObjectHelpers.DisableUITweens(valueLabel.gameObject, true);
			valueLabel.transform.localScale = Vector3.one;
		}


		protected virtual void OnDisable ()
		{
			if(valueLabel)
				nGUIGameObjectHelpers.DisableUITweens(valueLabel.gameObject, true);
		}
		
		protected abstract int GetValue();
		
		protected virtual void OnChange(int oldValue, int newValue, int diff)
		{
            AbortTween();

			var t = TweenScale.Begin(valueLabel.gameObject, 0.2f, Vector3.one * 0.5f);
			t.method = UITweener.Method.EaseIn;
			// Clearing the tween before adding keeps a reused tween from running an old
			// AnimationEnd as well.
			t.onFinished.Clear();
			
			this.newValue = newValue;
			EventDelegate.Add(t.onFinished, AnimationEnd);

            if(floater != null) {
                floater.Play(diff, 0.2f);
            }
		}
		
		void AnimationEnd()
		{
			valueLabel.text = newValue.ToString();
			var t = TweenScale.Begin(valueLabel.gameObject, 0.6f, Vector3.one);
			t.method = UITweener.Method.ElasticOut;
		}
		
		protected virtual void AbortTween()
		{
            // A Unity check for a destroyed component.
            if (this)
			{
				var tween = GetComponent<TweenScale>();
                if (tween)
                {
                    tween.onFinished.Clear();
                    tween.enabled = false;
                }
			}
		}
	}

    public sealed class HudDebug : MonoBehaviour
    {
        void Awake()
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
