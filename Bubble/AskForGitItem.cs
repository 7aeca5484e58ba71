/*
 * Shows one friend row in the gift-request list: name, level or inactive label, avatar, gift icon
 * and a send button whose state follows two flags. Setup fills it for a user and starts an avatar
 * download. UpdateNotifications alone switches the button, the icon and the sent or limit notices.
 * Button clicks are forwarded through onSendRequest while the row is enabled, and Cleanup drops
 * the avatar request, icon and subscribers.
 */
using System;
using Garravel;
using Quaravel.Localisation;
using UnityEngine;

using Object = UnityEngine.Object;

public class AskForGitItem : PoolElement
{
    public event Action<AskForGitItem> onSendRequest;

    [NotEmptyReference]
    public UIButton sendRequestButton;
    [NotEmptyReference]
    public UISprite icon;
    [NotEmptyReference]
    public GameObject limitReachedNotification;
    [NotEmptyReference]
    public GameObject requestCompletedNotification;
    [NotEmptyReference]
    public GameObject defaultAvatar;
    [NotEmptyReference]
    public UITexture customAvatar;
    [OptionalReference]
    public UILabel userNameLabel;
    [OptionalReference]
    public DynamicFont userNameLabelDynamic;
    [OptionalReference]
    public UILabel descriptionLabel;
    [OptionalReference]
    public UILabel descriptionLabelDynamic;

    private QuaravelHelpers quaravelHelpers;

    private QuaravelAvatarRequest currentAvatarRequest;

    private UIAtlas iconAtlasEnabled;
    private UIAtlas iconAtlasDisabled;
    private string iconSpriteNameEnabled;
    private string iconSpriteNameDisabled;
        
    public QuaravelHelpers.GameUser user { get; private set; }

    /// <summary>
    /// When the row is given a different user, the pending avatar request is disposed and the
    /// default avatar is shown, so the previous user's picture never appears. For the same user, a
    /// running request is kept.
    /// </summary>
    public void Setup(
        UIAtlas iconAtlasEnabled, string iconSpriteNameEnabled,
        UIAtlas iconAtlasDisabled, string iconSpriteNameDisabled,
        QuaravelHelpers.GameUser user, bool limitReached, bool requestCompleted)
    {
        if (this.user != user)
        {
            if (currentAvatarRequest != null)
            {
                currentAvatarRequest.Dispose();
                currentAvatarRequest = null;
            }

            SetupAvatar(null);
        }

        this.iconAtlasEnabled = iconAtlasEnabled;
        this.iconAtlasDisabled = iconAtlasDisabled;
        this.iconSpriteNameEnabled = iconSpriteNameEnabled;
        this.iconSpriteNameDisabled = iconSpriteNameDisabled;

        this.user = user;
        quaravelHelpers = ApplicationManager.instance.quaravelHelpers;

        // Starts a download only when none is pending. Labels and notices are filled afterwards.
        LoadAvatar();

        if (userNameLabel)
        {
            userNameLabel.text = user.name;
        }

        if (userNameLabelDynamic)
        {
            userNameLabelDynamic.TextToRender = user.name;
        }

        if (descriptionLabel)
        {
            if (user.activePlayer)
            {
                descriptionLabel.SetLocalizationKey("ask_for_gift.level", user.level);
            }
            else
            {
                descriptionLabel.SetLocalizationKey("ask_for_gift.inactive_player");
            }
        }

        if (descriptionLabelDynamic)
        {
            if (user.activePlayer)
            {
                descriptionLabelDynamic.SetLocalizationKey("ask_for_gift.level", user.level);
            }
            else
            {
                descriptionLabelDynamic.SetLocalizationKey("ask_for_gift.inactive_player");
            }
        }

        UpdateNotifications(limitReached, requestCompleted);
    }

    /// <summary>
    /// The button is enabled only when neither flag is set. A completed request takes precedence:
    /// with both flags true, the enabled icon and the sent notice show, and the limit notice stays
    /// hidden.
    /// </summary>
    public void UpdateNotifications(bool limitReached, bool requestCompleted)
    {
        var sendRequestAvailable = !(limitReached || requestCompleted);

        if (sendRequestButton)
        {
            sendRequestButton.isEnabled = sendRequestAvailable;    
        }
        
        if (icon)
        {
            var limitReachedIcon = (limitReached && !requestCompleted);
            icon.atlas = limitReachedIcon ? iconAtlasDisabled : iconAtlasEnabled;
            icon.spriteName = limitReachedIcon ? iconSpriteNameDisabled : iconSpriteNameEnabled;
            icon.MakePixelPerfect();
        }

        if (requestCompletedNotification)
        {
            requestCompletedNotification.SetActive(requestCompleted);
        }

        if (limitReachedNotification)
        {
            limitReachedNotification.SetActive(limitReached && !requestCompleted);
        }
    }

    /// <summary>
    /// Disposes any pending download, clears the icon and avatar, and removes every onSendRequest
    /// subscriber, leaving the row with no state from its last user.
    /// </summary>
    public void Cleanup()
    {
        if (currentAvatarRequest != null)
        {
            currentAvatarRequest.Dispose();
            currentAvatarRequest = null;
        }

        icon.atlas = null;
        icon.spriteName = null;

        SetupAvatar(null);

        onSendRequest = null;
    }

    protected override void OnDestroy()
    {
        quaravelHelpers = null;

        Cleanup();
    }

    protected void OnEnable()
    {
        if (sendRequestButton)
        {
            EventDelegate.Add(sendRequestButton.onClick, OnSendRequestClick);
        }
    }

    protected void OnDisable()
    {
        if (sendRequestButton)
        {
            EventDelegate.Remove(sendRequestButton.onClick, OnSendRequestClick);
        }
    }

    private void OnSendRequestClick()
    {
        if (onSendRequest != null)
        {
            onSendRequest(this);
        }
    }

    /// <summary>
    /// The request is tied to user.userID. Its completion callback clears currentAvatarRequest so
    /// that a later Setup can start a new download.
    /// </summary>
    private void LoadAvatar()
    {
        if (currentAvatarRequest != null)
        {
            return;
        }

        if (quaravelHelpers != null && user != null)
        {
            currentAvatarRequest = new QuaravelAvatarRequest(OnAvatarLoaded, true);
            quaravelHelpers.GetAvatar(user.userID).Wait(currentAvatarRequest.Complete);
        }
    }

    private void OnAvatarLoaded(Quaravel.TextureContainer textureContainer)
    {
        currentAvatarRequest = null;
        // A null container or texture falls back to the default avatar.
        SetupAvatar(textureContainer != null ? textureContainer.Texture : null);
    }

    /// <summary>
    /// Shows either the default avatar or the custom texture, never both.
    /// </summary>
    private void SetupAvatar(Texture2D avatar)
    {
        var hasAvatar = (avatar != null);

        if (defaultAvatar)
        {
            defaultAvatar.SetActive(!hasAvatar);
        }
        
        if (customAvatar)
        {
            customAvatar.gameObject.SetActive(hasAvatar);
            customAvatar.mainTexture = avatar;
        }
    }
}
