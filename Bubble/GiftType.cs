/// <summary>
/// What a gift gives.
/// </summary>
public enum GiftType
{
	Heart,
	HC,
	BoosterPin,
	BoosterSwap,
	BoosterShuffle,
	RandomBooster,
	GoldenTicket,
	Moves,
}
