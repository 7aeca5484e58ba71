using System.Text;
using System.IO;
using System;
using CodeStage.AntiCheat.ObscuredTypes;
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Ionic;
using Ionic.Zip;
using Path = System.IO.Path;

/// <summary>
/// Game data library.
/// </summary>
public class DataLibrary
{
    public delegate void LevelStatsAction(int levelNumber, string levelName, bool levelCompleted, int score, int stars, ref bool stop);

    public enum ReviewUserResponse
    {
        Unknown = -1,
        ReviewNow,
        AskLater,
        NeverAskAgain,
    }

    /// <summary>
    /// Event invoked when game data require update.
    /// </summary>
    public event System.Action onGameDataRequireUpdate;

    /// <summary>
    /// Event invoked before game data will be changed.
    /// </summary>
    public event System.Action onGameDataWillChange;

    /// <summary>
    /// Event invoked after game data was changed.
    /// </summary>
    public event System.Action onGameDataWasChanged;

    /// <summary>
    /// Notifies that library synchronization was performed.
    /// </summary>
    public event System.Action onSynchronizationWillBePerformed;

    /// <summary>
    /// Notifies that data library will perform user switching, just before switching happens.
    /// </summary>
    public event System.Action onUserWillSwitch;

    /// <summary>
    /// Notifies that data library has performed user switching, just after switching has been finished.
    /// </summary>
    public event System.Action onUserWasSwitched;

    public static readonly ObscuredString secret = "ÿÂNHÑe";
    private const string sn = "l";

    public const string KEY_LAST_USED_USER_NAME = "last_user_name";
    private const string KEY_GAME_DATA_UPDATE_REQUIRED = "game_data_update_required";
    private const string KEY_SECONDS_SPEND_IN_GAME = "seconds_spend_in_game";

    private const string KEY_USER_WAS_ASKED_FOR_HEAVY_DOWNLOADS_OVER_3G = "asked_for_heavy_downloads_over_3g";
    private const string KEY_ALLOW_HEAVY_DOWNLOADS_OVER_3G = "allow_heavy_downloads_over_3g";

    private const string KEY_PLAYED_SESSIONS = "played_sessions";
    private const string KEY_PLAYED_LEVELS = "played_levels";

    private const string KEY_LAST_REVIEW_ASK_TIME = "last_review_ask_time";
    private const string KEY_LAST_REVIEW_USER_RESPONSE = "last_review_user_response";
    private const string KEY_LAST_REVIEW_GAME_VERSION = "last_review_game_version";

    public const string EVENT_DAILY_VIDEO_WATCHED = "dailyVideoWatched";
    public const string EVENT_DAILY_FREE_SPIN_USED = "dailyFreeSpinUsed";

    private const string KEY_UNCLAIMED_REWARD = "HbLqKDrHh4_ur";
    private const string KEY_SPINNER_ANIMATION_BREAKED = "HbLqKDrHh4_sab";
    private const string KEY_SPINNER_UNLOCK_POPUP_SHOWED = "HbLqKDrHh4_swu";

    /// <summary>
    /// User data store.
    /// </summary>
    private EncryptedDataStore userDataStore;

    private System.DateTime secondsSpendInGameLastCheckTime;
    private double secondsSpendInGame;

    /// <summary>
    /// Game data.
    /// </summary>
    public GameData gameData { get; private set; }

    /// <summary>
    /// User data.
    /// </summary>
    public UserData userData { get; private set; }

    /// <summary>
    /// Common data.
    /// </summary>
    public CommonData commonData { get; private set; }

    /// <summary>
    /// Session data.
    /// </summary>
    public SessionData sessionData { get; private set; }

    /// <summary>
    /// Availability for daily video.
    /// </summary>
    public PeriodicallyAvailability dailyVideo { get; private set; }

    /// <summary>
    /// Availability for daily spin.
    /// </summary>
    public PeriodicallyAvailability dailySpin { get; private set; }

    /// <summary>
    /// Server time provider.
    /// </summary>
    public IServerTimeProvider serverTime { get; private set; }

