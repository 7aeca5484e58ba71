/*
 * Bootstraps the game as one persistent object: the first ApplicationManager to initialize becomes
 * the static instance, survives scene loads, and builds the data library, social services,
 * backend, shop, notifications, buffs, metrics and ad hooks in a fixed order, handing earlier
 * objects into later ones. Game data comes from a downloaded, encoded file when its stored hash
 * and version info check out, and otherwise from an encoded asset shipped with the build. Unity
 * callbacks then drive it: Update ticks the buffs each frame, focus and pause changes save user
 * data and swap local reminders, and OnDestroy tears the pieces down roughly in reverse. Handler
 * methods keep per-service user IDs, achievements and metrics in step with authorization changes,
 * gifts and challenges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using Garravel.GameShop;
using Garravel.Social;
using GameMap;
using Quaravel;
using Quaravel.Localisation;
using UnityEngine;
using System.Linq;
using System.IO;

using Object = UnityEngine.Object;

[RequireComponent(typeof(PopupManager))]
[RequireComponent(typeof(PopupFactory))]
[RequireComponent(typeof(BackendController))]
[RequireComponent(typeof(ChallengesController))]
[RequireComponent(typeof(GiftsController))]
[RequireComponent(typeof(RemoteContentManager))]
[RequireComponent(typeof(ApplicationFlow))]
public class ApplicationManager : MonoBehaviour
{
    #region Constants

    private const string EVENT_MAKE_LEAK_DETECTOR_DUMP           = "makeLeakDetectorDump";
    private const string KEY_NOTIFICATION_ALL_LIVE_RESTORED      = "all_live_restored";
    private const string KEY_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED = "message_center_limits_restocked";
    private const string KEY_NOTIFICATION_BACK_TO_GAME           = "back_to_game";
    private const int ID_NOTIFICATION_ALL_LIVE_RESTORED          = 1;
    private const int ID_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED = 3;
    private const int ID_NOTIFICATION_BACK_TO_GAME               = 4;
    /// <summary>
    /// 72 * 3600 = 259,200 seconds, the delay used for both back-to-game reminders.
    /// </summary>
    private const float SECONDS_TO_SHOW_BACK_TO_GAME_NOTIFICATION = 72*3600;
    #endregion

    #region Variables

    /// <summary>
    /// Logging category for this class; it adds no members of its own to GameLogGeneric.
    /// </summary>
    private class Log : GameLogGeneric<Log>
    {
    }

    public GameObject  gameRunnerPrefab;
    
    /// <summary>
    /// Encoded game data shipped with the build; GetBuildInGameDescription decodes it when no valid
    /// download is available.
    /// </summary>
    [NotEmptyReference]
    public TextAsset   buildInGameDataDescription;

    public string      androidPageURL;
    public string      androidMarketPackageName;
    public string      androidMarketPackageName_test;
    public string      iOSappStoreID;
    public string      iOSappStoreID_test;
    public string      iOSAppStoreURLFormat;
    public string      iOS7AppStoreURLFormat;
    
    public bool        ignoreHashInEditor;

    /// <summary>
    /// Expected hash for the built-in asset, compared ordinally against the two concatenated MD5
    /// results computed in GetBuildInGameDescription; on a mismatch the built-in description is not
    /// decoded into JSON.
    /// </summary>
    [HideInInspector]
    [SerializeField]
    public string      buildInGameDataDescriptionHash;

    [SerializeField]
    [HideInInspector] 
    public int buildInDefinitionClientVersion;

    /// <summary>
    /// Lowest definition version a downloaded description may carry; an older download is dropped
    /// in favour of the built-in data.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    public int buildInDefinitionVersion;

    /// <summary>
    /// Maps a social service's serviceCodeName to its notifications controller; filled in
    /// InitializeNotificationsController with the Quaravel and Facebook entries.
    /// </summary>
    private Dictionary<string, NotificationsController> notificationsControllerForSocialService;

    /// <summary>
    /// Set on the first Initialize call, before the duplicate check, so Awake and OnInitializerInit
    /// together run the setup at most once per component.
    /// </summary>
    private bool initialized;

    #endregion

    #region Events

    /// <summary>
    /// Raised by OnCorruptedSave after player prefs have been wiped and bundles_version put back.
    /// </summary>
    public event Action onCorruptedGame;

    #endregion

    #region Properties

    /// <summary>
    /// ApplicationManager singleton instance.
    /// </summary>
    public static ApplicationManager instance { get; private set; }

    /// <summary>
    /// Application SocialService instance.
    /// </summary>
    public SocialHub socialService      { get; private set; }

    /// <summary>
    /// Application QuaravelConnect instance.
    /// </summary>
    public Connect quaravelConnect { get; private set; }
    
    /// <summary>
    /// Social service that uses quaravel
    /// </summary>
    public QuaravelHelpers quaravelHelpers { get; private set; }

    /// <summary>
    /// Social service that uses Facebook
    /// </summary>
    public FacebookService facebookService { get; private set; }

    /// <summary>
    /// Application LocalisationManager instance.
    /// </summary>
    public LocalisationManager localizationManager { get; private set; }

    /// <summary>
    /// Application DataLibrary instance.
    /// </summary>
    public DataLibrary dataLibrary { get; private set; }

    /// <summary>
    /// Application PopupFactory instance.
    /// </summary>
    public PopupFactory popupFactory { get; private set; }

    /// <summary>
    /// Application PopupManager instance.
    /// </summary>
    public PopupManager popupManager { get; private set; }

    /// <summary>
    /// Game flow of app.
    /// </summary>
    public ApplicationFlow applicationFlow { get; private set; }

    /// <summary>
    /// Life refill controller.
    /// </summary>
    public LifeRefill lifeRefill { get; private set; }

    /// <summary>
    /// Protects against time cheating fraud.
    /// </summary>
    public TimeProtection timeProtection { get; private set; }

    /// <summary>
    /// Game achievements controller.
    /// </summary>
    public AchievementsController achievementsController { get; private set; }

    /// <summary>
    /// Shop items buy manager.
    /// </summary>
    public PurchaseManager purchaseManager { get; private set; }

    /// <summary>
    /// Game shop controller.
    /// </summary>
    public ShopController shopController { get; private set; }

    /// <summary>
    /// Backend controller.
    /// </summary>
    public BackendController backendController { get; private set; }

    /// <summary>
    /// Challenge controller.
    /// </summary>
    public ChallengesController challengeController { get; private set; }

    /// <summary>
    /// Notifications controller.
    /// </summary>
    public NotificationsController notificationsController { get; private set; }

    /// <summary>
    /// Second notifications controller, initialized with the "fb_" prefix and registered under
    /// Facebook's serviceCodeName.
    /// </summary>
    public NotificationsController notificationsControllerForFacebook { get; private set; }

    /// <summary>
    /// Gift controller.
    /// </summary>
    public GiftsController giftsController { get; private set; }

    /// <summary>
    /// Local notifications.
    /// </summary>
    public NamedLocalNotificationsManager localNotifications { get; private set; }

    /// <summary>
    /// Http remote content downloader.
    /// </summary>
    public RemoteContentManager remoteContent { get; private set; }

    /// <summary>
    /// Daily spinner.
    /// </summary>
    public SpinnerController spinner { get; private set; }

    /// <summary>
    /// Timed buffs stored in custom user data under their names; created in InitializeBuffs,
    /// configured from game data in InitializeBuffs2 and ticked every frame by UpdateBuffs.
    /// </summary>
    public BuffInterval buffRocketsBonanza { get; private set; }
    public BuffInterval buffDiamondBalloonMultiplier { get; private set; }
    public BuffInterval buffGastankFillRate { get; private set; }
    public BuffInterval buffShopSale { get; private set; }
    public BuffInterval buffLivesFillRate { get; private set; }
    public BuffInterval buffInfiniteLifes { get; private set; }
    /// <summary>
    /// Read-only lookup of the six buffs keyed by each buff's name, handed to the gifts controller.
    /// </summary>
    public ReadOnlyDictionary<string, BuffInterval> allBuffs { get; private set; }

    #endregion

    #region Accessing Methods

    /// <summary>
    /// Looks the controller up by the service's serviceCodeName; TryGetValue leaves the result null
    /// for a code name with no entry, so only the Quaravel and Facebook services registered at
    /// startup resolve to a controller.
    /// </summary>
    public NotificationsController GetNotificationsControllerForSocialService(ISocialService service)
    {
        NotificationsController controller;
        notificationsControllerForSocialService.TryGetValue(service.serviceCodeName, out controller);
        return controller;
    }

    #endregion

    #region MonoBehaviour Methods

    /// <summary>
    /// Standard MonoBehaviour Awake() method.
    /// </summary>
    private void Awake()
    {
        // Buffs get one tick right after setup so their state is current before the first Update.
        Initialize();
        UpdateBuffs();
    }

    private void Update()
    {
        // Runs every frame; UpdateBuffs dereferences all six buffs, so they must exist from
        // Initialize onward.
        UpdateBuffs();
    }

    private void OnInitializerInit()
    {
        // Second entry point into setup; the initialized flag turns it into a no-op once Awake has
        // already run it.
        Initialize();
    }

    #endregion

    #region Initialization

    private void Initialize()
    {
        if (initialized)
            return;

        // Registers tween types by name so popups can resolve a tween from its string key.
        Popup.customTweenCache = new Dictionary<string, Type>
        {
            {"BouncyScalePopupTween", typeof(BouncyScalePopupTween)},
            {"FadeInOutPopupShadowTween", typeof(FadeInOutPopupShadowTween)},
            {"FadeInOutPopupTween", typeof (FadeInOutPopupTween)},
            {"MoveFromBottomToTopTween", typeof (MoveFromBottomToTopTween)},
            {"MoveInOutPopupTween", typeof (MoveInOutPopupTween)}
        };
        UIGeometry.useArrayCopyInWriteToBuffers = true;

        // Initialize Loom.
        Loom.Current.Required();

        // Marked before the duplicate check, so a duplicate that is about to be destroyed never
        // retries setup.
        initialized = true;

        // Prevent creating another instance of manager.
        if (instance != null)
        {
            // A second manager destroys its own GameObject and leaves the existing instance and
            // its subsystems untouched.
            Destroy(gameObject);
            return;
        }

        // Logs bundle id, version text, version code and client version once at startup.
        VersionInfoSource vi = VersionInfo.GetDefaultVersionInfo();
        Debug.Log(string.Format("Hello I'm '{0}' v{1} code {2} client {3}.",
                                vi.bundleIdentifier, vi.GetVersionText(), vi.GetVersionCode(), ApplicationConstants.CLIENT_VERSION));

        // Now we can setup global game settings. It heavily uses ApplicationUtils.
        GameUtils.SetupGlobalGameSettings();

        // Initialize application utils.
        ApplicationUtils.Initialize();

        // The instance is published before any subsystem is built, so code that runs during their
        // initialization can already reach ApplicationManager.instance.
        instance = this;
        DontDestroyOnLoad(gameObject);

        // The order matters. The social hub must exist before Quaravel and Facebook register with
        // it. The buffs and backendController must exist before the data library, which receives
        // buffShopSale and backendController. The backend's second init needs dataLibrary.
        // Notifications need both social services for their serviceCodeName keys. The shop needs
        // purchaseManager and giftsController. Buffs2 needs shopController. The flow needs nearly
        // everything.
        InitializeObscuredPrefs();
        // Action pools are pre-filled before any subsystem or popup starts running actions.
        InitializeActionManagerPool();
        InitializeSocialService();
        InitializeLocalization();
        InitializePopups();
        InitializeBackendController1();
        InitializeBuffs();
        InitializeDataLibrary();
        InitializeQuaravelConnect();
        InitializeFacebook();
        InitializePurchaseManager();
        InitializeChartboost();
        InitializeAchievements();
        InitializeLifeRefill();
        InitializeBackendController2();
        InitializeGiftsController();
        InitializeChallengeController();
        InitializeNotificationsController();
        InitializeRemoteContent();
        InitializeShop();
        InitializeSpinner();
        InitializeBuffs2();
        InitializeApplicationFlow();
        InitializeLocalNotifications();
        InitializeGooglePlayGameServices();
        InitializeMetrics();
        InitializeHeyzap();
    }

    /// <summary>
    /// Clears the static instance only when it points at this object, so destroying a duplicate
    /// leaves the live manager registered.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;

        // A final buff tick runs before the buff references are dropped; the rest is torn down
        // roughly in reverse of Initialize, with the data library, which saves on cleanup,
        // released after the services that use it.
        UpdateBuffs();
        CleanupBuffs();
        CleanupApplicationFlow();
        CleanupSpinner();
        CleanupShop();
        CleanupRemoteContent();
        CleanupNotificationsController();
        CleanupChallengeController();
        CleanupGiftsController();
        CleanupBackendController();
        CleanupPurchaseManager();
        CleanupFacebook();
        CleanupQuaravelConnect();
        CleanupDataLibrary();
        CleanupLifeRefill();
        CleanupAchievements();
        CleanupSocialService();
        CleanupHeyzap();
        CleanupMetrics();
    }

    /// <summary>
    /// Pause changes are forwarded only once time protection exists, which happens after the data
    /// library loads.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if( timeProtection != null )
            timeProtection.OnApplicationPause( pauseStatus );
    }

    /// <summary>
    /// Called when MonoBehavior get focus or hide.
    /// </summary>
    /// <param name="focus">State of app window. In browser for example state is 'true' for current tab.</param>
    private void OnApplicationFocus(bool focus)
    {
        if (focus)
        {
            // Setup game settings.
            GameUtils.SetupGlobalGameSettings();
        }

        if (!focus)
        {
            // Losing focus saves user data with Synchronize(false), so progress is stored before
            // the app goes to the background.
            if (dataLibrary != null)
                dataLibrary.Synchronize(false);
        }

        // Check network activity.
        if (quaravelHelpers != null)
            quaravelHelpers.OnApplicationFocus(focus);

        // Check network activity.
        if (facebookService != null)
            facebookService.OnApplicationFocus(focus);

        // Check time protection.
        ApplicationUtils.OnApplicationFocus(focus);

        // Announce local notifications manager about focus.
        if (localNotifications != null)
        {
            // Gaining focus clears every pending reminder; losing focus schedules fresh ones from
            // the current state and pushes them to the platform with Synchronize.
            if (focus)
            {
                // Cancel/disable local notifications. This is important to works correctly.
                localNotifications.Check();
                DisableGameNotifications();
                DisableLivesNotifications();
                DisableMessageCenterNotifications();

                // Platform repository is not synchronized with local instance. So we must remove all reminders, that was schedule within application session orders.
                if (localNotifications != null)
                    localNotifications.UnscheduleAllNotifications();
            }
            else
            {
                // Each Enable method computes its delay from live data at this moment; for example
                // the lives reminder uses the refill time still left.
                EnableGameNotifications();
                EnableLivesNotifications();
                EnableMessageCenterNotifications();
                localNotifications.Synchronize();
            }
        }

        if (timeProtection != null)
            timeProtection.OnApplicationFocus(focus);
    }

    private void OnApplicationQuit()
    {
        // Saves user data on quit, the same step taken on losing focus.
        if (dataLibrary != null)
            dataLibrary.Synchronize(false);
    }

    /// <summary>
    /// Re-reads the game data description, download first and then built-in, and re-initializes the
    /// data library with the result.
    /// </summary>
    public void ReloadGameData()
    {
        LoadGameDataForDataLibrary();
    }

    public object GetGameDataDescription()
    {
        // Stays null unless a download passes every check; a null value here selects the built-in
        // copy below.
        object gameDataDescription = null;

        string gameDataPath = ApplicationConstants.GetDownloadedGameDataPath();
        // Expected hash for the downloaded file, read from ObscuredPrefs under "desc_hash".
        string gameDataDescriptionHash = ObscuredPrefs.GetString("desc_hash");

        // Read download data if exists.
        if (File.Exists(gameDataPath))
        {
            // Any failure in reading, base64 decoding, decompression or the version checks is
            // caught below and falls back to the built-in data.
            try
            {
                // Get remote game data.
                byte[] gameData = Convert.FromBase64String(File.ReadAllText(gameDataPath));

                // Check hashsums.
                string readedHash = DataUtils.CalculateHashMD5(gameData);
                // The hash string is the MD5 of the raw bytes followed by the MD5 of those bytes
                // XORed with SECRET_BYTES2.
                DataUtils.XorData(gameData, ApplicationConstants.SECRET_BYTES2);
                readedHash += DataUtils.CalculateHashMD5(gameData);

                // Now make data panel.
                DataUtils.XorData(gameData, ApplicationConstants.SECRET_BYTES2);
                // The second SECRET_BYTES2 pass reverses the first, as a repeated XOR does,
                // leaving the bytes as read; the SECRET_BYTES1 pass then prepares them for zlib.
                DataUtils.XorData(gameData, ApplicationConstants.SECRET_BYTES1);
                string gameDataDescriptionJSON = Ionic.Zlib.ZlibStream.UncompressString(gameData);

                // Check if descriptions are equal.
                if (string.Equals(gameDataDescriptionHash, readedHash, StringComparison.Ordinal))
                {
                    // Decode remote game data description.
                    gameDataDescription = JSON.Decode(gameDataDescriptionJSON);
                }

                // Check versions.
                int clientVersion;
                int definitionVersion;
                // A hash mismatch leaves the description null, yet it still goes through these
                // checks; either way a null result falls through to the built-in copy.
                GetVersionInfo(gameDataDescription, out clientVersion, out definitionVersion);
                // The download must match this build's client version exactly.
                if (clientVersion != ApplicationConstants.CLIENT_VERSION)
                    throw new InvalidDataException("Invalid client version.");

                // For example, a built-in definition version of 7 rejects a download at 5, while a
                // download at 7 or 9 is kept.
                if (definitionVersion < buildInDefinitionVersion)
                    throw new InvalidDataException("Outdated description.");
            }
            catch (Exception)
            {
                // Anything partly decoded is discarded so the built-in data is used instead.
                gameDataDescription = null;
            }
        }

        // If download data is null or field, use build in literals.
        if (gameDataDescription == null)
            gameDataDescription = GetBuildInGameDescription();

        // Can still be null if the built-in asset fails as well; LoadGameDataForDataLibrary then
        // skips initialization.
        return gameDataDescription;
    }

    /// <summary>
    /// Decodes the build's TextAsset with the same hash, XOR and zlib steps as the download path
    /// and checks it against buildInGameDataDescriptionHash; there is no definition-version check
    /// here, and every exception is swallowed, leaving whatever value was assigned before it.
    /// </summary>
    private object GetBuildInGameDescription()
    {
        object gameDataDescription = null;

        // Read build in game data.
        try
        {
            // Deserialize game data description.
            byte[] gameData = Convert.FromBase64String(buildInGameDataDescription.text);

            // Check hashsums.
            string readedHash = DataUtils.CalculateHashMD5(gameData);
            DataUtils.XorData(gameData, ApplicationConstants.SECRET_BYTES2);
            readedHash += DataUtils.CalculateHashMD5(gameData);

            // Now make data panel.
            DataUtils.XorData(gameData, ApplicationConstants.SECRET_BYTES2);
            DataUtils.XorData(gameData, ApplicationConstants.SECRET_BYTES1);
            string gameDataDescriptionJSON = Ionic.Zlib.ZlibStream.UncompressString(gameData);

            // Check if descriptions are equal.
            if (string.Equals(buildInGameDataDescriptionHash, readedHash, StringComparison.Ordinal))
            {
                // Decode build in game data description.
                gameDataDescription = JSON.Decode(gameDataDescriptionJSON);
            }

            // Check versions.
            int clientVersion;
            int definitionVersion;
            GetVersionInfo(gameDataDescription, out clientVersion, out definitionVersion);
            // Compared with the build's CLIENT_VERSION; the exception is caught just below.
            if (clientVersion != ApplicationConstants.CLIENT_VERSION)
                throw new InvalidDataException("Fatal error - invalid build in description client version and defined client version in constants!");
        }
        catch (Exception)
        {
        }

        return gameDataDescription;
    }

    /// <summary>
    /// Reads version_info.client and version_info.definition from the decoded JSON, passing -1 as
    /// the fallback for either value.
    /// </summary>
    private static void GetVersionInfo(object description, out int clientVersion, out int definitionVersion)
    {
        // A description that is not a dictionary becomes null at this cast.
        IDictionary gameDataDescription = description as IDictionary;
        IDictionary versionInfo = DataUtils.TryGetDictionaryElement<IDictionary>(gameDataDescription, "version_info");
        clientVersion = DataUtils.SafeGetInt(versionInfo, "client", -1);
        definitionVersion = DataUtils.SafeGetInt(versionInfo, "definition", -1);
    }

    private void InitializeDataLibrary()
    {
        // Subscribed before the library is created, so the migration hook is in place before any
        // user data is loaded.
        UserData.onVersionChange += OnUserDataVersionChange;

        // Normally already set by InitializeBackendController1; fetched here only as a fallback.
        if (backendController == null)
            backendController = GetComponent<BackendController>();

        // Create user data instance.
        dataLibrary = new DataLibrary(OnCorruptedSave);
        dataLibrary.onUserWasSwitched += OnUserWasSwitched;

        // Initialize game data.
        LoadGameDataForDataLibrary();

        // Time protection is built only after the data library and its game data have loaded.
        timeProtection = new TimeProtection( dataLibrary );
    }

    private void LoadGameDataForDataLibrary()
    {
        // Library initialization is skipped when neither the download nor the built-in asset
        // yields a description.
        object gameDataDescription = GetGameDataDescription();
        if( gameDataDescription != null )
        {
            // buffShopSale and backendController must already exist here, and CheckServerTime is
            // passed in as a callback.
            dataLibrary.Initialize(gameDataDescription, backendController, buffShopSale, CheckServerTime);
        }
    }

    /// <summary>
    /// Migration hook for save versions 1 and 2: gold still at its default and zero is raised to
    /// the game's initial gold, and the free hard currency is marked as given.
    /// </summary>
    private void OnUserDataVersionChange(UserData ud, int currentVersion)
    {
        if (currentVersion == 1 || currentVersion == 2)
        {
            if (ud.GoldHasDefaultValue && ud.gold.GetValue() == 0)
            {
                ud.gold.SetValue(dataLibrary.gameData.GoldInitialValue);
            }
            ud.SetFreeHardCurrencyGived(true);
        }
    }

    private void OnCorruptedSave()
    {
        // bundles_version is read before the wipe so it can be restored afterwards; with a null
        // default, a missing key is not written back.
        string bundlesVersion = PlayerPrefs.GetString("bundles_version", null);
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();

        if (quaravelHelpers != null)
        {
            quaravelHelpers.Deauthorize();
            // Prefs are wiped again after Deauthorize, so anything it saves to player prefs is
            // cleared too.
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
        }

        // Only a non-empty saved value is written back.
        if (!string.IsNullOrEmpty(bundlesVersion))
            PlayerPrefs.SetString("bundles_version", bundlesVersion);
        PlayerPrefs.Save();

        // Listeners are notified last, once prefs are in their reset state.
        DataUtils.SafeCall(onCorruptedGame);
    }

    private void CleanupDataLibrary()
    {
        // The static event is unsubscribed even when no data library exists.
        UserData.onVersionChange -= OnUserDataVersionChange;

        if (dataLibrary != null)
        {
            // Time protection is cleaned up first, then user data is saved before the library
            // itself is released.
            timeProtection.Cleanup();
            dataLibrary.Synchronize(false);
            dataLibrary.Cleanup();
        }

        dataLibrary = null;
    }

    private void InitializeLocalization()
    {
        localizationManager = LocalisationManager.Instance;
    }

    private void CleanupLocalization()
    {
    }

    private void InitializePopups()
    {
        // Requires a scene object named "UI Root" with children "GamePopupsContainer" and
        // "GamePopupsShadow"; the manager gets both layers before Initialize, and the factory is
        // then bound to that manager.
        GameObject uiRoot = GameObject.Find("UI Root");
        Transform uiRootTransform = uiRoot.transform;
        popupManager = GetComponent<PopupManager>();
        popupFactory = GetComponent<PopupFactory>();
        popupManager.popupsLayer = uiRootTransform.Find("GamePopupsContainer").gameObject;
        popupManager.popupShadow = uiRootTransform.Find("GamePopupsShadow").gameObject;
        popupManager.Initialize();
        popupFactory.Initialize(popupManager);
    }

    private void InitializeApplicationFlow()
    {
        applicationFlow = GetComponent<ApplicationFlow>();

        if( quaravelConnect == null )
        {
            // The flow cannot run without Quaravel. InitializeQuaravelConnect only logs its
            // exceptions, so a failure there surfaces here as an exception.
            throw new ArgumentNullException( "Missing quaravel connect." );
        }

        applicationFlow.Initialize(achievementsController, 
                                   dataLibrary, 
                                   popupFactory, 
                                   backendController, 
                                   challengeController,
                                   quaravelConnect,
                                   quaravelHelpers,
                                   remoteContent,
                                   facebookService,
                                   notificationsController,
                                   notificationsControllerForFacebook,
                                   shopController, 
                                   spinner,
                                   giftsController);
    }

    private void InitializeLocalNotifications()
    {
        localNotifications = new NamedLocalNotificationsManager(new LocalNotificationsManager());

        // Firing either named notification calls a handler that unschedules that same reminder.
        localNotifications.RegisterForNotificationFired(KEY_NOTIFICATION_ALL_LIVE_RESTORED, OnNotificationLivesRestored);
        localNotifications.RegisterForNotificationFired(KEY_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED, OnNotificationMessageCenterLimitsRestocked);
        // Check runs before the unscheduling, in the same order used when focus returns.
        localNotifications.Check();

        // Cancel/disable local notifications. This is important to works correctly.
        DisableLivesNotifications();
        DisableMessageCenterNotifications();
        DisableGameNotifications();
    }

    private void InitializeGooglePlayGameServices()
    {
        GooglePlayGameServices.Initialize();

        // Achievement progress and completions are relayed to Google Play Game Services through
        // the mediator.
        achievementsController.onAchievementProgress += GooglePlayGameServicesAchievementsMediator.OnAchievementProgress;
        achievementsController.onNewAchievementComplete += GooglePlayGameServicesAchievementsMediator.OnAchievementComplete;
    }

    private void InitializeMetrics()
    {
        // The lambda captures this local, so it keeps the Connect that existed at registration;
        // without Quaravel the analytics tracker is never registered.
        Connect _quaravelConnect = quaravelConnect;
        if( _quaravelConnect != null )
        {
            MetricsBroker.RegisterTracker(new DeltaDNATracker(delegate (string eventName, Dictionary<string, object> parameters) {
                _quaravelConnect.Analytics.SendGameEvent(eventName, parameters);
            }));
        }

        // Facebook app events and AppsFlyer rich events are registered unconditionally, and
        // AppsFlyer is initialized before its tracker is added.
        MetricsBroker.RegisterTracker(new FacebookTracker(delegate (string eventName, float? valueToSum, Dictionary<string, object> parameters) {
            Facebook.Unity.FB.LogAppEvent(eventName, valueToSum, parameters);
        }));

        AppsFlyerController.Initialize();
        MetricsBroker.RegisterTracker(new AppsFlyerTracker(delegate (string eventName, Dictionary<string, string> parameters) {
            AppsFlyer.trackRichEvent(eventName, parameters);
        }));
    }

    private void CleanupMetrics()
    {
        MetricsBroker.UnregisterAll();
    }

    /// <summary>
    /// These accessors are bound as delegates into the buffs and Heyzap; the buffs are created
    /// before the data library, so reads return null and writes do nothing until dataLibrary
    /// exists.
    /// </summary>
    public object GetCustomUserData(string key)
    {
        if( dataLibrary != null )
            return dataLibrary.userData.GetCustomData(key);
        return null;
    }

    public void SetCustomUserData(string key, object value)
    {
        if( dataLibrary != null )
            dataLibrary.userData.SetCustomData(key, value);
    }

    public void SynchronizeCustomUserData()
    {
        if (dataLibrary != null)
            dataLibrary.userData.Synchronize();
    }

    /// <summary>
    /// Used as Heyzap's setter, so each write is saved at once.
    /// </summary>
    public void SetAndSynchronizeCustomUserData(string key, object value)
    {
        SetCustomUserData(key, value);
        SynchronizeCustomUserData();
    }

    private void InitializeHeyzap()
    {
        HeyzapController.Initialize(SetAndSynchronizeCustomUserData, GetCustomUserData);
        HeyzapController.onAudioStart += FadeMusicOut;
        HeyzapController.onAudioStop += FadeMusicBack;

        // Needs loaded game data; the four video limits come from it, under the keys lives,
        // specialRetry, moves and spinner.
        GameData gameData = dataLibrary.gameData;

        HeyzapController.SetLimit("lives", gameData.VideoLimitLives);
        HeyzapController.SetLimit("specialRetry", gameData.VideoLimitRetryBoost);
        HeyzapController.SetLimit("moves", gameData.VideoLimitPreBoostMoves);
        HeyzapController.SetLimit("spinner", gameData.VideoLimitSpinner);
    }

    private void InitializeBuffs()
    {
        // Each buff gets its storage key, get, set and sync delegates over custom user data, and
        // the backend controller, so backendController must be assigned before this runs.
        buffRocketsBonanza = new BuffInterval("rockets_bonanza_buff", GetCustomUserData, SetCustomUserData, SynchronizeCustomUserData, backendController);
        buffDiamondBalloonMultiplier = new BuffInterval("diamon_balloon_multiplier_buff", GetCustomUserData, SetCustomUserData, SynchronizeCustomUserData, backendController);
        buffGastankFillRate = new BuffInterval("gastank_fill_rate_buff", GetCustomUserData, SetCustomUserData, SynchronizeCustomUserData, backendController);
        buffShopSale = new BuffInterval("shop_sale_buff", GetCustomUserData, SetCustomUserData, SynchronizeCustomUserData, backendController);
        buffLivesFillRate = new BuffInterval("lives_refill_rate_buff", GetCustomUserData, SetCustomUserData, SynchronizeCustomUserData, backendController);
        buffInfiniteLifes = new BuffInterval("infLives", GetCustomUserData, SetCustomUserData, SynchronizeCustomUserData, backendController);

        // Keys are taken from each buff's name, and the collection initializer adds them one by
        // one, so two buffs with the same name would make it throw.
        allBuffs = new ReadOnlyDictionary<string, BuffInterval>(new Dictionary<string, BuffInterval>()
        {
            { buffRocketsBonanza.name, buffRocketsBonanza },
            { buffDiamondBalloonMultiplier.name, buffDiamondBalloonMultiplier },
            { buffGastankFillRate.name, buffGastankFillRate },
            { buffShopSale.name, buffShopSale },
            { buffLivesFillRate.name, buffLivesFillRate },
            { buffInfiniteLifes.name, buffInfiniteLifes }
        });
    }

    /// <summary>
    /// Every buff is dereferenced, so this may only run between InitializeBuffs and CleanupBuffs.
    /// </summary>
    private void UpdateBuffs()
    {
        buffRocketsBonanza.Update();
        buffDiamondBalloonMultiplier.Update();
        buffGastankFillRate.Update();
        buffShopSale.Update();
        buffLivesFillRate.Update();
        buffInfiniteLifes.Update();
    }

    private void CleanupBuffs()
    {
        // Only drops the references, after OnDestroy's final tick.
        buffRocketsBonanza = null;
        buffDiamondBalloonMultiplier = null;
        buffGastankFillRate = null;
        buffShopSale = null;
        buffLivesFillRate = null;
        buffInfiniteLifes = null;
    }

    private void InitializeBuffs2()
    {
        // Game data supplies the sale percentage and the lives refill rate as each buff's
        // customInt1, and any change to the shop sale buff forces the shop's item list to refresh;
        // shopController must therefore exist before this runs.
        buffShopSale.customInt1 = dataLibrary.gameData.ShopSaleBuffPercents;
        buffShopSale.onChange += shopController.ForceAllItemsListChange;
        buffLivesFillRate.customInt1 = dataLibrary.gameData.LivesRefillBuffRate;
    }

    private void CleanupHeyzap()
    {
        HeyzapController.Cleanup();
    }

    /// <summary>
    /// Heyzap's audio start fades the theme music to 0.0 and its audio stop brings it back to 0.8,
    /// both passing 0.5 as the second argument.
    /// </summary>
    private void FadeMusicOut()
    {
        ThemeMusic.instance.FadeMusic(0.0f, 0.5f);
    }

    private void FadeMusicBack()
    {
        ThemeMusic.instance.FadeMusic(0.8f, 0.5f);
    }

    private void CleanupLocalNotifications()
    {
        if (localNotifications != null)
        {
            localNotifications.UnregisterForNotificationFired(KEY_NOTIFICATION_ALL_LIVE_RESTORED, OnNotificationLivesRestored);
            localNotifications.UnregisterForNotificationFired(KEY_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED, OnNotificationMessageCenterLimitsRestocked);
            localNotifications.Cleanup();
        }
        localNotifications = null;
    }

    private void InitializeRemoteContent()
    {
        // Remote content receives the data library after it has loaded.
        remoteContent = GetComponent<RemoteContentManager>();
        remoteContent.Initialize(dataLibrary);
    }

    private void CleanupRemoteContent()
    {
        if (remoteContent != null)
        {
            remoteContent.Cleanup();
            remoteContent = null;
        }
    }

    /// <summary>
    /// Runs when the lives reminder fires and unschedules it so it does not stay pending.
    /// </summary>
    private void OnNotificationLivesRestored(string notificationName)
    {
        DisableLivesNotifications();
    }

    private void OnNotificationMessageCenterLimitsRestocked(string notificationName)
    {
        DisableMessageCenterNotifications();
    }

    private void EnableLivesNotifications()
    {
        // Without a data library or user data there is nothing to base the reminder on, so none is
        // scheduled.
        if(dataLibrary == null || dataLibrary.userData == null)
        {
            return;
        }

        Scalar lives = dataLibrary.userData.lives;
        // Scheduled only when lives are below maximum, with the refill time left as the delay; for
        // example, 1,200 s left schedules it 1,200 s out.
        if (!lives.IsMax())
        {
            int timeLeft;
            int pastLeft;

            lifeRefill.GetTimeLeft(out timeLeft, out pastLeft);

            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"custom_id", KEY_NOTIFICATION_ALL_LIVE_RESTORED},
                {"small_icon", "hearts"}
            };

            localNotifications.ScheduleNotification(KEY_NOTIFICATION_ALL_LIVE_RESTORED, LocalizeNotForRenderingPlatformSpecific("notification.restored_all_lives_title"),
                LocalizeNotForRenderingPlatformSpecific("notification.restored_all_lives_message"), LocalizeNotForRenderingPlatformSpecific("notification.restored_all_lives_action"), timeLeft, data);
        }
    }

    private void DisableLivesNotifications()
    {
        if(localNotifications == null)
        {
            return;
        }
        localNotifications.UnscheduleNotification(KEY_NOTIFICATION_ALL_LIVE_RESTORED);
    }

    private void EnableMessageCenterNotifications()
    {
        if (localNotifications == null)
            return;

        const string KEY_ICON = "small_icon";

        // The reminder fires when the later of the two gift-sending limits is released. For
        // example, 600 s for Quaravel and 1800 s for Facebook schedules it at 1800 s. If neither
        // has a limit, nothing is scheduled.
        bool anyConstrainAlive = false;
        float timeLeft = 0.0f;

        // A null controller contributes nothing to either the flag or the delay.
        if(notificationsController != null)
        {
            bool anyConstrainExists = notificationsController.AnyGiftSendingConstrainExists;
            anyConstrainAlive = anyConstrainAlive || anyConstrainExists;
            if (anyConstrainExists)
                timeLeft = Mathf.Max(timeLeft, notificationsController.SecondsToReleaseClosestGiftSendingConstrain);
        }

        if(notificationsControllerForFacebook != null)
        {
            bool anyConstrainExists = notificationsControllerForFacebook.AnyGiftSendingConstrainExists;
            anyConstrainAlive = anyConstrainAlive || anyConstrainExists;
            if (anyConstrainExists)
                timeLeft = Mathf.Max(timeLeft, notificationsControllerForFacebook.SecondsToReleaseClosestGiftSendingConstrain);
        }

        if (anyConstrainAlive)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"custom_id", KEY_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED},
                {KEY_ICON, "box"}
            };
            localNotifications.ScheduleNotification(KEY_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED, LocalizeNotForRenderingPlatformSpecific("notification.message_center_limit_restocked.title"),
                LocalizeNotForRenderingPlatformSpecific("notification.message_center_limit_restocked.message"), LocalizeNotForRenderingPlatformSpecific("notification.message_center_limit_restocked.action"), timeLeft, data);
        }
    }

    private void DisableMessageCenterNotifications()
    {
        if (localNotifications == null)
            return;
        localNotifications.UnscheduleNotification(KEY_NOTIFICATION_MESSAGE_CENTER_LIMITS_RESTOCKED);
    }

    private void EnableGameNotifications()
    {
        // Needs notifications, game data and user data; otherwise nothing is scheduled.
        if(localNotifications == null || dataLibrary == null || dataLibrary.gameData == null || dataLibrary.userData == null)
        {
            return;
        }

        const string KEY_ICON = "small_icon";

        UserData userDataInstance = dataLibrary.userData;
        int totalLevels = dataLibrary.AvailableLevelsCount;
        int doneLevels = 0;

        // Counts levels 1 to totalLevels that are done with at least 4 stars; for example, 100
        // available levels with 97 qualifying picks the more-stars reminder.
        for (int i = 0; i < totalLevels; ++i)
        {
            int levelNumber = i + 1;
            bool isDone;
            int score;
            int stars;
            userDataInstance.GetLevelStats(levelNumber, out isDone, out score, out stars);
            if (isDone && stars >= 4)
                ++doneLevels;
        }

        // With zero available levels doneLevels equals totalLevels, so the completed-all reminder
        // is chosen.
        if (doneLevels < totalLevels)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"custom_id", KEY_NOTIFICATION_BACK_TO_GAME},
                {KEY_ICON, "balloon_star"}
            };
            localNotifications.ScheduleNotification(KEY_NOTIFICATION_BACK_TO_GAME, LocalizeNotForRenderingPlatformSpecific("notification.back_to_game_for_more_stars.title"),
                LocalizeNotForRenderingPlatformSpecific("notification.back_to_game_for_more_stars.message"), LocalizeNotForRenderingPlatformSpecific("notification.back_to_game_for_more_stars.action"), SECONDS_TO_SHOW_BACK_TO_GAME_NOTIFICATION, data);
        }
        else
        {
            // Both variants share KEY_NOTIFICATION_BACK_TO_GAME and the 259,200 s delay, and
            // differ only in icon and text.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                {"custom_id", KEY_NOTIFICATION_BACK_TO_GAME},
                {KEY_ICON, "balloon"}
            };
            localNotifications.ScheduleNotification(KEY_NOTIFICATION_BACK_TO_GAME, LocalizeNotForRenderingPlatformSpecific("notification.back_to_game_completed_all.title"),
                LocalizeNotForRenderingPlatformSpecific("notification.back_to_game_completed_all.message"), LocalizeNotForRenderingPlatformSpecific("notification.back_to_game_completed_all.action"), SECONDS_TO_SHOW_BACK_TO_GAME_NOTIFICATION, data);
        }
    }

    private void DisableGameNotifications()
    {
        if (localNotifications == null)
        {
            return;
        }
        localNotifications.UnscheduleNotification(KEY_NOTIFICATION_BACK_TO_GAME);
    }

    private void CleanupApplicationFlow()
    {
        if (applicationFlow != null)
        {
            applicationFlow.Cleanup();
            applicationFlow = null;
        }
    }

    private void InitializeLifeRefill()
    {
        // Lives refill reads the infinite-lives and refill-rate buffs, so both must exist before
        // this runs.
        lifeRefill = new LifeRefill(dataLibrary, buffInfiniteLifes, buffLivesFillRate);
    }

    private void CleanupLifeRefill()
    {
        if (lifeRefill != null)
        {
            lifeRefill.Cleanup();
            lifeRefill = null;
        }
    }

    private void InitializeAchievements()
    {
        // Three complex achievements group the listed parts, and three progressive ones count
        // toward targets that the gift handlers below advance: supporter 10, giver 100 and
        // community support 10.
        achievementsController = new AchievementsController(dataLibrary, quaravelConnect, quaravelHelpers);
        achievementsController.DefineComplexAchievement(QuaravelConstants.ACHIEVEMENT_LEVEL, new[] {
            QuaravelConstants.ACHIEVEMENT_NEWBIE,
            QuaravelConstants.ACHIEVEMENT_FUN_PARK,
            QuaravelConstants.ACHIEVEMENT_ALICE_IN_WONDERLAND,
            QuaravelConstants.ACHIEVEMENT_PIRATE,
            QuaravelConstants.ACHIEVEMENT_AQUA_LAND,
            QuaravelConstants.ACHIEVEMENT_WILD_WEST,
            QuaravelConstants.ACHIEVEMENT_DINO_WORLD,
            QuaravelConstants.ACHIEVEMENT_HAUNTED_FOREST,
            QuaravelConstants.ACHIEVEMENT_MR_FUN });
        achievementsController.DefineComplexAchievement(QuaravelConstants.ACHIEVEMENT_STAR_GAZER, new[] {
            QuaravelConstants.ACHIEVEMENT_5_LEVELS_WITH_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_25_LEVELS_WITH_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_75_LEVELS_WITH_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_FUN_PARK_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_ALICE_IN_WONDERLAND_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_PIRATE_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_AQUA_LAND_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_WILD_WEST_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_DINO_WORLD_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_HAUNTED_FOREST_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_ALL_ORIGINAL_LEVELS_ALL_STARS,
            QuaravelConstants.ACHIEVEMENT_DIAMOND_STAR,
            QuaravelConstants.ACHIEVEMENT_50_DIAMOND_STARS,
            QuaravelConstants.ACHIEVEMENT_DIAMOND_STARS_COLLECTOR });
        achievementsController.DefineComplexAchievement(QuaravelConstants.ACHIEVEMENT_TASKS, new[] {
            QuaravelConstants.ACHIEVEMENT_FRIEND_IN_NEED,
            QuaravelConstants.ACHIEVEMENT_SUPPORTER,
            QuaravelConstants.ACHIEVEMENT_GIVER,
            QuaravelConstants.ACHIEVEMENT_COMBINER,
            QuaravelConstants.ACHIEVEMENT_SCIENTIS,
            QuaravelConstants.ACHIEVEMENT_NEVER_ALONE,
            QuaravelConstants.ACHIEVEMENT_SOCIALBEE,
            QuaravelConstants.ACHIEVEMENT_BEST_FRIEND,
            QuaravelConstants.ACHIEVEMENT_COMMUNITY_SUPPORT,
            QuaravelConstants.ACHIEVEMENT_BLING });
        achievementsController.DefineProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_SUPPORTER, 10);
        achievementsController.DefineProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_GIVER, 100);
        achievementsController.DefineProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_COMMUNITY_SUPPORT, 10);
    }

    private void CleanupAchievements()
    {
        if (achievementsController != null)
        {
            achievementsController.Cleanup();
            achievementsController = null;
        }
    }

    private void InitializeQuaravelConnect()
    {
        try
        {
            // Debug logging is turned off before Connect is built against the production host with
            // default options.
            Connect.EnableDebugLogging = false;
            quaravelConnect = new Connect(HostConfiguration.ProductionHost, Connect.Options.Default);
            quaravelHelpers = new QuaravelHelpers(dataLibrary, popupFactory, quaravelConnect);
            quaravelHelpers.onQuaravelAuthorizationChange += OnQuaravelAuthChange;
            quaravelHelpers.onCatchedCurrentAuthorizedLeaderboardScore += OnCatchedCurrentAuthorizedLeaderboardScore;
            // Registered only if the Connect and helper constructors succeeded; on an exception
            // Quaravel is left out of the social hub.
            socialService.RegisterSocialService(quaravelHelpers);
        }
        catch (Exception e)
        {
            Debug.LogWarning(e);
        }
    }

    private void CleanupQuaravelConnect()
    {
        if (quaravelHelpers != null)
            quaravelHelpers.Cleanup();
    }

    private void InitializeFacebook()
    {
        // Facebook registers with the hub unconditionally, after Quaravel.
        facebookService = new FacebookService(dataLibrary, popupFactory);
        facebookService.onAuthorizationChange += OnFacebookAuthorizationChange;
        socialService.RegisterSocialService(facebookService);
    }

    private void CleanupFacebook()
    {
        if (facebookService != null)
        {
            facebookService.Cleanup();
            facebookService = null;
        }
    }

    private void CleanupGooglePlayGamesServices()
    {
        if (achievementsController != null)
        {
            achievementsController.onAchievementProgress -= GooglePlayGameServicesAchievementsMediator.OnAchievementProgress;
            achievementsController.onNewAchievementComplete -= GooglePlayGameServicesAchievementsMediator.OnAchievementComplete;
        }
    }

    private void InitializeChartboost()
    {
        ChartboostSDK.Chartboost.setAutoCacheAds(true);
    }

    private void InitializeObscuredPrefs()
    {
        // Runs first in Initialize, so the key is set before GetGameDataDescription or anything
        // else reads ObscuredPrefs.
        string secret = "OBSCURED_PREFS_CRYPTO_KEY";
        ObscuredPrefs.SetNewCryptoKey(secret);
    }

    private void InitializeActionManagerPool()
    {
        // Requests actions of each type in fixed counts and gives none back until every Give has
        // run; the list collects 11,736 top-level actions, beyond its starting capacity of 8,192,
        // so it grows as it fills.
        List<BaseAction> actions = new List<BaseAction>(8192);

        for (int i = 0; i < 1700; ++i) actions.Add(DelayTime.Give(0.0f));
        for (int i = 0; i < 900; ++i) actions.Add(Call.Give(null));
        for (int i = 0; i < 2500; ++i) actions.Add(Sequence.Give());
        for (int i = 0; i < 1500; ++i) actions.Add(ScaleTo.Give(Vector3.zero, 0.0f, false, true, true, true));
        // Each easing wrapper also Gives an inner DelayTime, which is not added to the list
        // itself.
        for (int i = 0; i < 600; ++i) actions.Add(EaseSine01Concave.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 1900; ++i) actions.Add(FadeUISpriteTo.Give(0.0f, 0.0f));
        for (int i = 0; i < 700; ++i) actions.Add(EaseExponentialOut.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 400; ++i) actions.Add(Simultaneity.Give(new List<FiniteTimeAction>()));
        for (int i = 0; i < 150; ++i) actions.Add(MoveLocalThroughPoints.Give(new Vector3[0], 0.0f));
        for (int i = 0; i < 400; ++i) actions.Add(MoveLocalTo.Give(Vector3.zero, 0.0f, false));
        for (int i = 0; i < 50; ++i) actions.Add(UpdateValue.Give(0.0f, 0.0f, 0.0f, null));
        for (int i = 0; i < 50; ++i) actions.Add(EaseSineInOut.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 50; ++i) actions.Add(EaseExponentialIn.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 100; ++i) actions.Add(MoveLocalBy.Give(Vector3.zero, 0.0f));
        for (int i = 0; i < 50; ++i) actions.Add(EaseElasticOut.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 650; ++i) actions.Add(EaseSine01Convex.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 8; ++i) actions.Add(RepeatForever.Give(DelayTime.Give(1.0f)));
        for (int i = 0; i < 4; ++i) actions.Add(FadeUIPanelTo.Give(0.0f, 0.0f));
        for (int i = 0; i < 4; ++i) actions.Add(Schedule.Give(null));
        for (int i = 0; i < 4; ++i) actions.Add(EaseSinIn.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 4; ++i) actions.Add(EaseSinOut.Give(DelayTime.Give(0.0f)));
        for (int i = 0; i < 4; ++i) actions.Add(FadeUIWidgetTo.Give(0.0f, 0.0f));
        for (int i = 0; i < 4; ++i) actions.Add(RotateBy.Give(Vector3.zero, 0.0f));
        for (int i = 0; i < 4; ++i) actions.Add(Repeat.Give(DelayTime.Give(0.0f), 1));

        // Everything is returned only after all the Gives have finished.
        for (int i = 0; i < actions.Count; ++i)
        {
            actions[i].GiveBack();
        }
    }

    private void InitializeSocialService()
    {
        socialService = new SocialHub();
    }

    private void CleanupSocialService()
    {
        if (socialService == null)
            return;

        socialService.Cleanup();
        socialService = null;
    }

    private void InitializePurchaseManager()
    {
        purchaseManager = GetComponent<PurchaseManager>();
        // Android purchases are validated remotely through Quaravel, wrapped so that validation
        // results also reach metrics.
        purchaseManager.AndroidPurchaseValidator = new PurchaseValidationBrokerForMetrics(new RemoteAndroidPurchaseValidation(quaravelHelpers));
    }

    private void CleanupPurchaseManager()
    {
    }

    private void InitializeBackendController1()
    {
        backendController = GetComponent<BackendController>();
    }

    private void InitializeBackendController2()
    {
        // Second phase, run once the data library exists; the target is fixed to Android.
        backendController.Initialize(dataLibrary, BackendTargetName.Android);
    }

    private void CleanupBackendController()
    {
        if (backendController != null)
            backendController.Cleanup();
        backendController = null;
    }

    private void InitializeGiftsController()
    {
        giftsController = GetComponent<GiftsController>();
        giftsController.Initialize(dataLibrary, allBuffs);
    }

    private void CleanupGiftsController()
    {
        // Unity's bool conversion is false for a destroyed component, so Cleanup runs only on a
        // live one.
        if (giftsController)
            giftsController.Cleanup();
        giftsController = null;
    }

    private void InitializeChallengeController()
    {
        challengeController = GetComponent<ChallengesController>();
        // The user ID is set before Initialize, so the controller starts with the current Quaravel
        // user; null is passed as the second argument.
        challengeController.onChallengeConfirmed += OnChallengeConfirmed;
        UpdateChallengeControllerUserID();
        challengeController.Initialize(dataLibrary, null);
    }

    private void CleanupChallengeController()
    {
        if (challengeController != null)
        {
            challengeController.Cleanup();
        }
        challengeController = null;
    }

    private void InitializeNotificationsController()
    {
        notificationsController = gameObject.AddComponent<NotificationsController>();
        // The Quaravel controller uses an empty prefix and the Facebook one uses "fb_", which
        // keeps the two controllers' data under separate keys.
        notificationsController.Initialize(dataLibrary, string.Empty);
        notificationsController.onGiftAccepted += OnGiftAccepted;
        notificationsController.onGiftSended += OnGiftSended;
        notificationsController.onRequestSended += OnRequestSended;
        notificationsController.onRequestAccepted += OnRequestAccepted;

        notificationsControllerForFacebook = gameObject.AddComponent<NotificationsController>();
        notificationsControllerForFacebook.Initialize(dataLibrary, "fb_");
        notificationsControllerForFacebook.onGiftAccepted += OnGiftAccepted;
        notificationsControllerForFacebook.onGiftSended += OnGiftSended;
        notificationsControllerForFacebook.onRequestSended += OnRequestSended;
        notificationsControllerForFacebook.onRequestAccepted += OnRequestAccepted;

        // Keyed by each service's serviceCodeName, so both the Quaravel and Facebook services must
        // already exist.
        notificationsControllerForSocialService = new Dictionary<string, NotificationsController>();
        notificationsControllerForSocialService[quaravelHelpers.serviceCodeName] = notificationsController;
        notificationsControllerForSocialService[facebookService.serviceCodeName] = notificationsControllerForFacebook;

        // Sets only the Quaravel controller's user ID; the Facebook one is set by
        // UpdateFacebookUserID when Facebook's authorization changes.
        UpdateNotificationControllerUserID();
    }

    private void CleanupNotificationsController()
    {
        // Both controllers get Cleanup, and then the map and both references are cleared.
        if (notificationsController != null)
        {
            notificationsController.Cleanup();
        }
        if (notificationsControllerForFacebook != null)
        {
            notificationsControllerForFacebook.Cleanup();
        }

        notificationsControllerForSocialService = null;
        notificationsController = null;
        notificationsControllerForFacebook = null;
    }

    private void InitializeShop()
    {
        shopController = new ShopController();
        // The shop receives the infinite-lives buff, purchases, Facebook and gifts, so all of them
        // must be built first.
        shopController.Initialize(dataLibrary, buffInfiniteLifes, popupFactory, purchaseManager, facebookService, giftsController);
    }

    private void InitializeSpinner()
    {
        spinner = new SpinnerController(dataLibrary);
    }

    private void CleanupSpinner()
    {
        spinner = null;
    }

    private void CleanupShop()
    {
        if (shopController != null)
        {
            shopController.Cleanup();
            shopController = null;
        }
    }

    #endregion

    #region Handling Methods

    private void OnFacebookAuthorizationChange()
    {
        UpdateFacebookUserID();
    }

    private void OnUserWasSwitched()
    {
        // Switching the local user and any Quaravel authorization change, whatever its type, both
        // refresh the Quaravel-side user IDs.
        UpdateControllersUsersID();
    }

    private void OnQuaravelAuthChange(QuaravelHelpers.AuthorizationChangeType changeType)
    {
        UpdateControllersUsersID();
    }

    /// <summary>
    /// Takes a score the Quaravel helpers report for the current user and, when the leaderboard ID
    /// has the form levelN, records it in that level's stats.
    /// </summary>
    private void OnCatchedCurrentAuthorizedLeaderboardScore(string leaderboardID, int score, int secondaryScore)
    {
        if( score <= 0 )
            return;
        if( String.IsNullOrEmpty( leaderboardID ) )
            return;

        if( dataLibrary == null || dataLibrary.gameData == null || dataLibrary.userData == null )
            return;

        // First of all it is leaderboard for sure.
        bool looksLikeALevel = leaderboardID.IndexOf("level") == 0;
        if( !looksLikeALevel )
            return;

        int levelNumber;
        // The text after "level" must parse as an int, so "level12" gives 12 and "levelX" is
        // dropped.
        if( !int.TryParse(leaderboardID.Substring("level".Length), out levelNumber) )
            return;

        GameData gameData = dataLibrary.gameData;
        ReadOnlyList<string> levelsSet = gameData.GetLevelsSet();
        UserData userData = dataLibrary.userData;

        // Only levels below the smaller of the unlocked and animated-unlocked counters are
        // updated; for example, unlocked 10 and animated 8 allow levels 1 to 7, and level 8 is
        // rejected by the >= test.
        int availableLevelsCount = Math.Min(userData.unlockedLevel.GetValue(), userData.animatedUnlockedLevel.GetValue());
        if( levelNumber < 1 || levelNumber > levelsSet.Count || levelNumber >= availableLevelsCount )
            return;

        // Level numbers are 1-based and the levels set is 0-based.
        int levelSetIndex = levelNumber - 1;
        string levelName = levelsSet[levelSetIndex];
        LevelData levelData = gameData.GetLevel(levelName);
        if( levelData == null )
            return;

        // Stars come from the level's own score thresholds; both the regular stats, with isDone
        // false, and the animated stats are updated.
        int stars = levelData.GetStarsForScore(score);
        userData.UpdateLevelStats(levelNumber, false, score, stars);
        userData.UpdateAnimatedLevelStats(levelNumber, score, stars);
    }

    private void UpdateControllersUsersID()
    {
        // The Unity bool checks skip controllers that are not assigned yet or already destroyed.
        if (challengeController)
            UpdateChallengeControllerUserID();
        if (notificationsController)
            UpdateNotificationControllerUserID();
    }

    private void UpdateFacebookUserID()
    {
        if( notificationsControllerForFacebook )
        {
            // Null unless the Facebook service exists and a user is authorized; otherwise the
            // user's gameIdentifier becomes the ID.
            ISocialGameUser facebookUser = facebookService != null && facebookService.isUserAuthorized ? facebookService.authorizedUser : null;
            notificationsControllerForFacebook.UserID = facebookUser != null ? facebookUser.gameIdentifier : null;
        }
    }

    private void UpdateChallengeControllerUserID()
    {
        // The ID is null unless Quaravel is authorized and the current user is not the default
        // local user.
        string userName = quaravelHelpers.IsAuthorized && !dataLibrary.CurrentUserIsDefault ? dataLibrary.userData.userName : null;
        challengeController.UserID = userName;
    }

    private void UpdateNotificationControllerUserID()
    {
        // Same rule as UpdateChallengeControllerUserID.
        string userName = quaravelHelpers.IsAuthorized && !dataLibrary.CurrentUserIsDefault ? dataLibrary.userData.userName : null;
        notificationsController.UserID = userName;
    }

    private void OnGiftAccepted(NotificationsControllerInternals.NotificationData notification)
    {
        // Shared by both notifications controllers, so gifts over Quaravel and over Facebook count
        // alike.
        GiftData gift = dataLibrary.gameData.GetGiftByID(notification.giftID);

        // Metrics get the gift type, the quantity and the user's unlocked level.
        MetricsBroker.GiftReceived(gift.type.ToString(), notification.quantity, ApplicationManager.instance.dataLibrary.userData.unlockedLevel.GetValue());

        if (achievementsController == null)
            return;

        if (!notification.isChallenge)
        {
            // Only non-challenge gifts of use type OnlyOne or RequestOnly count: best friend is
            // awarded and community support (target 10) is advanced with the sender ID as its
            // unique key.
            if (notification.giftUseType == GiftUseType.OnlyOne || notification.giftUseType == GiftUseType.RequestOnly)
            {
                achievementsController.AwardAchievement(QuaravelConstants.ACHIEVEMENT_BEST_FRIEND);
                achievementsController.UpdateProgressiveAchievementWithUniqueKey(QuaravelConstants.ACHIEVEMENT_COMMUNITY_SUPPORT, notification.senderID);
            }
        }
    }

    private void OnGiftSended(long giftId)
    {
        GiftData gift = dataLibrary.gameData.GetGiftByID(giftId);

        MetricsBroker.GiftSent(gift.type.ToString(), 1, ApplicationManager.instance.dataLibrary.userData.unlockedLevel.GetValue());

        if (achievementsController == null)
            return;

        // Each sent gift awards friend in need and adds 1 to supporter (target 10) and giver
        // (target 100); from zero, the tenth send reaches supporter's target.
        achievementsController.AwardAchievement(QuaravelConstants.ACHIEVEMENT_FRIEND_IN_NEED);
        achievementsController.UpdateProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_SUPPORTER, 1);
        achievementsController.UpdateProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_GIVER, 1);
    }

    private void OnRequestSended(long giftID)
    {
    }

    private void OnRequestAccepted(long giftID)
    {
        // An accepted request counts as a sent gift for both metrics and achievements.
        OnGiftSended(giftID);
    }

    private void OnChallengeConfirmed(ChallengeControllerInternals.ReadOnlyChallenge challenge)
    {
        if (achievementsController == null)
            return;

        // Awarded only when the user made some progress in the confirmed challenge.
        if (challenge.totalUserProgress > 0)
        {
            achievementsController.AwardAchievement(QuaravelConstants.ACHIEVEMENT_FIRST_CHALLENGE_COMPLETED);
        }
    }
    
    #endregion

    private static string LocalizeNotForRenderingPlatformSpecific(string localizationKey)
    {
        // Thin wrapper over the LocalizeNotForRendering string extension, used for all reminder
        // texts.
        return localizationKey.LocalizeNotForRendering();
    }

    private void CheckServerTime()
    {
        // this != null uses Unity's overloaded equality, which is false once the component is
        // destroyed, so a late callback from the data library does nothing.
        if( this != null && backendController != null )
            backendController.CheckServerTime();
    }
}
