using System.Collections;
using Garravel;

/// <summary>
/// One thing a pack gives: a count of boosters, gold, lives or life slots, or seconds of a buff.
/// </summary>
public class PackElementData
{
	public enum Type
	{
		Invalid,
		Dart,
		Swap,
		Shuffle,
		HC,
		Live,
		LiveSlot,
		Prism,
		Blasters,
		Rocket,
		MovesBooster,
		InfLiveTime,
		buffDiamondsSpawnRate,
		buffGastankFillRate,
		buffLifeFillRate,
		buffShopSale,
		buffRocketsBonanza,
	}

	public readonly Type type;
	public readonly int count;

	public PackElementData(IDictionary description)
	{
		type = DataUtils.SafeGetEnum(description, "type", Type.Invalid);
		count = DataUtils.SafeGetInt(description, "count");
	}
}
