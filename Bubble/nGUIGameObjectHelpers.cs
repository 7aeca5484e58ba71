using UnityEngine;

/// <summary>
/// NGUI helpers for a whole object: the UI element that stands for it, its alpha, and its tweens.
/// </summary>
public static class nGUIGameObjectHelpers
{
	/// <summary>
	/// The UIRect (widget or panel) on the object, or else the first one below it; null when there is none.
	/// </summary>
	public static UIRect GetUI(this GameObject gameObject)
	{
		var rect = gameObject.GetComponent<UIRect>();
		return rect != null ? rect : gameObject.GetComponentInChildren<UIRect>(true);
	}

	/// <summary>
	/// The alpha of the object's UI element; 1 when it has none.
	/// </summary>
	public static float GetUIAlpha(this GameObject gameObject)
	{
		var rect = gameObject.GetUI();
		return rect != null ? rect.alpha : 1f;
	}

	public static void SetUIAlpha(this GameObject gameObject, float alpha)
	{
		var rect = gameObject.GetUI();
		if (rect != null)
		{
			rect.alpha = alpha;
		}
	}

	/// <summary>
	/// Stops the tweens running on the object, and on everything below it when includeChildren is set.
	/// </summary>
	public static void DisableUITweens(this GameObject gameObject, bool includeChildren)
	{
		var tweens = includeChildren ? gameObject.GetComponentsInChildren<UITweener>(true) : gameObject.GetComponents<UITweener>();
		foreach (var tween in tweens)
		{
			tween.enabled = false;
		}
	}

	/// <summary>
	/// Jumps the running tweens on the object and below it to their end, without their onFinished.
	/// </summary>
	public static void FinalizeUITweensInChilds(GameObject gameObject)
	{
		foreach (var tween in gameObject.GetComponentsInChildren<UITweener>(true))
		{
			if (tween.enabled)
			{
				tween.tweenFactor = 1f;
				tween.Sample(1f, true);
				tween.enabled = false;
			}
		}
	}
}
