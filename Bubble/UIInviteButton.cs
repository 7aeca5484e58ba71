/*
 * Shows a Facebook invite button that can be used only while the user is authorized, together with
 * the invite reward and whether it is still to be earned. Awake caches the data library and the
 * Facebook service. OnEnable subscribes to authorization and reward changes and to the button
 * click, then draws the state, and OnDisable removes those subscriptions. A click asks the service
 * to invite friends, passing the configured invite source and the popup set through
 * SetParentPopup.
 */
using UnityEngine;

using Garravel;
using Garravel.Social;

/// <summary>
/// UIInviteButton is used to prompt the user to invite friends via Facebook.
/// </summary>
public sealed class UIInviteButton : MonoBehaviour
{
    [NotEmptyReference]
    public GameObject fbInviteContainer;
    [NotEmptyReference]
    public UIButton fbInviteButton;
    [NotEmptyReference]
    public GameObject fbInviteRewardContainer;
    [NotEmptyReference]
    public UILabel fbInviteRewardValue;

    /// <summary>
    /// Passed on to InviteFriends with each click.
    /// </summary>
    public DeltaDNAMetricsParameters.InviteSource inviteSource;

    private DataLibrary dataLibrary;
    private FacebookService facebookService;
    private Popup parentPopup;

    public void SetParentPopup(Popup value)
    {
        parentPopup = value;
    }

    private void Awake()
    {
        var app = ApplicationManager.instance;
        dataLibrary = app.dataLibrary;
        facebookService = app.facebookService;
    }

    private void OnDestroy()
    {
        dataLibrary = null;
        facebookService = null;
        parentPopup = null;
    }

    // Handle state transitions
    void OnEnable()
    {
        if (facebookService != null)
        {
            facebookService.onAuthorizationChange += UpdateInviteButtonStateAnimated;
            facebookService.onAssignedRewardChange += UpdateInviteButtonStateAnimated;
        }

        if (fbInviteButton)
        {
            EventDelegate.Add(fbInviteButton.onClick, OnFBInviteClick);
        }

        // The enable path passes false, which takes the fading branch below.
        UpdateInviteButtonState(false);
    }

    void OnDisable()
    {
        if (facebookService != null)
        {
            facebookService.onAuthorizationChange -= UpdateInviteButtonStateAnimated;
            facebookService.onAssignedRewardChange -= UpdateInviteButtonStateAnimated;
        }

        if (fbInviteButton)
        {
            EventDelegate.Remove(fbInviteButton.onClick, OnFBInviteClick);
        }
    }

    // Handle invitation
    void OnFBInviteClick()
    {
        if (facebookService != null)
        {
            facebookService.InviteFriends(inviteSource, parentPopup);
        }
    }

    void UpdateInviteButtonStateAnimated()
    {
        UpdateInviteButtonState(true);
    }

    void UpdateInviteButtonState(bool anim)
    {
        // Get settings from game data
        int inviteReward = 0;

        if (dataLibrary != null)
        {
            var gameData = dataLibrary.gameData;
            inviteReward = gameData.ExtraGoldForFacebookInvite;
        }

        bool authorized = false;
        bool rewardAssigned = false;

        if (facebookService != null)
        {
            authorized = facebookService.isUserAuthorized;
            rewardAssigned = facebookService.IsAwardForInviteAssigned;
        }

        // The reward hint is shown until the service reports the invite reward as assigned,
        // whether or not the user is authorized.
        bool showReward = !rewardAssigned;

        GameObject cont = fbInviteContainer;

        if (cont)
        {
            cont.DisableUITweens(true);

            // With anim true, which the service events pass, the container is toggled at once;
            // with false, from the enable path, it fades in or out over 0.2 seconds.
            if (anim)
            {
                cont.SetActive(authorized);
            }
            else
            {
                if (authorized)
                {
                    cont.SetActive(true);
                    TweenAlpha.Begin(cont, 0.2f, 1.0f);
                }
                else
                {
                    // TurnOffContainer runs when the fade-out tween finishes, so the container is
                    // deactivated only after its alpha reaches zero.
                    TweenAlpha tw = TweenAlpha.Begin(cont, 0.2f, 0.0f);
                    EventDelegate.Add(tw.onFinished, TurnOffContainer);
                }
            }
        }

        if (fbInviteButton)
        {
            // The button can be clicked only while the user is authorized.
            fbInviteButton.isEnabled = authorized;
        }
        if (fbInviteRewardContainer)
        {
            fbInviteRewardContainer.SetActive(showReward);
        }
        if (fbInviteRewardValue)
        {
            // The label is updated even while the reward container is hidden; the value is 0 when
            // there is no data library.
            fbInviteRewardValue.SetLocalizationKey("facebook.invite_reward.value", inviteReward);
        }
    }

    /// <summary>
    /// Called when the fade-out finishes, so the container is checked again, since it may have been
    /// destroyed by then.
    /// </summary>
    void TurnOffContainer()
    {
        GameObject cont = fbInviteContainer;

        if (cont)
        {
            cont.SetActive(false);
        }
    }
}
