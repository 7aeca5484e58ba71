/*
 * Shows one friend as a pooled row in the message center, with an avatar, a source-service icon, a
 * name, a level or inactive note, and a set of gift buttons. Setup stores the user and gift list
 * and reloads the avatar only when the user or game ID changes. It then fills each button from the
 * matching gift, taking the send state from the NotificationsController. While the row is enabled,
 * button clicks are subscribed and forwarded through onSendGiftClick with the gift ID. Cleanup
 * clears the pending avatar request, the buttons and the subscribers.
 */
using System;
using System.Collections.Generic;
using Garravel;
using Garravel.Social;
using Quaravel.Localisation;
using UnityEngine;

public class MessageCenterFriendItem : PoolElement
{
    /// <summary>
    /// Raised with this row and the clicked button's gift ID. Cleanup removes every subscriber.
    /// </summary>
    public event Action<MessageCenterFriendItem, long> onSendGiftClick;

    [NotEmptyReference(null, null)]
    public UITexture userAvatar;

    [NotEmptyReference(null, null)]
    public UISprite defaultAvatar;

    // Old labels
    [OptionalReference(null, null)]
    public UILabel nameLabel;
    [OptionalReference(null, null)]
    public UILabel descriptionLabel;

    // Dynamic fonts
    [OptionalReference(null, null)]
    public DynamicFont nameLabelDynamic;
    [OptionalReference(null, null)]
    public DynamicFont descriptionLabelDynamic;

    /// <summary>
    /// Holds the enabled and disabled sprite sets. Both are looked up by the gift type's enum name,
    /// so each gift type needs an entry in each.
    /// </summary>
    [NotEmptyReference(null, null)]
    public UISpriteDictionarySerializableObject spritesDictionary;
    [NotEmptyReference(null, null)]
    public UISpriteDictionarySerializableObject spritesDisabledDictionary;

    /// <summary>
    /// Buttons are filled in order from the gift list, so a gift beyond the last button gets no
    /// button.
    /// </summary>
    [NotEmptyReference(null, null)]
    public MessageCenterGiftButton[] giftButtons;

    [OptionalReference(null, null)]
    public GameObject iconQuaravel;
    [OptionalReference(null, null)]
    public GameObject iconFacebook;

    public ISocialGameUser user { get; private set; }
    public string userID { get; private set; }
    public string gameUniqueID { get; private set; }
    public List<GiftData> gifts { get; private set; }
    public NotificationsController notificationsController { get; private set; }

    /// <summary>
    /// The avatar load still pending for this row, if any. It is kept so it can be disposed when
    /// the row changes user or is cleaned up.
    /// </summary>
    private SocialUserAvatarRequest currentAvatarRequest;
    private bool registeredForNotificationsControllerEvents;

    public void PostCreate()
    {
        for (int i = 0, count = giftButtons.Length; i < count; i++) {
            MessageCenterGiftButton giftButton = giftButtons[i];
            if (giftButton) {
                giftButton.PostCreate();
            }
        }
    }

    public void Setup(NotificationsController notificationsController, ISocialGameUser user, string userID, string gameUniqueID, string userName, bool activePlayer, int userLevel, List<GiftData> gifts, bool animated)
    {
        // This is computed before the fields are overwritten, so it compares the new IDs with the
        // previous ones. Two null IDs count as equal, so a first Setup with null IDs loads no
        // avatar.
        bool getNewAvatar = !string.Equals(this.userID, userID) || !string.Equals(this.gameUniqueID, gameUniqueID);

        this.user = user;
        this.notificationsController = notificationsController;
        this.userID = userID;
        this.gameUniqueID = gameUniqueID;
        this.gifts = gifts;

        if (getNewAvatar) {
            // Shows the default avatar while the new one loads, so a reused row does not keep the
            // previous friend's picture.
            SetupAvatar(null);
            LoadAvatar();
        }

        // user is dereferenced here, so Setup requires a non-null user.
        string sourceName = user.sourceService.serviceCodeName;
        if (iconQuaravel) {
            iconQuaravel.SetActive(string.Equals(sourceName, "quaravel", StringComparison.Ordinal));
        }
        if (iconFacebook) {
            iconFacebook.SetActive(string.Equals(sourceName, "facebook", StringComparison.Ordinal));
        }

        if (nameLabel) {
            nameLabel.text = userName;
        }
        if (nameLabelDynamic) {
            nameLabelDynamic.TextToRender = userName;
        }

        if (descriptionLabel) {
            if (activePlayer) {
                descriptionLabel.SetLocalizationKey("message_center.friends.level", userLevel);
            } else {
                descriptionLabel.SetLocalizationKey("message_center.friends.inactive_player");
            }
        }

        if (descriptionLabelDynamic) {
            descriptionLabelDynamic.TextToRender = userName;
        }

        // Needs gifts and notificationsController, both of which are set just above.
        PrepareGiftButtons(animated);

        // Jumps the child tweens to their end state, so a row set up without animation appears
        // finished at once.
        if (!animated) {
            nGUIGameObjectHelpers.FinalizeUITweensInChilds(gameObject);
        }
    }

