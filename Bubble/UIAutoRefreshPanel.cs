/*
 * Refreshes the assigned panel every frame, in edit mode as well as in play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UIAutoRefreshPanel : MonoBehaviour
{
    public UIPanel panel;

    public void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        if ( panel )
            panel.Refresh();
    }
}
