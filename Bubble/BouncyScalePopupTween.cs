/*
 * Shows a popup by growing it from a near-zero scale to full size with an elastic overshoot over
 * 0.6 seconds, and hides it by shrinking it back over 0.2 seconds before deactivating it. MoveIn
 * defers its tween through the shared Scheduler and passes the popup as the value that MoveOut
 * later hands to UnscheduleAllForTag. That way, hiding a popup also drops a pending show that has
 * not started yet.
 */
using UnityEngine;

using Garravel;

public class BouncyScalePopupTween : IPopupTweenProvider
{
    private const float MOVE_IN_DURATION = 0.6f;
    private const float MOVE_OUT_DURATION = 0.2f;
    private const float SHADOW_FADE_IN_OUT_DURATION = 0.2f;

    private readonly Vector3 SCALE_HIDDEN = new Vector3(0.001f, 0.001f, 0.001f);
    private readonly Vector3 SCALE_VISIBLE = new Vector3(1, 1, 1);
    
    public void Initialize()
    {
        
    }
    
    public void Cleanup()
    {
        
    }
    
    public void Cancel(GameObject popupGameObject)
    {
        popupGameObject.DisableUITweens(true);
    }

    public void MoveIn(GameObject popupGameObject, System.Action onComplete)
    {
        Scheduler scheduler = Scheduler.Instance;
        
        // Shrink the popup and stop its running tweens before activating it, so its first visible
        // frame is already at the hidden scale.
        popupGameObject.transform.localScale = SCALE_HIDDEN;
        popupGameObject.DisableUITweens(true);
        
        popupGameObject.SetActive(true);

        scheduler.Schedule(()=>{
            TweenScale tweenScale = TweenScale.Begin(popupGameObject, MOVE_IN_DURATION, SCALE_VISIBLE);
            tweenScale.method = UITweener.Method.ElasticOut;
            EventDelegate.Add(tweenScale.onFinished, delegate{
                if(onComplete != null) {
                    onComplete();
                }
            }, true);
        }, 0f, 3u, 0, popupGameObject);
    }
    
    public void MoveOut(GameObject popupGameObject, System.Action onComplete)
    {
        Scheduler scheduler = Scheduler.Instance;
        scheduler.UnscheduleAllForTag(popupGameObject);
        
        TweenScale tweenScale = TweenScale.Begin(popupGameObject, MOVE_OUT_DURATION, SCALE_HIDDEN);
        tweenScale.method = UITweener.Method.EaseIn;
        // Drop listeners still attached to the popup's scale tween, so an interrupted show does
        // not also fire its own completion.
        tweenScale.onFinished.Clear();
        EventDelegate.Add(tweenScale.onFinished, delegate{
            popupGameObject.SetActive(false);
            if(onComplete != null)
            {
                onComplete();
            }
        }, true);
    }
}
