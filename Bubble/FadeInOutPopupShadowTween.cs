/*
 * Fades a popup's backdrop object in and out, keeping it inactive whenever it is fully hidden.
 * Initialize must run first to store the shadow and reset it to transparent. Show and Hide then
 * tween its alpha for a time proportional to the distance left, so a fade interrupted halfway
 * finishes in half the time.
 */
using UnityEngine;

using Garravel;
using System;

public class FadeInOutPopupShadowTween : IPopupShadowTweenProvider
{
    private const float SHADOW_FADE_IN_OUT_DURATION = 0.2f;

    private GameObject shadow;

    public void Initialize(GameObject shadow)
    {
        this.shadow = shadow;
        shadow.SetUIAlpha(0);
        shadow.SetActive(false);
    }
    
    public void Cleanup()
    {
        shadow.SetUIAlpha(0);
        shadow.SetActive(false);
    }
    
    public void Cancel(GameObject popupGameObject)
    {
        popupGameObject.DisableUITweens(true);
    }
    
    public void Show(Action onComplete)
    {
        // Unity's object test skips the fade when the shadow was never set or has been destroyed.
        if(shadow)
        {
            shadow.SetActive(true);
            // At alpha 0.5 this runs (1 - 0.5) * 0.2 = 0.1 seconds, and an already opaque shadow
            // finishes at once.
            TweenAlpha tweenAlpha = TweenAlpha.Begin(shadow, (1f - Mathf.Clamp01(shadow.GetUIAlpha())) * SHADOW_FADE_IN_OUT_DURATION, 1);
            tweenAlpha.onFinished.Clear();
            EventDelegate.Add(tweenAlpha.onFinished, delegate{
                if(onComplete != null) {
                    onComplete();
                }
            }, true);
        }
    }

    public void Hide(Action onComplete = null)
    {
        if(shadow)
        {
            TweenAlpha tweenAlpha = TweenAlpha.Begin(shadow, Mathf.Clamp01(shadow.GetUIAlpha()) * SHADOW_FADE_IN_OUT_DURATION, 0);
            tweenAlpha.onFinished.Clear();
            EventDelegate.Add(tweenAlpha.onFinished, delegate{
                shadow.SetActive(false);
                if(onComplete != null) {
                    onComplete();
                }
            }, true);
        }
    }
    
    public void HideInstantly()
    {
        shadow.SetUIAlpha(0);
        shadow.SetActive(false);
    }
}