    /// <summary>
    /// Indicates that current game data are outdated and update required.
    /// </summary>
    public bool gameDataRequireUpdate
    {
        get { return GameDataUpdateRequired; }
        private set { GameDataUpdateRequired = value; }
    }
    #region Lifecycle

    public DataLibrary(System.Action onCorruptedSave)
    {
        string deviceUid = SystemInfo.deviceUniqueIdentifier;
        sessionData = new SessionData();
        userDataStore = new EncryptedDataStore(secret, deviceUid, onCorruptedSave);
        commonData = new CommonData(userDataStore);
        secondsSpendInGame = DataUtils.SafeToDouble(commonData.Get(KEY_SECONDS_SPEND_IN_GAME), 0);
        secondsSpendInGameLastCheckTime = System.DateTime.UtcNow;
    }

    /// <summary>
    /// Initializes the library.
    /// </summary>
    /// <param name="serializedGameData">Serialized data.</param>
    /// <param name="serverTime">Server time.</param>
    /// <param name="synchronizeTime">Time synchronization delegate.</param>
    public void Initialize(
        object serializedGameData,
        IServerTimeProvider serverTime,
        BuffInterval buffShopSale,
        System.Action synchronizeTime
        )
    {
        this.serverTime = serverTime;

        // "0" stands for the default user. A missing or empty stored name falls back to it.
        string previousUser = userDataStore.GetString(KEY_LAST_USED_USER_NAME, "0");
        if (string.IsNullOrEmpty(previousUser))
            previousUser = "0";

        // Game data must exist before InternalSwitchUser, because InitializeUser reads lives
        // limits and level sets from gameData.
        DataUtils.SafeCall(onGameDataWillChange);
        gameData = new GameData(serializedGameData, buffShopSale);
        DataUtils.SafeCall(onGameDataWasChanged);

        // The first call does nothing because userData is still null here, so no switch event or
        // sync runs before any user exists.
        PrepareToUserSwitch();
        InternalSwitchUser(previousUser);

        // Prepare availability for daily video reward.
        System.Func<string, object> getUserData = key => userData != null ? userData.GetCustomData(key) : null;
        System.Action<string, object> setUserData = (key, value) => { if (userData != null) userData.SetCustomData(key, value); };
        System.Action synchronizeUserData = () => { if (userData != null) userData.Synchronize(); };
        dailyVideo = new PeriodicallyAvailability(
            "dailyVideo",
            gameData.DailyVideoInterval,
            getUserData,
            setUserData,
            synchronizeUserData,
            synchronizeTime,
            serverTime);
        
        // Prepare availability for daily free spin.
        dailySpin = new PeriodicallyAvailability(
            "dailySpin",
            gameData.SpinnerFreeSpinInterval,
            getUserData,
            setUserData,
            synchronizeUserData,
            synchronizeTime,
            serverTime);
    }

    /// <summary>
    /// Resets and resynchronizes update required flag.
    /// </summary>
    public void ResetUpdateRequiredFalg()
    {
        gameDataRequireUpdate = false;
    }

    /// <summary>
    /// Synchronize data library.
    /// </summary>
    public void Synchronize(bool important = false)
    {
        // Nothing is saved before Initialize has created a user, or after Cleanup has cleared the
        // data.
        if (commonData == null || userData == null)
            return;

        // The play time is folded into commonData before commonData is synchronized, so the new
        // total is included in the same save.
        UpdateSecondsSpendInGame();

        DataUtils.SafeCall(onSynchronizationWillBePerformed);

        commonData.Synchronize();
        userData.Synchronize();

        // The important flag has to be set on the store before its Synchronize call to affect this
        // save.
        if (important)
            userDataStore.MarkChangesAsImportant();

        userDataStore.Synchronize();
    }

    /// <summary>
    /// Cleanup library.
    /// </summary>
    public void Cleanup()
    {
        // onGameDataRequireUpdate and onSynchronizationWillBePerformed are not cleared here, so
        // their subscribers survive Cleanup.
        onGameDataWillChange = null;
        onGameDataWasChanged = null;

        onUserWillSwitch = null;
        onUserWasSwitched = null;

        if (commonData != null)
            commonData.Cleanup();

        if (userData != null)
            userData.Cleanup();

        if (dailySpin != null)
            dailySpin.Cleanup();

        if (dailyVideo != null)
            dailyVideo.Cleanup();

        gameData = null;
        commonData = null;
        userData = null;
        sessionData = null;
        dailyVideo = null;
        dailySpin = null;
        serverTime = null;
    }
    #endregion

