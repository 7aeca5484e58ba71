/*
 * Shows either the horizontal or the vertical object depending on screen aspect, reacting to
 * NGUI's resize event and, when onUpdate is set, to size changes polled in FixedUpdate. After each
 * switch the parent panel of the active object is marked dirty at once and again on the next
 * FixedUpdate via the changed flag.
 */
using UnityEngine;

public class OrientationSwitcher : MonoBehaviour
{
    public GameObject horizontal, vertical;
    public bool onUpdate = false;

    private Vector2 screenSize = Vector2.zero;
    private Vector2 prevScreenSize = Vector2.zero;
    private bool changed = false;

    void Start()
    {
        UICamera.onScreenResize += Toggle;
        Toggle();
        prevScreenSize = NGUITools.screenSize;
    }

    void OnDestroy()
    {
        UICamera.onScreenResize -= Toggle;
    }

    private void FixedUpdate()
    {
        if (onUpdate)
        {
            screenSize = NGUITools.screenSize;

            if (screenSize != prevScreenSize)
                Toggle();

            prevScreenSize = screenSize;
        }
        if (changed)
        {
            changed = false;
            SetPanelsDirty();
        }
    }

    private void Toggle()
    {
        screenSize = NGUITools.screenSize;

        // Width must strictly exceed height for landscape: 1920x1080 picks horizontal, while a
        // square screen picks vertical.
        if (screenSize.x > screenSize.y)
        {
            horizontal.SetActive(true);
            vertical.SetActive(false);
        }
        else
        {
            horizontal.SetActive(false);
            vertical.SetActive(true);
        }
        SetPanelsDirty();
        changed = true;
    }

    private void SetPanelsDirty()
    {
        UIPanel vPanel = NGUITools.FindInParents<UIPanel>(vertical);
        UIPanel hPanel = NGUITools.FindInParents<UIPanel>(horizontal);

        if(vPanel && vertical.activeInHierarchy)
            vPanel.SetDirty();

        if(hPanel && horizontal.activeInHierarchy)
            hPanel.SetDirty();
    }
}
