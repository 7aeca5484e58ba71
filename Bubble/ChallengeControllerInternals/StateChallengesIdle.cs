/*
 * On each update, leaves for a game data update when one is needed. Otherwise it goes on only with
 * requests enabled, a known user and a reachable network, and then fires at most one request
 * transition, by priority: server time, full list, progress sync, active refresh. Callbacks from
 * the other states set or clear the flags behind these choices, and each request kind keeps its
 * own earliest next-try time.
 */
using Garravel;
using UnityEngine;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Decides what the challenges ask the backend for next: the server time when a challenge may
	/// have started or ended, the whole list when it is unknown or outdated, the player's progress
	/// not yet sent, and, while auto refresh is on, the running challenges' progress. A request is
	/// not repeated sooner than its delay.
	/// </summary>
	public class StateChallengesIdle : State
	{
		private const float RETRY_DELAY = 30f;
		private const float ACTIVE_REFRESH_DELAY = 60f;

		public Transition onNoInternetConnection;
		public Transition onSynchronizeProgress;
		public Transition onUpdateAllActiveData;
		public Transition onUpdateAllData;
		public Transition onGameDataRequireUpdate;
		public Transition onUpdateServerTimestamp;

		private readonly ChallengesModel model;
		/// <summary>
		/// Both flags start true, so the full list and a progress sync are wanted from the start.
		/// </summary>
		private bool allDataUpdateRequired = true;
		private bool progressSyncRequired = true;
		/// <summary>
		/// Times are in realtimeSinceStartup seconds; starting at zero lets the first check of each
		/// kind run at once.
		/// </summary>
		private float nextTimestampTry;
		private float nextAllDataTry;
		private float nextSyncTry;
		private float nextActiveUpdate;

		public StateChallengesIdle(StateMachine machine, string name, ChallengesModel model)
			: base(machine, name)
		{
			this.model = model;
			model.onAnyChallengeProgressNeedSync += () => progressSyncRequired = true;
			model.onUserIDChange += ChallengeDefinitionsUpdateRequired;
			onUpdate += Check;
		}

		public void AllChallengesDataUpdateSuccess()
		{
			allDataUpdateRequired = false;
		}

		public void AllChallengesDataUpdateFail()
		{
		}

		public void AllActiveChallengesDataUpdateSuccess()
		{
		}

		public void AllActiveChallengesDataUpdateFail()
		{
		}

		public void AllChallengesProgressSynchronized()
		{
			progressSyncRequired = false;
		}

		public void ChallengeDefinitionsUpdateRequired()
		{
			allDataUpdateRequired = true;
			// Resetting the try time lets the next Check fetch the list at once instead of waiting
			// out the retry delay.
			nextAllDataTry = 0;
		}

		public void ChallengesProgressSyncFailByAuth()
		{
		}

		public void ChallengesProgreessSyncFailInvalidOrOutdatedChallenge()
		{
			ChallengeDefinitionsUpdateRequired();
		}

		private void Check()
		{
			DataLibrary dataLibrary = model.GetDataLibrary();
			if (dataLibrary != null && dataLibrary.gameDataRequireUpdate)
			{
				onGameDataRequireUpdate.Perform();
				return;
			}
			if (!model.ServerRequestsEnabled || string.IsNullOrEmpty(model.UserID))
				return;
			if (ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable)
			{
				onNoInternetConnection.Perform();
				return;
			}

			float now = Time.realtimeSinceStartup;
			if (model.ServerTimestampUpdateRequired && now >= nextTimestampTry)
			{
				// The next try is set before the transition fires, so a failure is retried no
				// sooner than 30 s later: a fetch at 100 s blocks another until 130 s.
				nextTimestampTry = now + RETRY_DELAY;
				onUpdateServerTimestamp.Perform();
			}
			else if (allDataUpdateRequired && now >= nextAllDataTry)
			{
				nextAllDataTry = now + RETRY_DELAY;
				onUpdateAllData.Perform();
			}
			else if (progressSyncRequired && now >= nextSyncTry && model.challenges.Exists(c => c.unsynchronizedUserProgress > 0))
			{
				// Reached only when the flag is set and some challenge has unsynchronized progress
				// above zero.
				nextSyncTry = now + RETRY_DELAY;
				onSynchronizeProgress.Perform();
			}
			else if (model.autoRefreshEnabled && model.activeChallenges.Count > 0 && now >= nextActiveUpdate)
			{
				// Needs auto refresh and at least one running challenge, and repeats every 60 s.
				nextActiveUpdate = now + ACTIVE_REFRESH_DELAY;
				onUpdateAllActiveData.Perform();
			}
		}
	}
}
