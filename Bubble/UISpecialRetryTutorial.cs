/*
 * Retry tutorial overlay driven by its owner. OnPrepareToShow hides the frame, arrow and shadow
 * and enables the full collider. OnShowed swaps to the partial collider, fades the shadow to 0.6
 * and then reveals the arrow and frame, and subscribes the close button. OnClose fades everything
 * out over 0.23 s and then deactivates the object. All actions go through the shared actions list
 * so that OnDestroy can cancel and clean them up.
 */
using System.Collections.Generic;
using UnityEngine;
using Garravel;

public class UISpecialRetryTutorial : MonoBehaviour
{
    public UIWidget shadow;
    public UIWidget arrow;
    public Transform frame;
    public Transform fullCollider;
    public Transform partialCollider;
    public GameObject closeButton;

    List<ActionHolder> actions = new List<ActionHolder>();

    public void OnPrepareToShow()
    {
        gameObject.SetActive(true);
        frame.localScale = Vector3.zero;
        arrow.alpha = 0;
        shadow.alpha = 0;
        fullCollider.gameObject.SetActive(true);
        partialCollider.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        actions.CancelAllActions();
        actions.CleanupAllActions();
    }

    void OnDisable()
    {
        // Removes the handler added in OnShowed so that showing the overlay again does not add it
        // twice.
        closeButton.SafeComponent<UIButtonDelegate>().onClickHandler -= OnClose;            
    }

    public void OnShowed()
    {
        fullCollider.gameObject.SetActive(false);
        partialCollider.gameObject.SetActive(true);

        ActionInterval action = FadeUIWidgetTo.Give(0.6f, 0.4f);
        // Once the shadow fade ends, the two Call steps fire back to back, so the arrow fade and
        // the frame scale run together. The this check skips them if the object has been
        // destroyed.
        action = Sequence.Give(action, Call.Give(() =>
            {
                if (this)
                    actions.StartAction(FadeUIWidgetTo.Give(1.0f, 0.3f), arrow.gameObject);
            }));
        action = Sequence.Give(action, Call.Give(() =>
            {
                if (this)
                    actions.StartAction(EaseElasticOut.Give(ScaleTo.Give(Vector3.one * 1.0f, 0.3f)), frame.gameObject);
            }));

        actions.StartAction(action, shadow.gameObject);

        closeButton.SafeComponent<UIButtonDelegate>().onClickHandler += OnClose;
    }

    void OnClose()
    {
        actions.StartAction(FadeUIWidgetTo.Give(0, 0.23f), shadow.gameObject);
        actions.StartAction(FadeUIWidgetTo.Give(0, 0.23f), arrow.gameObject);
        actions.StartAction(EaseSine01Concave.Give(ScaleTo.Give(Vector3.zero, 0.23f)), frame.gameObject);

        fullCollider.gameObject.SetActive(false);
        partialCollider.gameObject.SetActive(false);

        // Deactivates the object when the 0.23 s fade-out ends; the check skips this if the object
        // was destroyed in the meantime.
        actions.AddAction(
            Delayed.Call(
                0.23f,
                () => 
                {
                    if (this)
                        gameObject.SetActive(false);
                }));
    }
}