    #region Game data
    /// <summary>
    /// Checks if game data require update.
    /// </summary>
    /// <param name="newGameDataVersion">Data version received from server.</param>
    /// <returns>'True' if game data should be updated from server, otherwise 'false'.</returns>
    public bool CheckIfGameDataRequireUpdate(GameDataVersion newGameDataVersion)
    {
        if (newGameDataVersion == null)
            return false;

        // No update is needed when the local client API is newer than the server's, or when the
        // local definition is already the same or newer. For example, local definition 7 against
        // server definition 7 clears the flag and returns false. An update is requested only when
        // the server definition is strictly higher and its client API is not older than the local
        // one.
        if ((gameData.version.clientAPI > newGameDataVersion.clientAPI) ||
            (gameData.version.definition >= newGameDataVersion.definition))
        {
            gameDataRequireUpdate = false;
            return false;
        }

        // Routed through GameDataRequireUpdate so the event fires only on the transition from
        // false to true, not on every check.
        GameDataRequireUpdate();
        return true;
    }

    /// <summary>
    /// Designates the game data should be updated from server.
    /// </summary>
    public void GameDataRequireUpdate()
    {
        // The guard keeps onGameDataRequireUpdate from firing repeatedly while the stored flag is
        // already set.
        if (!gameDataRequireUpdate)
        {
            gameDataRequireUpdate = true;
            DataUtils.SafeCall(onGameDataRequireUpdate);
        }
    }
    #endregion

    #region User data
    /// <summary>
    /// Indicates whether default user.
    /// </summary>
    public bool CurrentUserIsDefault
    {
        get { return userData.IsDefaultUser; }
    }

    /// <summary>
    /// Switches to default user.
    /// </summary>
    public void SwitchToDefaultUser()
    {
        // Switching to the default user does nothing when it is already active, so the store is
        // not rewritten needlessly.
        if (userData.IsDefaultUser)
            return;

        PrepareToUserSwitch();
        InternalSwitchUser("0");
        userDataStore.Synchronize();
    }

    /// <summary>
    /// Switches to another user.
    /// </summary>
    /// <param name="userName">Another user name.</param>
    public void SwitchUser(string userName)
    {
        // CheckUserName throws on a null, empty or "0" name. It returns false when the name
        // matches the current user case-insensitively, which makes a switch to the same user a
        // no-op.
        if (CheckUserName(userName))
        {
            PrepareToUserSwitch();
            InternalSwitchUser(userName);
        }
    }

    /// <summary>
    /// Migrates user data store records with another user name, 
    /// and switches data library to another data store with the same user name.
    /// </summary>
    /// <param name="newUserName">New user name.</param>
    public void MigrateUserDataAndSwitch(string newUserName)
    {
        if (CheckUserName(newUserName))
        {
            PrepareToUserSwitch();
            // Records are copied under the new name before switching, so InitializeUser loads the
            // migrated data. The old user's data was already synced by PrepareToUserSwitch.
            UserData.Migrate(userDataStore, userData.userName, userDataStore, newUserName);
            InternalSwitchUser(newUserName);
        }
    }

    /// <summary>
    /// Notifies that game data require update.
    /// </summary>
    public void NotifyGameDataRequireUpdate()
    {
        DataUtils.SafeCall(onGameDataRequireUpdate);
    }

    /// <summary>
    /// Gets value indicating how many seconds player spent in the game.
    /// </summary>
    public double SecondsSpendInGame
    {
        // Adds the time since the last save to the stored total without writing anything. A clock
        // moved backwards counts as zero rather than subtracting, so the reported total never
        // drops below the saved value.
        get { return secondsSpendInGame + System.Math.Max(0, (System.DateTime.UtcNow - secondsSpendInGameLastCheckTime).TotalSeconds); }
    }

