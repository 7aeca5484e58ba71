/*
 * Drives a popup with one text field and two buttons: submitting the field raises
 * onTextInputChange, while button1 or the close button raise their own event, then
 * onAnyButtonClick, then close the popup when autoCloseOnAnyButtonClick is true. Handlers are
 * attached in OnEnable and detached in OnDisable, and all three return early while ignoreInput is
 * set.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;
using Quaravel;

public class GenericPopupWithTextInput : Match3Popup
{
	[NotEmptyReference]
	public UIInput textInput;
	[NotEmptyReference]
	public UILabel titleLabel;
	[NotEmptyReference]
	public UILabel descriptionLabel;
	[NotEmptyReference]
	public UILabel button1Label;
	[NotEmptyReference]
	public UIButton button1;
	[NotEmptyReference]
	public UIButton closeButton;
	
	public bool autoCloseOnAnyButtonClick = true;
	
	public PopupPriority priority = PopupPriority.Normal;

	public event Popup.PopupAction onTextInputChange;
	public event Popup.PopupAction onButton1Click;
	public event Popup.PopupAction onCloseClick;
	public event Popup.PopupAction onAnyButtonClick;
	
	public void SetButton1Label(string value)
	{
		if (button1Label)
		{
			button1Label.text = value;
		}
	}
	
	public void SetTitle(string value)
	{
		if (titleLabel)
		{
			titleLabel.text = value;
		}
	}
	
	public void SetDescription(string value)
	{
		if (descriptionLabel)
		{
			descriptionLabel.text = value;
		}
	}

	public override void Setup(int layer)
	{
		NGUITools.SetLayer(gameObject, layer);
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if (textInput)
		{
			// Subscribed to onSubmit, so OnTextInputChange runs when the input is submitted rather
			// than on every keystroke.
			EventDelegate.Add(textInput.onSubmit, new EventDelegate.Callback(OnTextInputChange));
		}
		
		if (button1)
		{
			EventDelegate.Add(button1.onClick, new EventDelegate.Callback(OnButton1Click));
		}

		if (closeButton)
		{
			EventDelegate.Add(closeButton.onClick, new EventDelegate.Callback(OnCloseClick));
		}
	}
	
	protected override void OnDisable()
	{
		if (textInput)
		{
			EventDelegate.Remove(textInput.onSubmit, new EventDelegate.Callback(OnTextInputChange));
		}
		
		if (button1)
		{
			EventDelegate.Remove(button1.onClick, new EventDelegate.Callback(OnButton1Click));
		}
		
		if (closeButton)
		{
			EventDelegate.Remove(closeButton.onClick, new EventDelegate.Callback(OnCloseClick));
		}

		base.OnDisable();
	}
	
	protected override void OnEscapeButton()
	{
		// Escape always counts as a close click, with no check that the close button is shown.
		OnCloseClick();
	}

	
	/// <summary>
	/// Only raises onTextInputChange; a submit neither counts as a button click nor closes the
	/// popup.
	/// </summary>
	private void OnTextInputChange()
	{
		if (ignoreInput)
		{
			return;
		}
		
		if (onTextInputChange != null) 
		{
			onTextInputChange (this);
		}
	}

	/// <summary>
	/// Unlike the button1 and button2 handlers of the one- and two-button popups, this leaves
	/// ignoreInput as it was, so further taps are not blocked by it.
	/// </summary>
	private void OnButton1Click()
	{
		if (ignoreInput)
		{
			return;
		}
		
		if (onButton1Click != null) 
		{
			onButton1Click (this);
		}
		NotifyAnyButtonWasClicked();
		
		if (autoCloseOnAnyButtonClick)
		{
			Close();
		}
	}

	private void OnCloseClick()
	{
		if (ignoreInput)
		{
			return;
		}
		
		if (onCloseClick != null)
		{
			onCloseClick (this);
		}
		
		NotifyAnyButtonWasClicked();

		if (autoCloseOnAnyButtonClick)
		{
			Close();
		}
	}
	
	protected virtual void NotifyAnyButtonWasClicked()
	{
		if (onAnyButtonClick != null) 
		{
			onAnyButtonClick (this);
		}
	}

	public override PopupPriority Priority 
	{ 
		get 
		{ 
			return priority; 
		} 
	}
}
