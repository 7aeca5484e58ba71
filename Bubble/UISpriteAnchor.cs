/*
 * Moves the attached sprite to a fraction of the UI root's virtual half-size, so alignHorizontal
 * and alignVertical of -1 or 1 put it at an edge and 0 at the centre. Each flag picks the Unity
 * callback that repositions it, and with onScreenResize the method is subscribed in Awake and
 * removed in OnDestroy so it follows UICamera resize events.
 */
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(UIBasicSprite))]
public class UISpriteAnchor : MonoBehaviour {

    public bool onAwake;
    public bool onEnable = false;
    public bool onStart = false;
    public bool onFixedUpdate = false;
    public bool onUpdate = false;
    public bool onLateUpdate = false;
    public bool onScreenResize;
    public float alignHorizontal = 0;
    public float alignVertical = 0;

    private UIBasicSprite sprite;


    void Awake() {
        this.sprite = this.GetComponent<UIBasicSprite>();

        // Clamped to -1..1 only here, so values written by code after Awake are not clamped.
        this.alignHorizontal = Mathf.Clamp(this.alignHorizontal, -1, 1);
        this.alignVertical = Mathf.Clamp(this.alignVertical, -1, 1);



        if (this.onAwake) {
            this.UpdatePosition();
        }
        if (this.onScreenResize) {
            UICamera.onScreenResize += this.UpdatePosition;
        }
    }

    void OnEnable() {
        if (this.onEnable) {
            this.UpdatePosition();
        }
    }

    void Start() {
        if (this.onStart) {
            this.UpdatePosition();
        }
    }

    void FixedUpdate() {
        if (this.onFixedUpdate) {
            this.UpdatePosition();
        }
    }

    void Update() {
        if (this.onUpdate) {
            this.UpdatePosition();
        }
    }

    void LateUpdate() {
        if (this.onLateUpdate) {
            this.UpdatePosition();
        }
    }

    void OnDestroy() {
        if (this.onScreenResize) {
            UICamera.onScreenResize -= this.UpdatePosition;
        }
    }

    private void UpdatePosition() {

        var screenWidth = Screen.width;
        var screenHeight = Screen.height;

        var width = this.sprite.root.manualWidth;
        var height = this.sprite.root.manualHeight;

        var screenAspect = (float)screenWidth / screenHeight;

        // A zero manual height means the height is derived from width and screen aspect; otherwise
        // the width is derived. Example: height 720 on a 1920x1080 screen gives aspect 1.777… and
        // width 1280.
        if (height == 0) {
            height = Mathf.RoundToInt(width / screenAspect);
        }
        else {
            width = Mathf.RoundToInt(height * screenAspect);
        }

        // Floor keeps the offset on whole units; e.g. alignHorizontal 1 with width 1280 puts x at
        // 640, and -0.5 puts it at -320.
        this.sprite.transform.localPosition = new Vector3(Mathf.Floor(this.alignHorizontal * width * 0.5f), Mathf.Floor(this.alignVertical * height * 0.5f), 0);
    }
}
