using System;
using UnityEngine;
using Garravel;

/// <summary>
/// One gift button of a friend row in the message centre: the gift's icon, greyed once the gift
/// was sent, and a click that is only taken while the gift can be sent.
/// </summary>
public class MessageCenterGiftButton : MonoBehaviour
{
	[NotEmptyReference]
	public UIButton button;

	[NotEmptyReference]
	public UISprite icon;

	[OptionalReference]
	public GameObject requestMark;

	[OptionalReference]
	public GameObject sentMark;

	public event Action<MessageCenterGiftButton> onClick;

	public long giftID { get; private set; }

	public bool canSendGift { get; private set; }

	/// <summary>
	/// Call once after the pooled row is created.
	/// </summary>
	public void PostCreate()
	{
		EventDelegate.Add(button.onClick, OnButtonClick);
		Reset();
	}

	public void Setup(long giftID, UIAtlas atlas, string spriteName, UIAtlas atlasDisabled, string spriteNameDisabled,
		bool giftWasSend, bool canSendGift, bool isRequest, bool animated)
	{
		this.giftID = giftID;
		this.canSendGift = canSendGift;
		gameObject.SetActive(true);
		icon.atlas = canSendGift ? atlas : atlasDisabled;
		icon.spriteName = canSendGift ? spriteName : spriteNameDisabled;
		button.isEnabled = canSendGift;
		if (requestMark)
			requestMark.SetActive(isRequest);
		if (sentMark)
			sentMark.SetActive(giftWasSend);
		if (!animated)
			nGUIGameObjectHelpers.FinalizeUITweensInChilds(gameObject);
	}

	public bool IsActive()
	{
		return gameObject.activeSelf;
	}

	/// <summary>
	/// Hides the button until the next Setup.
	/// </summary>
	public void Reset()
	{
		giftID = 0;
		canSendGift = false;
		gameObject.SetActive(false);
	}

	private void OnButtonClick()
	{
		if (canSendGift)
			DataUtils.SafeCall(onClick, this);
	}
}
