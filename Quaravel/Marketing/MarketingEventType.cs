namespace Quaravel.Marketing
{

	/// <summary>
	/// Enum of the possible marketing event types available for sending to the tracking service.
	/// </summary>
	internal enum MarketingEventType
	{
		AuthorizationSuccess,
		AuthorizationFailure,
		AuthorizationCancelled,
		AchievementAwarded,
		LeaderboardScoreSubmitted,
		AppleIAPSucceeded,
		GoogleIAPSucceeded,
        /// <summary>
        /// PaymentHacked, AccessTokenExpired and UserReported are tracked as well as ordinary
        /// outcomes.
        /// </summary>
        PaymentHacked,
        SimpleSignupUpgradeAttempt,
        AccessTokenExpired,
        UserReported
	}
}
