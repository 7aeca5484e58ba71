/*
 * Adds a third button to the two-button popup, attaching its handler after the inherited ones and
 * detaching it before them, and routing its click through the same onAnyButtonClick and auto-close
 * steps.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;
using Quaravel;

public class GenericPopupWithThreeButtons : GenericPopupWithTwoButtons
{
	[NotEmptyReference]
	public UIButton button3;
	[NotEmptyReference]
	public UILabel button3Label;
	
	public event Popup.PopupAction onButton3Click;

	/// <summary>
	/// Only the NGUI label is updated; this class has no dynamic-font label for button 3.
	/// </summary>
	public void SetButton3LabelLocalizationKey(string key)
	{
		if (button3Label)
		{
			button3Label.SetLocalizationKey(key);
		}
	}
	
	public void SetButton3Label(string value)
	{
		if (button3Label)
		{
			button3Label.SetText(value);
		}
	}

	public void SetButton3Enabled(bool value)
	{
		if (button3)
		{
			button3.gameObject.SetActive(value);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		
		if (button3)
		{
			EventDelegate.Add(button3.onClick, new EventDelegate.Callback(OnButton3Click));
		}
	}
	
	protected override void OnDisable()
	{
		if (button3)
		{
			EventDelegate.Remove(button3.onClick, new EventDelegate.Callback(OnButton3Click));
		}

		base.OnDisable();
	}

	/// <summary>
	/// Unlike OnButton1Click and OnButton2Click, this leaves ignoreInput unchanged, so repeated
	/// taps are not blocked by it.
	/// </summary>
	protected virtual void OnButton3Click()
	{
		if (ignoreInput)
		{
			return;
		}
		
		if (onButton3Click != null)
		{
			onButton3Click (this);
		}
		NotifyAnyButtonWasClicked();

		if (autoCloseOnAnyButtonClick)
		{
			Close();
		}
	}
}
