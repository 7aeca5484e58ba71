/*
 * Offers a connect reward. On Awake it reads the extra gold amount from game data once and fills
 * both labels with it. The close and connect buttons, and escape, only raise onCloseClick or
 * onConnectClick unless input is ignored. The popup never closes itself, so listeners decide what
 * happens next.
 */
using Garravel;

public class FacebookConnectPopup : Popup
{
	//
	// Public variables
	//
	#region General

	[NotEmptyReference]
	public UILabel descriptionLabel;
	
	[NotEmptyReference]
	public UILabel rewardValueLabel;
	
	[NotEmptyReference]
	public UIButton closeButton;
	
	[NotEmptyReference]
	public UIButton connectButton;

	#endregion
	
	//
	// Delegates
	//
	#region General
	
	public event PopupAction onCloseClick;
	
	public event PopupAction onConnectClick;
	
	#endregion
	
	//
	// Protected methods
	//
	#region Popup methods
	
	protected override void Awake()
	{
		base.Awake();

		var applicationManager = ApplicationManager.instance;
		var dataLibrary = applicationManager.dataLibrary;
		var gameData = dataLibrary.gameData;
		var extraGold = gameData.ExtraGoldForFacebookConnect;
		
		if (rewardValueLabel)
			rewardValueLabel.SetLocalizationKey("facebook_connect_info.reward_value", extraGold);
		
		if (descriptionLabel)
			descriptionLabel.SetLocalizationKey("facebook_connect_info.message", extraGold);
	}
	
	protected override void OnEnable()
	{
		base.OnEnable();

		if (closeButton)
			EventDelegate.Add(closeButton.onClick, OnCloseClick);
		if (connectButton)
			EventDelegate.Add(connectButton.onClick, OnConnectClick);
	}
	
	protected override void OnDisable()
	{
		if (closeButton)
			EventDelegate.Remove(closeButton.onClick, OnCloseClick);
		if (connectButton)
			EventDelegate.Remove(connectButton.onClick, OnConnectClick);
		
		base.OnDisable();
	}
	
	protected override void OnEscapeButton()
	{
		OnCloseClick();
	}
	
	#endregion
	
	//
	// Private methods
	//
	#region Button callbacks
	
	private void OnCloseClick()
	{
		// Escape also comes through here, so it is blocked the same way while input is ignored.
		if (ignoreInput)
			return;
		
		if (onCloseClick != null)
			onCloseClick(this);
	}
	
	private void OnConnectClick()
	{
		if (ignoreInput)
			return;
		
		if (onConnectClick != null)
			onConnectClick(this);
	}
	
	#endregion

	// 
	// Public properties
	//
	
	public override bool DeatachOnParentClose
	{
		get
		{
			// Always reports true.
			return true;
		}
	}
}
