/*
 * Shows connect buttons and reward hints for two social logins, Quaravel and Facebook, and keeps
 * them in step with each service's authorization state. OnEnable looks up both services from the
 * application manager and subscribes to their authorization events and to the button clicks. It
 * also fills in the reward labels and calls RefreshConnect. OnDisable removes the same
 * subscriptions. RefreshConnect hides whatever is already connected and, when all anchors are set,
 * re-positions the remaining button or hides restContent. Clicks are ignored unless a parent popup
 * is set and fully shown.
 */
using UnityEngine;
using Garravel;
using Garravel.Social;

public class UIConnectButtons : MonoBehaviour
{
    /// <summary>
    /// Turning a service off makes it count as connected, which hides its button and reward.
    /// </summary>
    public bool quaravelEnabled = true;
    public bool facebookEnabled = true;
    [NotEmptyReference]
    public GameObject buttonConnectQuaravel;
    [NotEmptyReference]
    public GameObject buttonConnectFacebook;
    [NotEmptyReference]
    public UILabel rewardQuaravelValue;
    [NotEmptyReference]
    public UILabel rewardFacebookValue;
    [NotEmptyReference]
    public GameObject rewardQuaravelContainer;
    [NotEmptyReference]
    public GameObject rewardFacebookContainer;
    [NotEmptyReference]
    public UILabel labelConnectQuaravel;
    [NotEmptyReference]
    public UILabel labelConnectFacebook;
    /// <summary>
    /// Anchors used to lay out the buttons; the layout step runs only when all three anchors and
    /// restContent are assigned.
    /// </summary>
    [OptionalReference]
    public Transform anchorLeft;
    [OptionalReference]
    public Transform anchorRight;
    [OptionalReference]
    public Transform anchorCenter;
    [OptionalReference]
    public GameObject restContent;
    /// <summary>
    /// When set, Start looks up the nearest Popup among the parents, but only if none was assigned
    /// already.
    /// </summary>
    public bool autoasignParentPopup = false;

    private FacebookService facebook;
    private QuaravelHelpers quaravelHelpers; 
    
    /// <summary>
    /// Click handling depends on this: with no parent popup every click is ignored.
    /// </summary>
    private Popup parent;

    private void Start()
    {
        if (autoasignParentPopup && parent == null)
        {
            parent = NGUITools.FindInParents<Popup>(gameObject);
        }
    }

    void OnEnable()
    {
        RegisterButtons();
    }

    void OnDisable()
    {
        UnregisterButtons();
    }

    private void OnDestroy()
    {
        Clean();
    }

    private void SetParentPopup(Popup parent)
    {
        this.parent = parent;
    }

    void Clean()
    {
        quaravelHelpers = null;
        facebook = null;
        parent = null;
    }

    void RegisterButtons()
    {
        ApplicationManager app = ApplicationManager.instance;
        // The services are read again on each enable, and UnregisterButtons detaches from these
        // stored instances.
        facebook = app.facebookService;
        quaravelHelpers = app.quaravelHelpers;

        DataLibrary dataLibrary = app.dataLibrary;
        GameData gameData = dataLibrary.gameData;

        if (quaravelHelpers != null)
        {
            quaravelHelpers.onQuaravelAuthorizationChange += OnQuaravelAuthChange;
        }
		// Unlike quaravelHelpers, facebookService is not null-checked here.
		facebook.onAuthorizationChange += OnFacebookAuthChange;

        // Register button click events
        UIButton btn = GetButton(buttonConnectQuaravel);
		if (btn != null)
		{
			// UnregisterButtons removes the handler by passing a new callback for the same method,
			// so each enable adds one handler and each disable removes it.
			EventDelegate.Add(btn.onClick, new EventDelegate.Callback(OnQuaravelConnectClick));
		}
		btn = GetButton(buttonConnectFacebook);
		if (btn != null)
		{
			EventDelegate.Add(btn.onClick, new EventDelegate.Callback(OnFacebookConnectClick));
		}

        if (rewardQuaravelValue != null)
        {
            // The reward amount from game data is passed along with the localization key.
            rewardQuaravelValue.SetLocalizationKey("menu.quaravel.connect_reward", gameData.ExtraLivesForQuaravelConnect);
        }
        if (rewardFacebookValue != null)
        {
            rewardFacebookValue.SetLocalizationKey("menu.facebook.connect_reward", gameData.ExtraGoldForFacebookConnect);
        }
        RefreshConnect();
    }

    void UnregisterButtons()
    {
        var app = ApplicationManager.instance;
        // Service handlers are detached only while the application manager still exists; button
        // click handlers are removed regardless.
        if (app)
        {
            if (quaravelHelpers != null)
            {
                quaravelHelpers.onQuaravelAuthorizationChange -= OnQuaravelAuthChange;
            }
			if (facebook != null)
			{
				facebook.onAuthorizationChange -= OnFacebookAuthChange;
			}
        }

        // Unregister button click events
        UIButton btn = GetButton(buttonConnectQuaravel);
		if (btn != null)
		{
			EventDelegate.Remove(btn.onClick, new EventDelegate.Callback(OnQuaravelConnectClick));
		}
		btn = GetButton(buttonConnectFacebook);
		if (btn != null)
		{
			EventDelegate.Remove(btn.onClick, new EventDelegate.Callback(OnFacebookConnectClick));
		}
    }

