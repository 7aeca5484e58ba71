/*
 * Runs the main menu's connect and play buttons. On enable it subscribes to authorization-change
 * events from the Quaravel helper and the Facebook service, hooks click handlers onto the buttons,
 * and fills the reward labels from game data. It then calls RefreshConnect, which runs again on
 * every authorization change and rebuilds the connected and not-connected view from
 * ApplicationManager.instance. Clicks only dispatch named flow events, except a Quaravel click
 * while already authorized, which opens the client. OnDisable removes the subscriptions and
 * handlers, and OnDestroy broadcasts onDestroyEvent.
 */
using UnityEngine;
using Garravel;
using Garravel.Social;

namespace GameMap
{
    public sealed class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Event id resolved once from its name when the class is first used, and dispatched from
        /// OnDestroy.
        /// </summary>
        public static readonly uint onDestroyEvent = EvInt.Get("MainMenu:OnDestroy");
        /// <summary>
        /// Many of these fields are null-checked before use, but the six GameObjects that
        /// RefreshConnect toggles at its end are used without a check, so they must be assigned.
        /// </summary>
        [NotEmptyReference]
        public GameObject        buttonConnectQuaravel;
        [NotEmptyReference]
        public GameObject        buttonConnectFacebook;
        [NotEmptyReference]
        public GameObject        buttonConnectQuaravel_connected_content;
        [NotEmptyReference]
        public GameObject        buttonConnectFacebook_connected_content;
        [NotEmptyReference]
        public GameObject        buttonConnectQuaravel_notConnectedContent;
        [NotEmptyReference]
        public GameObject        buttonConnectFacebook_notConnectedContent;
        [NotEmptyReference]
        public GameObject        buttonPlay;
        [NotEmptyReference]
        public GameObject        rewardQuaravelContainer;
        [NotEmptyReference]
        public UILabel           rewardQuaravelValue;
        [NotEmptyReference]
        public UILabel           rewardQuaravelLabel;
        [NotEmptyReference]
        public GameObject        rewardFacebookContainer;
        [NotEmptyReference]
        public UILabel           rewardFacebookValue;
        [NotEmptyReference]
        public UILabel           labelConnectQuaravel;
        [NotEmptyReference]
        public UILabel           labelConnectFacebook;
        [NotEmptyReference]
        public UILabel           labelPlay;

        [NotEmptyReference]
        public GameObject        smartPoolPrefab;


        /// <summary>
        /// Reads both authorization states once, so every widget in one refresh agrees even if a
        /// state changes during the call.
        /// </summary>
        private void RefreshConnect()
        {
            var isQuaravelConnected = IsQuaravelConnected;
            var isFacebookConnected = IsFacebookConnected;
            var fbButton = GetButton(buttonConnectFacebook);

            // Only the Facebook button is disabled once connected; the Quaravel button stays
            // clickable because a click while connected opens the client.
            if(fbButton)
            {
                fbButton.isEnabled = !isFacebookConnected;
            }

            // Reward offers are visible only while the matching service is not connected.
            if(rewardQuaravelContainer) rewardQuaravelContainer.SetActive(!isQuaravelConnected);
            if(rewardFacebookContainer) rewardFacebookContainer.SetActive(!isFacebookConnected);

            if(labelConnectQuaravel!=null)
                labelConnectQuaravel.SetLocalizationKey(isQuaravelConnected ? "menu.quaravel.connected" : "menu.quaravel.connect");
            if(labelConnectFacebook!=null)
                labelConnectFacebook.SetLocalizationKey(isFacebookConnected ? "menu.facebook.connected" : "menu.facebook.connect");

            // The play label uses its connected text if either service is authorized.
            if(labelPlay!=null)
                labelPlay.SetLocalizationKey(isQuaravelConnected || isFacebookConnected ? "menu.play.connected" : "menu.play.connect");

            // Both buttons are forced active, then exactly one of the connected or not-connected
            // content objects is shown under each button.
            buttonConnectQuaravel.SetActive(true);
            buttonConnectFacebook.SetActive(true);
            buttonConnectQuaravel_connected_content.SetActive(isQuaravelConnected);
            buttonConnectQuaravel_notConnectedContent.SetActive(!isQuaravelConnected);
            buttonConnectFacebook_connected_content.SetActive(isFacebookConnected);
            buttonConnectFacebook_notConnectedContent.SetActive(!isFacebookConnected);
        }

