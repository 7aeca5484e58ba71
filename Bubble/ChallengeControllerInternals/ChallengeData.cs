using System;
using System.Collections;
using System.Collections.Generic;
using Garravel;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// One gift of a reward tier.
	/// </summary>
	public class ChallengeReward
	{
		public readonly long giftID;
		public readonly int quantity;

		public ChallengeReward(IDictionary description)
		{
			giftID = DataUtils.SafeGetLong(description, "giftId");
			quantity = DataUtils.SafeGetInt(description, "quantity");
		}
	}

	/// <summary>
	/// The gifts a player gets when his own progress reaches the treshold.
	/// </summary>
	public class ChallengeRewardTier
	{
		public readonly int treshold;
		public readonly ChallengeReward[] rewards;

		public ChallengeRewardTier(IDictionary description)
		{
			treshold = DataUtils.SafeGetInt(description, "treshold");
			IList rewardsDescription = DataUtils.TryGetDictionaryElement<IList>(description, "rewards");
			List<ChallengeReward> list = new List<ChallengeReward>();
			if (rewardsDescription != null)
			{
				foreach (object reward in rewardsDescription)
				{
					if (reward is IDictionary)
						list.Add(new ChallengeReward((IDictionary)reward));
				}
			}
			rewards = list.ToArray();
		}
	}

	/// <summary>
	/// A challenge as the server describes it: what it counts, when it runs (server time), the
	/// progress all players must reach together and four reward tiers for the player's own progress.
	/// </summary>
	public class ChallengeData : ISerializable
	{
		public readonly long id;
		public readonly ChallengeType type;
		public readonly ServerDateTime startTime;
		public readonly ServerDateTime endTime;
		public readonly int minGlobalProgressToComplete;
		public readonly ChallengeRewardTier rewardTier0;
		public readonly ChallengeRewardTier rewardTier1;
		public readonly ChallengeRewardTier rewardTier2;
		public readonly ChallengeRewardTier rewardTier3;

		private readonly IDictionary description;

		/// <summary>
		/// Times are server timestamps in milliseconds; missing tiers have no rewards.
		/// </summary>
		public ChallengeData(IDictionary description, IServerTimeProvider serverTimeProvider)
		{
			this.description = description;
			id = DataUtils.SafeGetLong(description, "id");
			type = DataUtils.SafeGetEnum(description, "type", ChallengeType.Invalid);
			startTime = ServerDateTime.FromServerTimestampInMiliseconds(DataUtils.SafeGetDouble(description, "startTime"), serverTimeProvider);
			endTime = ServerDateTime.FromServerTimestampInMiliseconds(DataUtils.SafeGetDouble(description, "endTime"), serverTimeProvider);
			minGlobalProgressToComplete = DataUtils.SafeGetInt(description, "minGlobalProgress");
			IList tiers = DataUtils.TryGetDictionaryElement<IList>(description, "tiers");
			rewardTier0 = new ChallengeRewardTier(GetTierDescription(tiers, 0));
			rewardTier1 = new ChallengeRewardTier(GetTierDescription(tiers, 1));
			rewardTier2 = new ChallengeRewardTier(GetTierDescription(tiers, 2));
			rewardTier3 = new ChallengeRewardTier(GetTierDescription(tiers, 3));
		}

		private static IDictionary GetTierDescription(IList tiers, int index)
		{
			return tiers != null && index < tiers.Count ? tiers[index] as IDictionary : null;
		}

		public ChallengeRewardTier GetRewardTier(int index)
		{
			switch (index)
			{
				case 0: return rewardTier0;
				case 1: return rewardTier1;
				case 2: return rewardTier2;
				case 3: return rewardTier3;
			}
			return null;
		}

		public bool IsValid()
		{
			return id > 0 && type != ChallengeType.Invalid && startTime < endTime;
		}

		/// <summary>
		/// Runs at the last time the server told.
		/// </summary>
		public bool IsTrulyActive()
		{
			DateTime now = startTime.serverTimeProvider.LastKnownServerTime;
			return IsValid() && startTime.serverTime <= now && now < endTime.serverTime;
		}

		/// <summary>
		/// Ended by the last time the server told.
		/// </summary>
		public bool IsTrulyOutdated()
		{
			return endTime.serverTime <= endTime.serverTimeProvider.LastKnownServerTime;
		}

		public object Serialize()
		{
			return description;
		}
	}
}