    public bool MailReportGameProblem(string to, string title, string message)
    {
        string rootInternalPersistant = PathsHelper.InternalStoragePersistantPath;
        string rootInternalCache = PathsHelper.InternalStorageCachePath;
        string rootExternalPersistant = PathsHelper.ExternalStoragePersistantPath;
        string internalBugReportPath = Path.Combine(rootInternalPersistant, "bug_report");
        string zippedBugReportPath = Path.Combine(rootExternalPersistant, "game_report.dat");
        string diskUsageReportPath = Path.Combine(rootInternalCache, "disk_usage_report.txt");
        string gameReportSummaryPath = Path.Combine(rootInternalCache, "game_report_summary.txt");
        string commonLogPath = GameLog.SharedLogPath;
        string[] allLogBackupPaths = GameLog.AllSharedLogBackupPaths;

        // Create required directories and remove previous report.
        IOUtils.CreateDirectory(internalBugReportPath);
        // Earlier report files are deleted so that stale data does not end up in the new archive.
        IOUtils.SafeFileDelete(zippedBugReportPath, false);
        IOUtils.SafeFileDelete(diskUsageReportPath, false);
        IOUtils.SafeFileDelete(gameReportSummaryPath, false);

        // Collect disk usage information.
        List<DiskUsage.FileSize> sizes = new List<DiskUsage.FileSize>();
        // Only rexp is initialized, because the external path may be skipped. rinp and rica are
        // set through out.
        long rinp, rica, rexp = 0;
        DiskUsage.GetPathSummary(rootInternalPersistant, sizes, true, out rinp);
        DiskUsage.GetPathSummary(rootInternalCache, sizes, true, out rica);
        // External storage is skipped when it is the same location as internal, so files are not
        // listed twice.
        if (!PathsHelper.InternalAndExternalAreTheSame)
            DiskUsage.GetPathSummary(rootExternalPersistant, sizes, true, out rexp);
        using (FileStream diskUsageReport = new FileStream(diskUsageReportPath, FileMode.Create))
        using (StreamWriter diskUsageReportWriter = new StreamWriter(diskUsageReport))
        {
            foreach (DiskUsage.FileSize fs in sizes)
            {
                diskUsageReportWriter.Write(fs.size);
                diskUsageReportWriter.Write(' ');
                diskUsageReportWriter.WriteLine(fs.path);
            }
            diskUsageReportWriter.WriteLine("\nTotal:");
            // Bytes are converted to MiB by dividing by 1024*1024. For example, 3145728 B is
            // written as 3MiB.
            diskUsageReportWriter.WriteLine("* internal internal persistent storage {0}MiB ({1}B)", rinp * 1f / (1024 * 1024), rinp);
            diskUsageReportWriter.WriteLine("* internal internal cache storage {0}MiB ({1}B)", rica * 1f / (1024 * 1024), rica);
            if (!PathsHelper.InternalAndExternalAreTheSame)
                diskUsageReportWriter.WriteLine("* internal external persistent storage {0}MiB ({1}B)", rexp * 1f / (1024 * 1024), rexp);
        }

        // Create game report summary.
        VersionInfoSource vi = VersionInfo.GetDefaultVersionInfo();
        string report = string.Format(
            "Bundle identifier: '{0}'\n" +
            "Version: {1}\n" +
            "UID: '{2}'\n" +
            "SN: '{3}'\n" +
            "Title:\n{4}\n\n" +
            "Message:\n{5}\n\n",
            vi.bundleIdentifier,
            vi.GetVersionText(),
            SystemInfo.deviceUniqueIdentifier,
            sn,
            title,
            message
            );
        File.WriteAllText(gameReportSummaryPath, report);

        // Compress disk usage, game report summary, saved (backup) data storages, copied logs.
        using (ZipFile zip = new ZipFile(Encoding.UTF8))
        {
            zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
            // An empty directory name places the file at the root of the archive. Backups of the
            // store go under "s".
            zip.AddFile(diskUsageReportPath, string.Empty);
            zip.AddFile(gameReportSummaryPath, string.Empty);
            string[] userDataBackups = userDataStore.GetAllBackupPaths(false);
            zip.AddFiles(userDataBackups, false, "s");
            if (!string.IsNullOrEmpty(commonLogPath) && File.Exists(commonLogPath))
                zip.AddFile(commonLogPath, string.Empty);
            if (allLogBackupPaths != null && allLogBackupPaths.Length > 0)
                zip.AddFiles(allLogBackupPaths, false, string.Empty);
            zip.Save(zippedBugReportPath);
        }
        // The plain-text files are deleted once they are zipped, and only the archive is kept for
        // the email attachment.
        IOUtils.SafeFileDelete(diskUsageReportPath, false);
        IOUtils.SafeFileDelete(gameReportSummaryPath, false);

        // Show dialog to compose message on the device.
        Prime31.EtceteraAndroid.showEmailComposer(to, title, message, false, zippedBugReportPath);

        // Always returns true. A failing I/O step throws instead of returning false.
        return true;
    }

