/*
 * Drives a one-button popup: setters write title, message, hint, button label and decoration into
 * whichever optional NGUI labels and dynamic-font labels are assigned, and record which parts were
 * set so that Awake blanks only the untouched ones. OnEnable and OnDisable attach and detach the
 * click handlers. Each click raises its own event, then onAnyButtonClick, then closes the popup
 * when autoCloseOnAnyButtonClick is true. The two- and three-button popups extend the same
 * pattern.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;
using Quaravel;
using Quaravel.Localisation;

public class GenericPopupWithOneButton : Match3Popup
{
	[OptionalReference]
	public UIButton closeButton;
	[OptionalReference]
	public UILabel titleLabel;
	[OptionalReference]
	public UILabel messageLabel;
	[OptionalReference]
	public UILabel hintLabel;

	[NotEmptyReference]
	public UIButton button1;
	[OptionalReference]
	public UILabel button1Label;
	
	[OptionalReference]
	public GameObject closeButtonContainer;
	[OptionalReference]
	public GameObject hintContainer;
	
	[OptionalReference]
	public DynamicFont titleDynamicLabel;
	[OptionalReference]
	public DynamicFont messageDynamicLabel;
	[OptionalReference]
	public DynamicFont hintDynamicLabel;
	[OptionalReference]
	public DynamicFont button1DynamicLabel;
	
	public GameObject decorationError;
	public GameObject decorationWarning;
	public GameObject decorationInfo;
	public GameObject decorationQuestion;
	
	public enum DecorationType
	{
		None,
		Error,
		Warning,
		Info,
		Question
	}

	public bool autoCloseOnAnyButtonClick = true;
	
	public PopupPriority priority = PopupPriority.Normal;
	public bool deatachOnParentClose = false;

	public event Popup.PopupAction onAnyButtonClick;
	public event Popup.PopupAction onCloseClick;
	public event Popup.PopupAction onButton1Click;

	/// <summary>
	/// Set by every title setter; Awake checks it so text assigned before Awake runs, for example
	/// while the popup is still inactive, is not replaced by the empty default.
	/// </summary>
	private bool titleWasSet = false;
	private bool messageWasSet = false;
	private bool hintWasSet = false;
	private bool decorationWasSet = false;

	protected override void Awake()
	{
		base.Awake();
		
		if (!hintWasSet)
		{
			// SetHint has only a string overload, so null needs no cast; an empty hint also hides
			// hintContainer.
			SetHint(null);
		}
		
		if (!messageWasSet)
		{
			// The cast picks the LocalisedValueData overload, since a bare null would be ambiguous
			// between the string and LocalisedValueData versions.
			SetMessage((LocalisedValueData)null);
		}
		
		if (!titleWasSet)
		{
			SetTitle((LocalisedValueData)null);
		}
		
		if (!decorationWasSet)
		{
			SetDecorationType(DecorationType.None);
		}
	}

	/// <summary>
	/// Shows at most one decoration object, the one matching value, and hides the others; None
	/// hides all four. Unassigned decoration objects are skipped.
	/// </summary>
	public void SetDecorationType(DecorationType value)
	{
		decorationWasSet = true;
		
		if (decorationError)
		{
			decorationError.SetActive(value == DecorationType.Error);
		}
		
		if (decorationWarning)
		{
			decorationWarning.SetActive(value == DecorationType.Warning);
		}
		
		if (decorationInfo)
		{
			decorationInfo.SetActive(value == DecorationType.Info);
		}
		
		if (decorationQuestion)
		{
			decorationQuestion.SetActive(value == DecorationType.Question);
		}
	}
	
	public void SetTitleLocalizationKey(string key)
	{
		titleWasSet = true;
		
		if (titleLabel)
		{
			titleLabel.SetLocalizationKey(key);
		}
		
		if (titleDynamicLabel)
		{
			titleDynamicLabel.LocalisedKey = key;
		}
	}
	
	/// <summary>
	/// Arguments reach only the NGUI label; the dynamic-font label receives the bare key.
	/// </summary>
	public void SetTitleLocalizationKey(string key, params object[] arguments)
	{
		titleWasSet = true;
		
		if (titleLabel)
		{
			titleLabel.SetLocalizationKey(key, arguments);
		}
		
		if (titleDynamicLabel)
		{
			titleDynamicLabel.LocalisedKey = key;
		}
	}

	public void SetTitle(string value)
	{
		titleWasSet = true;
		
		if (titleLabel)
		{
			titleLabel.SetText(value);
		}
		
		if (titleDynamicLabel)
		{
			titleDynamicLabel.TextToRender = value;
		}
	}
	
	public void SetTitle(LocalisedValueData localization)
	{
		titleWasSet = true;
		
		if (titleLabel)
		{
			titleLabel.SetLocalizationData(localization);
		}
		
		if (titleDynamicLabel)
		{
			titleDynamicLabel.TextToRender = localization;
		}
	}
	
	public void SetMessageLocalizationKey(string key)
	{
		messageWasSet = true;
		
		if (messageLabel)
		{
			messageLabel.SetLocalizationKey(key);
		}
		
		if (messageDynamicLabel)
		{
			messageDynamicLabel.LocalisedKey = key;
		}
	}
	
	public void SetMessageLocalizationKey(string key, params object[] arguments)
	{
		messageWasSet = true;
		
		if (messageLabel)
		{
			messageLabel.SetLocalizationKey(key, arguments);
		}
		
		if (messageDynamicLabel)
		{
			messageDynamicLabel.LocalisedKey = key;
		}
	}
	
	public void SetMessage(string value)
	{
		messageWasSet = true;
		
		if (messageLabel)
		{
			messageLabel.SetText(value);
		}
		
		if (messageDynamicLabel)
		{
			messageDynamicLabel.TextToRender = value;
		}
	}
	
	public void SetMessage(LocalisedValueData localization)
	{
		messageWasSet = true;
		
		if (messageLabel)
		{
			messageLabel.SetLocalizationData(localization);
		}
		
		if (messageDynamicLabel)
		{
			messageDynamicLabel.TextToRender = localization;
		}
	}
	
	/// <summary>
	/// Only the NGUI message label gets the alignment; the dynamic-font message label is left
	/// unchanged.
	/// </summary>
	public void SetMessageAlignment(NGUIText.Alignment value)
	{
		if (messageLabel)
		{
			messageLabel.alignment = value;
		}
	}
	
	public void SetHintLocalizationKey(string key)
	{
		hintWasSet = true;
		
		if (hintLabel)
		{
			hintLabel.SetLocalizationKey(key);
		}
		
		if (hintDynamicLabel)
		{
			hintDynamicLabel.LocalisedKey = key;
		}
		
		if (hintContainer)
		{
			// The hint area is shown only for a non-null, non-empty key, so null or an empty
			// string hides it entirely.
			hintContainer.SetActive(!string.IsNullOrEmpty(key));
		}
	}
	
	public void SetHintLocalizationKey(string key, params object[] arguments)
	{
		hintWasSet = true;
		
		if (hintLabel)
		{
			hintLabel.SetLocalizationKey(key, arguments);
		}
		
		if (hintDynamicLabel)
		{
			hintDynamicLabel.LocalisedKey = key;
		}
		
		if (hintContainer)
		{
			hintContainer.SetActive(!string.IsNullOrEmpty(key));
		}
	}
	
	public void SetHint(string value)
	{
		hintWasSet = true;
		
		if (hintLabel)
		{
			hintLabel.SetText(value);
		}
		
		if (hintDynamicLabel)
		{
			hintDynamicLabel.TextToRender = value;
		}
		
		if (hintContainer)
		{
			hintContainer.SetActive(!string.IsNullOrEmpty(value));
		}
	}
	
	/// <summary>
	/// Toggles both the container and the button's own object, so the button is hidden whichever of
	/// the two is assigned.
	/// </summary>
	public void SetCloseButtonEnable(bool value)
	{
		if (closeButtonContainer)
		{
			closeButtonContainer.SetActive(value);
		}
		
		if (closeButton)
		{
			closeButton.gameObject.SetActive(value);
		}
	}
	
	public void SetButton1Enabled(bool value)
	{
		if (button1)
		{
			button1.gameObject.SetActive(value);
		}
	}
	
	public void SetButton1LabelLocalizationKey(string key)
	{
		if (button1Label)
		{
			button1Label.SetLocalizationKey(key);
		}
		
		if (button1DynamicLabel)
		{
			button1DynamicLabel.LocalisedKey = key;
		}
	}
	
	public void SetButton1LabelLocalizationKey(string key, params object[] arguments)
	{
		if (button1Label)
		{
			button1Label.SetLocalizationKey(key, arguments);
		}
		
		if (button1DynamicLabel)
		{
			button1DynamicLabel.LocalisedKey = key;
		}
	}

	public void SetButton1Label(string value)
	{
		if (button1Label)
		{
			button1Label.SetText(value);
		}
		
		if (button1DynamicLabel)
		{
			button1DynamicLabel.TextToRender = value;
		}
	}
	
	public void SetButton1Label(LocalisedValueData localization)
	{
		if (button1Label)
		{
			button1Label.SetLocalizationData(localization);
		}
		
		if (button1DynamicLabel)
		{
			button1DynamicLabel.TextToRender = localization;
		}
	}

	/// <summary>
	/// Moves the popup object, and through NGUITools.SetLayer its children, onto the given layer.
	/// </summary>
	public override void Setup(int layer)
	{
		NGUITools.SetLayer(gameObject, layer);
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		if (closeButton)
		{
			// Handlers are added on every enable and removed in OnDisable, so a popup toggled on
			// and off keeps one subscription per button rather than piling them up.
			EventDelegate.Add(closeButton.onClick, new EventDelegate.Callback(OnCloseClick));
		}
		
		if (button1) 
		{
			EventDelegate.Add (button1.onClick, new EventDelegate.Callback (OnButton1Click));
		}
	}
	
	protected override void OnDisable()
	{
		if (closeButton)
		{
			// Remove gets a fresh delegate for the same method as the one added in OnEnable.
			EventDelegate.Remove(closeButton.onClick, new EventDelegate.Callback(OnCloseClick));
		}
		
		if (button1)
		{
			EventDelegate.Remove(button1.onClick, new EventDelegate.Callback(OnButton1Click));
		}

		// The base call comes last, mirroring OnEnable where it comes first.
		base.OnDisable();
	}

	protected override void OnEscapeButton()
	{
		// this == null catches a destroyed Unity object; escape acts as a close click only when a
		// close button exists and is active and enabled.
		if (this == null || closeButton == null || !closeButton.isActiveAndEnabled)
		{
			return;
		}
		
		OnCloseClick();
	}

	
	/// <summary>
	/// Raises onCloseClick, then onAnyButtonClick, then closes if autoCloseOnAnyButtonClick is set;
	/// unlike OnButton1Click it leaves ignoreInput unchanged.
	/// </summary>
	protected virtual void OnCloseClick()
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
	
	protected virtual void OnButton1Click()
	{
		if (ignoreInput)
		{
			return;
		}
		
		// Set before any handler runs, so a repeated tap, or a close or escape arriving
		// afterwards, returns early while the flag stays set.
		ignoreInput = true;
		
		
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

	/// <summary>
	/// Drops every subscriber of the three events so a reused popup does not call handlers attached
	/// for an earlier use.
	/// </summary>
	protected void Reuse()
	{
		onAnyButtonClick = null;
		onCloseClick = null;
		onButton1Click = null;
	}
	
	protected virtual void NotifyAnyButtonWasClicked()
	{
		if (onAnyButtonClick != null) 
		{
			onAnyButtonClick (this);
		}
	}

	/// <summary>
	/// Priority and DeatachOnParentClose expose the inspector fields priority and
	/// deatachOnParentClose.
	/// </summary>
	public override PopupPriority Priority 
	{ 
		get 
		{ 
			return priority; 
		} 
	}
	
	public override bool DeatachOnParentClose 
	{ 
		get 
		{ 
			return deatachOnParentClose; 
		} 
	}
}
