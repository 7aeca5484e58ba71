using UnityEngine;

/// <summary>
/// Moves target between two local positions from a UIButton's clicks or a UIToggle's value on the
/// same object. With a toggle, the on state selects position_Invisible. Changes made by click or
/// toggle tween over moveDuration. A button snaps to its start position in Awake without a tween; a
/// toggle gets no initial placement here.
/// </summary>
public class UITogglePosition : MonoBehaviour {
    public GameObject target;
    public float moveDuration;
    public Vector3 position_Visible;
    public Vector3 position_Invisible;

	public bool visibleOnStart_forButtonOnly;

    UIButton button;
    UIToggle toggle;
    bool visible = false;

    void Awake()
    {
        button = GetComponent<UIButton>();
        toggle = GetComponent<UIToggle>();
        if (button)
        {
            // visible is set to the opposite first so SetVisible does not return early and the
            // snap actually happens.
            visible = !visibleOnStart_forButtonOnly;
            SetVisible(visibleOnStart_forButtonOnly, false);
        }
    }

    void OnEnable()
    {
        if (button)
        {
            EventDelegate.Add(button.onClick, OnButtonClick);
        }
        else if (toggle)
        {
            EventDelegate.Add(toggle.onChange, OnToggleChange);
        }
    }

    void OnDisable()
    {
        if (button)
        {
            EventDelegate.Remove(button.onClick, OnButtonClick);
        }
        if (toggle)
        {
            EventDelegate.Remove(toggle.onChange, OnToggleChange);
        }
    }

    void OnButtonClick()
    {
        SetVisible(!visible, true);
    }

    void OnToggleChange()
    {
        var val = toggle.value;
        SetVisible(!val, true);
    }

    /// <summary>
    /// Returns early if the state is unchanged. The instant path disables any TweenPosition on
    /// target, so a tween already running cannot move it away from the snapped position.
    /// </summary>
    void SetVisible(bool value, bool animated)
    {
        if (value == visible)
            return;

        visible = value;

        var pos = value ? position_Visible : position_Invisible;
        if (animated)
        {
            TweenPosition.Begin(target, moveDuration, pos);
        }
        else
        {
            var tween = target.GetComponent<TweenPosition>();
            if (tween)
            {
                tween.enabled = false;
            }
            target.transform.localPosition = pos;
        }
    }
}
