using UnityEngine;

/// <summary>
/// Activates or deactivates every target from a UIButton's clicks or a UIToggle's value on the same
/// object. With a button, targets start as visibleOnStart and each click flips them. With a toggle,
/// targets are active while the toggle is off. OnEnable hooks the button in preference to the
/// toggle.
/// </summary>
public class UIToggleActivity : MonoBehaviour
{
    public GameObject[] targets;
    
    [Garravel.CustomTitleAttribute ("Visible on start", "Used only for button")]
	public bool visibleOnStart;
	
    UIButton button;
    UIToggle toggle;
    bool visible = false;

    void Awake()
    {
        button = GetComponent<UIButton>();
        toggle = GetComponent<UIToggle>();
    }

    void Start ()
    {
        if (button)
        {
            // visible is first set to the opposite state because SetVisible ignores unchanged
            // values; this way the start state is really applied.
            visible = !visibleOnStart;
            SetVisible(visibleOnStart);
        }
        if (toggle)
        {
            visible = toggle.value;
            SetVisible(!visible);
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
        SetVisible(!visible);
    }

    void OnToggleChange()
    {
        var val = toggle.value;
        SetVisible(!val);
    }

    void SetVisible(bool value)
    {
        // Unchanged values return early, so targets are only touched on a real change. Null
        // targets are skipped.
        if (value == visible)
            return;

        visible = value;

        for (int i = 0; i < targets.Length; ++i)
        {
            var go = targets[i];
            if (go)
            {
                go.SetActive(value);
            }
        }
    }
}
