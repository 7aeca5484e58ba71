/*
 * Adds rewards to the user's stored data. Award(PackData) passes each pack element to
 * Award(PackElementData), which adds its count to a counter or applies a timed buff chosen by a
 * fixed string key, without synchronizing. AwardGift looks up a gift by id in game data, adds to
 * counters (boosters also go to their gifted counters), then synchronizes the data library.
 * Initialize must run once before any award.
 */
using UnityEngine;
using Garravel;

/// <summary>
/// Awarding for gifts, challenges and store purchases.
/// </summary>
public class GiftsController : MonoBehaviour
{
	private class Log : GameLogGeneric<Log>
	{
	}

	private DataLibrary dataLibrary;
	private ReadOnlyDictionary<string, BuffInterval> allBuffs;
	private bool initialized;

	/// <summary>
	/// A second call throws InvalidOperationException; Cleanup leaves the flag set, so Initialize
	/// can never run again on the same instance.
	/// </summary>
	public void Initialize(DataLibrary dataLibrary, ReadOnlyDictionary<string, BuffInterval> allBuffs)
	{
		if (initialized) throw new System.InvalidOperationException();
		initialized = true;

		this.dataLibrary = dataLibrary;
		this.allBuffs = allBuffs;
	}

	public void Cleanup()
	{
		dataLibrary = null;
		allBuffs = null;
	}

	/// <summary>
	/// The result of each element is ignored and nothing is synchronized here.
	/// </summary>
	public void Award(PackData pack)
	{
		foreach(PackElementData ped in pack.elements)
		{
			Award(ped);
		}
	}

	/// <summary>
	/// Returns false when the count is zero or less, or the type is Invalid or not handled; true
	/// means the counter or buff was changed.
	/// </summary>
	public bool Award(PackElementData packElement)
	{
		int count = packElement.count;
		if(count <= 0)
			return false;

		UserData userData = dataLibrary.userData;

		switch(packElement.type)
		{
			case PackElementData.Type.Dart:
				userData.boostPin.Add(count);
				break;
			case PackElementData.Type.Swap:
				userData.boostSwap.Add(count);
				break;
			case PackElementData.Type.Shuffle:
				userData.boostShuffle.Add(count);
				break;
			case PackElementData.Type.HC:
				userData.gold.Add(count);
				break;
			case PackElementData.Type.Live:
				userData.lives.Add(count);
				break;
			case PackElementData.Type.LiveSlot:
				// Raises the cap and refills lives to it: with a maximum of 5 and a count of 1,
				// both the maximum and the current value become 6.
				int newMaxLives = userData.lives.GetMaxValue()+count;
				userData.lives.SetMaxValue(newMaxLives);
				userData.lives.SetValue(newMaxLives);
				break;
			case PackElementData.Type.Prism:
				userData.boostPrism.Add(count);
				break;
			case PackElementData.Type.Blasters:
				userData.boostBlaster.Add(count);
				break;
			case PackElementData.Type.Rocket:
				userData.boostRocket.Add(count);
				break;
			case PackElementData.Type.MovesBooster:
				userData.boostMoves.Add(count);
				break;

			case PackElementData.Type.InfLiveTime:
				// For buff types the count is passed to Apply of the buff stored under that key.
				allBuffs["infLives"].Apply(count);
				break;
			case PackElementData.Type.buffDiamondsSpawnRate:
				allBuffs["diamon_balloon_multiplier_buff"].Apply(count);
				break;
			case PackElementData.Type.buffGastankFillRate:
				allBuffs["gastank_fill_rate_buff"].Apply(count);
				break;
			case PackElementData.Type.buffLifeFillRate:
				allBuffs["lives_refill_rate_buff"].Apply(count);
				break;
			case PackElementData.Type.buffShopSale:
				allBuffs["shop_sale_buff"].Apply(count);
				break;
			case PackElementData.Type.buffRocketsBonanza:
				allBuffs["rockets_bonanza_buff"].Apply(count);
				break;
			case PackElementData.Type.Invalid:
				return false;

			default:
				return false;
		}

		return true;
	}

	public void AwardGift(long giftID, int count)
	{
		// The count is checked before the null check, so a bad count throws even after Cleanup.
		if(count < 1) throw new System.ArgumentOutOfRangeException("Count can't be less than 1.");

		// After Cleanup, or before Initialize, the gift is skipped silently.
		if(dataLibrary == null)
			return;

		GameData gameData = dataLibrary.gameData;
		UserData userData = dataLibrary.userData;

		GiftData giftData = gameData.GetGiftByID(giftID);
		// An unknown gift id gives nothing and does not synchronize.
		if(giftData == null)
			return;

		switch(giftData.type)
		{
			case GiftType.Heart:
				userData.lives.Add(count);
				break;
			case GiftType.HC:
				userData.gold.Add(count);
				break;
			case GiftType.BoosterPin:
				userData.boostPin.Add(count);
				userData.boostPinGifted.Add(count);
				break;
			case GiftType.BoosterSwap:
				userData.boostSwap.Add(count);
				userData.boostSwapGifted.Add(count);
				break;
			case GiftType.BoosterShuffle:
				userData.boostShuffle.Add(count);
				userData.boostShuffleGifted.Add(count);
				break;

			case GiftType.RandomBooster:
				// The upper bound of the integer Range is exclusive, so the result is 0, 1 or 2,
				// each equally likely.
				int random = UnityEngine.Random.Range(0,3);
				switch(random)
				{
					case 0:
						userData.boostPin.Add(count);
						userData.boostPinGifted.Add(count);
						break;
					case 1:
						userData.boostSwap.Add(count);
						userData.boostSwapGifted.Add(count);
						break;
					case 2:
						userData.boostShuffle.Add(count);
						userData.boostShuffleGifted.Add(count);
						break;
				}
				break;

			case GiftType.GoldenTicket:
				userData.goldenTickets.Add(count);
				break;

			case GiftType.Moves:
				userData.boostMoves.Add(count);
				break;

			default:
				return;
		}

		// Reached only for handled gift types; the false argument is passed as the library defines
		// it.
		dataLibrary.Synchronize(false);
	}
}
