/// <summary>
/// How a gift may be sent: freely, at most once, only in reply to a request, or only as a challenge
/// reward.
/// </summary>
public enum GiftUseType
{
	Invalid,
	Default,
	OnlyOne,
	RequestOnly,
	ChallengeOnly,
}
