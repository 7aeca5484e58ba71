/*
 * Fourteen element kinds with explicit values, from nothing at 0 to giftbox at 13.
 */
namespace Bubble.Extensions.Fish
{
	public enum FishPriority
	{
		nothing = 0,
		objective = 1,
		ice = 2,
		net = 3,
		crate = 4,
		steel = 5,
		cotton = 6,
		mine = 7,
		uber = 8,
		color = 9,
		crystal = 10,
		bat = 11,
		lollon = 12,
		giftbox = 13,
	}
}
