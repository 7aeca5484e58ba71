/*
 * Downloads map asset bundles, called fragments, as the player's progress unlocks them, and tracks
 * whether each one is cached. Initialize removes duplicate entries from fragmentRequirements,
 * reads cache state and sizes, indexes fragments by world number, sorts them with
 * MapFragmentComparer, subscribes to bundle-cache and user-progress events, and schedules every
 * fragment whose requirements are met. Scheduled fragments wait in a sorted list and download one
 * at a time through the bundle manager while background downloading is enabled. Repeated failures
 * pause the whole queue with an error until ResumeDownloading. Byte totals of scheduled and
 * completed fragments drive the progress events, and Cleanup (also run from OnDestroy) detaches
 * everything.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace GameMap
{
    public sealed class RemoteContentManager : MonoBehaviour
    {
        #region public api

        /// <summary>
        /// Begin and End bracket a download session. Begin fires when DownloadNextFragment finds
        /// scheduled work. End fires when the queue empties, or when downloading stops while no
        /// fragment is in flight.
        /// </summary>
        public event Action onDownloadingBegin;
        public event Action onDownloadingEnd;
        public event Action onFragmentCacheStateChanged;
        public event Action<float> onDownloadingProgressChange;
        public event Action<string> onDownloadingError;
        public event Action onDownloadingResume;
        public event Action onAssetBundlesCacheClean;

        /// <summary>
        /// When set, Initialize raises each fragment's gate, unlocked-level and played-level
        /// requirements to at least the highest seen earlier in the list. This happens only in play
        /// mode.
        /// </summary>
        public bool nextFragmentMustHaveGreaterOrEqualRequirements;

        public List<MapFragmentRequirement> fragmentRequirements;

        public bool IsDownloadingInProgress { get { return downloadingDuringProgress; } }
        /// <summary>
        /// Outside a session the progress reads 1. During a session it is the byte-weighted
        /// fraction from CalculateCurrentProgress.
        /// </summary>
        public float DownloadingProgress { get { return downloadingDuringProgress ? CalculateCurrentProgress() : 1; } }
        public bool IsDownloadingPausedByError { get { return downloadingPausedByError; } }

        public bool AreAllFragmentsDownloadedForWorldNumber(int worldNumber)
        {
            List<MapFragmentRequirement> fragmentsInWorld;
            // A world with no fragments reports false rather than true.
            if (!worldNumberToFragmentRequirement.TryGetValue(worldNumber, out fragmentsInWorld) || fragmentsInWorld == null)
            {
                return false;
            }
            for(int i = 0, n = fragmentsInWorld.Count; i < n; i++)
            {
                MapFragmentRequirement fragment = fragmentsInWorld[i];
                if (!fragment.isCached)
                {
                    return false;
                }
            }
            return true;
        }

        public string GetLastErrorDescription() { return lastErrorDescription; }

        public ErrorCode GetLastErrorCode() { return lastErrorCode; }

        public void CheckIfAllRequiredAssetsAreCached()
        {
            for (int i = 0, n = fragmentRequirements.Count;i < n;i++)
            {
                MapFragmentRequirement requirement = fragmentRequirements[i];
                string bundleName = requirement.bundleName;
                // Refreshes isCached from the bundle manager without touching the schedule or
                // raising any event.
                requirement.isCached = bundleManager.IsAssetBundleCached(bundleName);
            }
        }

        #endregion




        #region private variables
        /// <summary>
        /// This counts retries after the first attempt, so a fragment gets up to four attempts
        /// before the queue pauses.
        /// </summary>
        private const int  MAX_RETRIES_COUNT = 3;


        private DataLibrary dataLibrary;
        private Garravel.AssetBundleManagerWithDependencies bundleManager;
        /// <summary>
        /// The list is kept sorted by mapFragmentComparer through InsertAndKeepOrder, so index 0 is
        /// always the next fragment to download.
        /// </summary>
        private List<MapFragmentRequirement> fragmentsScheduledToDownload;

        /// <summary>
        /// A fragment related to several worlds appears in each of those worlds' lists.
        /// </summary>
        private Dictionary<int, List<MapFragmentRequirement>> worldNumberToFragmentRequirement;

        /// <summary>
        /// This is the fragment whose download is running. While it is set, DownloadNextFragment
        /// starts nothing, and a retry keeps it set.
        /// </summary>
        private MapFragmentRequirement fragmentDuringDownload;
        private string lastErrorDescription;
        private ErrorCode lastErrorCode;
        private bool allowFragmentsDownloadingInBackground;
        private bool downloadingDuringProgress;
        private bool downloadingPausedByError;
        /// <summary>
        /// Both totals are sums of bundleSize. totalBytesToDownload grows with every scheduled
        /// fragment and totalBytesDownloaded with every completed one, so finished fragments stay
        /// in the denominator until the totals are reset.
        /// </summary>
        private float totalBytesDownloaded;
        private float totalBytesToDownload;
        /// <summary>
        /// The fraction (0..1) of the current bundle reported by the bundle manager, including its
        /// dependencies.
        /// </summary>
        private float fragmentDuringDownloadProgress;
        private readonly MapFragmentComparer mapFragmentComparer = new MapFragmentComparer();
        #endregion




        #region initialization
        [Serializable]
        public class MapFragmentRequirement
        {
            [SerializeField]
            public string bundleName;

            [SerializeField]
            public int priority;

            [SerializeField]
            public int[] relatedWorldNumbers;

            [SerializeField]
            public int requiredUnlockedGate = -1;

            [SerializeField]
            public int requiredUnlockedLevel = -1;

            [SerializeField]
            public int requiredPlayedLevel = -1;

            [NonSerialized]
            public bool isCached;

            /// <summary>
            /// Marks a bundle that disappeared from the cache after being cached. Such a fragment
            /// sorts last, and reaching it pauses the queue until ResumeDownloading clears the
            /// mark.
            /// </summary>
            [NonSerialized]
            public bool isUncached;

            [NonSerialized]
            public bool isScheduled;

            /// <summary>
            /// Set once in Initialize. It serves as the weight of this fragment in the progress
            /// calculation.
            /// </summary>
            [NonSerialized]
            public int bundleSize;

            [NonSerialized]
            public int retries;

            /// <summary>
            /// Stays -1 when no related worlds are given.
            /// </summary>
            [NonSerialized]
            public int minRelatedWorldNumber = -1;
        }

        private class MapFragmentComparer : IComparer<MapFragmentRequirement>
        {
            /// <summary>
            /// Example: fragment A is intact and in world 3, while fragment B is uncached and in
            /// world 1. Corruption is compared first, so the comparison returns -1 and A sorts
            /// before B despite its higher world.
            /// </summary>
            public int Compare(MapFragmentRequirement a, MapFragmentRequirement b)
            {
                bool aCorrupted = a.isUncached;
                bool bCorrupted = b.isUncached;
                if (aCorrupted != bCorrupted) { return bCorrupted ? -1 : 1; }; // first order by corruption

                int aFirstWorld = a.minRelatedWorldNumber;
                int bFirstWorld = b.minRelatedWorldNumber;
                if (aFirstWorld != bFirstWorld) { return aFirstWorld < bFirstWorld ? -1 : 1; } // for same corruption state order by lower related level

                int aLevel = a.requiredPlayedLevel;
                int bLevel = b.requiredPlayedLevel;
                if (aLevel != bLevel) { return aLevel < bLevel ? -1 : 1; } // for same lower level order by required lower level

                int aLevelReq = a.requiredUnlockedLevel;
                int bLevelReq = b.requiredUnlockedLevel;
                if(aLevelReq != bLevelReq) { return aLevelReq < bLevelReq ? -1 : 1; } // then order by required lower unlocked level

                int aGate = a.requiredUnlockedGate;
                int bGate = b.requiredUnlockedGate;
                if (aGate != bGate) { return aGate < bGate ? -1 : 1; } // for same lower unlocked levels order by required lower gate

                int aPriority = a.priority;
                int bPriority = b.priority;
                if (aPriority != bPriority) { return aPriority < bPriority ? -1 : 1; } // for same lower gate order by priority

                return TextUtils.CompareNaturalAscending(a.bundleName, b.bundleName, StringComparison.Ordinal); // otherwise order by name
            }
        }

        public void Initialize(DataLibrary dataLibrary)
        {
            this.dataLibrary = dataLibrary;
            bundleManager = Garravel.MonoSingleton<Garravel.AssetBundleManagerWithDependencies>.instance;
            fragmentsScheduledToDownload = new List<MapFragmentRequirement>();
            worldNumberToFragmentRequirement = new Dictionary<int, List<MapFragmentRequirement>>();

            {
                // The first entry with a given bundle name is kept and later ones are removed.
                // Stepping i and n back re-checks the element that shifted into slot i.
                HashSet<string> allBundleNames = new HashSet<string>();

                for(int i = 0, n = fragmentRequirements.Count; i < n; i++)
                {
                    MapFragmentRequirement requirement = fragmentRequirements[i];
                    if (!allBundleNames.Add(requirement.bundleName))
                    {
                        fragmentRequirements.RemoveAt(i);
                        i--;
                        n--;
                    }
                }
            }

            int maximalAchievedUnlockedGate = -1;
            int maximalAchievedUnlockedLevel = -1;
            int maximalAchievedLatestPlayedLevel = -1;

            for (int i = 0,n = fragmentRequirements.Count;i < n;i++)
            {
                MapFragmentRequirement requirement = fragmentRequirements[i];

                #region initialize information
                string bundleName = requirement.bundleName;
                // Cache state and size are read once here. After that, the cache events keep
                // isCached current.
                requirement.isCached = bundleManager.IsAssetBundleCached(bundleName);
                requirement.bundleSize = bundleManager.GetAssetBundleSize(bundleName);

                if (requirement.relatedWorldNumbers != null && requirement.relatedWorldNumbers.Length > 0)
                {
                    requirement.minRelatedWorldNumber = Garravel.MathUtils.Min(requirement.relatedWorldNumbers);
                }
                #endregion




                #region worldNumberToFragmentRequirement
                for (int j = 0;j < requirement.relatedWorldNumbers.Length;j++)
                {
                    int worldNumber = requirement.relatedWorldNumbers[j];

                    List<MapFragmentRequirement> requirementsInWorld;
                    if (!worldNumberToFragmentRequirement.TryGetValue(worldNumber, out requirementsInWorld))
                    {
                        worldNumberToFragmentRequirement[worldNumber] = requirementsInWorld = new List<MapFragmentRequirement>();
                    }
                    requirementsInWorld.Add(requirement);
                }
                #endregion




                #region flag ordered requirements
                // force fragments require forever increase or stay on same level
                if (nextFragmentMustHaveGreaterOrEqualRequirements && Application.isPlaying)
                {
                    // Example: gate requirements of -1, 5 and 3 in list order become -1, 5 and 5,
                    // because 3 is below the running maximum of 5. The level and played-level
                    // fields below follow the same pattern.
                    if (maximalAchievedUnlockedGate <= requirement.requiredUnlockedGate)
                    {
                        maximalAchievedUnlockedGate = requirement.requiredUnlockedGate;
                    }
                    else
                    {
                        requirement.requiredUnlockedGate = maximalAchievedUnlockedGate;
                    }

                    if (maximalAchievedUnlockedLevel <= requirement.requiredUnlockedLevel)
                    {
                        maximalAchievedUnlockedLevel = requirement.requiredUnlockedLevel;
                    }
                    else
                    {
                        requirement.requiredUnlockedLevel = maximalAchievedUnlockedLevel;
                    }

                    if (maximalAchievedLatestPlayedLevel <= requirement.requiredPlayedLevel)
                    {
                        maximalAchievedLatestPlayedLevel = requirement.requiredPlayedLevel;
                    }
                    else
                    {
                        requirement.requiredPlayedLevel = maximalAchievedLatestPlayedLevel;
                    }
                }
                #endregion
            }
            // In the editor the list keeps its authored order. In play mode the sort runs after
            // the clamping pass, so clamping follows authored order rather than sorted order.
            if (Application.isPlaying)
            {
                fragmentRequirements.Sort(mapFragmentComparer);
            }

            bundleManager.onAssetBundleCached += OnAssetBundleCached;
            bundleManager.onAssetBundleUncached += OnAssetBundleUncached;
            bundleManager.onAssetBundlesCacheClean += OnAssetBundleCacheClean;

            dataLibrary.onUserWillSwitch += OnUserWillSwitch;
            dataLibrary.onUserWasSwitched += OnUserWasSwitched;

            // Changes to the gate, unlocked level or latest played level each trigger a rescan for
            // newly eligible fragments.
            UserProgressRegister();
            // Eligible fragments are scheduled here. Downloading starts now only if background
            // downloading is already enabled.
            CheckAndScheduleAllPendingFragments();
        }

        /// <summary>
        /// Cleanup can run twice, explicitly and again from OnDestroy. Because bundleManager and
        /// dataLibrary are nulled at the end, the second pass cancels and detaches nothing.
        /// </summary>
        public void Cleanup()
        {
            onDownloadingBegin = null;
            onDownloadingEnd = null;
            onDownloadingProgressChange = null;

            CancelCurrentFragmentDownloading();

            if (bundleManager != null)
            {
                bundleManager.onAssetBundleCached -= OnAssetBundleCached;
                bundleManager.onAssetBundleUncached -= OnAssetBundleUncached;
                bundleManager.onAssetBundlesCacheClean -= OnAssetBundleCacheClean;
            }

            if (dataLibrary != null)
            {
                dataLibrary.onUserWillSwitch -= OnUserWillSwitch;
                dataLibrary.onUserWasSwitched -= OnUserWasSwitched;
            }

            UserProgressUnregister();

            dataLibrary = null;
            bundleManager = null;
        }
        #endregion




        #region downloading state managment
        /// <summary>
        /// Enabling starts the next download if none is running. Disabling does not cancel a
        /// running download, and it ends the session immediately only when no fragment is in
        /// flight.
        /// </summary>
        public void SetEnableDownloadingInBackground(bool value)
        {
            if (allowFragmentsDownloadingInBackground == value)
            {
                return;
            }
            allowFragmentsDownloadingInBackground = value;

            if (value)
            {
                DownloadNextFragment();
            }
            else
            {
                if (fragmentDuringDownload == null)
                {
                    NotifyDownloadEnd();
                }
            }
        }

        /// <summary>
        /// Clears the error pause and every isUncached mark, so those fragments no longer stop
        /// DownloadNextFragment. onDownloadingResume fires before this state is cleared. The
        /// download restarts here only if background downloading is allowed.
        /// </summary>
        public void ResumeDownloading()
        {
            if (onDownloadingResume != null) { onDownloadingResume(); }

            downloadingPausedByError = false;
            lastErrorDescription = null;
            lastErrorCode = ErrorCode.NoError;
            for (int i = 0, n = fragmentRequirements.Count; i < n; i++)
            {
                MapFragmentRequirement requirement = fragmentRequirements[i];
                requirement.isUncached = false;
            }
            if (allowFragmentsDownloadingInBackground)
            {
                DownloadNextFragment();
            }
        }

        /// <summary>
        /// Restarts the progress baseline: the downloaded count becomes 0 and the total becomes the
        /// sizes of scheduled fragments that are not yet cached. Example: with 30 and 70 bytes
        /// scheduled and the 30-byte bundle already cached, the total becomes 70.
        /// </summary>
        public void UpdateProgressBaseValues()
        {
            totalBytesDownloaded = 0;
            totalBytesToDownload = 0;
            List<MapFragmentRequirement> scheduled = fragmentsScheduledToDownload;
            for (int i = 0, n = scheduled.Count; i < n; i++)
            {
                MapFragmentRequirement requirement = scheduled[i];
                if (requirement.isCached || !requirement.isScheduled)
                {
                    continue;
                }
                totalBytesToDownload += requirement.bundleSize;
            }
        }
        #endregion




        #region delegates
        private void UserProgressRegister()
        {
            // This uses Unity's destroyed-object comparison, so a destroyed component does not
            // subscribe to user progress.
            if (this != null && dataLibrary != null)
            {
                UserData user = dataLibrary.userData;
                if (user != null)
                {
                    user.unlockedGate.onChange += OnScalarChange;
                    user.unlockedLevel.onChange += OnScalarChange;
                    user.latestPlayedLevel.onChange += OnScalarChange;
                }
            }
        }

        private void UserProgressUnregister()
        {
            if (dataLibrary == null)
            {
                return;
            }
            UserData user = dataLibrary.userData;
            if (user == null)
            {
                return;
            }
            user.unlockedGate.onChange -= OnScalarChange;
            user.unlockedLevel.onChange -= OnScalarChange;
            user.latestPlayedLevel.onChange -= OnScalarChange;
        }

        private void OnDestroy()
        {
            Cleanup();
        }

        private void OnAssetBundleCached(string bundleName)
        {
            List<MapFragmentRequirement> requirements = fragmentRequirements;
            for (int i = 0, n = requirements.Count; i < n; i++)
            {
                MapFragmentRequirement requirement = requirements[i];
                if (!String.Equals(requirement.bundleName, bundleName, StringComparison.Ordinal))
                {
                    continue;
                }
                // Only the first matching fragment is updated, since bundle names are unique after
                // Initialize. Completing it adds its bytes to the downloaded total even when the
                // bundle was cached by a path other than this manager's download.
                bool oldCacheValue = requirement.isCached;
                requirement.isCached = true;
                requirement.isUncached = false;
                CompleteScheduledFragment(requirement);

                if (oldCacheValue != requirement.isCached)
                {
                    NotifyFragmentCacheStateChanged();
                }
                break;
            }
        }

        private void OnAssetBundleUncached(string bundleName)
        {
            List<MapFragmentRequirement> requirements = fragmentRequirements;
            for (int i = 0, n = requirements.Count; i < n; i++)
            {
                MapFragmentRequirement requirement = requirements[i];

                // Only fragments currently marked cached react. The rescan reschedules the lost
                // bundle, and the loop has no break, so each cached entry with that name is
                // handled.
                if (!requirement.isCached || !String.Equals(requirement.bundleName, bundleName, StringComparison.Ordinal))
                {
                    continue;
                }

                Debug.LogError(String.Format("Asset bundle disappear '{0}'.", bundleName));

                requirement.isCached = false;
                requirement.isUncached = true;

                CheckAndScheduleAllPendingFragments();
                NotifyFragmentCacheStateChanged();
            }
        }

        private void OnAssetBundleCacheClean()
        {
            List<MapFragmentRequirement> requirements = fragmentRequirements;
            for (int i = 0, n = requirements.Count; i < n; i++)
            {
                MapFragmentRequirement requirement = requirements[i];
                // Cache state is re-read for every fragment. Nothing is rescheduled and isUncached
                // marks stay as they are.
                requirement.isCached = bundleManager.IsAssetBundleCached(requirement.bundleName);
            }
            if (onAssetBundlesCacheClean != null) { onAssetBundlesCacheClean(); }
        }

        /// <summary>
        /// Before the user changes, this unsubscribes from the old user's progress and drops the
        /// schedule and byte totals. A download already running is not cancelled here.
        /// </summary>
        private void OnUserWillSwitch()
        {
            UserProgressUnregister();

            fragmentsScheduledToDownload.Clear();
            totalBytesDownloaded = 0;
            totalBytesToDownload = 0;
            List<MapFragmentRequirement> fragments = fragmentRequirements;
            for (int i = fragments.Count - 1; i >= 0; i--)
            {
                fragments[i].isScheduled = false;
            }
        }

        private void OnUserWasSwitched()
        {
            if (this == null)       // scene is destroyed or exit from app
            {
                return;
            }

            UserProgressRegister();
            CheckAndScheduleAllPendingFragments();
        }

        private void OnScalarChange(int oldValue, int newValue, int diff)
        {
            CheckAndScheduleAllPendingFragments();
        }
        #endregion




        #region Download states management
        private void CheckAndScheduleAllPendingFragments()
        {
            // A fragment is scheduled when it is not downloading, not cached and not scheduled,
            // and each requirement is at most the player's value. The gate test is skipped when
            // gates are disabled. Example: requiredUnlockedLevel 20 against an unlockedLevel of 19
            // is skipped until the player reaches 20.
            GameData gameData = dataLibrary.gameData;
            UserData userData = dataLibrary.userData;

            int playerUnlockedLevel = userData.unlockedLevel.GetValue();
            int playerUnlockedGate = userData.unlockedGate.GetValue();
            int playerLatestPlayedLevel = userData.latestPlayedLevel.GetValue();
            List<MapFragmentRequirement> requirements = fragmentRequirements;
            for (int i = 0, n = requirements.Count; i < n; i++)
            {
                MapFragmentRequirement requirement = requirements[i];
                if (requirement == fragmentDuringDownload ||
                    requirement.isCached ||
                    requirement.isScheduled ||
                    requirement.requiredUnlockedLevel > playerUnlockedLevel ||
                    (gameData.GatesEnabled && requirement.requiredUnlockedGate > playerUnlockedGate) ||
                    requirement.requiredPlayedLevel > playerLatestPlayedLevel)
                {
                    continue;
                }
                ScheduleDownloading(requirement);
            }
            if (downloadingDuringProgress)
            {
                // Newly scheduled bytes enlarge the total, so the shown progress can drop.
                NotifyDownloadProgressChange();
            }
            if (allowFragmentsDownloadingInBackground)
            {
                DownloadNextFragment();
            }
        }

        private void ScheduleDownloading(MapFragmentRequirement fragment)
        {
            // Retries reset even for an already scheduled fragment. A fragment re-scheduled after
            // its final failure therefore gets a fresh retry budget on resume.
            fragment.retries = 0;
            if (!fragment.isScheduled)
            {
                fragment.isScheduled = true;
                Garravel.CollectionExtensions.InsertAndKeepOrder(fragmentsScheduledToDownload, fragment, mapFragmentComparer);
                // Bytes are added only on the transition into the schedule, so repeated calls do
                // not inflate the total.
                totalBytesToDownload += fragment.bundleSize;
            }
        }

        private void CompleteScheduledFragment(MapFragmentRequirement fragment)
        {
            if (fragment.isScheduled)
            {
                fragment.isScheduled = false;
                // The fragment leaves the queue and its bytes count as downloaded, whether it
                // finished downloading here or became cached by another path.
                fragmentsScheduledToDownload.Remove(fragment);
                totalBytesDownloaded += fragment.bundleSize;
                NotifyDownloadProgressChange();
            }
        }

        private void DownloadNextFragment()
        {
            // Downloads are serialized: a new one starts only after the current fragment succeeds,
            // finally fails or is cancelled.
            if (fragmentDuringDownload != null)
            {
                return;
            }
            if (fragmentsScheduledToDownload.Count > 0)
            {
                // Begin fires once per session, even when this call then stops because of an error
                // pause, so listeners see the session together with its error.
                NotifyDownloadBegin();
                if (downloadingPausedByError)
                {
                    return;
                }

                bool isOnCellularNetwork = Garravel.ApplicationUtils.NetworkReachability == NetworkReachability.ReachableViaCarrierDataNetwork;
                // On a carrier data network without permission for heavy downloads, the queue
                // pauses with an error rather than waiting for another network.
                bool isDownloadingAllowed = dataLibrary.IsAllowedHeavyDownloadsOver3G || !isOnCellularNetwork;
                if (!isDownloadingAllowed)
                {
                    PauseDownloadingWithError("Downloading files over 3G is not allowed.", ErrorCode.NotAllowedDownloadingOver3G);
                    return;
                }

                fragmentDuringDownload = fragmentsScheduledToDownload[0];
                // If the head of the queue lost its cached bundle, it is not downloaded. The
                // current fragment is reset so that nothing counts as in flight while the queue is
                // paused.
                if (fragmentDuringDownload.isUncached)
                {
                    fragmentDuringDownload = null;
                    PauseDownloadingWithError("Some asset bundle disappear from cache.", ErrorCode.SomeAssetBundleDisappearFromCache);
                    return;
                }
                DownloadCurrentFragment();
            }
            else
            {
                NotifyDownloadEnd();
            }
        }

        private void DownloadCurrentFragment()
        {
            fragmentDuringDownloadProgress = 0;
			NotifyDownloadProgressChange();
            // Of the two fractions the progress callback receives, only the one including
            // dependencies is used.
            bundleManager.DownloadAssetBundle(fragmentDuringDownload.bundleName, OnAssetBundleDownloadSuccess, OnAssetBundleDownloadFail, OnAssetBundleProgres);
        }

        private void CancelCurrentFragmentDownloading()
        {
            if (fragmentDuringDownload == null || bundleManager == null)
            {
                return;
            }

            // After this, this manager's callbacks are removed for the bundle. The callbacks also
            // return early while fragmentDuringDownload is null.
            bundleManager.UnregisterListenerForAssetBundleLoad(fragmentDuringDownload.bundleName, OnAssetBundleDownloadSuccess, OnAssetBundleDownloadFail, OnAssetBundleProgres);
            fragmentDuringDownload = null;
        }

        private void OnAssetBundleDownloadSuccess(object mainAsset)
        {
            if (fragmentDuringDownload == null)
            {
                return;
            }

            // The current fragment is cleared before completion so that DownloadNextFragment,
            // called right after, can start the next one.
            MapFragmentRequirement currentFragment = fragmentDuringDownload;
            fragmentDuringDownloadProgress = 0;
            fragmentDuringDownload = null;
            CompleteScheduledFragment(currentFragment);
            DownloadNextFragment();
        }

        private void OnAssetBundleDownloadFail(string errorDescription)
        {
            if (fragmentDuringDownload == null)
            {
                return;
            }

            fragmentDuringDownloadProgress = 0;
            // Example: retries goes 0→1→2→3 over three failures. The fourth failure sees 3 < 3 as
            // false and pauses the queue.
            if (fragmentDuringDownload.retries < MAX_RETRIES_COUNT)
            {
                fragmentDuringDownload.retries++;
                DownloadCurrentFragment();
            }
            else
            {
                // The fragment stays scheduled, at the same queue position, for the next resume.
                ScheduleDownloading(fragmentDuringDownload);
                fragmentDuringDownload = null;

                // NotReachable maps to NoInternetConnection. Any other reachability is reported as
                // Other.
                ErrorCode errorCode = Garravel.ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable ? ErrorCode.NoInternetConnection : ErrorCode.Other;
                PauseDownloadingWithError(errorDescription, errorCode);
            }
        }

        private void PauseDownloadingWithError(string errorDescription, ErrorCode errorCode)
        {
            downloadingPausedByError = true;
            lastErrorDescription = errorDescription;
            lastErrorCode = errorCode;
            NotifyDownloadFail(errorDescription);

            // The session ends only when background downloading is off and nothing is in flight.
            // Otherwise Begin/End listeners keep seeing an active, paused session.
            if (!allowFragmentsDownloadingInBackground && fragmentDuringDownload == null)
            {
                NotifyDownloadEnd();
            }
        }

        private void OnAssetBundleProgres(float withDependenciesProgress, float onlyRequestedBundleProgress)
        {
            if (fragmentDuringDownload == null)
            {
                return;
            }
            fragmentDuringDownloadProgress = withDependenciesProgress;
            NotifyDownloadProgressChange();
        }
        #endregion




        #region events
        private void NotifyDownloadBegin()
        {
            if (downloadingDuringProgress)
            {
                return;
            }
            // The flag is set before the progress call because NotifyDownloadProgressChange
            // ignores calls outside a session.
            downloadingDuringProgress = true;
            if (onDownloadingBegin != null) { onDownloadingBegin(); }
            NotifyDownloadProgressChange();
        }

        private void NotifyDownloadEnd()
        {
            if (!downloadingDuringProgress)
            {
                return;
            }
            // The final progress event is sent while the session is still flagged active. After
            // the flag is cleared, it would be ignored.
            NotifyDownloadProgressChange();
            downloadingDuringProgress = false;
            if (onDownloadingEnd != null) { onDownloadingEnd(); }
        }

        private void NotifyDownloadProgressChange()
        {
            if (onDownloadingProgressChange == null || !downloadingDuringProgress)
            {
                return;
            }
            float currentProgress = CalculateCurrentProgress();
            onDownloadingProgressChange(currentProgress);
        }

        private float CalculateCurrentProgress()
        {
            // Example: 300 bytes downloaded of a 1000-byte total, with a 200-byte fragment at 0.5,
            // gives (300 + 100) / 1000 = 0.4. An empty total reports 1, and the result is clamped
            // to 0..1.
            float current = totalBytesDownloaded;
            if (fragmentDuringDownload != null)
            {
                current += Mathf.Clamp01(fragmentDuringDownloadProgress) * fragmentDuringDownload.bundleSize;
            }
            float total = totalBytesToDownload;
            float progress = total > 0 ? current / total : 1;
            return Mathf.Clamp01(progress);
        }

        private void NotifyDownloadFail(string errorDescription)
        {
            NotifyDownloadProgressChange();
            if (onDownloadingError != null) { onDownloadingError(errorDescription); }
        }

        private void NotifyFragmentCacheStateChanged()
        {
            if (onFragmentCacheStateChanged != null) { onFragmentCacheStateChanged(); }
        }
        #endregion




        #region checks
        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void CheckBundleName(string bundleName)
        {
            // The Conditional attributes make calls to this method compile only in DEBUG or editor
            // builds.
            if (!bundleManager.IsAssetBundleAvailable(bundleName))
            {
                throw new Exception(String.Format("Invalid bundle name '{0}' in map fragment info.", bundleName));
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void CheckFragmentIndex(int index)
        {
            if (index < 0 || index >= 29)
            {
                throw new Exception(String.Format("Invalid fragment index {0} in map fragment info. Index must be in range <0,{1}>", index, 28));
            }
        }
        #endregion






        #region helpers
        public enum ErrorCode
        {
            /// <summary>
            /// NoError is restored by ResumeDownloading. The other values are set through
            /// PauseDownloadingWithError.
            /// </summary>
            NoError,
            NoInternetConnection,
            NotAllowedDownloadingOver3G,
            SomeAssetBundleDisappearFromCache,
            Other
        }
        #endregion
    }
}