    void RefreshConnect()
    {
        bool isConnectedQuaravel = IsQuaravelConnected;
        bool isConnectedFacebook = IsFacebookConnected;

        UIButton btnFB = GetButton(buttonConnectFacebook);
        if (btnFB)
        {
            // The Facebook button is disabled as well as hidden once connected; the Quaravel
            // button is only hidden.
            btnFB.isEnabled = !isConnectedFacebook;
        }

        if (rewardQuaravelContainer)
        {
            rewardQuaravelContainer.SetActive(!isConnectedQuaravel);
        }
        if (rewardFacebookContainer)
        {
            rewardFacebookContainer.SetActive(!isConnectedFacebook);
        }

        // Labels
        if (labelConnectQuaravel != null)
        {
            labelConnectQuaravel.SetLocalizationKey(isConnectedQuaravel ? "menu.quaravel.connected" : "menu.quaravel.connect");
        }
        if (labelConnectFacebook != null)
        {
            labelConnectFacebook.SetLocalizationKey(isConnectedFacebook ? "menu.facebook.connected" : "menu.facebook.connect");
        }

        if (buttonConnectQuaravel != null)
        {
            buttonConnectQuaravel.SetActive(!isConnectedQuaravel);
        }
        if (buttonConnectFacebook != null)
        {
            buttonConnectFacebook.SetActive(!isConnectedFacebook);
        }

        // If exactly one service is connected, the other button moves to the centre anchor; if
        // both are connected, restContent is hidden; if neither is, Quaravel goes left and
        // Facebook right.
        if (anchorCenter && anchorLeft && anchorRight && restContent)
        {
            if (isConnectedQuaravel && !isConnectedFacebook)
            {
                restContent.SetActive(true);
                buttonConnectFacebook.transform.position = anchorCenter.position;
            }
            else if (!isConnectedQuaravel && isConnectedFacebook)
            {
                restContent.SetActive(true);
                buttonConnectQuaravel.transform.position = anchorCenter.position;
            }
            else if (isConnectedQuaravel && isConnectedFacebook)
            {
                restContent.SetActive(false);
            }
            else
            {
                restContent.SetActive(true);
                buttonConnectFacebook.transform.position = anchorRight.position;
                buttonConnectQuaravel.transform.position = anchorLeft.position;
            }
        }
    }

    void OnQuaravelConnectClick()
    {
        if (IgnoreInput)
        {
            return;
        }

        // A connected user opens the client instead; with quaravelEnabled off the property returns
        // true, so this branch is taken.
        if (!IsQuaravelConnected)
        {
            quaravelHelpers.Authorize(null, parent);
        }
        else
        {
            OpenQuaravelClient();
        }
    }

	void OnFacebookConnectClick()
	{
        if (IgnoreInput)
        {
            return;
        }

		// Unlike the Quaravel click, this always requests authorization.
		facebook.Authorize(null, parent);
	}

    void OnQuaravelAuthChange(QuaravelHelpers.AuthorizationChangeType changeType)
    {
        // The change type is ignored; every change redraws the whole state.
        RefreshConnect();
    }

	void OnFacebookAuthChange()
	{
		RefreshConnect();
	}

    bool IsQuaravelConnected
    {
        get
        {
            if (!quaravelEnabled) // Service disabled. Release mode? Dead platform? Passed empty QuaravelHelpers instance? Anyway, ignore and pass as it's connected.
            {
                return true;
            }

            var app = ApplicationManager.instance;
            // Reads the application manager directly rather than the cached field, so it also
            // works before RegisterButtons and after Clean.
            return app != null && app.quaravelHelpers != null && app.quaravelHelpers.IsAuthorized;
        }
    }

    bool IsFacebookConnected
    {
        get
        {
            if (!facebookEnabled) // Service disabled. Release mode? Dead platform? Passed empty FBHelper instance? Anyway, ignore and pass as it's connected.
            {
                return true;
            }

            var app = ApplicationManager.instance;
            return app != null && app.facebookService != null && app.facebookService.isUserAuthorized;
        }
    }

	void OpenQuaravelClient()
	{
		ApplicationManager.instance.quaravelHelpers.OpenQuaravelClient();
	}

    private UIButton GetButton(GameObject obj)
    {
        if (obj == null)
        {
            return null;
        }
        return obj.GetComponent<UIButton>();
    }

    /// <summary>
    /// True when there is no parent popup or the popup is in any state other than Showed.
    /// </summary>
    private bool IgnoreInput { get { return parent == null || parent.popupState != PopupState.Showed; } }
}
