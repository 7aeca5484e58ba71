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
	public delegate void OnDragNotification();

	public OnDragNotification onDragStarted;
	public OnDragNotification onDragFinished;
	public OnDragNotification onMomentumMove;
	public bool canMoveVertically;
	public Vector3 currentMomentum;

	public UIPanel panel { get { return GetComponent<UIPanel>(); } }

	/// <summary>The content is never dragged here, so it stays where it is and within its bounds.</summary>
	public void InvalidateBounds() { }
	public void ResetPosition() { }
	public bool RestrictWithinBounds(bool instant) { return false; }
}

public class UIDragScrollView : MonoBehaviour { }
