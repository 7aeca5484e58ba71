/*
 * Shows a popup by resetting its alpha to zero, activating it and fading it to opaque over 0.2
 * seconds. It hides the popup by fading it to transparent and only then deactivating it. Each
 * completion callback is added as a one-shot listener.
 */
using UnityEngine;

using Garravel;

public class FadeInOutPopupTween : IPopupTweenProvider
{
    private const float FADE_IN_OUT_DURATION = 0.2f;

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
        popupGameObject.SetUIAlpha(0f);
        popupGameObject.SetActive(true);
        
        TweenAlpha tweenAlpha = TweenAlpha.Begin(popupGameObject, FADE_IN_OUT_DURATION, 1);
        EventDelegate.Add(tweenAlpha.onFinished, delegate{
            if(onComplete != null) {
                onComplete();
            }
        }, true);
    }
    
    public void MoveOut(GameObject popupGameObject, System.Action onComplete)
    {
        TweenAlpha tweenAlpha = TweenAlpha.Begin(popupGameObject, FADE_IN_OUT_DURATION, 0);
        // Clear earlier listeners so that a show interrupted by this hide does not report its own
        // completion.
        tweenAlpha.onFinished.Clear();
        EventDelegate.Add(tweenAlpha.onFinished, delegate{
            popupGameObject.SetActive(false);
            if(onComplete != null)
            {
                onComplete();
            }
        }, true);
    }
}
