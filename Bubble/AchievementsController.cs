/*
 * Keeps the player's completed achievements and progress counters, stores them in the user's
 * custom data, and mirrors awards to the Quaravel service. There are three kinds: plain
 * achievements awarded directly, complex ones completed when all their listed achievements are
 * complete, and progressive ones completed when a step count or a count of distinct keys reaches a
 * defined requirement. Every award goes through AwardAchievement, which cascades into dependent
 * complex achievements and raises onNewAchievementComplete. State is reloaded from user data on
 * construction, on user switch and on authorization change, and SaveData writes it back only when
 * dataIsDirty is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Garravel;
using Quaravel;

public class AchievementsController
{
    private class Log : GameLogGeneric<Log>
    {
    }

    /// <summary>
    /// Custom-data keys under which SaveData writes and ReloadAchievementsCache reads the three
    /// persisted collections.
    /// </summary>
    private const string KEY_ACHIEVEMENTS = "completed_achievements";
    private const string KEY_PROGRESSIVE_ACHIEVEMENTS = "progressive_achievements";
    private const string KEY_PROGRESSIVE_ACHIEVEMENTS_UNIQUE_ELEMENTS = "progressive_achievements_unique_elements";

    public event Action<int> onNewAchievementComplete;
    public event Action<int, int, int> onAchievementProgress;
    public event Action onAchievementListReloaded;

    private DataLibrary dataLibrary;

    /// <summary>
    /// Set by every change to the three persisted collections; SaveData clears it and does not
    /// write when it is false.
    /// </summary>
    private bool dataIsDirty = false;

    private Quaravel.Connect quaravelConnect;
    private QuaravelHelpers quaravelHelpers;

    /// <summary>
    /// Definitions: each complex ID mapped to its sorted array of required IDs.
    /// </summary>
    private readonly Dictionary<int, int[]> complexAchievements = new Dictionary<int, int[]>();
    /// <summary>
    /// Reverse index from each required ID to the complex IDs that depend on it, so an award
    /// re-checks only those.
    /// </summary>
    private readonly Dictionary<int, List<int>> simpleToComplexAchievementsMap = new Dictionary<int, List<int>>();

    /// <summary>
    /// The step or distinct-key count needed for each progressive ID; only
    /// DefineProgressiveAchievement fills it.
    /// </summary>
    private readonly Dictionary<int, int> progresiveAchievementsRequirement = new Dictionary<int, int>();

    /// <summary>
    /// These three collections are replaced, not cleared, on each reload.
    /// </summary>
    private HashSet<int> completedAchievements = new HashSet<int>();
    private Dictionary<int, int> progresiveAchievementsCurrentState = new Dictionary<int, int>();
    private Dictionary<int, HashSet<string>> progressiveAchievementsUniqueElements = new Dictionary<int, HashSet<string>>();

    public AchievementsController(DataLibrary dataLibrary, Quaravel.Connect quaravelConnect, QuaravelHelpers quaravelHelpers)
    {
        this.dataLibrary = dataLibrary;

        if (quaravelHelpers == null) throw new ArgumentNullException("Missing quaravel helpers");

        this.quaravelConnect = quaravelConnect;
        this.quaravelHelpers = quaravelHelpers;

        quaravelHelpers.onAuthorizationChange += OnAuthorizationChange;
        dataLibrary.onSynchronizationWillBePerformed += OnSynchronizationWillBePerformed;
        dataLibrary.onUserWillSwitch += OnUserWillSwitch;
        dataLibrary.onUserWasSwitched += OnUserWasSwitch;

        // This runs before any Define call, so only stored state is loaded here; the later
        // definitions re-check it.
        ReloadAchievementsCache();
    }
    public void Cleanup()
    {
        if (dataLibrary != null)
        {
            dataLibrary.onSynchronizationWillBePerformed -= OnSynchronizationWillBePerformed;
            dataLibrary.onUserWillSwitch -= OnUserWillSwitch;
            dataLibrary.onUserWasSwitched -= OnUserWasSwitch;
        }
        dataLibrary = null;

        if (quaravelHelpers != null)
        {
            quaravelHelpers.onAuthorizationChange -= OnAuthorizationChange;
        }
        quaravelConnect = null;
        quaravelHelpers = null;
    }
    /// <summary>
    /// Sorts the passed array in place and keeps it. Throws if the list is null, empty or contains
    /// achievementID itself; defining the same achievementID twice makes Dictionary.Add throw.
    /// After registering, it checks at once, so a complex achievement whose parts are already
    /// complete is awarded here.
    /// </summary>
    public void DefineComplexAchievement(int achievementID, params int[] requiredOtherAchievements)
    {
        if (requiredOtherAchievements == null) throw new ArgumentNullException("Missing related achievements list.");
        if (requiredOtherAchievements.Length <= 0) throw new ArgumentNullException("At least one related achievement is required.");

        Array.Sort(requiredOtherAchievements);

        var count = requiredOtherAchievements.Length;
        int complexID = achievementID;
        for (int i = 0; i < count; i++)
        {
            int relatedID = requiredOtherAchievements[i];
            if (complexID == relatedID)
            {
                throw new ArgumentException("Related achievements list can't contain duplicates or complex achievement ID.");
            }
        }

        complexAchievements.Add(achievementID, requiredOtherAchievements);
        foreach (var rAchievementId in requiredOtherAchievements)
        {
            List<int> list;
            if (!simpleToComplexAchievementsMap.TryGetValue(rAchievementId, out list))
            {
                list = new List<int>();
                simpleToComplexAchievementsMap.Add(rAchievementId, list);
            }

            if (!list.Contains(achievementID))
                list.Add(achievementID);
        }
        CheckComplexAchievementAndAwardIfCompleted(achievementID);
    }
    /// <summary>
    /// The requirement may be redefined, and both existing counters are checked against it; for
    /// example, a stored count of 7 with requiredSteps 5 awards immediately. If both counters
    /// qualify, the second award call is a no-op.
    /// </summary>
    public void DefineProgressiveAchievement(int achievementID, int requiredSteps)
    {
        progresiveAchievementsRequirement[achievementID] = requiredSteps;

        int state;
        if (progresiveAchievementsCurrentState.TryGetValue(achievementID, out state) && state >= requiredSteps)
        {
            AwardAchievement(achievementID);
        }

        HashSet<string> elements;
        if (progressiveAchievementsUniqueElements.TryGetValue(achievementID, out elements) && elements.Count >= requiredSteps)
        {
            AwardAchievement(achievementID);
        }
    }
    /// <summary>
    /// Precondition: achievementID must have been defined, or the requirement lookup throws
    /// KeyNotFoundException. Calls are ignored once the achievement is complete.
    /// </summary>
    public void UpdateProgressiveAchievement(int achievementID, int steps = 1)
    {
        if (completedAchievements.Contains(achievementID))
            return;

        int oldState = 0;
        int newState = 0;

        progresiveAchievementsCurrentState.TryGetValue(achievementID, out oldState);

        try
        {
            // Overflow saturates: an oldState of int.MaxValue - 1 plus 5 steps becomes
            // int.MaxValue instead of wrapping to a negative value.
            newState = checked(oldState + steps);
        }
        catch (Exception)
        {
            newState = int.MaxValue;
        }

        // Progress is reported only for an increase; zero or negative steps still store the new
        // value and mark data dirty.
        if (newState > oldState)
        {
            onAchievementProgress.SafeCall(achievementID, oldState, newState);
        }

        progresiveAchievementsCurrentState[achievementID] = newState;
        dataIsDirty = true;

        if (progresiveAchievementsRequirement[achievementID] <= newState)
        {
            AwardAchievement(achievementID);
        }
    }
    /// <summary>
    /// A key already in the set changes nothing; for example, keys "A", "B", "A" count as 2. Unlike
    /// the step counter, this does not skip completed achievements. It also needs the requirement
    /// defined, or the lookup throws.
    /// </summary>
    public void UpdateProgressiveAchievementWithUniqueKey(int achievementID, string key)
    {
        HashSet<string> uniqueSteps;
        if (!progressiveAchievementsUniqueElements.TryGetValue(achievementID, out uniqueSteps))
        {
            uniqueSteps = new HashSet<string>();
            progressiveAchievementsUniqueElements[achievementID] = uniqueSteps;
        }

        if (uniqueSteps.Add(key))
        {
            onAchievementProgress.SafeCall(achievementID, uniqueSteps.Count - 1, uniqueSteps.Count);
            dataIsDirty = true;

            if (progresiveAchievementsRequirement[achievementID] <= uniqueSteps.Count)
            {
                AwardAchievement(achievementID);
            }
        }
    }
    public void AwardAchievement(int achievementId)
    {
        // HashSet.Add returns false for an ID already present, which makes repeat awards no-ops
        // and stops cascades from looping.
        if (completedAchievements.Add(achievementId))
        {
            List<int> complexAchievementsWithSimpleAsPart;
            if (simpleToComplexAchievementsMap.TryGetValue(achievementId, out complexAchievementsWithSimpleAsPart))
            {
                // Each dependent complex achievement may be awarded recursively here, so its
                // onNewAchievementComplete fires before this one's.
                for (int i = 0, count = complexAchievementsWithSimpleAsPart.Count; i < count; i++)
                {
                    CheckComplexAchievementAndAwardIfCompleted(complexAchievementsWithSimpleAsPart[i]);
                }
            }

            dataIsDirty = true;

            // The remote award happens only for an authorized user; otherwise a later
            // CacheAchivementsFromPalring run pushes any local completions the service lacks.
            if (quaravelConnect != null && quaravelHelpers != null && quaravelHelpers.isUserAuthorized)
            {
                quaravelConnect.Achievements.AwardAchievement(achievementId);
            }
            
            onNewAchievementComplete.SafeCall(achievementId);
        }
    }
    public List<int> GetCompletedAchivements()
    {
        return completedAchievements.ConvertToList();
    }
    private void OnSynchronizationWillBePerformed()
    {
        SaveData();
    }
    private void OnUserWillSwitch()
    {
    }
    private void OnUserWasSwitch()
    {
        ReloadAchievementsCache();
    }
    /// <summary>
    /// Saves pending changes before the reload replaces the in-memory collections.
    /// </summary>
    private void OnAuthorizationChange()
    {
        SaveData();
        ReloadAchievementsCache();
    }
    /// <summary>
    /// Precondition: achievementID must be a defined complex achievement, or the indexer throws.
    /// </summary>
    private void CheckComplexAchievementAndAwardIfCompleted(int achievementID)
    {
        if (completedAchievements.Contains(achievementID))
        {
            return;
        }

        int[] requiredAchievements = complexAchievements[achievementID];
        int count = requiredAchievements.Length;

        for (int i = 0; i < count; i++)
        {
            if (!completedAchievements.Contains(requiredAchievements[i]))
                return;
        }

        AwardAchievement(achievementID);
    }
    /// <summary>
    /// Applies the current requirements to both counter kinds; counters with no defined requirement
    /// are skipped.
    /// </summary>
    private void CheckProgressiveAchievements()
    {
        foreach (var keyValuePair in progresiveAchievementsCurrentState)
        {
            var achievementID = keyValuePair.Key;
            var currentState = keyValuePair.Value;

            int requirement;
            if (progresiveAchievementsRequirement.TryGetValue(achievementID, out requirement) && requirement <= currentState)
            {
                AwardAchievement(achievementID);
            }
        }
        foreach (var keyValuePair in progressiveAchievementsUniqueElements)
        {
            var achievementID = keyValuePair.Key;
            var uniqueElemnrs = keyValuePair.Value;

            int requirement;
            if (progresiveAchievementsRequirement.TryGetValue(achievementID, out requirement) && requirement <= uniqueElemnrs.Count)
            {
                AwardAchievement(achievementID);
            }
        }
    }
    /// <summary>
    /// Loads stored data with lenient conversion, then re-evaluates the definitions, which can
    /// award and mark data dirty. It then saves and merges the remote list. Missing or wrongly
    /// typed stored data leaves the matching collection empty.
    /// </summary>
    private void ReloadAchievementsCache()
    {
        var userData = dataLibrary.userData;
        var achievementsCacheData = userData.GetCustomData(KEY_ACHIEVEMENTS) as IEnumerable;
        var progressiveData = userData.GetCustomData(KEY_PROGRESSIVE_ACHIEVEMENTS) as IDictionary;
        var progressiveUniqueElementsData = userData.GetCustomData(KEY_PROGRESSIVE_ACHIEVEMENTS_UNIQUE_ELEMENTS) as IDictionary;

        completedAchievements = new HashSet<int>();
        progresiveAchievementsCurrentState = new Dictionary<int, int>();
        progressiveAchievementsUniqueElements = new Dictionary<int, HashSet<string>>();

        if (achievementsCacheData != null)
        {
            foreach (var element in achievementsCacheData)
            {
                completedAchievements.Add(DataUtils.SafeToInt(element));
            }
        }
        if (progressiveData != null)
        {
            foreach (DictionaryEntry progressiveAchievement in progressiveData)
            {
                progresiveAchievementsCurrentState[DataUtils.SafeToInt(progressiveAchievement.Key)] = DataUtils.SafeToInt(progressiveAchievement.Value);
            }
        }

        if (progressiveUniqueElementsData != null)
        {
            foreach (DictionaryEntry progressiveAchievement in progressiveUniqueElementsData)
            {
                var list = progressiveAchievement.Value as IEnumerable;
                if (list != null)
                {
                    var set = new HashSet<string>();
                    foreach (var item in list)
                    {
                        set.Add(DataUtils.SafeToString(item));
                    }
                    // Empty key lists are dropped rather than stored.
                    if (set.Count > 0)
                        progressiveAchievementsUniqueElements[DataUtils.SafeToInt(progressiveAchievement.Key)] = set;
                }
            }
        }

        // Listeners hear of the reload before the re-checks below can raise award events.
        onAchievementListReloaded.SafeCall();

        foreach (var pair in complexAchievements)
        {
            CheckComplexAchievementAndAwardIfCompleted(pair.Key);
        }
        CheckProgressiveAchievements();

        SaveData();
        CacheAchivementsFromPalring ();
    }
    private void CacheAchivementsFromPalring()
    {
        if (quaravelConnect == null || !quaravelHelpers.isUserAuthorized)
            return;
        
        var userName = dataLibrary.userData.userName;
        // The user name is captured so that a reply arriving after a user switch is discarded.
        quaravelConnect.Achievements.GetAchievements ().Wait (list => {
            if(!string.Equals(userName, dataLibrary.userData.userName, StringComparison.Ordinal))
                return;
			
            bool hasUpdated = false;
			var count = list.Count;
            for (int i = 0; i < count; i++) {
                var quaravelAchID = list[i];
                // Remote IDs are merged directly rather than through AwardAchievement, so they
                // raise no per-achievement event; one reload event follows instead.
                if (completedAchievements.Add (quaravelAchID))
                    hasUpdated = true;
            }
            if (hasUpdated) {
                dataIsDirty = true;
                foreach (var pair in complexAchievements) {
                    CheckComplexAchievementAndAwardIfCompleted (pair.Key);
                }
                SaveData ();
                onAchievementListReloaded.SafeCall ();
            }
            
            // Local completions absent from the remote list are sent to the service; for example,
            // local {1,2,3} and remote {2} pushes 1 and 3.
            var missing = new HashSet<int>();
            foreach (var achievement in completedAchievements)
                missing.Add(achievement);
            for (int i = 0, count2 = list.Count; i < count2; i++)
                missing.Remove(list[i]);
            foreach (var achievement in missing)
                quaravelConnect.Achievements.AwardAchievement(achievement);
        });
    }
    /// <summary>
    /// The three collections are handed to SetCustomData as they are.
    /// </summary>
    private void SaveData()
    {
        if (dataIsDirty)
        {
            dataIsDirty = false;

            dataLibrary.userData.SetCustomData(KEY_ACHIEVEMENTS, completedAchievements);
            dataLibrary.userData.SetCustomData(KEY_PROGRESSIVE_ACHIEVEMENTS, progresiveAchievementsCurrentState);
            dataLibrary.userData.SetCustomData(KEY_PROGRESSIVE_ACHIEVEMENTS_UNIQUE_ELEMENTS, progressiveAchievementsUniqueElements);
        }
    }
}