    private void InternalSwitchUser(string userName)
    {
        // The outgoing user's data is cleaned up before the new UserData replaces it on the shared
        // store.
        if (userData != null)
        {
            // Remove previous user data.
            userData.Cleanup();
        }

        // Save user name.
        if (string.Equals(userName, "0"))
        {
            // The default user is recorded by removing the key, and Initialize reads a missing key
            // as "0".
            userDataStore.DeleteKey(KEY_LAST_USED_USER_NAME);
        }
        else
        {
            userDataStore.SetString(KEY_LAST_USED_USER_NAME, userName);
        }

        // Initialize user data.
        InitializeUser(userName);
        // The last-used name is saved right away, so a restart reopens the same user.
        userDataStore.Synchronize();
    }

    private bool CheckUserName(string userName)
    {
        // The comparison ignores case, so both "0" and any differently cased form are rejected as
        // reserved for the default user.
        if (string.IsNullOrEmpty(userName) || string.Equals(userName, "0", System.StringComparison.OrdinalIgnoreCase))
            throw new System.ArgumentException("User name can't be null, empty or equal to 'default'.");

        return !string.Equals(userData.userName, userName, System.StringComparison.OrdinalIgnoreCase);
    }

    private void PrepareToUserSwitch()
    {
        // The event and the save run only when a user is loaded, so the outgoing user's changes
        // are saved before its data is cleaned up.
        if (userData != null)
        {
            DataUtils.SafeCall(onUserWillSwitch);
            Synchronize(false);
        }
    }

    private void InitializeUser(string userName)
    {
        userData = new UserData(userDataStore, userName, gameData.LivesInitialValue, gameData.LivesMaxValue, gameData);
        // The last played level is clamped to 1 through AvailableLevelsCount and then capped at
        // the unlocked level. For example, last played 250 with 192 available and unlocked 40
        // selects level 40.
        int levelNumber = MathUtils.Min(MathUtils.Clamp(userData.lastPlayedLevel.GetValue(), 1, AvailableLevelsCount), userData.unlockedLevel.GetValue());
        sessionData.lastPlayedLevel = levelNumber;
        SetSelectedLevel(levelNumber);
        
        // Raised after the new userData and the selected level are set, so listeners see the new
        // user's state.
        DataUtils.SafeCall(onUserWasSwitched);
    }

    private bool GameDataUpdateRequired
    {
        get
        {
            return DataUtils.SafeToBoolean(commonData.Get(KEY_GAME_DATA_UPDATE_REQUIRED), false);
        }
        set
        {
            // The value is written only when it changes, so repeated sets leave commonData
            // untouched.
            bool current = GameDataUpdateRequired;
            if (current != value)
            {
                commonData.Set(KEY_GAME_DATA_UPDATE_REQUIRED, value);
            }
        }
    }

