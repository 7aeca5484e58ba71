/*
 * A Unity component that puts a challenge model and a state machine behind one public API, turning
 * the model's per-challenge callbacks into public events. Initialize hooks game data change
 * notifications, then builds the model and a machine whose states fetch, update, synchronize and
 * wait for connectivity, and which all return to an idle state. InternalCleanup and
 * InternalInitialize tear down and rebuild these internals when the user ID or the game data
 * changes. Settings kept in fields are copied into each new model, and the component also tracks
 * the oldest active challenge and whether any challenge is active.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using ChallengeControllerInternals;

[RequireComponent(typeof(BackendController))]
public class ChallengesController : MonoBehaviour {
    #region Publics

    #region Events
    public event Action<ReadOnlyChallenge> onOldestActiveChallengeBegin;
    public event Action<ReadOnlyChallenge> onOldestActiveChallengeUpdate;
    public event Action<ReadOnlyChallenge> onOldestActiveChallengeEnd;

    public event Action<ReadOnlyChallenge> onChallengeBegin;
    public event Action<ReadOnlyChallenge> onChallengeUpdate;
    public event Action<ReadOnlyChallenge> onChallengeEnd;

    public event Action<ReadOnlyChallenge> onChallengeAwaitsConfirmation;
    public event Action<ReadOnlyChallenge> onChallengeConfirmed;

    public event Action onFirstActiveChallengeBegin;
    public event Action onLastActiveChallengeEnd;
    #endregion

    /// <summary>
    /// Unlike the other settings, this value is written only to the current model and is not kept
    /// in a field, so a model rebuilt by InternalInitialize does not receive it. The model is
    /// dereferenced, so Initialize must have run.
    /// </summary>
    public bool AutoRefreshEnabled { set { model.autoRefreshEnabled = value; } }

    /// <summary>
    /// The field keeps the value across rebuilds, because InternalInitialize copies it into each
    /// new model. The write to the current model needs Initialize to have run.
    /// </summary>
    public void SetServerRequestsEnabled(bool value) {
        serverRequestsEnabled = value;
        model.ServerRequestsEnabled = value;
    }

    /// <summary>
    /// When you didn't had internet connection on app launch and now you want to drive challenge logic, call this.
    /// It can be also used to retry request when you've encountered rest exception.
    /// </summary>
    public void InitCompleted() {
        // Kept in a field for the same reason, so a rebuilt model starts with the same
        // InitCompleted value.
        initCompleted = true;
        model.InitCompleted = true;
    }

    /// <summary>
    /// Invoke it when you receive new challenges data e.g. on user login or other event that return data to you
    /// </summary>
    /// <param name="value">new challenges data</param>
    public void UpdateChallengesData(List<ChallengeControllerInternals.ChallengeData> value) {
        // The idle state is told the full data is fresh before the model takes the data. stateIdle
        // exists only while the internals are initialized.
        stateIdle.AllChallengesDataUpdateSuccess();
        model.UpdateChallengesData(value);
    }

    /// <summary>
    /// Add specific number of counted progress for each challenge of the specified type.
    /// </summary>
    /// <param name="type">Challenge type to select challenges that progress will be modified.</param>
    /// <param name="progress">Number of progress point to add to challenges. By default it's simply 1.</param>
    public void UpdateProgress(ChallengeType type, int progress = 1) {
        // Zero or negative progress and a model without a user ID are ignored, so nothing changes
        // and no events fire.
        if (progress <= 0 || String.IsNullOrEmpty(model.UserID)) return;
        List<Challenge> activeChallenges;
        // Only challenges that the model lists as active for this type are touched, and a missing
        // or empty list returns early.
        if (!model.activeChallengesByType.TryGetValue(type, out activeChallenges) || activeChallenges.Count <= 0) return;

        for (int i = 0, count = activeChallenges.Count; i < count; i++) {
            var challenge = activeChallenges[i];
            // Each challenge is marked changed on the model and announced separately.
            // OnChallengeUpdate also raises the oldest-challenge update when this challenge is the
            // oldest.
            challenge.AddProgress(progress);
            model.SomeChallengeProgressWasChanged();
            OnChallengeUpdate(challenge);
        }
    }

    /// <summary>
    /// Unique ID of user e.g. Facebook ID.
    /// If specified, local cache is tied to user ID.
    /// </summary>
    public string UserID {
        get { return userID; }
        set {
            // The static String.Equals treats two nulls as equal, so assigning the current value
            // does nothing. Before Initialize the value is only stored, and InternalInitialize
            // copies it into the model later.
            if (!String.Equals(userID, value)) {
                userID = value;
                if (internalsInitialized) {
                    // A full rebuild ends every active challenge for the old user, then creates a
                    // model that receives the new user ID.
                    InternalCleanup();
                    InternalInitialize();
                }
            }
        }
    }

    /// <summary>
    /// Challenge with earliest startTime. Might be null!
    /// </summary>
    public ReadOnlyChallenge OldestActiveChallenge {
        get {
            if (oldestActiveChallenge != null) return oldestActiveChallenge.ReadOnly;
            return null;
        }
    }

    /// <summary>
    /// This reads the model's collection directly, so after Cleanup or before Initialize it is
    /// false.
    /// </summary>
    public bool AnyChallengeIsActive { get { return model != null && model.activeChallenges.Count > 0; } }

    public bool AnyChallengeIsCompleted {
        get {
            if (model != null) {
                for (int i = 0, count = model.challenges.Count; i < count; i++) {
                    // Completed is the state that GetAllCompletedChallengesAwaitingForConfirmation
                    // treats as waiting for confirmation.
                    if (model.challenges[i].state == Challenge.State.Completed) return true;
                }
            }
            return false;
        }
    }

    #region List getters e.g. GetAllChallenges, GetAllActiveChallenges
    /// <summary>
    /// Fills a list supplied by the caller after clearing it. A null list throws, and without a
    /// model the list is left empty.
    /// </summary>
    public void GetAllChallenges(List<ReadOnlyChallenge> output) {
        if (output == null) throw new ArgumentNullException();
        output.Clear();
        if (model == null) return;
        var challenges = model.challenges;
        foreach (var challenge in challenges)
        {
            output.Add(challenge.ReadOnly);
        }
    }

    public void GetAllAcitveChallenges(List<ReadOnlyChallenge> output) {
        if (output == null) throw new ArgumentNullException();
        output.Clear();
        if (model == null) return;

        var activeChallenges = model.activeChallenges;

        foreach (var challenge in activeChallenges)
        {
            // activeChallenges is enumerated as key/value pairs, so the output follows that
            // collection's enumeration order.
            output.Add(challenge.Value.ReadOnly);
        }
    }

    public void GetAllCompletedChallengesAwaitingForConfirmation(List<ReadOnlyChallenge> output) {
        if (output == null) throw new ArgumentNullException();
        output.Clear();
        if (model == null) return;

        for (int i = 0, count = model.challenges.Count; i < count; i ++) {
            var challenge = model.challenges[i];
            if (challenge.state == Challenge.State.Completed) {
                output.Add(challenge.ReadOnly);
            }
        }
    }
    #endregion

    /// <summary>
    /// Returns false when there is no model, otherwise whatever the model reports for this ID.
    /// </summary>
    public bool ConfirmCompletedChallenge(long challengeID) {
        if (model == null) return false;
        return model.ConfirmCompletedChallenge(challengeID);
    }
    #endregion
    #region Unsafe publics
    public void Initialize(DataLibrary dataLibrary, string dataStorePrefix) {
        // A second call without a Cleanup in between throws. Cleanup clears the flag, so the
        // component can be initialized again.
        if (internalsInitialized) throw new System.InvalidOperationException();
        internalsInitialized = true;

        this.dataStorePrefix = dataStorePrefix;
        // RequireComponent makes sure a BackendController sits on the same GameObject.
        backend = GetComponent<BackendController>();
        this.dataLibrary = dataLibrary;
        // These handlers tear the internals down before a game data change and rebuild them after
        // it.
        dataLibrary.onGameDataWillChange += OnGameDataWillChange;
        dataLibrary.onGameDataWasChanged += OnGameDataWasChanged;

        InternalInitialize();
    }

    public void Cleanup() {
        // Clearing the flag first means the UserID setter and the game data handlers no longer
        // rebuild anything.
        internalsInitialized = false;
        // This runs before the events are nulled, so subscribers still receive the end events for
        // challenges that were active.
        InternalCleanup();

        if (dataLibrary != null) {
            dataLibrary.onGameDataWillChange -= OnGameDataWillChange;
            dataLibrary.onGameDataWasChanged -= OnGameDataWasChanged;
        }

        onOldestActiveChallengeBegin = null;
        onOldestActiveChallengeUpdate = null;
        onOldestActiveChallengeEnd = null;

        onChallengeBegin = null;
        onChallengeUpdate = null;
        onChallengeEnd = null;

        onChallengeAwaitsConfirmation = null;
        onChallengeConfirmed = null;

        onFirstActiveChallengeBegin = null;
        onLastActiveChallengeEnd = null;

        backend = null;
        dataLibrary = null;
    }
    #endregion

    #region Internals
    void InternalInitialize() {
        // A fresh model is made on every rebuild, and GetToken is passed as a delegate so the
        // model can ask the backend for a token when it needs one. The stored settings are then
        // copied in.
        model = new ChallengesModel(backend.GetToken, dataLibrary, backend, dataStorePrefix);
        model.onChallengeBegin += OnChallengeBegin;
        model.onChallengeEnd += OnChallengeEnd;
        model.onChallengeAwaitConfirmation += OnChallengeAwaitsConfirmation;
        model.onChallengeConfirmed += OnChallengeConfirmed;
        model.onChallengeUpdate += OnChallengeUpdate;
        model.InitCompleted = initCompleted;
        model.ServerRequestsEnabled = serverRequestsEnabled;
        model.UserID = userID;

        // A new machine and new states are created each time, so nothing carries over from the
        // previous model.
        machine = new StateMachine();

        var waitForInit                     = new StateWaitForInit(machine, "wait_for_init", model);
        var waitForInternetConnection       = new StateWaitForInternetConnection(machine, "wait_for_internet_connection", dataLibrary);
        var idle                            = new StateChallengesIdle(machine, "wait_for_any_change", model);
        var all                             = new StateFetchAllChallengesData(machine, "fetch_all_challenges_data", model);
        var all_active                      = new StateUpdateActiveChallenges(machine, "update_active_challenges_data", model);
        var synchronizeChallengesProgress   = new StateSynchronizeChallengesProgress(machine, "synchronize_progress", model);
        var gameDataRequreUpdate            = new State(machine, "game_data_update_required");
        var updateServerTimestamp           = new StateUpdateChallengesServerTimestamp(machine, "update_server_timestamp", model);

        // Kept so that UpdateChallengesData can tell the idle state about data that arrived from
        // outside the machine.
        this.stateIdle = idle;

        //from -> init -> connection -> (idle) -> challenges_data -> idle
        waitForInit.onInitCompleted = new Transition(waitForInit, waitForInternetConnection);
        waitForInternetConnection.onInternetConnectionAvailable = new Transition(waitForInternetConnection, idle);
        idle.onNoInternetConnection = new Transition(idle, waitForInternetConnection);
        idle.onSynchronizeProgress = new Transition(idle, synchronizeChallengesProgress);
        idle.onUpdateAllActiveData = new Transition(idle, all_active);
        idle.onUpdateAllData = new Transition(idle, all);
        idle.onGameDataRequireUpdate = new Transition(idle, gameDataRequreUpdate);
        idle.onUpdateServerTimestamp = new Transition(idle, updateServerTimestamp);

        // Every working state returns to idle whether it succeeds or fails. The outcome reaches
        // idle through a method called in the transition's onTransition handler, and a
        // connectivity failure goes to the waiting state instead.
        all.onServerRequestsDisabled = new Transition(all, idle);
        all.onFetchCompleted = new Transition(all,idle);
        all.onFetchCompleted.onTransition += () => idle.AllChallengesDataUpdateSuccess();
        all.onFetchFailed = new Transition(all, idle);
        all.onFetchFailed.onTransition += () => idle.AllChallengesDataUpdateFail();
        all.onFetchFailedByInternetConnection = new Transition(all, waitForInternetConnection);

        all_active.onServerRequestsDisabled = new Transition(all_active, idle);
        all_active.onUpdateSuccess = new Transition(all_active, idle);
        all_active.onUpdateSuccess.onTransition += () => idle.AllActiveChallengesDataUpdateSuccess();
        all_active.onUpdateFailGeneral = new Transition(all_active, idle);
        all_active.onUpdateFailGeneral.onTransition += () => idle.AllActiveChallengesDataUpdateFail();
        all_active.onUpdateFailByInternetConnection = new Transition(all_active, waitForInternetConnection);

        synchronizeChallengesProgress.onServerRequestsDisabled = new Transition(synchronizeChallengesProgress, idle);
        synchronizeChallengesProgress.onSyncSuccess = new Transition(synchronizeChallengesProgress, idle);
        synchronizeChallengesProgress.onSyncSuccess.onTransition += () => idle.AllChallengesProgressSynchronized();
        synchronizeChallengesProgress.onSyncSuccessButSomeChallengeDataChange = new Transition(synchronizeChallengesProgress, idle);
        synchronizeChallengesProgress.onSyncSuccessButSomeChallengeDataChange.onTransition += () => {
            idle.AllChallengesProgressSynchronized();
            idle.ChallengeDefinitionsUpdateRequired();
        };
        synchronizeChallengesProgress.onSyncFailByInternetConnection = new Transition(synchronizeChallengesProgress, waitForInternetConnection);
        synchronizeChallengesProgress.onSyncFailByAuthError = new Transition(synchronizeChallengesProgress, idle);
        synchronizeChallengesProgress.onSyncFailByAuthError.onTransition += () => idle.ChallengesProgressSyncFailByAuth();
        synchronizeChallengesProgress.onSyncFailByOutdatedOrInvalidChallenge = new Transition(synchronizeChallengesProgress, idle);
        synchronizeChallengesProgress.onSyncFailByOutdatedOrInvalidChallenge.onTransition += () => idle.ChallengesProgreessSyncFailInvalidOrOutdatedChallenge();
        // Unlike the other failures, outdated game data returns to idle with no handler attached.
        synchronizeChallengesProgress.onSyncFailByOutdatedGameData = new Transition(synchronizeChallengesProgress, idle);

        updateServerTimestamp.onCompleted = new Transition(updateServerTimestamp, idle);

        // The plain required-update state gets its exit from this per-update check. It moves to
        // idle once the data library no longer reports that an update is required.
        var moveFromGameDataRequireUpdateToIdle = new Transition(gameDataRequreUpdate, idle);
        gameDataRequreUpdate.onUpdate += () => {
            if (dataLibrary != null && !dataLibrary.gameDataRequireUpdate) {
                moveFromGameDataRequireUpdateToIdle.Perform();
            }
        };

        model.Initialize();
        // The machine is entered last, after every transition has been assigned and the model
        // initialized.
        machine.Enter();
    }

    void InternalCleanup() {
        //this has to be here to stop recall for active challenges
        if (model != null) {
            // The model's collection is not emptied here, so the Count check in OnChallengeEnd
            // does not fire during this loop. The steps that follow reset the oldest challenge to
            // null and raise the last-active event on their own.
            foreach (var pair in model.activeChallenges) {
                OnChallengeEnd(pair.Value);
            }
        }

        if (oldestActiveChallenge != null) {
            OnOldestActiveChallengeSwitch(oldestActiveChallenge, null);
        }

        if (anyChallengeIsActive) OnLastActiveChallengeEnd();

        // The machine exits before the model is cleaned up, and then both references are dropped
        // so the getters report empty results.
        if (machine != null) machine.Exit();
        if (model != null) model.Cleanup();

        machine = null;
        model = null;
        stateIdle = null;
    }

    void OnDestroy() {
        // Unity calls this when the component is destroyed, so destroying it also unsubscribes
        // from the data library and drops all listeners.
        Cleanup();
    }

    void OnOldestActiveChallengeSwitch(Challenge oldOne, Challenge newOne) {
        // The field is set before any callback runs, so handlers that read OldestActiveChallenge
        // see the new value. The end event for the old challenge fires before the begin event for
        // the new one.
        oldestActiveChallenge = newOne;

        if (oldOne != null && onOldestActiveChallengeEnd != null) {
            onOldestActiveChallengeEnd(oldOne.ReadOnly);
        }
        if (newOne != null && onOldestActiveChallengeBegin != null) {
            onOldestActiveChallengeBegin(newOne.ReadOnly);
        }
    }

    void OnOldestActiveChallengeUpdate(Challenge challenge) {
        if (onOldestActiveChallengeUpdate == null) return;
        onOldestActiveChallengeUpdate(challenge.ReadOnly);
    }

    void OnChallengeBegin(Challenge challenge) {
        // The first begin while the flag is false raises the first-active event once, and the flag
        // is set inside it.
        if (!anyChallengeIsActive) {
            OnFirstActiveChallengeBegin();
        }

        // A strictly earlier start time takes over as the oldest, and ties keep the current one.
        // With the oldest starting at 100, a challenge starting at 90 switches while one starting
        // at 100 does not.
        if (oldestActiveChallenge == null || challenge.data.startTime < oldestActiveChallenge.data.startTime) {
            OnOldestActiveChallengeSwitch(oldestActiveChallenge, challenge);
        }

        if (onChallengeBegin == null) return;
        onChallengeBegin(challenge.ReadOnly);
    }

    void OnChallengeUpdate(Challenge challenge) {
        // A reference comparison means only the exact instance that is the oldest raises the
        // oldest-update event.
        if (ReferenceEquals(oldestActiveChallenge, challenge)) {
            OnOldestActiveChallengeUpdate(challenge);
        }
        if (onChallengeUpdate == null) return;
        onChallengeUpdate(challenge.ReadOnly);
    }

    void OnChallengeEnd(Challenge challenge) {
        // The last-active event fires only if the model's active collection is already empty when
        // this runs.
        if (anyChallengeIsActive && model.activeChallenges.Count <= 0) {
            OnLastActiveChallengeEnd();
        }

        if (ReferenceEquals(oldestActiveChallenge, challenge)) {
            Challenge nextOldestOne = null;
            // Looks for the earliest start time among the challenges still active. If none remain,
            // the result is null and only the end event fires.
            foreach (var pair in model.activeChallenges) {
                if (nextOldestOne == null || pair.Value.data.startTime < nextOldestOne.data.startTime) {
                    nextOldestOne = pair.Value;
                }
            }
            OnOldestActiveChallengeSwitch(oldestActiveChallenge, nextOldestOne);
        }

        if (onChallengeEnd == null) return;
        onChallengeEnd(challenge.ReadOnly);
    }

    void OnChallengeAwaitsConfirmation(Challenge challenge) {
        if (onChallengeAwaitsConfirmation != null) {
            onChallengeAwaitsConfirmation(challenge.ReadOnly);
        }
    }

    void OnChallengeConfirmed(Challenge challenge) {
        if (onChallengeConfirmed != null) {
            onChallengeConfirmed(challenge.ReadOnly);
        }
    }

    void OnFirstActiveChallengeBegin() {
        // The flag is set before listeners run, so they see a consistent state.
        anyChallengeIsActive = true;
        if (onFirstActiveChallengeBegin == null) return;
        onFirstActiveChallengeBegin();
    }

    void OnLastActiveChallengeEnd() {
        anyChallengeIsActive = false;
        if (onLastActiveChallengeEnd == null) return;
        onLastActiveChallengeEnd();
    }

    void OnGameDataWillChange() {
        // Both handlers do nothing until Initialize has run, and after Cleanup they do nothing
        // again.
        if (internalsInitialized) InternalCleanup();
    }

    void OnGameDataWasChanged() {
        if (internalsInitialized) InternalInitialize();
    }
    #endregion
    #region Privates
    /// <summary>
    /// The backend and data library are set by Initialize and cleared by Cleanup, while model,
    /// machine and stateIdle live only between InternalInitialize and InternalCleanup.
    /// </summary>
    BackendController backend;
    DataLibrary dataLibrary;
    ChallengesModel model;
    StateMachine machine;
    StateChallengesIdle stateIdle;

    string dataStorePrefix;
    private bool internalsInitialized;

    /// <summary>
    /// The oldest active challenge and the any-active flag are tracked here apart from the model,
    /// so first-begin, last-end and oldest changes are each detected once.
    /// </summary>
    Challenge oldestActiveChallenge;
    bool anyChallengeIsActive;

    /// <summary>
    /// These settings live on the component so they survive model rebuilds. Server requests are
    /// enabled by default.
    /// </summary>
    string userID;
    bool initCompleted;
    bool serverRequestsEnabled = true;
    #endregion
}
