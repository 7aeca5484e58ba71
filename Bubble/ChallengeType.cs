/// <summary>
/// What a challenge counts: the score, boosters used, specials made, bunnies rescued.
/// </summary>
public enum ChallengeType
{
	Invalid,
	GetScore,
	UseAnyBooster,
	UseBoosterPin,
	UseBoosterSwap,
	UseBoosterShuffle,
	RescuedBunnies,
	CreateSpecial,
	CreateSpecialRocket,
	CreateSpecialLine,
	CreateSpecialBomb,
	CreateSpecialPrism,
	CreateSpecialCombination,
	CreateSpecialUberBomb,
	CreateSpecialRocketBomb,
	CreateSpecialLineBomb,
	CreateSpecialPrismBomb,
	CreateSpecialRocketRocket,
	CreateSpecialRocketLine,
	CreateSpecialPrismRocket,
	CreateSpecialLineLine,
	CreateSpecialPrismLine,
	CreateSpecialPrismPrism,
}
