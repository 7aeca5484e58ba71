// Stand-in for the NGUI UI library: UIGrid, which lays its children out in cells, and UIScrollView / UIDragScrollView,
// which hold their settings (nothing is dragged here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : UIWidgetContainer {
	public enum Arrangement { Horizontal, Vertical }
	public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }

	public Arrangement arrangement = Arrangement.Horizontal;
	public Sorting sorting = Sorting.None;
	public UIWidget.Pivot pivot = UIWidget.Pivot.TopLeft;
	/// <summary>Cells per row (or column when vertical); 0 puts all in one line.</summary>
	public int maxPerLine;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool hideInactive = true;
	/// <summary>Set to lay the children out at the next Update.</summary>
	public bool repositionNow;
	public Action onReposition;
	public Comparison<Transform> onCustomSort;
	bool mInitDone;

	protected virtual void Init() { mInitDone = true; }

	void Start() {
		if (!mInitDone) Init();
		Reposition();
	}

	void Update() {
		if (repositionNow) {
			repositionNow = false;
			Reposition();
		}
	}

	/// <summary>Puts the children (sorted as set) in cells from the first one, placed by the pivot.</summary>
	public virtual void Reposition() {
		if (!mInitDone) Init();
		var list = new List<Transform>();
		foreach (Transform child in transform) {
			if (!hideInactive || child.gameObject.activeSelf) list.Add(child);
		}
		if (sorting != Sorting.None) Sort(list);
		int perLine = maxPerLine > 0 ? Mathf.Min(maxPerLine, list.Count) : list.Count;
		int lastLine = list.Count == 0 ? 0 : (list.Count - 1) / Mathf.Max(perLine, 1);
		float maxX = (arrangement == Arrangement.Horizontal ? perLine - 1 : lastLine) * cellWidth;
		float maxY = (arrangement == Arrangement.Horizontal ? lastLine : perLine - 1) * cellHeight;
		int p = (int)pivot;
		float offsetX = (p % 3) * 0.5f * maxX;
		float offsetY = (p / 3) * 0.5f * maxY;
		for (int i = 0; i < list.Count; i++) {
			int inLine = maxPerLine > 0 ? i % maxPerLine : i;
			int line = maxPerLine > 0 ? i / maxPerLine : 0;
			int column = arrangement == Arrangement.Horizontal ? inLine : line;
			int row = arrangement == Arrangement.Horizontal ? line : inLine;
			var pos = list[i].localPosition;
			list[i].localPosition = new Vector3(column * cellWidth - offsetX, offsetY - row * cellHeight, pos.z);
		}
		if (onReposition != null) onReposition();
	}

	public virtual void Sort(List<Transform> list) {
		if (sorting == Sorting.Alphabetic) list.Sort(SortByName);
		else if (sorting == Sorting.Horizontal) list.Sort(SortHorizontal);
		else if (sorting == Sorting.Vertical) list.Sort(SortVertical);
		else if (sorting == Sorting.Custom && onCustomSort != null) list.Sort(onCustomSort);
	}

	public static int SortByName(Transform a, Transform b) { return string.Compare(a.name, b.name); }
	public static int SortHorizontal(Transform a, Transform b) { return a.localPosition.x.CompareTo(b.localPosition.x); }
	public static int SortVertical(Transform a, Transform b) { return b.localPosition.y.CompareTo(a.localPosition.y); }
}

public class UIScrollView : MonoBehaviour {
	public enum Movement { Horizontal, Vertical, Unrestricted, Custom }
	public delegate void OnDragNotification();

	public Movement movement = Movement.Horizontal;
	public Vector2 customMovement = new Vector2(1f, 0f);
	public OnDragNotification onDragStarted;
	public OnDragNotification onDragFinished;
	public OnDragNotification onMomentumMove;
	public Vector3 currentMomentum;

	public UIPanel panel { get { return GetComponent<UIPanel>(); } }

	public virtual bool canMoveHorizontally {
		get { return movement == Movement.Horizontal || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.x != 0f); }
	}
	public virtual bool canMoveVertically {
		get { return movement == Movement.Vertical || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.y != 0f); }
	}

	/// <summary>The content's bounds in the scroll view's space, worked out on each read.</summary>
	public virtual Bounds bounds { get { return NGUIMath.CalculateRelativeWidgetBounds(transform, transform); } }

	public void InvalidateBounds() { }
	public void ResetPosition() { }

	/// <summary>Moves the content by relative and the panel's clip region back by as much, so the view stays in place.</summary>
	public virtual void MoveRelative(Vector3 relative) {
		transform.localPosition += relative;
		var p = panel;
		if (p != null) p.clipOffset -= new Vector2(relative.x, relative.y);
	}

	/// <summary>Moves the content back so that it covers the view, or lies within it when smaller, at once; true if it moved.</summary>
	public bool RestrictWithinBounds(bool instant) {
		var p = panel;
		if (p == null) return false;
		Bounds b = bounds;
		Vector4 clip = p.finalClipRegion;
		Vector2 offset = new Vector2(canMoveHorizontally ? Constrain(b.min.x, b.max.x, clip.x, clip.z) : 0f,
			canMoveVertically ? Constrain(b.min.y, b.max.y, clip.y, clip.w) : 0f);
		if (offset.sqrMagnitude < 0.001f) return false;
		MoveRelative(offset);
		currentMomentum = Vector3.zero;
		return true;
	}

	/// <summary>The move along one axis that brings min..max over the view of this center and size.</summary>
	static float Constrain(float min, float max, float center, float size) {
		float viewMin = center - size * 0.5f, viewMax = center + size * 0.5f;
		float extra = (max - min) - size;
		if (extra > 0f) { viewMin -= extra; viewMax += extra; }
		if (min < viewMin) return viewMin - min;
		if (max > viewMax) return viewMax - max;
		return 0f;
	}
}

public class UIDragScrollView : MonoBehaviour { }