        /// <summary>
        /// Unlike OnDisable, nothing here is null-checked, so ApplicationManager, its data library
        /// and both services must exist whenever the menu is enabled.
        /// </summary>
        private void OnEnable()
        {
            ApplicationManager am = ApplicationManager.instance;
            DataLibrary dl = am.dataLibrary;
            GameData gd = dl.gameData;
            QuaravelHelpers quaravelHelpers = am.quaravelHelpers;
            FacebookService facebookService = am.facebookService;

            // Paired with the removals in OnDisable, so repeated enable and disable cycles never
            // register a handler twice.
            quaravelHelpers.onQuaravelAuthorizationChange += OnQuaravelAuthChange;
            facebookService.onAuthorizationChange += OnFacebookAuthChange;

            UIButton quaravelButton = GetButton(buttonConnectQuaravel);
            if(quaravelButton!=null) EventDelegate.Add(quaravelButton.onClick, OnQuaravelConnectClick);

            UIButton facebookButton = GetButton(buttonConnectFacebook);
            if(facebookButton!=null) EventDelegate.Add(facebookButton.onClick, OnFacebookConnectClick);

            UIButton playButton = GetButton(buttonPlay);
            if(playButton) EventDelegate.Add(playButton.onClick, OnPlayClick);

            // Update rewards
            if(rewardQuaravelValue!=null) rewardQuaravelValue.SetLocalizationKey("menu.quaravel.reward.value", gd.ExtraLivesForQuaravelConnect);
            // The extra-lives and extra-gold amounts from game data are passed as arguments to the
            // localized texts.
            if(rewardQuaravelLabel!=null) rewardQuaravelLabel.SetLocalizationKey("menu.quaravel.reward", gd.ExtraLivesForQuaravelConnect);
            if(rewardFacebookValue!=null) rewardFacebookValue.SetLocalizationKey("menu.facebook.reward", gd.ExtraGoldForFacebookConnect);

            // Runs after subscribing, so the view starts from the current state and any later
            // change refreshes it.
            RefreshConnect();

            // A SmartPool is created from the prefab only if none exists, and the creation is
            // deferred through a zero-delay call.
            if(SmartPool.instance==null)
            {
                // The prefab is copied to a local so the lambda keeps the reference taken here;
                // the Unity null check then skips creation if the prefab has been destroyed before
                // the call runs.
                GameObject prefab = smartPoolPrefab;
                Garravel.Delayed.Call(0f, () =>
                {
                    if(prefab)
                    {
                        GameObject go = (GameObject)Instantiate(prefab);
                        // Unity gives clones a "(Clone)" suffix; renaming to the prefab name
                        // removes it.
                        go.name = prefab.name;
                    }
                }, null);
            }
        }

        /// <summary>
        /// Each lookup is checked here because ApplicationManager or its services may already be
        /// gone when the menu is disabled.
        /// </summary>
        private void OnDisable()
        {
            ApplicationManager am = ApplicationManager.instance;
            if(am)
            {
                var quaravelHelpers = am.quaravelHelpers;
                if(quaravelHelpers != null)
                {
                    quaravelHelpers.onQuaravelAuthorizationChange -= OnQuaravelAuthChange;
                }
                var facebookService = am.facebookService;
                if(facebookService != null)
                {
                    facebookService.onAuthorizationChange -= OnFacebookAuthChange;
                }
            }

            UIButton quaravelButton = GetButton(buttonConnectQuaravel);
            if(quaravelButton!=null) EventDelegate.Remove(quaravelButton.onClick, OnQuaravelConnectClick);

            UIButton facebookButton = GetButton(buttonConnectFacebook);
            if(facebookButton!=null) EventDelegate.Remove(facebookButton.onClick, OnFacebookConnectClick);

            UIButton playButton = GetButton(buttonPlay);
            if(playButton) EventDelegate.Remove(playButton.onClick, OnPlayClick);
        }

        private void OnDestroy()
        {
            EvInt.Dispatch(onDestroyEvent);
        }

        /// <summary>
        /// Without authorization the click starts the connect flow; with authorization it opens the
        /// Quaravel client.
        /// </summary>
        private void OnQuaravelConnectClick()
        {
            if(!IsQuaravelConnected)
            {
                Evt.Dispatch("flowEventMainMenuConnectClick");
            }
            else
            {
                OpenQuaravelClient();
            }
        }

        private void OnPlayClick()
        {
            Evt.Dispatch("flowEventMainMenuPlayClick");
        }
        
        /// <summary>
        /// Dispatches on every click; RefreshConnect disables this button once Facebook is
        /// connected.
        /// </summary>
        private void OnFacebookConnectClick()
        {
            Evt.Dispatch("flowEventMainMenuConnectFBClick");
        }
        
        /// <summary>
        /// The change type is ignored; any change triggers a full refresh.
        /// </summary>
        private void OnQuaravelAuthChange(QuaravelHelpers.AuthorizationChangeType changeType)
        {
            RefreshConnect();
        }
        
        private void OnFacebookAuthChange()
        {
            RefreshConnect();
        }
        
        /// <summary>
        /// Returns null for a null object or for an object that has no UIButton.
        /// </summary>
        private UIButton GetButton(GameObject obj)
        {
            return obj==null ? null : obj.GetComponent<UIButton>();
        }

        /// <summary>
        /// False whenever ApplicationManager or its Quaravel helper is missing, so callers need no
        /// null checks.
        /// </summary>
        private bool IsQuaravelConnected
        {
            get
            {
                ApplicationManager am = ApplicationManager.instance;
                return am!=null && am.quaravelHelpers!=null ? am.quaravelHelpers.IsAuthorized : false;
            }
        }

        private bool IsFacebookConnected
        {
            get
            {
                ApplicationManager am = ApplicationManager.instance;
                return am!=null && am.facebookService!=null ? am.facebookService.isUserAuthorized : false;
            }
        }

        private void OpenQuaravelClient()
        {
            ApplicationManager.instance.quaravelHelpers.OpenQuaravelClient();
        }


    }

}
