// Stand-in for the NGUI UI library: UIRect and UIWidget, the widgets' values (color, alpha, depth, size, pivot, anchors).
using System;
using Garravel;
using UnityEngine;

public abstract class UIRect : MonoBehaviour {
	[Serializable]
	public class AnchorPoint {
		public Transform target;
		public float relative;
		public int absolute;
	}

	public AnchorPoint leftAnchor = new AnchorPoint();
	public AnchorPoint rightAnchor = new AnchorPoint();
	public AnchorPoint bottomAnchor = new AnchorPoint();
	public AnchorPoint topAnchor = new AnchorPoint();

	public abstract float alpha { get; set; }

	/// <summary>The UIRoot above this rect.</summary>
	public UIRoot root { get { return GetComponentInParent<UIRoot>(); } }

	/// <summary>Anchors place the rect on screen when drawn; with nothing drawn there is nothing to move.</summary>
	public void ResetAnchors() { }
	public void UpdateAnchors() { }
}

public class UIWidget : UIRect, IWidget {
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	public delegate void OnDimensionsChanged();

	/// <summary>Runs when the widget's size changes.</summary>
	public OnDimensionsChanged onChange;

	public delegate void OnRenderCallback(Material mat);

	/// <summary>Runs when the widget is drawn with its material; nothing is drawn here.</summary>
	public OnRenderCallback onRender;

	[SerializeField] protected Color mColor = Color.white;
	[SerializeField] protected Pivot mPivot = Pivot.Center;
	[SerializeField] protected int mWidth = 100;
	[SerializeField] protected int mHeight = 100;
	[SerializeField] protected int mDepth;
	public bool autoResizeBoxCollider;
	public bool considerBounds = true;
	/// <summary>Set when a value changes, until the widget is drawn again.</summary>
	[NonSerialized] public bool mChanged = true;

	public Color color { get { return mColor; } set { mColor = value; mChanged = true; } }
	public override float alpha { get { return mColor.a; } set { mColor.a = value; mChanged = true; } }
	public int depth { get { return mDepth; } set { mDepth = value; mChanged = true; } }
	public Pivot pivot { get { return mPivot; } set { mPivot = value; mChanged = true; } }
	public virtual int minWidth { get { return 2; } }
	public virtual int minHeight { get { return 2; } }
	public int width { get { return mWidth; } set { SetDimensions(value, mHeight); } }
	public int height { get { return mHeight; } set { SetDimensions(mWidth, value); } }
	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }
	public virtual Texture mainTexture { get; set; }

	/// <summary>The widget's rectangle in its own space, left, bottom, right, top, placed by the pivot.</summary>
	public Vector4 drawingDimensions {
		get {
			int p = (int)pivot;
			float left = -(p % 3) * 0.5f * width;
			float bottom = -(2 - p / 3) * 0.5f * height;
			return new Vector4(left, bottom, left + width, bottom + height);
		}
	}

	public void SetDimensions(int w, int h) {
		w = Mathf.Max(w, minWidth);
		h = Mathf.Max(h, minHeight);
		if (w == mWidth && h == mHeight) return;
		mWidth = w;
		mHeight = h;
		mChanged = true;
		if (onChange != null) onChange();
	}

	public virtual void MarkAsChanged() { mChanged = true; }
	public void SetDirty() { mChanged = true; }
	public void Invalidate(bool includeChildren) { mChanged = true; }
	/// <summary>Box colliders follow the widget's size when drawn; nothing collides here.</summary>
	public void ResizeCollider() { }
	/// <summary>Gives the widget its content's natural size; a plain widget has none.</summary>
	public virtual void MakePixelPerfect() { }

	protected virtual void Awake() { }
}

public class UIWidgetContainer : MonoBehaviour { }
