/*
 * Pushes chosen layout values into an NGUI grid on enable, in edit mode too, or via the Setup
 * context menu; each value is applied only when its set flag is on, and the grid is re-laid out
 * only if something actually changed.
 */
using UnityEngine;

[ExecuteInEditMode]
public class GridSetup : MonoBehaviour {

    public bool setMaxPerLine;
    [Garravel.EditableIf("setMaxPerLine", false)]
    public int maxPerLine;
    public bool setCellWidth;
    [Garravel.EditableIf("setCellWidth", false)]
    public int cellWidth;
    public bool setCellHeight;
    [Garravel.EditableIf("setCellHeight", false)]
    public int cellHeight;

    [Garravel.NotEmptyReference]
    public UIGrid target;

    protected void OnEnable()
    {
        Setup();
    }

    [ContextMenu("Setup")]
    private void Setup()
    {
        if(target == null)
            return;

        bool needToUpdate = false;

        if(setMaxPerLine && target.maxPerLine != maxPerLine)
        {
            needToUpdate = true;
            target.maxPerLine = maxPerLine;
        }

        if(setCellWidth && target.cellWidth != cellWidth)
        {
            needToUpdate = true;
            target.cellWidth = cellWidth;
        }

        if(setCellHeight && target.cellHeight != cellHeight)
        {
            needToUpdate = true;
            target.cellHeight = cellHeight;
        }

        // Also flags repositionNow so NGUI repeats the layout on the grid's next update.
        if(needToUpdate)
        {
            target.Reposition();
            target.repositionNow = true;
        }
    }
}
