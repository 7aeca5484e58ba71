/*
 * Clears a Transform's hasChanged flag each late update when its world position, rotation and
 * scale match the values seen last time, so the flag reports only real movement.
 */
using UnityEngine;

public class UIWidgetChangeChecker : MonoBehaviour
{
    private Transform tr;
    private Vector3 prevPos;
    private Quaternion prevRot;
    private Vector3 prevSca;

	void Awake ()
    {
        this.tr = transform;
	}

    void LateUpdate()
    {
        if (this.tr.hasChanged)
        {
            var pos = this.tr.position;
            var rot = this.tr.rotation;
            var sca = this.tr.lossyScale;
            // Unity's Vector3 and Quaternion equality is approximate; when the values differ they
            // are stored and the flag stays set.
            if (pos == this.prevPos && rot == this.prevRot && sca == this.prevSca)
            {
                this.tr.hasChanged = false;
            }
            else
            {
                this.prevPos = pos;
                this.prevRot = rot;
                this.prevSca = sca;
            }
        }
    }
}
