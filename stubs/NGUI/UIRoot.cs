// Stand-in for the NGUI UI library: the screen side (UIRoot, UICamera, UIAnchor) and the helpers NGUITools and NGUIMath.
// The screen is NGUITools.screenSize pixels, seen by the UI camera one world unit a pixel around the origin.
using System.Collections.Generic;
using UnityEngine;

public class UIRoot : MonoBehaviour {
	public enum Scaling { PixelPerfect, Constrained, ConstrainedOnMobiles }

	static readonly List<UIRoot> list = new List<UIRoot>();

	public Scaling scalingStyle = Scaling.PixelPerfect;
	public int manualWidth = 1280;
	public int manualHeight = 720;
	public int minimumHeight = 320;
	public int maximumHeight = 1536;
	public bool fitWidth;
	public bool fitHeight = true;
	public bool adjustByDPI;
	public bool shrinkPortraitUI;

	/// <summary>The UI's height in virtual pixels for this screen: the screen's own (clamped), or the manual size fitted.</summary>
	public int activeHeight {
		get {
			var screen = NGUITools.screenSize;
			float aspect = screen.x / screen.y;
			if (scalingStyle == Scaling.Constrained || (scalingStyle == Scaling.ConstrainedOnMobiles && Application.isMobilePlatform)) {
				float wantedAspect = (float)manualWidth / manualHeight;
				bool byWidth = fitWidth != fitHeight ? fitWidth : fitWidth ? wantedAspect > aspect : wantedAspect < aspect;
				return byWidth ? Mathf.RoundToInt(manualWidth / aspect) : manualHeight;
			}
			float height = Mathf.Clamp(screen.y, minimumHeight, maximumHeight);
			if (shrinkPortraitUI && screen.y > screen.x) height /= aspect;
			return adjustByDPI ? NGUIMath.AdjustByDPI(height) : Mathf.RoundToInt(height);
		}
	}

	/// <summary>Sends the message to every object under every root.</summary>
	public static void Broadcast(string funcName) {
		foreach (var root in list.ToArray()) root.BroadcastMessage(funcName, SendMessageOptions.DontRequireReceiver);
	}

	void OnEnable() { list.Add(this); }
	void OnDisable() { list.Remove(this); }
}

public class UICamera : MonoBehaviour {
	public class MouseOrTouch {
		public Vector2 pos;
	}

	public delegate void OnScreenResize();

	static readonly List<UICamera> list = new List<UICamera>();
	public static OnScreenResize onScreenResize;
	/// <summary>The touch being handled: set only while a press or drag is delivered (Press, Drag).</summary>
	public static MouseOrTouch currentTouch;
	/// <summary>The touch that is down, whose position follows its drags.</summary>
	static MouseOrTouch down;

	/// <summary>
	/// Delivers a press (or the release) of the touch at the screen position to the object under it, as the camera
	/// does for a finger (no touch comes into this player: tests call it).
	/// </summary>
	public static void Press(GameObject target, Vector2 pos, bool isPressed) {
		if (down == null) down = new MouseOrTouch();
		down.pos = pos;
		Deliver(target, "OnPress", isPressed);
		if (!isPressed) down = null;
	}

	/// <summary>Moves the touch that is down to the screen position and delivers the drag to the pressed object.</summary>
	public static void Drag(GameObject target, Vector2 pos) {
		var delta = pos - down.pos;
		down.pos = pos;
		Deliver(target, "OnDrag", delta);
	}

	static void Deliver(GameObject target, string message, object value) {
		currentTouch = down;
		try {
			target.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
		} finally {
			currentTouch = null;
		}
	}

	/// <summary>The UI camera on that layer, or null.</summary>
	public static UICamera FindCameraForLayer(int layer) {
		return list.Find(c => c.gameObject.layer == layer);
	}

	void OnEnable() { list.Add(this); }
	void OnDisable() { list.Remove(this); }
}

/// <summary>Keeps its object at a side or corner of the screen (world position), each Update unless runOnlyOnce.</summary>
public class UIAnchor : MonoBehaviour {
	public enum Side { BottomLeft, Left, TopLeft, Top, TopRight, Right, BottomRight, Bottom, Center }

	[SerializeField] Side mSide = Side.Center;
	public bool runOnlyOnce = true;

	/// <summary>Setting the side moves the object there at once.</summary>
	public Side side { get { return mSide; } set { mSide = value; Place(); } }

	void Update() {
		Place();
		if (runOnlyOnce) enabled = false;
	}

	void Place() {
		var half = NGUITools.screenSize * 0.5f;
		var side = mSide;
		float x = side == Side.BottomLeft || side == Side.Left || side == Side.TopLeft ? -half.x
			: side == Side.BottomRight || side == Side.Right || side == Side.TopRight ? half.x : 0f;
		float y = side == Side.BottomLeft || side == Side.Bottom || side == Side.BottomRight ? -half.y
			: side == Side.TopLeft || side == Side.Top || side == Side.TopRight ? half.y : 0f;
		transform.position = new Vector3(x, y, transform.position.z);
	}
}

public static class NGUITools {
	/// <summary>The screen in pixels: a phone held upright.</summary>
	public static Vector2 screenSize { get; } = new Vector2(720f, 1280f);
	public static float soundVolume { get; } = 1f;
	public static string clipboard { get; set; }

	/// <summary>The color premultiplied by its alpha.</summary>
	public static Color ApplyPMA(Color c) { return new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a); }

	public static T FindInParents<T>(GameObject go) where T : Component { return go != null ? go.GetComponentInParent<T>() : null; }
	public static T FindInParents<T>(Transform t) where T : Component { return t != null ? t.GetComponentInParent<T>() : null; }

	public static bool GetActive(GameObject go) { return go && go.activeInHierarchy; }

	/// <summary>The first camera that draws the layer, or null.</summary>
	public static Camera FindCameraForLayer(int layer) {
		foreach (var camera in Object.FindObjectsOfType<Camera>()) if ((camera.cullingMask & (1 << layer)) != 0) return camera;
		return null;
	}

	/// <summary>Tells the widgets below that their parent changed.</summary>
	public static void MarkParentAsChanged(GameObject go) {
		foreach (var w in go.GetComponentsInChildren<UIWidget>(true)) w.MarkAsChanged();
	}

	public static void SetLayer(GameObject go, int layer) {
		go.layer = layer;
		foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
	}
}

public static class NGUIMath {
	/// <summary>The height for the screen's pixel density; the desktop player's is the reference one.</summary>
	public static int AdjustByDPI(float height) { return Mathf.RoundToInt(height); }

	/// <summary>The bounds, in relativeTo's space, of the widgets under content that count for bounds.</summary>
	public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content) {
		bool any = false;
		var bounds = new Bounds();
		foreach (var w in content.GetComponentsInChildren<UIWidget>()) {
			if (!w.considerBounds) continue;
			var d = w.drawingDimensions;
			foreach (var corner in new[] { new Vector3(d.x, d.y), new Vector3(d.z, d.w) }) {
				var p = relativeTo.InverseTransformPoint(w.transform.TransformPoint(corner));
				if (any) bounds.Encapsulate(p); else bounds = new Bounds(p, Vector3.zero);
				any = true;
			}
		}
		return bounds;
	}
}
