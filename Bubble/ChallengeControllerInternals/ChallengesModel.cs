/*
 * Keeps the current user's challenge list in memory and in user custom data, and moves each
 * challenge between NotStarted, InProgress, Completed and Confirmed, raising an event for each
 * change. The full list is mirrored by an id index, and in-progress challenges are also indexed by
 * id and by type. Server lists are merged through UpdateChallengesData, and state changes are not
 * made at once: they are queued into one deferred activity check per frame. Each check re-arms one
 * precise timer at the earliest local start or end time; when it fires,
 * ServerTimestampUpdateRequired is set so listeners fetch a new server time, and the arrival of
 * that time runs the check again. Construction hooks Save to the data library's pre-sync event,
 * Initialize must run before anything is loaded, and changing UserID saves, clears and reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Garravel;
using ChallengeControllerInternals;

namespace ChallengeControllerInternals
{
	public class ChallengesModel
	{
		private const string KEY_CHALLENGES = "challenges_store";
		private const string KEY_SERIALIZED_DATA_VERSION = "challenges_api_v";
		/// <summary>
		/// If the stored version differs from this value, Load writes this version and drops the
		/// stored challenge list instead of reading it.
		/// </summary>
		private const int SERIALIZED_DATA_VERSION = 2;

		public event Action<Challenge> onChallengeBegin;
		public event Action<Challenge> onChallengeUpdate;
		public event Action<Challenge> onChallengeEnd;
		public event Action<Challenge> onChallengeAwaitConfirmation;
		public event Action<Challenge> onChallengeConfirmed;
		public event Action onInitCompleted;
		public event Action onServerRequestsEnabledChange;
		public event Action onAnyChallengeProgressNeedSync;
		public event Action onServerTimestampUpdateRequired;
		public event Action onUserIDChange;
		public event Action onAutoRefreshChange;

		/// <summary>
		/// Full list in insertion order; challengesByID always holds the same challenges keyed by
		/// data id, and removals update both.
		/// </summary>
		public List<Challenge> challenges { get; private set; }
		/// <summary>
		/// Holds only challenges registered as InProgress; activeChallengesByType groups the same
		/// challenges by their current data type.
		/// </summary>
		public Dictionary<long, Challenge> activeChallenges { get; private set; }
		public Dictionary<ChallengeType, List<Challenge>> activeChallengesByType { get; private set; }

		public string UserID
		{
			get { return userID; }
			set {
				// The static string.Equals treats two nulls as equal, so setting null twice does
				// not reload.
				if(!string.Equals(userID, value))
				{
					userID = value;
					OnUserIDChange();
				}
			}
		}

		public bool autoRefreshEnabled
		{
			get { return _autoRefreshEnabled; }
			set
			{
				if(_autoRefreshEnabled != value)
				{
					_autoRefreshEnabled = value;
					if(onAutoRefreshChange != null) onAutoRefreshChange();
				}
			}
		}

		/// <summary>
		/// Throws ArgumentNullException if tokenProvider or dataLibrary is null; Save is hooked to
		/// the pre-sync event so pending changes are written before each synchronization.
		/// </summary>
		public ChallengesModel(Func<string> tokenProvider, DataLibrary dataLibrary, BackendController backendController, string dataStorePrefix)
		{
			if(tokenProvider == null || dataLibrary == null) throw new ArgumentNullException();

			this.dataLibrary = dataLibrary;
			this.tokenProvider = tokenProvider;
			this.backendController = backendController;
			this.dataStorePrefix = dataStorePrefix;

			challenges = new List<Challenge>();
			activeChallenges = new Dictionary<long, Challenge>();
			activeChallengesByType = new Dictionary<ChallengeType, List<Challenge>>();

			dataLibrary.onSynchronizationWillBePerformed += Save;
			backendController.RegisterForLastKnownServerTimeChange(OnLastKnownServerTimestampChange);
		}

		/// <summary>
		/// The flag is set before Load because Load returns early without it; a UserID change made
		/// before this call saves and clears but loads nothing.
		/// </summary>
		public void Initialize()
		{
			initialized = true;
			Load();
		}

		/// <summary>
		/// Saves first, while dataLibrary is still set, then detaches callbacks, cancels pending
		/// scheduled checks and nulls the collections, so the object cannot be used afterwards.
		/// </summary>
		public void Cleanup()
		{
			Save();

			// Let's set events to null to avoid "Object is null" events after cleanup (it's JIC).

			onChallengeBegin = null;
			onChallengeUpdate = null;
			onChallengeEnd = null;
			onChallengeAwaitConfirmation = null;
			onChallengeConfirmed = null;
			onInitCompleted = null;
			onServerRequestsEnabledChange = null;
			onAnyChallengeProgressNeedSync = null;

			if(dataLibrary != null) dataLibrary.onSynchronizationWillBePerformed -= Save;
			if(backendController != null) backendController.UnregisterForLastKnownServerTimeChange(OnLastKnownServerTimestampChange);
			Scheduler scheduler = Scheduler.Instance;
			if(scheduler)
			{
				scheduler.PreciseUnschedule(OnLocalChallengeActivityChangeEstimationCheck);
				scheduler.Unschedule(CheckForChallengesActivityChangesOnNextFrame);
			}

			if(challenges != null) challenges.Clear();
			if(activeChallenges != null) activeChallenges.Clear();
			if(activeChallengesByType != null) activeChallengesByType.Clear();
			challengesByID.Clear();
			tmpNewChallengesDataByID.Clear();

			challenges = null;
			activeChallenges = null;
			activeChallengesByType = null;
			dataLibrary = null;
			tokenProvider = null;
			backendController = null;
		}

		public bool ServerTimestampUpdateRequired
		{
			get { return serverTimestampUpdateRequired; }
			// The event fires only on a change from false to true; clearing the flag is silent.
			private set {
				if(serverTimestampUpdateRequired != value)
				{
					serverTimestampUpdateRequired = value;
					if(value) DataUtils.SafeCall(onServerTimestampUpdateRequired);
				}
			}
		}

		public bool InitCompleted
		{
			get { return initCompleted; }
			// onInitCompleted fires on any change, including a change back to false.
			set
			{
				if(initCompleted != value)
				{
					initCompleted = value;
					DataUtils.SafeCall(onInitCompleted);
				}
			}
		}

		public bool ServerRequestsEnabled
		{
			get { return serverRequestsEnabled; }
			set
			{
				if(serverRequestsEnabled != value)
				{
					serverRequestsEnabled = value;
					DataUtils.SafeCall(onServerRequestsEnabledChange);
				}
			}
		}

		public string GetToken()
		{
			return tokenProvider();
		}

		public BackendController GetBackendController()
		{
			return backendController;
		}

		public DataLibrary GetDataLibrary()
		{
			return dataLibrary;
		}

		/// <summary>
		/// Returns false for an unknown id or any state other than Completed; on success the
		/// challenge is confirmed, announced, removed from the model and the list is saved at once.
		/// </summary>
		public bool ConfirmCompletedChallenge(long challengeID)
		{
			Challenge challenge;
			if(!challengesByID.TryGetValue(challengeID, out challenge)) return false;
			if(challenge.state != Challenge.State.Completed) return false;
			challenge.state = Challenge.State.Confirmed;

			DataUtils.SafeCall(onChallengeConfirmed, challenge);
			UnregisterChallenge(challenge);
			Save();
			return true;
		}

		/// <summary>
		/// Only the two progress numbers change here and the list is not marked for saving;
		/// listeners hear about it only while the challenge is InProgress.
		/// </summary>
		public void UpdateChallenge(long challengeID, int globalProgress, int totalUserProgress)
		{
			Challenge challenge;
			if(challengesByID.TryGetValue(challengeID, out challenge))
			{
				if(challenge.globalProgress != globalProgress || challenge.totalUserProgress != totalUserProgress)
				{
					challenge.globalProgress = globalProgress;
					challenge.totalUserProgress = totalUserProgress;

					if(challenge.state == Challenge.State.InProgress)
					{
						onChallengeUpdate(challenge);
					}
				}
			}
		}

		/// <summary>
		/// Unknown ids are ignored. A challenge that was InProgress leaves the active indexes and
		/// raises end, then await-confirmation; in any other state, for example NotStarted, it is
		/// removed from the model with no event.
		/// </summary>
		public void UpdateCompletedChallenge(long challengeID)
		{
			Challenge challenge;
			if(challengesByID.TryGetValue(challengeID, out challenge))
			{
				challenge.removedFromOfficialList = false;

				var oldState = challenge.state;
				challenge.state = Challenge.State.Completed;
				challengesListRequireSynchronization = true;

				if(oldState == Challenge.State.InProgress)
				{
					UnregisterActiveChallenge(challenge);
					DataUtils.SafeCall(onChallengeEnd, challenge);
					DataUtils.SafeCall(onChallengeAwaitConfirmation, challenge);
				}
				else
				{
					UnregisterChallenge(challenge);
				}
			}
		}

		/// <summary>
		/// Updates only a challenge that is already known; an unknown id is ignored, not added.
		/// </summary>
		public void UpdateSingleChallengeData(ChallengeData newChallengeData)
		{
			if(newChallengeData == null) throw new ArgumentNullException();

			var challengeID = newChallengeData.id;
			Challenge challenge;
			if(challengesByID.TryGetValue(challengeID, out challenge))
			{
				if(challenge.data != newChallengeData)
				{
					// The old type is read before UpdateData so the challenge can be removed from
					// the bucket for its former type.
					var oldType = challenge.data.type;

					challenge.UpdateData(newChallengeData);
					challenge.removedFromOfficialList = false;
					challengesListRequireSynchronization = true;

					if(challenge.state == Challenge.State.InProgress)
					{
						if(newChallengeData.type != oldType)
						{
							UnregisterActiveChallenge(challenge, oldType);
							RegisterActiveChallenge(challenge);
						}
						onChallengeUpdate(challenge);
					}

					// State changes from new start or end times are left to the deferred activity
					// check.
					CheckForChallengesActivityChanges();
				}
			}
		}

		/// <summary>
		/// Merges a full list in three passes: it builds an id map (a later duplicate id wins),
		/// updates or flags existing challenges, then adds new valid ones as NotStarted. For
		/// example, with {1,2} stored and {2,3} received, 1 is flagged removedFromOfficialList but
		/// kept, 2 is updated if its data differs, and 3 is added if valid.
		/// </summary>
		public void UpdateChallengesData(List<ChallengeData> newChallengesDataList = null)
		{
			if(newChallengesDataList == null) throw new ArgumentNullException();

			bool changed = false;

			tmpNewChallengesDataByID.Clear();
			for(int i = 0, size = newChallengesDataList.Count; i < size; i++)
			{
				var newChallengeData = newChallengesDataList[i];
				tmpNewChallengesDataByID[newChallengeData.id] = newChallengeData;
			}

			for(int i = 0, size = challenges.Count; i < size; i++)
			{
				var challenge = challenges[i];

				var id = challenge.data.id;
				ChallengeData newChallengeData;
				tmpNewChallengesDataByID.TryGetValue(id, out newChallengeData);
				// A challenge missing from the new list stays in the model with only the flag set.
				if(newChallengeData == null)
				{
					challenge.removedFromOfficialList = true;
					changed = true;
					continue;
				}

				if(challenge.data == newChallengeData) continue;
				changed = true;

				var oldType = challenge.data.type;

				challenge.UpdateData(newChallengeData);

				if(challenge.state == Challenge.State.InProgress)
				{
					if(challenge.data.type != oldType)
					{
						UnregisterActiveChallenge(challenge, oldType);
						RegisterActiveChallenge(challenge);
					}
					onChallengeUpdate(challenge);
				}
			}

			for(int i = 0, size = newChallengesDataList.Count; i < size; i++)
			{
				var newChallengeData = newChallengesDataList[i];

				if(!newChallengeData.IsValid()) continue;
				// Checking by id skips challenges handled in the previous loop.
				if(challengesByID.ContainsKey(newChallengeData.id)) continue;

				changed = true;

				var newChallenge = new Challenge(newChallengeData);
				newChallenge.state = Challenge.State.NotStarted;
				RegisterChallenge(newChallenge);
			}

			tmpNewChallengesDataByID.Clear();

			if(changed)
			{
				challengesListRequireSynchronization = true;
				CheckForChallengesActivityChanges();
			}
		}

		/// <summary>
		/// Marks the list for saving and asks listeners to sync progress.
		/// </summary>
		public void SomeChallengeProgressWasChanged()
		{
			challengesListRequireSynchronization = true;
			DataUtils.SafeCall(onAnyChallengeProgressNeedSync);
		}

		private void CheckForChallengesActivityChanges()
		{
			// Collapses any number of calls before the scheduled check runs into a single check.
			if(waitsForActivitiChangeCheck) return;
			waitsForActivitiChangeCheck = true;
			Scheduler.Instance.Schedule(CheckForChallengesActivityChangesOnNextFrame, 0);
		}

		/// <summary>
		/// Compares each challenge's InProgress state with IsTrulyActive. A newly active one
		/// becomes InProgress and raises begin. One that stops being active raises end, then
		/// becomes Completed and awaits confirmation if valid and truly outdated, NotStarted if
		/// valid but not outdated, or is removed if invalid.
		/// </summary>
		private void CheckForChallengesActivityChangesOnNextFrame()
		{
			waitsForActivitiChangeCheck = false;

			bool changed = false;

			// Count is reread each pass because removals shrink the list, and i is stepped back
			// after each removal so the shifted element is not skipped.
			for(int i = 0; i < challenges.Count; i++)
			{
				Challenge challenge = challenges[i];
				var challengeData = challenge.data;
				bool isChallengeInProgress = challenge.state == Challenge.State.InProgress;
				bool isChallengeTrulyActive = challengeData.IsTrulyActive();

				if(isChallengeInProgress != isChallengeTrulyActive)   // Changed helper state.
				{
					changed = true;

					if(isChallengeTrulyActive)
					{
						challenge.state = Challenge.State.InProgress;
						RegisterActiveChallenge(challenge);
						onChallengeBegin(challenge);
					}
					else
					{
						bool challengeWasValid = challengeData.IsValid();
						bool challengeTrulyOutdated = challengeData.IsTrulyOutdated();

						UnregisterActiveChallenge(challenge);
						onChallengeEnd(challenge);

						if(challengeWasValid)
						{
							if(challengeTrulyOutdated)
							{
								challenge.state = Challenge.State.Completed;
								onChallengeAwaitConfirmation(challenge);
							}
							else
							{
								challenge.state = Challenge.State.NotStarted;
							}
						}
						else
						{
							// Remove invalid challenge without completing.
							UnregisterChallenge(challenge);
							i--;
						}
					}
				}
				else
				{
					// Because && binds tighter than ||, this removes any invalid challenge, or one
					// that is outdated and never started; Completed ones stay until confirmed.
					if(!challengeData.IsValid() || challengeData.IsTrulyOutdated() && challenge.state == Challenge.State.NotStarted)   // Challenge reached some kind of an end state.
					{
						changed = true;

						// Remove invalid or idle outdated challenges.
						UnregisterChallenge(challenge);
						i--;
					}
				}
			}

			if(changed)
			{
				challengesListRequireSynchronization = true;
			}

			// The timer is re-armed after every check because start and end times may have
			// changed.
			ScheduleLocalEstimationForChallengesActivityChangeCheck();
		}

		/// <summary>
		/// Looks for the earliest local time at which a valid challenge should start or end, judged
		/// against the last known server time. For example, if A starts at server time T+30 min and
		/// B ends at T+60 min, the timer is set for A's local start time.
		/// </summary>
		private void ScheduleLocalEstimationForChallengesActivityChangeCheck()
		{
			var scheduler = Scheduler.Instance;
			// Any earlier timer is cancelled first, so at most one stays pending.
			scheduler.PreciseUnschedule(OnLocalChallengeActivityChangeEstimationCheck);

			var time = backendController.LastKnownServerTime;
			DateTime? minDateTime = null;

			// Get min DateTime along all challenges which need local checks to changed the activity.
			for(int i = 0, size = challenges.Count; i < size; i++)
			{
				var challenge = challenges[i];
				var challengeData = challenge.data;
				if(!challengeData.IsValid()) continue;

				var serverStartTime = challengeData.startTime.serverTime;
				var serverEndTime = challengeData.endTime.serverTime;

				if(time < serverStartTime)
				{
					// Challenge not started yet.
					var localStartTime = challengeData.startTime.localTime;
					if(minDateTime == null || minDateTime.Value > localStartTime)
					{
						minDateTime = localStartTime;
					}
				}
				else if(time < serverEndTime)
				{
					// Challenge is in progress.
					var localEndTime = challengeData.endTime.localTime;
					if(minDateTime == null || minDateTime.Value > localEndTime)
					{
						minDateTime = localEndTime;
					}
				}
			}

			if(minDateTime != null)
			{
				// If we found at least one challenge that require estimation, schedule it.
				scheduler.PreciseSchedule(OnLocalChallengeActivityChangeEstimationCheck, minDateTime.Value);
			}
			else
			{
				// If no there's no more events to check for, marked current somehow outdated timestamp as non-outdated.
				ServerTimestampUpdateRequired = false;
			}
		}

		/// <summary>
		/// Does not recheck by itself: setting the flag asks for a new server time, and its arrival
		/// runs OnLastKnownServerTimestampChange and the activity check.
		/// </summary>
		private void OnLocalChallengeActivityChangeEstimationCheck()
		{
			// If there were some challenges that possibly changed their activities according to the new current timestamp, query new timestamp from backend.
			ServerTimestampUpdateRequired = true;
		}

		/// <summary>
		/// A duplicate id is ignored, so the first challenge registered for an id is kept.
		/// </summary>
		private void RegisterChallenge(Challenge challenge)
		{
			var id = challenge.data.id;
			if(challengesByID.ContainsKey(id)) return;

			challenges.Add(challenge);
			challengesByID[id] = challenge;
		}

		private void UnregisterChallengeAtIndex(int i)
		{
			var challenge = challenges[i];
			challenges.RemoveAt(i);
			challengesByID.Remove(challenge.data.id);

			UnregisterActiveChallenge(challenge);
			challengesListRequireSynchronization = true;
		}

		/// <summary>
		/// The id index is the membership test; an id not in it means nothing is removed.
		/// </summary>
		private void UnregisterChallenge(Challenge challenge)
		{
			var id = challenge.data.id;
			if(!challengesByID.Remove(id)) return;

			challenges.Remove(challenge);
			UnregisterActiveChallenge(challenge);
			challengesListRequireSynchronization = true;
		}

		/// <summary>
		/// The state is set even for a challenge that is already active, but each challenge is
		/// added to the buckets only once.
		/// </summary>
		private void RegisterActiveChallenge(Challenge challenge)
		{
			challenge.state = Challenge.State.InProgress;

			var id = challenge.data.id;
			if(!activeChallenges.ContainsKey(id))
			{
				activeChallenges[id] = challenge;

				List<Challenge> typedChallenges;
				var challengeType = challenge.data.type;
				if(!activeChallengesByType.TryGetValue(challengeType, out typedChallenges))
				{
					typedChallenges = new List<Challenge>();
					activeChallengesByType[challengeType] = typedChallenges;
				}
				typedChallenges.Add(challenge);
			}
		}

		private void UnregisterActiveChallenge(Challenge challenge)
		{
			UnregisterActiveChallenge(challenge, challenge.data.type);
		}

		/// <summary>
		/// The type is passed in so a challenge whose type has changed can be taken out of its old
		/// bucket; buckets are touched only if the id was active, and emptied buckets are kept.
		/// </summary>
		private void UnregisterActiveChallenge(Challenge challenge, ChallengeType challengeType)
		{
			// Keep it fast cause it's called for all trimmed challenges!
			List<Challenge> typedChallenges;
			if(activeChallenges.Remove(challenge.data.id) && activeChallengesByType.TryGetValue(challengeType, out typedChallenges))
			{
				typedChallenges.Remove(challenge);
			}
		}

		/// <summary>
		/// Active challenges raise end first, then all are removed from the back of the list so
		/// that no elements shift.
		/// </summary>
		private void Clean()
		{
			// When user ID changed we want to clean up all challenges.

			if(activeChallenges != null)
			{
				foreach(var kv in activeChallenges)
				{
					DataUtils.SafeCall(onChallengeEnd, kv.Value);
				}
			}

			while(challenges != null && challenges.Count > 0)
			{
				UnregisterChallenge(challenges[challenges.Count - 1]);
			}
		}

		private void Load()
		{
			// Load does nothing before Initialize, and the dirty flag is reset because freshly
			// loaded data matches the store.
			if(!initialized) return;
			challengesListRequireSynchronization = false;

			var version = dataLibrary.userData.GetCustomData(ConstructKey(KEY_SERIALIZED_DATA_VERSION)).SafeToInt(-1);
			if(version != SERIALIZED_DATA_VERSION)
			{
				// Invalid version/data
				dataLibrary.userData.SetCustomData(ConstructKey(KEY_SERIALIZED_DATA_VERSION), SERIALIZED_DATA_VERSION);
				dataLibrary.userData.RemoveCustomData(ConstructKey(KEY_CHALLENGES));
				return;
			}

			// A missing or non-list value leaves the model empty; entries that are not
			// dictionaries are skipped.
			var rootObj = dataLibrary.userData.GetCustomData(ConstructKey(KEY_CHALLENGES)) as IList;
			if(rootObj == null) return;
			for(int i = 0, size = rootObj.Count; i < size; i++)
			{
				var challengeObj = rootObj[i] as IDictionary;
				if(challengeObj == null)
				{
					continue;
				}

				var newChallenge = new Challenge(challengeObj, backendController);
				RegisterChallenge(newChallenge);
				// Only valid challenges stored as InProgress are reactivated here; other
				// transitions wait for the next activity check, which runs after a new server time
				// arrives.
				if(newChallenge.data.IsValid() && newChallenge.state == Challenge.State.InProgress)
				{
					RegisterActiveChallenge(newChallenge);
					DataUtils.SafeCall(onChallengeBegin, newChallenge);
				}
			}

			ScheduleLocalEstimationForChallengesActivityChangeCheck();
		}

		private void Save()
		{
			// Writes only when something changed; the version is written with the list so the next
			// Load accepts it.
			if(!challengesListRequireSynchronization) return;
			dataLibrary.userData.SetCustomData(ConstructKey(KEY_SERIALIZED_DATA_VERSION), SERIALIZED_DATA_VERSION);
			dataLibrary.userData.SetCustomData(ConstructKey(KEY_CHALLENGES), challenges);
		}

		private void OnLastKnownServerTimestampChange(DateTime serverTime)
		{
			// A fresh timestamp clears the request flag, and the recheck is deferred to spread
			// work across frames.
			ServerTimestampUpdateRequired = false;

			// When new timestamp received from server we want to check all challenges again. Non-instantly, for frames balance.
			CheckForChallengesActivityChanges();
		}

		/// <summary>
		/// Save runs before Clean so the previous user's list is written before it is cleared, and
		/// Load then reads the store for the new user.
		/// </summary>
		private void OnUserIDChange()
		{
			Save();
			Clean();
			Load();

			DataUtils.SafeCall(onUserIDChange);
		}

		private string ConstructKey(string key)
		{
			// With prefix "p_", the key "challenges_store" becomes "p_challenges_store"; a null or
			// empty prefix leaves the key unchanged.
			if(string.IsNullOrEmpty(dataStorePrefix)) return key;
			return dataStorePrefix + key;
		}

		/// <summary>
		/// Server requests start enabled.
		/// </summary>
		private bool serverRequestsEnabled = true;

		private bool _autoRefreshEnabled;
		private DataLibrary dataLibrary;
		private Func<string> tokenProvider;
		private BackendController backendController;

		private bool serverTimestampUpdateRequired;
		/// <summary>
		/// Dirty flag read by Save; set by every change to the list or to the challenges in it.
		/// </summary>
		private bool challengesListRequireSynchronization;
		private bool initCompleted;
		/// <summary>
		/// True while an activity check is queued but has not run.
		/// </summary>
		private bool waitsForActivitiChangeCheck;

		private string userID;

		private string dataStorePrefix;
		private bool initialized;

		private readonly Dictionary<long, Challenge> challengesByID = new Dictionary<long, Challenge>();
		/// <summary>
		/// Reusable scratch map for UpdateChallengesData, cleared before and after each use.
		/// </summary>
		private readonly Dictionary<long, ChallengeData> tmpNewChallengesDataByID = new Dictionary<long, ChallengeData>();
	}
}
