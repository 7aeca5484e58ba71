/*
 * Slides a popup from 500 units below its parent-space origin up to the origin on show. On hide it
 * keeps the popup moving upward to 500 units above, so the popup always travels from bottom to
 * top. Each move runs as a sequence of an eased local move followed by a callback, started on the
 * popup itself.
 */
using UnityEngine;

using Garravel;

public class MoveFromBottomToTopTween : IPopupTweenProvider
{
    public static readonly Vector3 startPosition = Vector3.down * 500;
    public static readonly Vector3 stopPosition = Vector3.up * 500;
    public static readonly float moveInDuration = 0.5f;
    public static readonly float moveOutDuration = 0.5f;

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

    public void MoveIn(GameObject popupGameObject, System.Action onComplete = null)
    {
        popupGameObject.SetActive(true);

        popupGameObject.transform.localPosition = startPosition;

        Sequence.Give(
            EaseExponentialOut.Give(MoveLocalTo.Give(Vector3.zero, moveInDuration, false)),
            Call.Give(() => {
                if (onComplete != null) {
                    onComplete();
                }
            })
        ).Start(popupGameObject);
    }
    
    public void MoveOut(GameObject popupGameObject, System.Action onComplete = null)
    {
        Sequence.Give(
            EaseExponentialIn.Give(MoveLocalTo.Give(stopPosition, moveOutDuration, false)),
            Call.Give(() => {
                // Deactivate only after the move has finished, so the popup stays visible while it
                // leaves.
                popupGameObject.SetActive(false);
                if (onComplete != null) {
                    onComplete();
                }
            })
        ).Start(popupGameObject);
    }
}
