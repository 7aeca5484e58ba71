/*
 * Slides a localized boost hint in from the left when a boost button becomes active, holds it for
 * 2 s, then slides it out to the right and hides it. Turning the boost off or applying it cuts the
 * hold short with the slide-out. currentAction and its token identify the sequence in progress so
 * it can be aborted, and easeOut marks that a slide-out has begun.
 */
using Bubble;
using Bubble.Extensions.Boosts;
using Garravel;
using UnityEngine;

public class UIBoostInformationText : MonoBehaviour
{
    public UIQuaravelLocalizedLabel label;

    private Sequence currentAction;
    private ulong currentActionToken;

    private bool easeOut = false;

    void OnEnable()
    {
        Evt<BoostController, bool>.Register("boostButtonActive", OnBoostActivate);
        Evt<BoostController>.Register("boostHasBeenApplied", OnBoostApply);
    }

    void OnDisable()
    {
        Evt<BoostController>.Unregister("boostHasBeenApplied", OnBoostApply);
        Evt<BoostController, bool>.Unregister("boostButtonActive", OnBoostActivate);
    }

    void OnBoostActivate(BoostController controller, bool active)
    {
        if (active)
        {
            StartAction(GetLocalizationKey(controller));
        }
        else
        {
            StopAction();
        }
    }

    void OnBoostApply(BoostController controller)
    {
        StopAction();
    }

    void StartAction(string localizationKey)
    {
        // A new activation aborts the sequence in progress, using the token captured when that
        // sequence started, before restarting from the left.
        if (currentAction != null)
        {
            currentAction.Abort(currentActionToken);
            currentAction = null;
        }

        label.SetLocalizationKey(localizationKey);
        GameObject obj = label.gameObject;
        // Timeline: starts 1000 units left, reaches zero in 0.3 s, waits 2 s, then moves 1000
        // units right in 0.3 s, for 2.6 s in total unless it is stopped.
        obj.transform.localPosition = Vector3.left * 1000.0f;
        obj.SetActive(true);
        Sequence seq = Sequence.Give();
        seq.AddAction(EaseExponentialOut.Give(MoveLocalTo.Give(Vector3.zero, 0.3f, false)));
        seq.AddAction(DelayTime.Give(2.0f));
        seq.AddAction(Call.Give(() =>
        {
            // Each callback changes state only if the component has not been destroyed when it
            // runs.
            if (this)
            {
                easeOut = true;
            }
        }));
        seq.AddAction(EaseExponentialIn.Give(MoveLocalTo.Give(Vector3.right * 1000.0f, 0.3f, false)));
        seq.AddAction(Call.Give(() =>
        {
            if (this)
            {
                easeOut = false;
                currentAction = null;
                obj.SetActive(false);
            }
        }));
        currentAction = seq;
        currentActionToken = currentAction.token;
        currentAction.Start(obj);
    }

    void StopAction()
    {
        // Does nothing when no sequence is running or a slide-out is already playing, so repeated
        // stops do not restart the exit; the new slide-out starts from wherever the label is at
        // that moment.
        if (currentAction != null && !easeOut)
        {
            currentAction.Abort(currentActionToken);
            currentAction = null;

            Sequence seq = Sequence.Give();
            seq.AddAction(Call.Give(() =>
            {
                if (this)
                {
                    easeOut = true;
                }
            }));
            seq.AddAction(EaseExponentialIn.Give(MoveLocalTo.Give(Vector3.right * 1000.0f, 0.3f, false)));
            seq.AddAction(Call.Give(() =>
            {
                if (this)
                {
                    easeOut = false;
                    currentAction = null;
                    label.gameObject.SetActive(false);
                }
            }));
            currentAction = seq;
            currentActionToken = currentAction.token;
            currentAction.Start(label.gameObject);
        }
    }

    string GetLocalizationKey(BoostController controller)
    {
        // Maps the controller's runtime class name to a key; any other class falls back to the
        // swap key, as BoostSwap does.
        switch (controller.GetType().Name)
        {
            case "BoostPin": return "boost.info.pin";
            case "BoostShuffle": return "boost.info.shuffle";
            case "BoostSwap": return "boost.info.swap";
        }
        return "boost.info.swap";
    }
}