    /// <summary>
    /// Counts the buttons whose gift can still be sent, skipping null entries.
    /// </summary>
    public int AvailableGiftsToSend
    {
        get {
            int result = 0;

            for (int i = 0; i < giftButtons.Length; i++) {
                MessageCenterGiftButton giftButton = giftButtons[i];
                if (giftButton && giftButton.canSendGift) {
                    result += 1;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Counts every active button, whether or not its gift can be sent.
    /// </summary>
    public int TotalGifts
    {
        get {
            int result = 0;

            for (int i = 0; i < giftButtons.Length; i++) {
                MessageCenterGiftButton giftButton = giftButtons[i];
                if (giftButton && giftButton.IsActive()) {
                    result += 1;
                }
            }

            return result;
        }
    }

    public void Cleanup()
    {
        if (currentAvatarRequest != null) {
            currentAvatarRequest.Dispose();
            currentAvatarRequest = null;
        }

        SetupAvatar(null);

        for (int i = 0; i < giftButtons.Length; i++) {
            MessageCenterGiftButton giftButton = giftButtons[i];
            if (giftButton) {
                giftButton.Reset();
            }
        }

        onSendGiftClick = null;
        notificationsController = null;
        user = null;
    }

    public void UpdateGiftsRestrictions()
    {
        PrepareGiftButtons(true);
    }

    #region UnityEngine controller flow

    /// <summary>
    /// Paired with OnDisable, so each enable adds exactly one handler per button and re-enabling
    /// does not add a second.
    /// </summary>
    protected void OnEnable()
    {
        for (int i = 0; i < giftButtons.Length; i++) {
            MessageCenterGiftButton giftButton = giftButtons[i];
            if (giftButton) {
                giftButton.onClick += OnGiftButtonClick;
            }
        }
    }

    protected void OnDisable()
    {
        for (int i = 0; i < giftButtons.Length; i++) {
            MessageCenterGiftButton giftButton = giftButtons[i];
            if (giftButton) {
                giftButton.onClick -= OnGiftButtonClick;
            }
        }
    }

    /// <summary>
    /// Drops the references to the controller, user, IDs and gift list before the base teardown.
    /// </summary>
    protected override void OnDestroy()
    {
        notificationsController = null;
        user = null;
        userID = null;
        gameUniqueID = null;
        gifts = null;
        base.OnDestroy();
    }

    #endregion

    #region Gift buttons management

    /// <summary>
    /// Buttons beyond the number of gifts are not touched here and keep their earlier state.
    /// </summary>
    private void PrepareGiftButtons(bool animated)
    {
        int giftButtonIndex = 0;
        for (int i = 0, count = gifts.Count; i < count; i++) {
            GiftData giftInfo = gifts[i];
            GiftUseType giftUseType = giftInfo.useType;

            if (giftButtonIndex >= giftButtons.Length) {
                break;
            }
            MessageCenterGiftButton giftButton = giftButtons[giftButtonIndex++];

            string spriteKey = giftInfo.type.ToString();

            UIAtlas atlas, atlasDisabled;
            string spriteName, spriteNameDisabled;
            spritesDictionary.dictionary.GetAtlasAndSpriteName(spriteKey, out atlas, out spriteName);
            spritesDisabledDictionary.dictionary.GetAtlasAndSpriteName(spriteKey, out atlasDisabled, out spriteNameDisabled);

            // Both flags come from the controller for each gift ID and game ID. This is why
            // UpdateGiftsRestrictions can rerun this method after a send to refresh the buttons.
            bool giftWasSend = notificationsController.GiftWasSend(giftInfo.id, gameUniqueID);
            bool canSendGift = notificationsController.CanSendGiftToUser(giftInfo.id, gameUniqueID);
            giftButton.Setup(giftInfo.id, atlas, spriteName, atlasDisabled, spriteNameDisabled, giftWasSend, canSendGift, giftUseType == GiftUseType.RequestOnly, animated);
        }
    }

    private void OnGiftButtonClick(MessageCenterGiftButton giftButton)
    {
        DataUtils.SafeCall(onSendGiftClick, this, giftButton.giftID);
    }

    #endregion

    #region Details

    private void Reuse()
    {
        Cleanup();
    }

    /// <summary>
    /// A null texture hides the real avatar, clears its texture and shows the default sprite.
    /// </summary>
    private void SetupAvatar(Texture2D avatar)
    {
        bool isAvatarExist = avatar != null;
        if (userAvatar) {
            userAvatar.gameObject.SetActive(isAvatarExist);
            userAvatar.mainTexture = avatar;
        }
        if (defaultAvatar) {
            defaultAvatar.gameObject.SetActive(!isAvatarExist);
        }
    }

    /// <summary>
    /// Disposes any earlier request first, so each row has at most one load pending. If there is no
    /// user, or the request comes back null, the default avatar stays.
    /// </summary>
    private void LoadAvatar()
    {
        if (currentAvatarRequest != null) {
            currentAvatarRequest.Dispose();
            currentAvatarRequest = null;
        }

        if (user == null) {
            return;
        }

        currentAvatarRequest = user.LoadAvatar();
        if (currentAvatarRequest != null) {
            currentAvatarRequest.Wait(OnAvatarLoaded);
        }
    }

    /// <summary>
    /// Clears the request reference because the load has finished; a null texture leaves the
    /// default avatar showing.
    /// </summary>
    private void OnAvatarLoaded(Texture2D texture)
    {
        currentAvatarRequest = null;
        SetupAvatar(texture);
    }

    #endregion
}
