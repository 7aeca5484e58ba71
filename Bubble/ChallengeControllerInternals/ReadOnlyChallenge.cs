/*
 * Gives read-only access to a Challenge. Every member forwards to the wrapped instance, and
 * nothing can change it through this class. Callers read live values on each access rather than a
 * snapshot taken at construction. The three progress values come back as int through explicit
 * casts.
 */
using UnityEngine;


namespace ChallengeControllerInternals
{
	public class ReadOnlyChallenge
	{
		Challenge challenge;
		/// <summary>
		/// A null challenge is not rejected here; any later member access would then throw
		/// NullReferenceException.
		/// </summary>
		public ReadOnlyChallenge(Challenge challenge)
		{
			this.challenge = challenge;
		}
		
		public ChallengeData data
		{
			get { return challenge.data; }
		}
		
		/// <summary>
		/// The value is re-read from the challenge on every get, so repeated reads follow its
		/// changes.
		/// </summary>
		public int globalProgress
		{
			get { return (int)challenge.globalProgress; }
		}
		
		public int totalUserProgress
		{
			get { return (int)challenge.totalUserProgress; }
		}
		
		public int unsynchronizedUserProgress
		{
			get { return (int)challenge.unsynchronizedUserProgress; }
		}
		
		/// <summary>
		/// Exposed as a method rather than a property, unlike data and the progress values.
		/// </summary>
		public Challenge.State GetState()
		{
			return challenge.state;
		}
		
		public bool IsMinAchived()
		{
			return challenge.IsMinAchived();
		}
		
		public bool IsCompleted()
		{
			return challenge.IsCompleted();
		}
		
		public bool IsCompletedWithSuccess()
		{
			return challenge.IsCompletedWithSuccess();
		}
		
		public bool IsAnyReward()
		{
			return challenge.IsAnyReward();
		}
		
		public ChallengeRewardTier GetRewardTierForCurrentProgress()
		{
			return challenge.GetRewardTierForCurrentProgress();
		}
		
		public ChallengeRewardTier GetLowestTierWithDefinedRewards()
		{
			return challenge.GetLowestTierWithDefinedRewards();
		}

		public int GetRewardTierIndexForCurrentProgress()
		{
			return challenge.GetRewardTierIndexForCurrentProgress();
		}

	}
}
