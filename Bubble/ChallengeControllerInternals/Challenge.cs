using System;
using System.Collections;
using System.Collections.Generic;
using Garravel;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// A challenge with the player's state in it: his progress (the part not yet sent to the server
	/// apart), the progress of all players and the reward tier he reached.
	/// </summary>
	public class Challenge : ISerializable
	{
		public enum State
		{
			NotStarted,
			InProgress,
			Completed,
			Confirmed,
		}

		private const string KEY_DATA = "data";
		private const string KEY_STATE = "state";
		private const string KEY_GLOBAL_PROGRESS = "global_progress";
		private const string KEY_TOTAL_USER_PROGRESS = "total_user_progress";
		private const string KEY_UNSYNCHRONIZED_USER_PROGRESS = "unsynchronized_user_progress";
		private const string KEY_REMOVED_FROM_OFFICIAL_LIST = "removed_from_official_list";

		public ChallengeData data { get; private set; }
		public State state;
		public long globalProgress;
		public long totalUserProgress;
		public long unsynchronizedUserProgress;
		/// <summary>
		/// The server's last list did not hold it.
		/// </summary>
		public bool removedFromOfficialList;

		public readonly ReadOnlyChallenge ReadOnly;

		public Challenge(ChallengeData data)
		{
			this.data = data;
			ReadOnly = new ReadOnlyChallenge(this);
		}

		/// <summary>
		/// A challenge as Serialize stored it.
		/// </summary>
		public Challenge(IDictionary serialized, IServerTimeProvider serverTimeProvider)
			: this(new ChallengeData(DataUtils.TryGetDictionaryElement<IDictionary>(serialized, KEY_DATA), serverTimeProvider))
		{
			state = DataUtils.SafeGetEnum(serialized, KEY_STATE, State.NotStarted);
			globalProgress = DataUtils.SafeGetLong(serialized, KEY_GLOBAL_PROGRESS);
			totalUserProgress = DataUtils.SafeGetLong(serialized, KEY_TOTAL_USER_PROGRESS);
			unsynchronizedUserProgress = DataUtils.SafeGetLong(serialized, KEY_UNSYNCHRONIZED_USER_PROGRESS);
			removedFromOfficialList = DataUtils.SafeGetBoolean(serialized, KEY_REMOVED_FROM_OFFICIAL_LIST);
		}

		public void UpdateData(ChallengeData value)
		{
			data = value;
		}

		public void AddProgress(int progress)
		{
			totalUserProgress += progress;
			unsynchronizedUserProgress += progress;
		}

		/// <summary>
		/// All players together reached the progress the challenge asks for.
		/// </summary>
		public bool IsMinAchived()
		{
			return globalProgress >= data.minGlobalProgressToComplete;
		}

		public bool IsCompleted()
		{
			return state == State.Completed || state == State.Confirmed;
		}

		public bool IsCompletedWithSuccess()
		{
			return IsCompleted() && IsMinAchived();
		}

		public bool IsAnyReward()
		{
			return GetRewardTierForCurrentProgress() != null;
		}

		/// <summary>
		/// The highest tier with rewards whose treshold the player's progress reached; -1 for none.
		/// </summary>
		public int GetRewardTierIndexForCurrentProgress()
		{
			for (int i = 3; i >= 0; i--)
			{
				ChallengeRewardTier tier = data.GetRewardTier(i);
				if (tier.rewards.Length > 0 && totalUserProgress >= tier.treshold)
					return i;
			}
			return -1;
		}

		public ChallengeRewardTier GetRewardTierForCurrentProgress()
		{
			return data.GetRewardTier(GetRewardTierIndexForCurrentProgress());
		}

		public ChallengeRewardTier GetLowestTierWithDefinedRewards()
		{
			for (int i = 0; i < 4; i++)
			{
				ChallengeRewardTier tier = data.GetRewardTier(i);
				if (tier.rewards.Length > 0)
					return tier;
			}
			return null;
		}

		public object Serialize()
		{
			var obj = new Dictionary<string, object>();
			obj[KEY_DATA] = data;
			obj[KEY_STATE] = state.ToString();
			obj[KEY_GLOBAL_PROGRESS] = globalProgress;
			obj[KEY_TOTAL_USER_PROGRESS] = totalUserProgress;
			obj[KEY_UNSYNCHRONIZED_USER_PROGRESS] = unsynchronizedUserProgress;
			obj[KEY_REMOVED_FROM_OFFICIAL_LIST] = removedFromOfficialList;
			return obj;
		}
	}
}
