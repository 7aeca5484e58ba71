using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Helpers on NGUI: keep a scroll view's content position and put it back later, find a view's
/// panel even before the view has awoken, measure widgets in world space, shift the depths of the
/// widgets under a transform.
/// </summary>
public static class NGUIExtension
{
	static readonly ConditionalWeakTable<UIWidget, StrongBox<int>> originalDepths = new ConditionalWeakTable<UIWidget, StrongBox<int>>();

	public struct ScrollViewState
	{
		public Vector3 position;
	}

	public static ScrollViewState GetState(this UIScrollView scrollView)
	{
		return new ScrollViewState { position = scrollView.transform.localPosition };
	}

	/// <summary>
	/// Moves the content back to the kept position, with the panel's clip region following.
	/// </summary>
	public static void SetState(this UIScrollView scrollView, ScrollViewState state, bool instant)
	{
		scrollView.currentMomentum = Vector3.zero;
		scrollView.MoveRelative(state.position - scrollView.transform.localPosition);
	}

	public static UIPanel GetPanelSafe(this UIScrollView scrollView)
	{
		return scrollView.panel != null ? scrollView.panel : scrollView.GetComponent<UIPanel>();
	}

	/// <summary>
	/// The world-space bounds of the widgets on the transform and below it.
	/// </summary>
	public static Bounds CalculateAbsoluteWidgetBounds(this Transform transform)
	{
		bool any = false;
		var bounds = new Bounds();
		foreach (var widget in transform.GetComponentsInChildren<UIWidget>())
		{
			Vector4 d = widget.drawingDimensions;
			foreach (var corner in new[] { new Vector3(d.x, d.y), new Vector3(d.z, d.w) })
			{
				Vector3 point = widget.transform.TransformPoint(corner);
				if (any) bounds.Encapsulate(point); else bounds = new Bounds(point, Vector3.zero);
				any = true;
			}
		}
		return bounds;
	}

	/// <summary>
	/// Draws the widgets on the transform and below it offset depths above their own (the depth
	/// each had when first offset); an offset of 0 puts them back.
	/// </summary>
	public static void SetDepthOffset(this Transform transform, int offset)
	{
		foreach (var widget in transform.GetComponentsInChildren<UIWidget>(true))
		{
			widget.depth = originalDepths.GetValue(widget, w => new StrongBox<int>(w.depth)).Value + offset;
		}
	}

	public static int GetHighestDepth(this Transform transform)
	{
		int depth = int.MinValue;
		foreach (var widget in transform.GetComponentsInChildren<UIWidget>(true)) depth = Mathf.Max(depth, widget.depth);
		return depth;
	}

	public static int GetLowestDepth(this Transform transform)
	{
		int depth = int.MaxValue;
		foreach (var widget in transform.GetComponentsInChildren<UIWidget>(true)) depth = Mathf.Min(depth, widget.depth);
		return depth;
	}
}
