/*
 * Builds and owns one client session. It reads a client id, key and URL suffix from a JSON
 * resource, then creates the HTTP remote, the backends, the feature managers and the analytics
 * event trackers, which all share one MarketingEventDispatcher. The session's sign-in state is a
 * cached AccessToken that is written to a PersistentStore named after the client id and pushed
 * into the Backend. Authorize runs the platform authorization service under an optional timer,
 * while Deauthorize and DiscardAccessToken wipe the token, its stored keys and the local user.
 * SwitchUserData swaps the per-user storage and starts syncs according to the Options flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Quaravel.Marketing;
using Quaravel.JSON;
using UnityEngine;
using Quaravel;
using Quaravel.Groups;
using Quaravel.GameEvents;

namespace Quaravel
{
    public class Connect
    {
        /// <summary>
        /// Host passed in by the parameterless constructor.
        /// </summary>
        public static readonly HostConfiguration DefaultHost = HostConfiguration.ProductionHost;

        /// <summary>
        /// Nullable so that SDKVersion builds the version once, on its first read, and returns the
        /// cached value after that.
        /// </summary>
        private static VersionNumber? _sdkVersion = null;

        /// <summary>
        /// Keys inside _globalStore. That store is named after the client id, so the same key names
        /// stay apart for different client ids.
        /// </summary>
        private const string AccessTokenStorageKey = "AccessToken";
        private const string UserIdStorageKey = "AuthedUserId";

        /// <summary>
        /// Set by LoadSoldeNoSettings. It falls back to "TestClient" when the settings resource is
        /// missing or does not parse as JSON.
        /// </summary>
        private string _clientId;
        /// <summary>
        /// Read from the "ApplicationKey" setting and used only by Remote, when
        /// Options.MessageAuthentication is set.
        /// </summary>
        private string _secretKey;
        /// <summary>
        /// Read from the "UrlSchemeSuffix" setting and passed to ChatManager and
        /// IPhoneAuthorization.
        /// </summary>
        private string _urlSuffix;
        private Options _options;
        /// <summary>
        /// Created lazily by the Backend getter and reset to null by Clear, so a re-initialized
        /// instance builds a backend for the new host.
        /// </summary>
        private IBackend _backend;
        private IPaymentBackend _paymentBackend;
        /// <summary>
        /// Created lazily by the Remote getter. The remote, user, group, game-events and payment
        /// backends all share this one instance.
        /// </summary>
        private IRemote _remote;
        /// <summary>
        /// Filled by Initialize with either the injected backend or a RemoteUserBackend.
        /// </summary>
        private IUserBackend _userBackend = null;
        private IGroupBackend _groupBackend = null;
        private IGameEventsBackend _gameEventsBackend = null;

        private AchievementsManager _achievements;
        private LeaderboardManager _leaderboards;
        private GroupManager _groupManager;
        private UserManager _userManager;
        private PaymentManager _paymentManager;
        private IAuthorizationService _authorization;
        private ChatManager _chatManager;
        private GameEventsManager _gameEventsManager;

        /// <summary>
        /// May be injected through Initialize. Otherwise SimpleSignupUpgradeService creates it
        /// lazily, per platform.
        /// </summary>
        private ISimpleSignupUpgrade _simpleSignupUpgrade;

        /// <summary>
        /// Set to EmptyToken by Clear and DiscardAccessToken, and replaced through
        /// UpdateAccessToken, which also persists it.
        /// </summary>
        private AccessToken _cachedAccessToken;
        /// <summary>
        /// Opened by Initialize under the name "SoldeNo." followed by the client id.
        /// UpdateAccessToken, DiscardAccessToken and RestoreSavedAccessToken need it to be
        /// non-null.
        /// </summary>
        private PersistentStore _globalStore;

        /// <summary>
        /// Either injected or a DeltaDNAAnalytics. Every event tracker below is built from the
        /// current value.
        /// </summary>
        private Analytics _analytics = null;
        private AppsFlyerTracking _appsFlyerTracking = null;
        /// <summary>
        /// The one dispatcher handed to the managers and the event trackers. It carries
        /// authorization success, failure, cancellation and token-expiry events.
        /// </summary>
        private MarketingEventDispatcher _marketingEventDispatcher;
        private ApplicationAnalyticsEvents _applicationAnalyticsEvents;
        private AuthorizationAnalyticsEvents _authorizationAnalyticsEvents;
        private AchievementsAnalyticsEvents _achievementsAnalyticsEvents;
        private LeaderboardAnalyticsEvents _leaderboardAnalyticsEvents;
        private PaymentsAnalyticsEvents _paymentsAnalyticsEvents;
        private SimpleSignupAnalyticsEvents _simpleSignupAnalyticsEvents;
        private UserAnalyticsEvents _userAnalyticsEvents;

        /// <summary>
        /// Replaced by SwitchUserData only when Options.PerUserDataStore is set.
        /// </summary>
        private PersistentUserData _userData;
        /// <summary>
        /// Non-null while an authorization attempt is pending. Repeat Authorize calls return this
        /// same object instead of starting a second attempt.
        /// </summary>
        private Async<AuthorizationResult> _authAsync;

        /// <summary>
        /// Set true when the timeout timer is armed and false once FinishAuthorization runs, so a
        /// timer that fires late does nothing.
        /// </summary>
        private bool _authCanTimeOut;
        /// <summary>
        /// Set when the timer fires first. It makes a later FinishAuthorization call ignore the
        /// service's result.
        /// </summary>
        private bool _authTimedOut;

        /// <summary>
        /// Turns on the extra Debug.Log output in authorization and SwitchUserData.
        /// </summary>
        public static bool EnableDebugLogging = false;

        /// <summary>
        /// Bit flags: combine them with | and test them with &amp;. For example, NoSavedCredentials
        /// | ManualSync equals 17.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,

            /// <summary>
            /// When set, Initialize discards any token instead of restoring one, so every launch
            /// starts signed out.
            /// </summary>
            NoSavedCredentials = 1<<0,

            /// <summary>
            /// This class does not test this flag itself. It only reaches the achievement and
            /// leaderboard managers through the options value.
            /// </summary>
            NoSavedData = 1<<1,

            /// <summary>
            /// When set, the Remote getter enables message authentication with _secretKey.
            /// </summary>
            MessageAuthentication = 1<<2,

            /// <summary>
            /// When set, SwitchUserData gives each user identifier its own PersistentUserData.
            /// </summary>
            PerUserDataStore = 1<<3,

            /// <summary>
            /// When set, SwitchUserData does not start the leaderboard and achievement syncs.
            /// </summary>
            ManualSync = 1<<4,

            /// <summary>
            /// Equal to MessageAuthentication alone, which has the value 4.
            /// </summary>
            Default = MessageAuthentication
        }

        /// <summary>
        /// Uses the same flags as Options.Default, with default analytics and the remote backends.
        /// </summary>
        public Connect() : this(DefaultHost, Connect.Options.MessageAuthentication)
        {

        }

        /// <summary>
        /// This field initializer runs before any constructor body. Initialize then overwrites it
        /// with the host it is given.
        /// </summary>
        private HostConfiguration _backendApiHost = HostConfiguration.ProductionHost;

        /// <summary>
        /// Logs the SDK version, then runs Initialize with the default analytics and the remote
        /// backends.
        /// </summary>
        public Connect(HostConfiguration host, Options options)
        {
            UnityEngine.Debug.Log("Connect SDK Version: " + SDKVersion.ToString());

            Initialize(host, options);
        }

        /// <summary>
        /// Lets callers inject analytics and backends. Each null argument makes Initialize build
        /// the default implementation.
        /// </summary>
        internal Connect(HostConfiguration pHost, Options pOptions, Analytics pAnalytics, IUserBackend pUserBackend = null, ISimpleSignupUpgrade pSimpleSignupUpgrade = null, IGroupBackend pGroupBackend = null, IGameEventsBackend pGameEventsBackend = null)
        {
            UnityEngine.Debug.Log("Connect SDK Version: " + SDKVersion.ToString());

            Initialize(pHost, pOptions, pAnalytics, pUserBackend, pSimpleSignupUpgrade, pGroupBackend, pGameEventsBackend);
        }

        /// <summary>
        /// Shared by GameBundleVersion, BundleIdentifier and ProductName. Whichever of them is read
        /// first creates it.
        /// </summary>
        private static ProjectMetaData _projectMetaData = null;

        public static string GameBundleVersion
        {
            get
            {
                if (_projectMetaData == null)
                    _projectMetaData = new ProjectMetaData();

                return _projectMetaData.BundleVersion;
            }
        }

        public static string BundleIdentifier
        {
            get
            {
                if (_projectMetaData == null)
                    _projectMetaData = new ProjectMetaData();

                return _projectMetaData.BundleIdentifier;
            }
        }

        public static string ProductName
        {
            get
            {
                if (_projectMetaData == null)
                    _projectMetaData = new ProjectMetaData();

                return _projectMetaData.ProductName;
            }
        }

        /// <summary>
        /// Built from AssemblyVersionInfo's major, minor and revision numbers on the first read,
        /// then cached in _sdkVersion.
        /// </summary>
        public static VersionNumber SDKVersion
        {
            get
            {
                if (!_sdkVersion.HasValue)
                    _sdkVersion = new VersionNumber(AssemblyVersionInfo.Major, AssemblyVersionInfo.Minor, AssemblyVersionInfo.Revision);

                return _sdkVersion.Value;
            }
        }

        /// <summary>
        /// Gets the connection details being used to make requests.
        /// </summary>
        public HostConfiguration BackendApiHost { get { return _backendApiHost; } }

        /// <summary>
        /// The instance behind this property changes whenever SwitchUserData swaps stores, so
        /// callers should not keep a reference to it.
        /// </summary>
        public PersistentUserData UserData { get { return _userData; } }

        internal string UrlSuffix { get{ return _urlSuffix; } }

        public UserManager Users { get { return _userManager; } }

        /// <summary>
        /// Gets or sets a custom analytics tracker. This can be assigned at any
        /// point after initialization, and is also automatically assigned when
        /// new user data stores are switched.
        /// </summary>
        public Analytics Analytics
        {
            get
            {
                return _analytics;
            }
            // Clears the old tracker and its application events, stores the new value, then
            // rebuilds all seven event trackers so that they point at the new instance.
            set
            {
                if ( _analytics != null )
                {
                    _analytics.Clear();
                    if ( _applicationAnalyticsEvents != null )
                    {
                        _applicationAnalyticsEvents.Clear();
                    }
                }

                _analytics = value;

                // Clearing first runs Clear on each old tracker before new trackers are built on
                // the same shared dispatcher.
                ClearMarketingAnalyticTrackers();

                CreateMarketingAnalyticTrackers();
            }
        }

        /// <summary>
        /// Gets the object used to trigger analytics events
        /// </summary>
        public AppsFlyerTracking AppsFlyer { get { return _appsFlyerTracking; } }
        internal ApplicationAnalyticsEvents CommonAnalyticsEvents { get { return _applicationAnalyticsEvents; } }

        /// <summary>
        /// Gets or sets the connection implementation being used to authenticated to the API backend service.
        /// </summary>
        public IBackend Backend
        {
            // Builds a RemoteBackend on first use. It assigns through the setter, not the field,
            // so the client id and the cached token are copied into the new backend.
            get
            {
                if (_backend == null)
                    Backend = new RemoteBackend(_backendApiHost, Remote);

                return _backend;
            }
            // The value must be non-null, because the client id and the current cached token are
            // written onto it at once.
            set
            {
                _backend = value;
                _backend.ClientId = _clientId;
                _backend.AccessToken = _cachedAccessToken;
            }
        }

        /// <summary>
        /// Gets the connection implementation being used to perform requests.
        /// </summary>
        public IRemote Remote
        {
            // Built once from the host name and URI scheme. Because Clear resets _remote,
            // Initialize makes a new remote for a new host.
            get
            {
                if (_remote == null)
                {
                    _remote = new Http.HttpRemote(_backendApiHost.Host, _backendApiHost.UriScheme);
                    // With Options.Default, 4 & 4 = 4, so message authentication is enabled. With
                    // Options.None, the result is 0 and the remote stays plain.
                    if ((_options & Options.MessageAuthentication) != 0)
                        ((Http.HttpRemote)_remote).EnableMessageAuthentication(_secretKey);
                }

                return _remote;
            }
        }

        /// <summary>
        /// Gets the payment facility to support transactions via Quaravel's billing backend.
        /// </summary>
        public PaymentManager Payments { get { return _paymentManager; } }

        /// <summary>
        /// Gets the manager use to interact with the Quaravel server backend for awarding and querying user achievements.
        /// </summary>
        public AchievementsManager Achievements { get { return _achievements; } }

        public ChatManager Chat { get { return _chatManager; } }
        
        /// <summary>
        /// Gets the manager use to interact with the Quaravel server backend for posting and querying leaderboard data.
        /// </summary>
        public LeaderboardManager Leaderboards { get { return _leaderboards; } }

        public GameEventsManager GameEvents { get { return _gameEventsManager; } }

        /// <summary>
        /// Gets or sets the platform-specific authorization service.
        /// </summary>
        public IAuthorizationService AuthorizationService
        {
            // Creates the native service on first use. Clear resets it to null, and the setter
            // lets a caller supply another implementation.
            get
            {
                if (_authorization == null)
                    _authorization = GetNativeAuthorizationService();

                return _authorization;
            }
            set
            {
                _authorization = value;
            }
        }

        /// <summary>
        /// Checks for the editor first, so any editor run gets EditorAuthorization whatever the
        /// platform. Android and iPhone players get their own services. Other platforms throw, and
        /// so does anything that reaches AuthorizationService there, including
        /// RestoreSavedAccessToken during Initialize.
        /// </summary>
        public IAuthorizationService GetNativeAuthorizationService()
        {
            if (Application.isEditor)
            {
                return new EditorAuthorization(_backendApiHost, _clientId);
            }

            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    return new AndroidAuthorization(_clientId, _backendApiHost);

                case RuntimePlatform.IPhonePlayer:
                    return new IPhoneAuthorization(_backendApiHost, _clientId, _urlSuffix);

                default:
                    throw new NotSupportedException(); 
            }
        }

        internal ISimpleSignupUpgrade SimpleSignupUpgradeService
        {
            get
            {
                // In the editor this returns null without caching. On platforms other than Android
                // and iPhone the field stays null, so UserManager may receive null.
                if (_simpleSignupUpgrade == null)
                {
                    if (Application.isEditor)
                    {
                        return null;
                    }

                    switch (Application.platform)
                    {
                        case RuntimePlatform.Android:
                            // Casts the current AuthorizationService to reach its Java connector,
                            // so on Android that service must be an AndroidAuthorization or the
                            // cast throws.
                            var androidAuthorization = (AndroidAuthorization)AuthorizationService;
                            _simpleSignupUpgrade = new AndroidSimpleSignupUpgrade(_backendApiHost, androidAuthorization.AndroidJavaConnector);
                            break;

                        case RuntimePlatform.IPhonePlayer:
                            _simpleSignupUpgrade = new IOSSimpleSignupUpgrade(_backendApiHost);
                            break;
                    }
                }
                return _simpleSignupUpgrade;
            }
        }

        internal Options CurrentOptions { get { return _options; } }

        /// <summary>
        /// Gets the client ID being used to authenticate and authorize requests.
        /// </summary>
        public string ClientId { get { return _clientId; } }

        /// <summary>
        /// Gets the user's access token, if available.
        /// </summary>
        public AccessToken AccessToken
        {
            get { return _cachedAccessToken; }
            internal set { _cachedAccessToken = value; }
        }

        /// <summary>
        /// Gets a value indicating whether a user is currently authorized in the Quaravel Platform.
        /// </summary>
        public bool IsAuthorized
        {
            // Depends only on the cached token. Clear and DiscardAccessToken set it to EmptyToken,
            // which makes this false.
            get { return this.AccessToken.IsValid; }
        }

        /// <summary>
        /// The order of steps matters. Settings are loaded before _clientId names the store and
        /// configures chat and payments. _options and the host are set before Remote is first read.
        /// _userManager and _appsFlyerTracking exist before the event trackers are built.
        /// Everything is in place before the token is restored or discarded, because those paths
        /// use the store, Backend, _userData and the managers.
        /// </summary>
        internal void Initialize(HostConfiguration pHost, Options pOptions, Analytics pAnalytics = null, IUserBackend pUserBackend = null, ISimpleSignupUpgrade pSimpleSignupUpgrade = null, IGroupBackend pGroupBackend = null, IGameEventsBackend pGameEventsBackend = null)
        {
            Clear(); // ensure we are cleared if being initialized twice
            // Must come before _globalStore, _chatManager and the payment backend are created,
            // since all three read _clientId.
            LoadSoldeNoSettings();

            _marketingEventDispatcher    = new MarketingEventDispatcher();
            _simpleSignupUpgrade         = pSimpleSignupUpgrade;
            _options                     = pOptions;
            _backendApiHost              = pHost;

            // A client id of "abc", for example, opens the store "SoldeNo.abc". The stored token
            // and user id live there.
            _globalStore                 = PersistentStore.GetInstance("SoldeNo." + _clientId);
            _userData                    = new PersistentUserData();
            _achievements                = new AchievementsManager(this, pOptions, _marketingEventDispatcher);
            _leaderboards                = new LeaderboardManager(this, pOptions, _marketingEventDispatcher);
            _chatManager                 = new ChatManager(_backendApiHost, _clientId, _urlSuffix, this);
            _userBackend                 = pUserBackend == null ? new RemoteUserBackend(Remote, _backendApiHost) : pUserBackend;
            // Reads SimpleSignupUpgradeService here. In the editor that gives null unless an
            // upgrade service was injected.
            _userManager                 = new UserManager(this, _userBackend, SimpleSignupUpgradeService, _marketingEventDispatcher);         
            _groupBackend                = pGroupBackend == null ? new RemoteGroupBackend(Remote, _backendApiHost) : pGroupBackend;
            _groupManager                = new GroupManager(this, _groupBackend);

            _gameEventsBackend           = pGameEventsBackend == null ? new RemoteGameEventsBackend(Remote, _backendApiHost) : pGameEventsBackend;
            _gameEventsManager           = new GameEventsManager(_gameEventsBackend, this);

            _paymentBackend              = new RemotePaymentBackend(Remote, _backendApiHost, _clientId);
            _paymentManager              = new PaymentManager(this, _paymentBackend, _marketingEventDispatcher);

            if ( pAnalytics == null )
            {
                // The default tracker is given the same global store that holds the token.
                _analytics               = new DeltaDNAAnalytics( _backendApiHost, _globalStore );
            }
            else
            {
                _analytics               = pAnalytics;
            }

            // The as-cast yields null when pAnalytics is another Analytics type, so
            // AppsFlyerTracking then receives null.
            _appsFlyerTracking           = new AppsFlyerTracking( _analytics as DeltaDNAAnalytics );

            // Must run after _userManager and _appsFlyerTracking are assigned, because
            // AuthorizationAnalyticsEvents takes both of them.
            CreateMarketingAnalyticTrackers();

            // The flag's bit is 1. With the flag unset, the result is 0 and the saved token is
            // restored.
            if ((pOptions & Options.NoSavedCredentials) == 0)
            {
                RestoreSavedAccessToken();
            }
            else
            {
                DiscardAccessToken();
            }

            // We can only send this event a) w/o any credentials (since it's not
            // relevant otherwise) and b) after we've initialized et. al.
            _authorizationAnalyticsEvents.SendPGSGameStartedEvent();
        }

        /// <summary>
        /// All seven trackers share the dispatcher and the current _analytics. Both Initialize and
        /// the Analytics setter call this.
        /// </summary>
        private void CreateMarketingAnalyticTrackers()
        {
            _applicationAnalyticsEvents      = new ApplicationAnalyticsEvents(_analytics, this);
            _authorizationAnalyticsEvents    = new AuthorizationAnalyticsEvents(this, _analytics, _appsFlyerTracking, _userManager, _marketingEventDispatcher);
            _achievementsAnalyticsEvents     = new AchievementsAnalyticsEvents(_marketingEventDispatcher, _analytics);
            _leaderboardAnalyticsEvents      = new LeaderboardAnalyticsEvents(_marketingEventDispatcher, _analytics);
            _paymentsAnalyticsEvents         = new PaymentsAnalyticsEvents(_marketingEventDispatcher, _analytics);
            _simpleSignupAnalyticsEvents     = new SimpleSignupAnalyticsEvents(_marketingEventDispatcher, _analytics);
            _userAnalyticsEvents             = new UserAnalyticsEvents(_marketingEventDispatcher, _analytics);
        }

        /// <summary>
        /// Runs Clear on each tracker that exists and then drops them all. Trackers that were never
        /// created are skipped.
        /// </summary>
        private void ClearMarketingAnalyticTrackers()
        {
            if ( _applicationAnalyticsEvents != null )
            {
                _applicationAnalyticsEvents.Clear();
            }

            if ( _authorizationAnalyticsEvents != null )
            {
                _authorizationAnalyticsEvents.Clear();
            }

            if( _achievementsAnalyticsEvents != null )
            {
                _achievementsAnalyticsEvents.Clear();
            }

            if( _leaderboardAnalyticsEvents != null )
            {
                _leaderboardAnalyticsEvents.Clear();;
            }

            if (_paymentsAnalyticsEvents != null)
            {
                _paymentsAnalyticsEvents.Clear();
            }

            if( _simpleSignupAnalyticsEvents != null )
            {
                _simpleSignupAnalyticsEvents.Clear();
            }

            if ( _userAnalyticsEvents != null )
            {
                _userAnalyticsEvents.Clear();
            }

            _applicationAnalyticsEvents      = null;
            _achievementsAnalyticsEvents     = null;
            _authorizationAnalyticsEvents    = null;
            _leaderboardAnalyticsEvents      = null;
            _paymentsAnalyticsEvents         = null;
            _simpleSignupAnalyticsEvents     = null;
            _userAnalyticsEvents             = null;
        }

        /// <summary>
        /// Deauthorizes first, while the store, Backend and user manager still exist, because
        /// DiscardAccessToken uses all three. Only then are the references dropped. _backend,
        /// _remote and _authorization are reset to null so that their getters rebuild them for the
        /// next host.
        /// </summary>
        private void Clear()
        {
            if (IsAuthorized)
                Deauthorize();

            // After this, IsAuthorized is false for the remaining teardown.
            _cachedAccessToken = AccessToken.EmptyToken;
            _globalStore = null;
            _backend = null;
            _userData = null;
            _remote = null;
            _authAsync = null;
            if ( _userManager != null )
            {
                _userManager.Clear();
            }
            _userManager = null;

            if ( _analytics != null )
            {
                _analytics.Clear();
            }
            _analytics = null;

            ClearMarketingAnalyticTrackers();

            // The casts follow Application.platform. In the editor the platform is an editor
            // value, so neither branch runs.
            if (_authorization != null)
            {
                if (Application.platform == RuntimePlatform.Android)
                {
                    ((AndroidAuthorization)_authorization).ClearForHostSwitch();
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    ((IPhoneAuthorization)_authorization).ClearForHostSwitch();
                }
            }
            _authorization = null;

            // Uses the same per-platform casts as above, so an injected upgrade service must match
            // the running platform's concrete type.
            if (_simpleSignupUpgrade != null)
            {
                if (Application.platform == RuntimePlatform.Android)
                {
                    ((AndroidSimpleSignupUpgrade)_simpleSignupUpgrade).Clear();
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    ((IOSSimpleSignupUpgrade)_simpleSignupUpgrade).Clear();
                }
            }
            _simpleSignupUpgrade = null;
        }

        /// <summary>
        /// Gets a value indicating whether the Quaravel client application is installed on this device.
        /// </summary>
        public bool IsClientInstalled { get { return AuthorizationService.IsClientInstalled; } }

        /// <summary>
        /// Opens the platform app store to the Quaravel mobile application.
        /// </summary>
        /// <exception cref="NotSupportedException">This method cannot be called on the current platform.</exception>
        public void OpenAppStore()
        {
            // Forwards to AuthorizationService, so unsupported players throw from
            // GetNativeAuthorizationService.
            AuthorizationService.OpenAppStore();
        }

        /// <summary>
        /// Opens the Quaravel client application.
        /// </summary>
        /// <exception cref="NotSupportedException">This method cannot be called on the current platform.</exception>
        public void OpenQuaravel()
        {
            // Forwards to AuthorizationService in the same way as OpenAppStore.
            AuthorizationService.OpenQuaravel();
        }

        /// <summary>
        /// [Begin authorization]  If there's a cached token, returns it.  Otherwise, does full authentication.
        /// </summary>
        /// <returns>
        /// Nondeterministicly switches to the main thread to report the result.
        /// </returns>
        public Async<AuthorizationResult> Authorize(AuthorizeOptions pAuthOptions = AuthorizeOptions.None)
        {
            // With a valid cached token this returns Granted and never contacts the authorization
            // service. When user info is not cached, it first loads the local user and that user's
            // info. Even a null local user still yields Granted.
            if (IsAuthorized)
            {
                if (!_userManager.HasLocalUserInfo)
                {
                    // If there isn't any avatar in the cache (i.e. the avatar was cleared) auth would otherwise stop, 
                    // staying in the "Authenticating" state until we restart.

                    var authResult = new Async<AuthorizationResult>();

                    _userManager.GetLocalUser().Wait( (User pLocalUser) =>
                    {
                        if ( pLocalUser != null )
                        {
                            pLocalUser.GetUserInfo().Wait((UserInfo pUserInfo) =>
                            {
                                // Records the user's id next to the token, so the store holds both
                                // values for this session.
                                _globalStore.Set(UserIdStorageKey, pUserInfo.UserId);
                                authResult.Complete(AuthorizationResult.Granted);
                            });
                        }
                        else
                        {
                            authResult.Complete(AuthorizationResult.Granted);
                        }
                    });

                    return authResult;
                }

                return Async.MakePrecompleted(AuthorizationResult.Granted);
            }
            if (_authAsync != null)  // if authorization attempt is already in progress, just return the async
            {
                return _authAsync;
            }

            // A new Async for each attempt. It is set back to null by a timeout, by
            // FinishAuthorization or by Deauthorize.
            _authAsync = new Async<AuthorizationResult>();

            // The timer is armed only for a positive timeout. For example, with a timeout of 30,
            // the attempt ends with Error after 30 seconds unless FinishAuthorization has already
            // run.
            if (AuthorizationService.AuthorizationTimeout > 0f)
            {
                _authTimedOut = false;
                _authCanTimeOut = true;
                Timer.Delay(AuthorizationService.AuthorizationTimeout, () =>
                {
                    if (_authCanTimeOut)
                    {
                        UnityEngine.Debug.LogWarning("Authorization timed out");
                        ClearAuthorizationAttempt();
                        _authTimedOut = true;
                    }
                    else
                    {
                        if (EnableDebugLogging)
                            UnityEngine.Debug.Log("(Would have timed out here, but we finished already)");
                    }
                });
            }

            // A local copy is taken because FinishAuthorization or the timer may set _authAsync to
            // null before this method returns. The caller still gets the handle it can wait on.
            var authAsync = _authAsync;

            // FinishAuthorization takes no result argument. It reads the outcome from
            // AuthorizationService's AccessToken and cancellation state.
            AuthorizationService.Authorize(pAuthOptions).Wait(FinishAuthorization);

            return authAsync;
        }

        /// <summary>
        /// Completes the pending attempt with Error, clears it and dispatches AuthorizationFailure
        /// with the service's error message. It does nothing when no attempt is pending.
        /// </summary>
        private void ClearAuthorizationAttempt()
        {
            if (_authAsync != null)
            {
                _authAsync.Complete(AuthorizationResult.Error);
                _authAsync = null;
                AuthorizationFailureEventArgs eventArgs = new AuthorizationFailureEventArgs(AuthorizationResult.Error, AuthorizationService.ErrorMessage);
                _marketingEventDispatcher.Dispatch(MarketingEventType.AuthorizationFailure, eventArgs);
            }
        }

        /// <summary>
        /// Called when the service finishes. A valid token is persisted, and Granted is reported
        /// only after the local user's info arrives. If there is no valid token or no local user,
        /// the token is discarded and the result is Denied.
        /// </summary>
        private void FinishAuthorization()
        {
            // The timer already completed the attempt with Error, so the service's late result is
            // dropped.
            if (_authTimedOut)
                return;

            if (_authAsync == null)
                return;

            // A user cancellation still sends AuthorizationCancelled, but it suppresses the
            // success and failure events sent later in this method.
            bool authCancelled = AuthorizationService.WasCancelledByUser();
            if ( authCancelled
                 && _marketingEventDispatcher != null )
            {
                // this delegate may send http requests which will throw an exception if the app is in the
                // background  - make sure the authorization screen has exited before this is dispatched
                _marketingEventDispatcher.Dispatch(MarketingEventType.AuthorizationCancelled, null);
            }

            // Disarms the timer, so if it fires later it only logs.
            _authCanTimeOut = false;
            UnityEngine.Debug.Log("Checking validity in finish authorization");
            // Reads the service's token rather than the cache. It is stored through
            // UpdateAccessToken before any user lookup.
            if (AuthorizationService.AccessToken.IsValid)
            {
                UpdateAccessToken(AuthorizationService.AccessToken);
                Users.GetLocalUser().Wait((User pLocalUser) =>
                {
                    if (pLocalUser != null)
                    {
                        pLocalUser.GetUserInfo().Wait((UserInfo pLocalUserInfo) =>
                        {
                            // The check is repeated because Deauthorize may have cleared the
                            // attempt while the user info was loading.
                            if (_authAsync != null)
                            {
                                UnityEngine.Debug.Log("Granting authorization");
                                _authAsync.Complete(AuthorizationResult.Granted);
                                _authAsync = null;
                                if (!authCancelled)
                                    _marketingEventDispatcher.Dispatch(MarketingEventType.AuthorizationSuccess, null);
                            }
                            else
                            {
                                UnityEngine.Debug.LogError("Authorize async object disappeared somehow");
                            }
                        });
                    }
                    else
                    {
                        // A token with no resolvable local user is treated as a denial, and the
                        // token is dropped.
                        if (EnableDebugLogging) UnityEngine.Debug.Log("Discarding access token - failed to get local user for authorization");
                        DiscardAccessToken();
                        if (_authAsync != null)
                        {
                            _authAsync.Complete(AuthorizationResult.Denied);
                            _authAsync = null;
                            AuthorizationFailureEventArgs failureEvent = new AuthorizationFailureEventArgs(AuthorizationResult.Denied, String.Empty);
                            if (!authCancelled)
                                _marketingEventDispatcher.Dispatch(MarketingEventType.AuthorizationFailure, failureEvent);
                        }
                    }
                });
            }
            else
            {
                UnityEngine.Debug.Log("Discarding access token");
                DiscardAccessToken();

                if (_authAsync != null)
                {
                    _authAsync.Complete(AuthorizationResult.Denied);
                    _authAsync = null;

                    // The failure event is skipped after a cancellation. It is also skipped on
                    // Android when the client app is not installed: there the second clause is
                    // false, while on iPhone it is always true.
                    if (!authCancelled &&
                        (Application.platform != RuntimePlatform.Android || IsClientInstalled))
                    {
                        AuthorizationFailureEventArgs failureEvent = new AuthorizationFailureEventArgs(AuthorizationResult.Denied, String.Empty);
                        _marketingEventDispatcher.Dispatch(MarketingEventType.AuthorizationFailure, failureEvent);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError("Authorize async object disappeared somehow");
                }
            }
        }

        /// <summary>
        /// Cancel authorization for currently authorized user.  Has no effect if not currently authorized.
        /// </summary>
        public void Deauthorize()
        {
            // Clears local achievement and leaderboard data and closes group chat and group
            // discovery views. It then discards the token and ends any pending attempt with Error,
            // without dispatching a failure event.
            if (_achievements != null)
                _achievements.ClearLocalData();

            if (_leaderboards != null)
                _leaderboards.ClearLocalData();

            if (_chatManager != null)
            {
                _chatManager.DestroyAllViewsOfType(ChatViewType.GroupChat);
                _chatManager.DestroyAllViewsOfType(ChatViewType.GroupDiscovery);
            }

            DiscardAccessToken();
            if (_authAsync != null)
                _authAsync.Complete(AuthorizationResult.Error);
            _authAsync = null;
        }

        /// <summary>
        /// Caches the token, writes its serialized form under AccessTokenStorageKey and pushes it
        /// into Backend. The Backend getter builds the backend here if none exists yet.
        /// </summary>
        private void UpdateAccessToken(AccessToken token)
        {
            _cachedAccessToken = token;
            _globalStore.Set(AccessTokenStorageKey, _cachedAccessToken.Serialize());

            Backend.AccessToken = _cachedAccessToken;
        }

        /// <summary>
        /// Switches to the empty user identifier first. With PerUserDataStore this selects that
        /// identifier's store; without it, the empty id starts no sync. It then empties the token
        /// in the cache and in Backend, deletes both stored keys and clears the local user.
        /// </summary>
        private void DiscardAccessToken()
        {
            SwitchUserData(String.Empty);
            _cachedAccessToken = AccessToken.EmptyToken;
            Backend.AccessToken = AccessToken.EmptyToken;

            _globalStore.Delete(AccessTokenStorageKey);
            _globalStore.Delete(UserIdStorageKey);
            _userManager.ClearLocalUser();
        }

        /// <summary>
        /// The service's own token takes precedence over the saved one. If neither is valid, the
        /// token is discarded. A valid token is refreshed when ShouldBeRefreshed is set; otherwise
        /// the local user is fetched.
        /// </summary>
        private void RestoreSavedAccessToken()
        {
            var newestAvailableToken = AuthorizationService.AccessToken;

            if (newestAvailableToken.IsValid)
            {
                UpdateAccessToken(newestAvailableToken);

                if (_cachedAccessToken.ShouldBeRefreshed)
                {
                    RefreshAccessToken();
                }
                else
                {
                    // The returned Async is not waited on here. The call only starts loading the
                    // local user.
                    Users.GetLocalUser();
                }
                return;
            }

            // When no token was ever saved, this still goes through DiscardAccessToken so that the
            // user data and the local user are reset.
            if (!_globalStore.Has(AccessTokenStorageKey))
            {
                DiscardAccessToken();
                return;
            }

            var storedToken = AccessToken.Deserialize(_globalStore.GetString(AccessTokenStorageKey));
            if (!storedToken.IsValid)
            {
                UnityEngine.Debug.LogWarning("saved access token is invalid or expired, discarding");
                // Only expiry dispatches AccessTokenExpired. Other invalid tokens are discarded
                // without that event.
                if (storedToken.IsExpired)
                {
                    _marketingEventDispatcher.Dispatch(MarketingEventType.AccessTokenExpired, null);
                }
                DiscardAccessToken();
            }
            else
            {
                UpdateAccessToken(storedToken);

                if (_cachedAccessToken.ShouldBeRefreshed)
                {
                    RefreshAccessToken();
                }
                else
                {
                    Users.GetLocalUser();
                }
            }
        }

        // no custom analytics events
        public Async RefreshAccessToken()
        {
            // An invalid refreshed token is ignored and the current token is kept. The local user
            // is fetched only when user info is not already cached.
            return Backend.RefreshAccessToken().Then((AccessToken arg) =>
            {
                if (arg.IsValid)
                {
                    UpdateAccessToken(arg);
                    if (!_userManager.HasLocalUserInfo)
                    {
                        Users.GetLocalUser();
                    }
                }
            });
        }

        /// <summary>
        /// Gets information about the currently authorized user account if available.
        /// </summary>
        /// <returns>
        /// The local user info or <c>null</c>.
        /// </returns>
        [Obsolete("Use Connect.Users.GetLocalUser()")]
        public Async<UserInfo> GetLocalUserInfo()
        {
            // Completes with null when there is no local user or no user info. Otherwise it waits
            // for the avatar to load before completing with the info; the avatar itself is not
            // returned.
            return _userManager.GetLocalUser().Then((User pLocalUser) =>
            {
                if (pLocalUser == null)
                    return Async<UserInfo>.MakePrecompleted(null);

                var userInfoResult = new Async<UserInfo>();
                pLocalUser.GetUserInfo().Wait((UserInfo pLocalUserInfo) =>
                {
                    if (pLocalUserInfo == null)
                    {
                        userInfoResult.Complete(null);
                    }
                    else
                    {
                        pLocalUser.GetAvatar().Wait((TextureContainer pAvatar) =>
                        {
                            userInfoResult.Complete(pLocalUserInfo);
                        });
                    }
                });
                return userInfoResult;
            });
        }

        /// <summary>
        /// Gets a list of information about the ccurrently authorized user's contacts.
        /// </summary>
        /// <returns>
        /// The local user contacts list.
        /// </returns>
        [Obsolete("Use Connect.Users.GetLocalUserContacts()")]
        public Async<List<UserInfo>> GetLocalUserContacts()
        {
            // Completes with null, not an empty list, when no one is signed in.
            if (!IsAuthorized)
                return Async<List<UserInfo>>.MakePrecompleted(null);
            // The access token stands for the local user: the service takes a token or a user id here.
            return GetUserContacts(AccessToken.TokenString);
        }

        /// <summary>
        /// Gets a list of groups the currently authenticated user belongs to.
        /// </summary>
        /// <returns>The list of user groups.</returns>
        [Obsolete("Use Connect.Users.GetLocalUserGroups()")]
        public Async<List<Group>> GetLocalUserGroups()
        {
            // The groups are asked for by the local user's id, not the access token.
            return GetLocalUserInfo().Then((UserInfo pUserInfo) =>
            {
                // Completes with null when the local user's info is unavailable.
                if (pUserInfo == null)
                    return Async<List<Group>>.MakePrecompleted(null);
                return GetUserGroups(pUserInfo.UserId);
            });
        }

        /// <summary>
        /// Gets information about a user by its id.
        /// </summary>
        /// <returns>
        /// The user info.
        /// </returns>
        /// <param name='userId'>
        /// User identifier.
        /// </param>
        [Obsolete("Use Connect.Users.GetUser()")]
        public Async<UserInfo> GetUserInfo(string userId)
        {
            // Follows the same pattern as GetLocalUserInfo: a null info completes at once, and
            // otherwise the result waits for the avatar to load.
            var asyncResult = new Async<UserInfo>();
            User user = Users.GetUser(userId);
            user.GetUserInfo().Wait((UserInfo pUserInfo) =>
            {
                if (pUserInfo == null)
                {
                    asyncResult.Complete(pUserInfo);
                }
                else
                {
                    user.GetAvatar().Wait((TextureContainer pAvatar) =>
                    {
                        asyncResult.Complete(pUserInfo);
                    });
                }
            });
            return asyncResult;
        }

        /// <summary>
        /// Gets the contacts list for a given user.
        /// </summary>
        /// <returns>The user's contacts.</returns>
        /// <param name="pUserId">User id.</param>
        [Obsolete("Use Connect.Users.GetUserContacts()")]
        public Async<List<UserInfo>> GetUserContacts(string pUserId)
        {
            // A null contact list gives null and an empty list gives a new empty list. Otherwise
            // one info request is made per contact and the result completes when WaitMultiple
            // reports them all.
            var asyncResult = new Async<List<UserInfo>>();
            Users.GetUserContacts(pUserId).Wait((List<User> pContacts) =>
            {
                if (pContacts == null)
                {
                    asyncResult.Complete(null);
                }
                else if (pContacts.Count == 0)
                {
                    asyncResult.Complete(new List<UserInfo>());
                }
                else
                {
                    // Gather the async results...
                    var resultList = new List<Async<UserInfo>>();
                    for (int i = 0; i < pContacts.Count; i++)
                    {
                        resultList.Add(pContacts[i].GetUserInfo());
                    }
                    Async.WaitMultiple<UserInfo>(resultList,
                        (List<UserInfo> pContactUserInfos) =>
                        {
                            asyncResult.Complete(pContactUserInfos);
                        });
                }
			});
            return asyncResult;
        }

        /// <summary>
        /// Gets a Group object by calling the backend by its id.
        /// </summary>
        /// <returns>A Group object.</returns>
        /// <param name="pGroupID">Group id.</param>
        public Group GetGroup(string pGroupID)
        {
            // Delegates directly, with no authorization check, unlike GetUserGroups.
            return _groupManager.GetGroup(pGroupID);
        }

        /// <summary>
        /// Gets information about the groups an user belongs to.
        /// </summary>
        /// <returns>A List of Group objects.</returns>
        /// <param name="pUserID">User ID.</param>
        public Async<List<Group>> GetUserGroups(string pUserID)
        {
			// Completes with null when not authorized, before calling the group manager.
			if (!IsAuthorized)
                return Async<List<Group>>.MakePrecompleted(null);
            return _groupManager.GetUserGroups(pUserID);
        }

        /// <summary>
        /// Gets a leaderboard scores for a given leaderboard.
        /// </summary>
        /// <returns>The leaderboard.</returns>
        /// <param name="leaderboardId">Leaderboard id.</param>
        [Obsolete("Use Connect.Leaderboards.GetLeaderboard(string leaderboardId)")]
        public Leaderboard GetLeaderboard(string leaderboardId)
        {
            // Forwards to the leaderboard manager.
            return _leaderboards.GetLeaderboard(leaderboardId);
        }

        /// <summary>
        /// Gets information about a given achievement.
        /// </summary>
        /// <returns>The achievement.</returns>
        /// <param name='achievementId'>
        /// Achievement identifier.
        /// </param>
        ///
        [Obsolete("Use Connect.Achievements.GetAchievement(int achievementId)")]
        public Async<bool> GetAchievement(int achievementId)
        {
            // Forwards to the achievements manager.
            return _achievements.GetAchievement(achievementId);
        }

        /// <summary>
        /// Gets the user's achievements.
        /// </summary>
        /// <returns>
        /// The achievements.
        /// </returns>
        [Obsolete("Use Connect.Achievements.GetAchievements()")]
        public Async<List<int>> GetAchievements()
        {
            // Forwards to the achievements manager.
            return _achievements.GetAchievements();
        }

        /// <summary>
        /// Broadcast when an achievement has been unlocked by the user.
        /// </summary>
        /// <param name='achievementId'>
        /// Achievement identifier.
        /// </param>
        [Obsolete("Use Connect.Achievements.AwardAchievement(int achievementId)")]
        public void AwardAchievement(int achievementId)
        {
            // Forwards to the achievements manager.
            _achievements.AwardAchievement(achievementId);
        }

        /// <summary>
        /// Broadcast achievements unlock event.
        /// </summary>
        /// <param name="achievementIds">List of unlocked achievement IDs.</param>
        [Obsolete("Use Connect.Achievements.AwardAchievement(List<int> achievementIds)")]
        public void AwardAchievement(List<int> achievementIds)
        {
            // Forwards the list to the achievements manager.
            _achievements.AwardAchievement(achievementIds);
        }

        /// <summary>
        /// Loads the TextAsset "SoldeNoSettings" from Resources and reads three keys from it. If
        /// the asset is missing or does not parse, it sets only _clientId to "TestClient" and
        /// leaves _secretKey and _urlSuffix as they were. Empty values only log a warning.
        /// </summary>
        private void LoadSoldeNoSettings()
        {
            var settingsResource = (TextAsset)Resources.Load("SoldeNoSettings", typeof(TextAsset));
            if (settingsResource == null)
            {
                Debug.LogError("Could not find critical file \"/Assets/Resources/SoldeNoSettings.json\". Please update and saveyour settings in \"Menu->Quaravel->Settings...\".");
                _clientId = "TestClient";
                return;
            }
            var rootObj = JValue.Parse(settingsResource.text);
            if (rootObj == null)
            {
                Debug.LogError("\"/Assets/Resources/SoldeNoSettings.json\" is not valid JSON. Please update and saveyour settings in \"Menu->Quaravel->Settings...\".");
                _clientId = "TestClient";
                return;
            }
            _clientId = rootObj["ApplicationIdentifier"].StringValue;
            if (String.IsNullOrEmpty(_clientId))
            {
                Debug.LogWarning("Suspicious or missing value for key ApplicationIdentifier in \"/Assets/Resources/SoldeNoSettings.json\".Please update and save your settings in \"Menu->Quaravel->Settings...\".");
            }
            _secretKey = rootObj["ApplicationKey"].StringValue;
            if (String.IsNullOrEmpty(_secretKey))
            {
                Debug.LogWarning("Suspicious or missing value for key ApplicationKey in \"/Assets/Resources/SoldeNoSettings.json\".Please update and save your settings in \"Menu->Quaravel->Settings...\".");
            }
            _urlSuffix = rootObj["UrlSchemeSuffix"].StringValue;
        }

        /// <summary>
        /// Without PerUserDataStore, this starts syncing only for a non-empty identifier and only
        /// when ManualSync is off. With it, the store is swapped unless the identifier is
        /// unchanged, and anonymous data moves into a new account that has no data. The managers
        /// then reload unless data was moved, and syncing starts unless ManualSync is set.
        /// </summary>
        internal void SwitchUserData(string pNewUserGameUniqueIdentifier)
        {
            if ((_options & Options.PerUserDataStore) == 0)
            {
                // otherwise, we only need to sync policy/scores on authentication
                // to not re-switch...
                if (!String.IsNullOrEmpty(pNewUserGameUniqueIdentifier) && (_options & Options.ManualSync) == 0)
                {
                    _leaderboards.StartSyncScores();
                    _achievements.StartSyncAchievements();
                }
                return;
            }

            // Returns early for the same identifier, so repeated calls, such as DiscardAccessToken
            // with "" while already on "", do not reload or sync.
            if (_userData.GameUniqueIdentifier == pNewUserGameUniqueIdentifier)
            {
                if (EnableDebugLogging)
                    UnityEngine.Debug.Log(string.Format("Switch->{0}: Already set", pNewUserGameUniqueIdentifier));
                return;
            }

            PersistentUserData newUserData = new PersistentUserData(pNewUserGameUniqueIdentifier);

            // When the user signs up, his current data gets moved over to the new user,
            // *unless* his new user is not anonymous and already has data saved.
            bool firstTimeSwitch = newUserData.Storage.IsEmpty && _userData.IsAnonymous && !newUserData.IsAnonymous;

            // For example, an anonymous player signing in to an account with empty storage moves
            // their data across. Signing in to an account that already has data leaves the
            // anonymous data in its own store.
            if (firstTimeSwitch)
            {
                if (EnableDebugLogging)
                    UnityEngine.Debug.Log(string.Format("Switch->{0}: First time switch, replacing with existing data", pNewUserGameUniqueIdentifier));
                newUserData.CopyDataFrom(_userData);
                // Clearing the previous store after the copy means the data is moved, not
                // duplicated.
                _userData.Clear();
            }
            else
            {
                if (EnableDebugLogging)
                    UnityEngine.Debug.Log(string.Format("Switch->{0}: Stashing previous data", pNewUserGameUniqueIdentifier));
            }

            _userData = newUserData;

            // After a move the new store holds the copied data, so only a switch without a move
            // reloads the managers' local data.
            if (!firstTimeSwitch)
            {
                _achievements.ReloadLocalData();
                _leaderboards.ReloadLocalData();
            }

            // The sync runs after _userData is replaced, so it works against the new user's store.
            if ((_options & Options.ManualSync) == 0)
            {
                _leaderboards.StartSyncScores();
                _achievements.StartSyncAchievements();
            }
        }
    }
}