    /// <summary>
    /// Adds the time elapsed since the last check to the running total, then persists it. Resetting
    /// the check time first means no interval is counted twice across successive calls. A negative
    /// interval from a clock change adds nothing.
    /// </summary>
    private void UpdateSecondsSpendInGame()
    {
        var now = System.DateTime.UtcNow;
        double secondsSpend = (now - secondsSpendInGameLastCheckTime).TotalSeconds;
        secondsSpendInGameLastCheckTime = now;
        secondsSpendInGame += System.Math.Max(0, secondsSpend);
        commonData.Set(KEY_SECONDS_SPEND_IN_GAME, secondsSpendInGame);
    }
    #endregion
    #region Session data
    /// <summary>
    /// Returns available levels count.
    /// </summary>
    public int AvailableLevelsCount
    {
        // The level count is capped at 192 even when the level set is longer.
        get { return System.Math.Min(gameData.GetLevelsSet().Count, QuaravelConstants.LAST_LEVEL_NUMBER); }
    }
    /// <summary>
    /// Selects level data.
    /// </summary>
    /// <param name="value">Level number starting from one.</param>
    public void SetSelectedLevel(int value)
    {
        // Reselecting the same level does nothing. Out-of-range numbers, empty names and missing
        // level data leave the selection unchanged.
        if (sessionData.selectedLevel != value)
        {
            int index = value - 1;
            int availableLevelsCount = AvailableLevelsCount;
            if ((index < 0) || (index >= availableLevelsCount))
                return;

            var levelsSet = gameData.GetLevelsSet();
            string levelName = levelsSet[index];
            if (string.IsNullOrEmpty(levelName))
                return;

            LevelData data = gameData.GetLevel(levelName);
            if (data == null)
                return;

            WorldInfo world = QuaravelConstants.GetWorldInfoForLevel(value);

            // All selection fields are assigned together, and only after every lookup has
            // succeeded, so a partial selection is never stored.
            sessionData.selectedLevel               = value;
            sessionData.selectedLevelName           = levelName;
            sessionData.selectedLevelData           = data;
            sessionData.selectedWorldNumber         = world.number;
            sessionData.selectedWorldThemeNumber    = world.themeNumber;

            Evt.Dispatch("Load DynamicGameplayBackgroundLoader");

            if (!SmartPool.adaptiveMeasure && (SmartPool.instance != null) && !string.IsNullOrEmpty(levelName))
                SmartPool.instance.sessionName = levelName;
        }
    }
    /// <summary>
    /// Visits levels stats.
    /// </summary>
    /// <param name="action">Level visit action.</param>
    public void VisitLevelStats(LevelStatsAction action)
    {
        VisitLevelStats(1, AvailableLevelsCount, action);
    }
    /// <summary>
    /// Visits levels stats in the given range.
    /// </summary>
    /// <param name="firstLevelNumber">First level's number in the range of levels including the first one.</param>
    /// <param name="lastLevelNumber">Last level's number in the range of levels including this one.</param>
    /// <param name="action">Level visit action.</param>
    public void VisitLevelStats(int firstLevelNumber, int lastLevelNumber, LevelStatsAction action)
    {
        if (action == null)
            throw new System.ArgumentNullException();

        // The bounds are first put in order, then clamped to 1 and to the full level-set count.
        // This range uses the whole set rather than the 192 cap in AvailableLevelsCount. The loop
        // ends early once the action sets stop.
        MathUtils.Order(ref firstLevelNumber, ref lastLevelNumber);
        var gameDataLevels = gameData.GetLevelsSet();

        firstLevelNumber = MathUtils.Max(firstLevelNumber, 1);
        lastLevelNumber = MathUtils.Min(lastLevelNumber, gameDataLevels.Count);

        bool stop = false;
        for (int index = firstLevelNumber - 1; index < lastLevelNumber && !stop; ++index)
        {
            int levelNumber = index + 1;
            string levelName = gameDataLevels[index];
            int score, stars;            
            bool levelCompleted;
            userData.GetLevelStats(levelNumber, out levelCompleted, out score, out stars);
            action(
                levelNumber,
                levelName,
                levelCompleted,

                score,
                stars,
                ref stop
                );
        }
    }

    #endregion

