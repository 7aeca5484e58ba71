/*
 * Slides a popup in from a chosen screen side or corner to the screen centre, and back out toward
 * the same side. Two helper objects anchored to the bottom-left and top-right screen corners give
 * the current screen bounds in world space. Initialize creates them once, GetOutsidePosition calls
 * it on demand, and Cleanup destroys them. MoveIn and MoveOut convert those world points into the
 * popup parent's local space, then tween the local position for 0.2 seconds.
 */
using UnityEngine;

using Garravel;

public class MoveInOutPopupTween : IPopupTweenProvider
{
    private const float MOVE_IN_OUT_DURATION = 0.2f;
    private const float SHADOW_FADE_IN_OUT_DURATION = 0.2f;
    
    private Transform screenPositionHelperBottomLeft;
    private Transform screenPositionHelperTopRight;
    /// <summary>
    /// Stops Initialize from creating a second pair of helpers when it is called again through
    /// GetOutsidePosition.
    /// </summary>
    private bool initialized = false;
    private UIAnchor.Side side = UIAnchor.Side.Bottom;
    
    /// <summary>
    /// Without a side argument, the popup enters and leaves from the bottom edge.
    /// </summary>
    public MoveInOutPopupTween()
        : this(UIAnchor.Side.Bottom)
    {

    }
    
    public MoveInOutPopupTween(UIAnchor.Side moveFromToSide)
    {
        this.side = moveFromToSide;
    }
    
    public void Cancel(GameObject popupGameObject)
    {
        popupGameObject.DisableUITweens(true);
    }
    
    public void Initialize()
    {
        if(initialized)
        {
            return;
        }
        
        initialized = true;
        {
            // The helper is created without a parent, so it lives at the scene root until Cleanup
            // destroys it.
            GameObject gameObject = new GameObject("MoveInOutPopupTween screen anchor helper - bottom left", typeof(UIAnchor));
            UIAnchor anchor = gameObject.GetComponent<UIAnchor>();
            // Keeping the anchor running lets the corner positions follow screen size changes
            // instead of freezing at the first layout.
            anchor.runOnlyOnce = false;
            anchor.side = UIAnchor.Side.BottomLeft;
            screenPositionHelperBottomLeft = gameObject.transform;
        }
        {
            GameObject gameObject = new GameObject("MoveInOutPopupTween screen anchor helper - top right", typeof(UIAnchor));
            UIAnchor anchor = gameObject.GetComponent<UIAnchor>();
            anchor.runOnlyOnce = false;
            anchor.side = UIAnchor.Side.TopRight;
            screenPositionHelperTopRight = gameObject.transform;
        }
    }
    
    public void Cleanup()
    {
        if(screenPositionHelperBottomLeft) {
            GameObject.Destroy(screenPositionHelperBottomLeft.gameObject);
        }
        if(screenPositionHelperTopRight) {
            GameObject.Destroy(screenPositionHelperTopRight.gameObject);
        }
        screenPositionHelperBottomLeft = null;
        screenPositionHelperTopRight = null;
    }
    
    public void MoveIn(GameObject popupGameObject, System.Action onComplete)
    {
        Transform thisTransform = popupGameObject.transform;
        Vector3 startPosition = GetOutsidePosition();
        // GetOutsidePosition has just run Initialize, so the helpers read here already exist.
        Vector3 stopPosition = GetInsidePosition();
        
        // The tween and localPosition work in the parent's space, so world points must be
        // converted first. For a root object, world and local space coincide.
        if(thisTransform.parent != null)
        {
            startPosition = thisTransform.parent.InverseTransformPoint(startPosition);
            stopPosition = thisTransform.parent.InverseTransformPoint(stopPosition);
        }
        
        thisTransform.localPosition = startPosition;
        popupGameObject.SetActive(true);
        
        TweenPosition tween = TweenPosition.Begin(popupGameObject, MOVE_IN_OUT_DURATION, stopPosition);
        tween.method = UITweener.Method.EaseOut;
        EventDelegate.Add(tween.onFinished, delegate{
            if(onComplete != null) {
                onComplete();
            }
        }, true);
    }
    
    public void MoveOut(GameObject popupGameObject, System.Action onComplete)
    {
        Transform thisTransform = popupGameObject.transform;
        // Leaving uses the same outside point as entering, so the popup exits the way it came.
        Vector3 stopPosition = GetOutsidePosition();
        
        if(thisTransform.parent != null)
        {
            stopPosition = thisTransform.parent.InverseTransformPoint(stopPosition);
        }
        
        TweenPosition tween = TweenPosition.Begin(popupGameObject, MOVE_IN_OUT_DURATION, stopPosition);
        tween.method = UITweener.Method.EaseIn;
        tween.onFinished.Clear();
        EventDelegate.Add(tween.onFinished, delegate{
            popupGameObject.SetActive(false);
            if(onComplete != null)
            {
                onComplete();
            }
        }, true);
    }
    
    private Vector3 GetOutsidePosition()
    {
        Initialize();
        
        // Reading the positions into Vector2 drops the helpers' z, so the outside position always
        // has a z of 0 in world space.
        Vector2 minposition = screenPositionHelperBottomLeft.position;
        Vector2 maxposition = screenPositionHelperTopRight.position;
        Vector3 avgposition = (minposition + maxposition) * 0.5f;
        // Half the screen's width and height, used to push the start point a full half-screen past
        // the edge. With corners (-2,-1) and (2,1), the border is (2,1) and side Bottom yields
        // (0,-2,0).
        Vector3 border = Garravel.MathUtils.Abs(maxposition - minposition) * 0.5f;
        Vector3 position = new Vector3(0, 0, 0);
        
        if(side == UIAnchor.Side.Top || side == UIAnchor.Side.TopLeft || side == UIAnchor.Side.TopRight)
        {
            position.y =  maxposition.y + border.y;
        }
        else if (side == UIAnchor.Side.Center || side == UIAnchor.Side.Left || side == UIAnchor.Side.Right)
        {
            // For Center, both axes take the midpoint, which matches the inside position on x and
            // y, so the popup does not move sideways or vertically.
            position.y = avgposition.y;
        }
        else if (side == UIAnchor.Side.Bottom || side == UIAnchor.Side.BottomLeft || side == UIAnchor.Side.BottomRight)
        {
            position.y = minposition.y - border.y;
        }
        
        if(side == UIAnchor.Side.BottomLeft || side == UIAnchor.Side.Left || side == UIAnchor.Side.TopLeft)
        {
            position.x = minposition.x - border.x;
        }
        else if (side == UIAnchor.Side.Center || side == UIAnchor.Side.Bottom || side == UIAnchor.Side.Top)
        {
            position.x = avgposition.x;
        }
        else if (side == UIAnchor.Side.BottomRight || side == UIAnchor.Side.Right || side == UIAnchor.Side.TopRight)
        {
            position.x = maxposition.x + border.x;
        }
        return position;
    }
    
    private Vector3 GetInsidePosition()
    {
        return (screenPositionHelperBottomLeft.position + screenPositionHelperTopRight.position) * 0.5f;
    }
}
