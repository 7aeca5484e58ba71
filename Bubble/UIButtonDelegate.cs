using System;
using UnityEngine;

/// <summary>
/// Runs onClickHandler when its object is clicked; a caller sets the handler (or adds to it) in
/// code instead of through the inspector.
/// </summary>
public class UIButtonDelegate : MonoBehaviour
{
	public Action onClickHandler;

	void OnClick()
	{
		if (enabled && onClickHandler != null) onClickHandler();
	}
}
