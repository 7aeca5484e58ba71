/*
 * Copies this object's transform onto a target on enable, in edit mode too, or via the Execute
 * context menu, using local or world values per localSpace.
 */
using UnityEngine;
using Garravel;

[ExecuteInEditMode]
public class CopyTransform : MonoBehaviour
{
    public Transform target;
    public bool localSpace;
    public bool pixelPerfect = true;

    protected virtual void OnEnable()
    {
        CopyToTarget();
    }

    protected virtual void OnDisable() {}

    [ContextMenu("Execute")]
    protected void CopyToTarget()
    {
        if (target)
        {
            Transform t = transform;
            Transform tt = target.transform;

            if (pixelPerfect)
            {
                // Rounds the source's own local position in place, so the snap persists on this
                // object before it is copied.
                t.localPosition = t.localPosition.Round();
            }

            if (localSpace)
            {
                tt.localPosition = t.localPosition;
                tt.localRotation = t.localRotation;
                tt.localScale = t.localScale;

            } else {
                tt.position = t.position;
                tt.rotation = t.rotation;
                tt.localScale = t.localScale;
            }
        }
    }
}
