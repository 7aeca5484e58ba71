using System;
using UnityEngine;

/// <summary>
/// Watches the scroll view on its object and raises onHitBegin or onHitEnd when the content is
/// scrolled to its first or last edge (top or bottom of a vertical view, left or right of a
/// horizontal one). With continousCheck the events repeat each frame the content stays at the
/// edge; without it they come once per arrival.
/// </summary>
public class UIScrollViewObserver : MonoBehaviour
{
	public event Action onHitBegin;
	public event Action onHitEnd;

	public bool continousCheck;
	public float edgeTolerance = 1f;

	UIScrollView scrollView;
	bool atBegin;
	bool atEnd;

	void Awake()
	{
		scrollView = GetComponent<UIScrollView>();
	}

	void LateUpdate()
	{
		UIPanel panel = scrollView != null ? scrollView.panel : null;
		if (panel == null) return;

		Bounds bounds = scrollView.bounds;
		Vector4 clip = panel.finalClipRegion;
		bool begin, end;
		if (scrollView.canMoveVertically)
		{
			begin = bounds.max.y <= clip.y + clip.w * 0.5f + edgeTolerance;
			end = bounds.min.y >= clip.y - clip.w * 0.5f - edgeTolerance;
		}
		else
		{
			begin = bounds.min.x >= clip.x - clip.z * 0.5f - edgeTolerance;
			end = bounds.max.x <= clip.x + clip.z * 0.5f + edgeTolerance;
		}

		if (begin && (continousCheck || !atBegin) && onHitBegin != null) onHitBegin();
		if (end && (continousCheck || !atEnd) && onHitEnd != null) onHitEnd();
		atBegin = begin;
		atEnd = end;
	}
}