    #region Internet use consent
    /// <summary>
    /// When unchecked indicates that user wasn't asked whether it was ok to use 3G or Wi-Fi only for downloading heavy data files.
    /// </summary>
    public bool WasUserAskedForUse3GForDownloadingHeavyFiles
    {
        get { return DataUtils.SafeToBoolean(commonData.Get(KEY_USER_WAS_ASKED_FOR_HEAVY_DOWNLOADS_OVER_3G), false); }
        set
        {
            bool current = WasUserAskedForUse3GForDownloadingHeavyFiles;
            if (current != value)
            {
                commonData.Set(KEY_USER_WAS_ASKED_FOR_HEAVY_DOWNLOADS_OVER_3G, value);
            }
        }
    }
    /// <summary>
    /// When unchecked indicates that user disallowed to download all heavy files over 3G only to preserve user's network traffic.
    /// </summary>
    public bool IsAllowedHeavyDownloadsOver3G
    {
        get { return DataUtils.SafeToBoolean(commonData.Get(KEY_ALLOW_HEAVY_DOWNLOADS_OVER_3G), false); }
        set
        {
            bool current = IsAllowedHeavyDownloadsOver3G;
            if (current != value)
            {
                commonData.Set(KEY_ALLOW_HEAVY_DOWNLOADS_OVER_3G, value);
            }
        }
    }
    #endregion
    #region Statistics

    private bool playedSessionIncreased;

    public void TryIncreaseTotalPlayedSessions()
    {
        if (playedSessionIncreased)
            return;

        playedSessionIncreased = true;

        // Adding 1 to int.MaxValue wraps to a negative number, and then the comparison fails and
        // the stored count stays put. The flag allows only one increment per DataLibrary instance.
        int currentCount = GetTotalPlayedSessionsCount();
        int newCount = currentCount + 1;
        if (currentCount < newCount)
        {
            commonData.Set(KEY_PLAYED_SESSIONS, newCount);
        }
    }

    public int GetTotalPlayedSessionsCount()
    {
        return DataUtils.SafeToInt(commonData.Get(KEY_PLAYED_SESSIONS), 0);
    }

    public void IncreaseTotalPlayedLevels()
    {
        int currentCount = GetTotalPlayedLevels();
        // This check keeps the count from wrapping past int.MaxValue.
        int newCount = currentCount + 1;
        if (currentCount < newCount)
        {
            commonData.Set(KEY_PLAYED_LEVELS, newCount);
        }
    }

    public int GetTotalPlayedLevels()
    {
        return DataUtils.SafeToInt(commonData.Get(KEY_PLAYED_LEVELS), 0);
    }

    #endregion

    #region Review (rating) request

    public void SetLastReviewAskTime(System.DateTime utcTime)
    {
        double t = TimeUtils.DateTimeToTimestampInSeconds(utcTime);
        commonData.Set(KEY_LAST_REVIEW_ASK_TIME, t);
    }

    public System.DateTime? GetLastReviewAskTime()
    {
        object value;
        if (commonData.TryGet(KEY_LAST_REVIEW_ASK_TIME, out value))
        {
            // A value present but unreadable converts as timestamp 0.
            return TimeUtils.DateTimeFromTimestampInSeconds(DataUtils.SafeToDouble(value, 0));
        }
        
        return null;
    }

    public void SetLastReviewUserResponse(ReviewUserResponse value)
    {
        commonData.Set(KEY_LAST_REVIEW_USER_RESPONSE, (int)value);
    }

    public ReviewUserResponse GetLastReviewUserResponse()
    {
        // A missing or unrecognized stored value reads as Unknown (-1).
        return DataUtils.SafeToEnum(commonData.Get(KEY_LAST_REVIEW_USER_RESPONSE), ReviewUserResponse.Unknown, true);
    }

    public void SetLastReviewGameVersion(string value)
    {
        commonData.Set(KEY_LAST_REVIEW_GAME_VERSION, value);
    }

    public string GetLastReviewGameVersion()
    {
        return DataUtils.SafeToString(commonData.Get(KEY_LAST_REVIEW_GAME_VERSION), string.Empty);
    }
    #endregion

