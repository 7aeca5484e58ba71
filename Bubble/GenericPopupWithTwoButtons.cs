/*
 * Adds a second button to the one-button popup. Its label setters write to the NGUI label and the
 * optional dynamic-font label, its handler is attached after the inherited ones and detached
 * before them, and its click follows the same event and auto-close order as button1.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;
using Quaravel;
using Quaravel.Localisation;

public class GenericPopupWithTwoButtons : GenericPopupWithOneButton
{
	[NotEmptyReference]
	public UIButton button2;
	[NotEmptyReference]
	public UILabel button2Label;
	[OptionalReference]
    public DynamicFont button2DynamicLabel;
	
	public event Popup.PopupAction onButton2Click;

	public void SetButton2LabelLocalizationKey(string key)
	{
		if (button2Label)
		{
			button2Label.SetLocalizationKey(key);
		}
		
		if(button2DynamicLabel)
		{
			button2DynamicLabel.LocalisedKey = key;
		}
	}
	
	public void SetButton2Label(string value)
	{
		if (button2Label)
		{
			button2Label.SetText(value);
		}
		
		if (button2DynamicLabel)
		{
			button2DynamicLabel.TextToRender = value;
		}
	}
	
	
	public void SetButton2Label(LocalisedValueData localization)
	{
		if (button2Label)
		{
			button2Label.SetLocalizationData(localization);
		}
		
		if (button2DynamicLabel)
		{
			button2DynamicLabel.TextToRender = localization;
		}
	}
	
	public void SetButton2Enabled(bool value)
	{
		if (button2)
		{
			button2.gameObject.SetActive(value);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		
		if (button2)
		{
			EventDelegate.Add(button2.onClick, new EventDelegate.Callback(OnButton2Click));
		}
	}
	
	protected override void OnDisable()
	{
		if (button2)
		{
			EventDelegate.Remove(button2.onClick, new EventDelegate.Callback(OnButton2Click));
		}

		base.OnDisable();
	}

	protected virtual void OnButton2Click()
	{
		if (ignoreInput)
		{
			return;
		}
		
		// As with button1, ignoreInput is set before any handler runs, so later taps on any
		// button, or escape, return early while it stays set.
		ignoreInput = true;
		
		if (onButton2Click != null)
		{
			onButton2Click (this);
        }
		NotifyAnyButtonWasClicked();

		if (autoCloseOnAnyButtonClick)
		{
			Close();
		}
	}
}
