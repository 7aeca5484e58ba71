using UnityEngine;

/// <summary>
/// Helpers on NGUI's scroll views: keep a view's content position and put it back later, and
/// find a view's panel even before the view has awoken.
/// </summary>
public static class NGUIExtension
{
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
}