    #region Daily availabilities
    /// <summary>
    /// Checks whether video reward is available.
    /// </summary>
    /// <returns>True if daily video is available; false otherwise.</returns>
    public bool IsTimeForDailyVideo()
    {
        return dailyVideo.isAvailable;
    }
    /// <summary>
    /// Marks daily video reward as watched.
    /// </summary>
    public void MarkDailyVideoWatched()
    {
        // The timer is consumed before the event goes out, so listeners see the next available
        // time.
        dailyVideo.Consume();
        Evt.Dispatch(EVENT_DAILY_VIDEO_WATCHED);
    }
    /// <summary>
    /// When next daily video will be available.
    /// </summary>
    /// <returns>Server time when next daily video reward will be available.</returns>
    public ServerDateTime WhenDailyVideoWillBeAvailable()
    {
        return dailyVideo.availableTime;
    }
    /// <summary>
    /// Checks whether free spin is available.
    /// </summary>
    /// <returns>True if daily free spin is available; false otherwise.</returns>
    public bool IsTimeForDailyFreeSpin()
    {
        return dailySpin.isAvailable;
    }
    /// <summary>
    /// Marks daily free spin as used.
    /// </summary>
    public void MarkDailyFreeSpinAsUsed()
    {
        dailySpin.Consume();
        Evt.Dispatch(EVENT_DAILY_FREE_SPIN_USED);
    }
    /// <summary>
    /// When next free spin will be available.
    /// </summary>
    public ServerDateTime WhenDailyFreeSpinWillBeAvailable()
    {
        return dailySpin.availableTime;
    }
    #endregion

    #region Spinner
    /// <summary>
    /// Checks whether current user still has unclaimed spin reward.
    /// </summary>
    public bool UnclaimedSpinRewardExists()
    {
        return !string.IsNullOrEmpty(GetUnclaimedSpinRewardId());
    }
    /// <summary>
    /// Returns current user unclaimed reward identifier if any.
    /// </summary>
    public string GetUnclaimedSpinRewardId()
    {
        return DataUtils.SafeToString(userData.GetCustomData(KEY_UNCLAIMED_REWARD));
    }
    /// <summary>
    /// Sets user unclaimed reward identifier.
    /// </summary>
    /// <param name="value">Unclaimed reward identifier or null if it no longer exists.</param>
    public void SetUnclaimedSpinRewardId(string value)
    {
        string actual = GetUnclaimedSpinRewardId();
        // Null and empty are both treated as no reward, and the key is removed rather than stored
        // as empty.
        if (actual != value)
        {
            if (string.IsNullOrEmpty(value))
            {
                userData.RemoveCustomData(KEY_UNCLAIMED_REWARD);
            }
            else
            {
                userData.SetCustomData(KEY_UNCLAIMED_REWARD, value);
            }
        }
    }
    /// <summary>
    /// Checks whether spinner was already unlocked.
    /// </summary>
    public bool IsSpinnerUnlocked()
    {
        // The spinner counts as unlocked once the level before the unlocked one has reached
        // SpinnerUnlockLevel. For example, unlocked level 6 with an unlock level of 5 gives 5 >=
        // 5, which is true.
        int lastUnlocked = userData.unlockedLevel.GetValue() - 1;
        return lastUnlocked >= gameData.SpinnerUnlockLevel;
    }
    /// <summary>
    /// Checks whether spinner unlock popup was showed.
    /// </summary>
    public bool WasSpinnerUnlockPopupShowed()
    {
        return DataUtils.SafeToBoolean(userData.GetCustomData(KEY_SPINNER_UNLOCK_POPUP_SHOWED));
    }
    /// <summary>
    /// Checks control flags whether spinner animation was breaked by the moment of server reward
    /// so to avoid rewarding twice by the same reason.
    /// </summary>
    public bool SpinnerAnimationWasBreaked()
    {
        return DataUtils.SafeToBoolean(userData.GetCustomData(KEY_SPINNER_ANIMATION_BREAKED));
    }
    /// <summary>
    /// Sets value whether spinner animation was breaked.
    /// </summary>
    /// <param name="value"></param>
    public void SetSpinnerAnimationWasBreaked(bool value)
    {
        // The value is written only when it changes, which avoids needless writes to user data.
        if (SpinnerAnimationWasBreaked() != value)
        {
            userData.SetCustomData(KEY_SPINNER_ANIMATION_BREAKED, value);
        }
    }
    /// <summary>
    /// Sets whether spinner unlock popup was showed.
    /// </summary>
    /// <param name="value"></param>
    public void SetSpinnerUnlockPopupSowed(bool value)
    {
        if (WasSpinnerUnlockPopupShowed() != value)
        {
            userData.SetCustomData(KEY_SPINNER_UNLOCK_POPUP_SHOWED, value);
        }
    }
    #endregion
}
