/*
 * Parses the game data dictionary once, in the constructor, into typed tables: version, scores,
 * gates, the ordered level list with its decoded levels, boosters, gifts and shop packs. The
 * config dictionary is kept raw. Lookups read these tables, while config properties read the raw
 * dictionary on each call, with a default for keys that are missing. The constructor also rebuilds
 * the static LevelData.tutorialListInLevels, so building a GameData changes that shared list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Garravel;
using Ionic.Zlib;

/// <summary>
/// The game data description (built in, or downloaded by UpdateGameDataCommand) read into the
/// levels, boosters, gifts, packs, gates, scores and config values of the game.
/// </summary>
public class GameData
{
	/// <summary>
	/// Raw config values read on demand by the config properties; an empty dictionary is used when
	/// the description has none.
	/// </summary>
	private readonly IDictionary config;
	/// <summary>
	/// Level names in play order, including names whose level failed to load, so positions match
	/// level numbers.
	/// </summary>
	private readonly List<string> levelsSet = new List<string>();
	/// <summary>
	/// Only the levels that decoded and passed the hash check, keyed by name.
	/// </summary>
	private readonly Dictionary<string, LevelData> levels = new Dictionary<string, LevelData>();
	private readonly Dictionary<string, BoosterData> boosters = new Dictionary<string, BoosterData>();
	private readonly List<GiftData> gifts = new List<GiftData>();
	private readonly List<PackData> packs = new List<PackData>();

	public readonly GameDataVersion version;
	public readonly ScoreData Scores;
	public readonly GateData Gates;

	/// <summary>
	/// Reads the description. Levels are kept as UpdateGameDataCommand stores them (zlib, masked,
	/// Base64, with their hash pair): a level whose hashes do not match is left out.
	/// </summary>
	public GameData(object serializedGameData, BuffInterval buffShopSale)
	{
		IDictionary description = (IDictionary)serializedGameData;
		IDictionary versionInfo = DataUtils.TryGetDictionaryElement<IDictionary>(description, ApplicationConstants.KEY_VERSION_INFO);
		// The third version part is always 0 here.
		version = new GameDataVersion(DataUtils.SafeGetInt(versionInfo, ApplicationConstants.KEY_VERSION_INFO_CLIENT),
			DataUtils.SafeGetInt(versionInfo, ApplicationConstants.KEY_VERSION_INFO_DEFINITION), 0);
		config = DataUtils.TryGetDictionaryElement<IDictionary>(description, "config") ?? new Dictionary<string, object>();
		Scores = new ScoreData(DataUtils.TryGetDictionaryElement<IDictionary>(description, "scores"));
		Gates = new GateData(DataUtils.TryGetDictionaryElement<IList>(description, "gates"));

		IDictionary levelDescriptions = DataUtils.TryGetDictionaryElement<IDictionary>(description, "levels");
		IDictionary levelHashes = DataUtils.TryGetDictionaryElement<IDictionary>(description, "level_hashes");
		// The static tutorial list is cleared and refilled in step with levelsSet, one entry per
		// name and null for a level left out, so its indices match level positions.
		LevelData.tutorialListInLevels.Clear();
		foreach (object item in DataUtils.TryGetDictionaryElement<IList>(description, "levels_set") ?? new List<object>())
		{
			string name = item as string;
			// The index is the 0-based position in levelsSet. A null or non-string item gives a
			// null name and no level, but it still takes a slot.
			LevelData level = ReadLevel(name, levelsSet.Count, DataUtils.SafeGetString(levelDescriptions, name), DataUtils.SafeGetString(levelHashes, name));
			if (level != null)
				levels[name] = level;
			levelsSet.Add(name);
			LevelData.tutorialListInLevels.Add(level != null ? level.tutorialStep : null);
		}

		IDictionary boosterDescriptions = DataUtils.TryGetDictionaryElement<IDictionary>(description, "boosters_packs");
		if (boosterDescriptions != null)
		{
			foreach (DictionaryEntry pair in boosterDescriptions)
			{
				IDictionary booster = pair.Value as IDictionary;
				// A missing unlockLevel reads as -1. The last argument is true only for an unlock
				// level above 0: 3 gives true, while 0 or -1 gives false.
				int unlockLevel = DataUtils.SafeGetInt(booster, "unlockLevel", -1);
				string name = (string)pair.Key;
				boosters[name] = new BoosterData(DataUtils.SafeGetInt(booster, "amount"), DataUtils.SafeGetInt(booster, "price"), unlockLevel, name, unlockLevel > 0);
			}
		}

		foreach (object gift in DataUtils.TryGetDictionaryElement<IList>(description, "gifts") ?? new List<object>())
		{
			// Entries that are not dictionaries are skipped.
			if (gift is IDictionary)
				gifts.Add(new GiftData((IDictionary)gift));
		}

		foreach (object pack in DataUtils.TryGetDictionaryElement<IList>(description, "prices") ?? new List<object>())
		{
			// Each pack gets its 0-based position among the dictionary entries, and every pack
			// receives the shop sale buff.
			if (pack is IDictionary)
				packs.Add(new PackData((IDictionary)pack, packs.Count, buffShopSale));
		}
	}

	#region Levels
	public ReadOnlyList<string> GetLevelsSet()
	{
		return new ReadOnlyList<string>(levelsSet);
	}

	/// <summary>
	/// The level of that name, null when the data holds none.
	/// </summary>
	public LevelData GetLevel(string levelName)
	{
		LevelData level;
		// A null name is looked up as the empty string, which never matches because ReadLevel
		// rejects empty names.
		levels.TryGetValue(levelName ?? string.Empty, out level);
		return level;
	}

	/// <summary>
	/// The level with that number (from 1) in the levels set, null outside it.
	/// </summary>
	public LevelData GetLevel(int levelNumber)
	{
		// Numbers count from 1, so number 3 reads levelsSet[2]. Zero, negatives and numbers past
		// the end give null, as does a slot whose level failed to load.
		return levelNumber >= 1 && levelNumber <= levelsSet.Count ? GetLevel(levelsSet[levelNumber - 1]) : null;
	}

	/// <summary>
	/// Returns null for an empty name or data, a hash mismatch or any exception; otherwise it
	/// decodes the Base64, removes both masks and inflates the zlib text.
	/// </summary>
	private static LevelData ReadLevel(string name, int index, string levelBase64, string expectedHash)
	{
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(levelBase64))
			return null;

		try
		{
			byte[] data = Convert.FromBase64String(levelBase64);
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES2);
			// The expected hash is the concatenation of two MD5 strings taken between XorData
			// calls on the same array, compared ordinally.
			string hash = DataUtils.CalculateHashMD5(data);
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES2);
			hash += DataUtils.CalculateHashMD5(data);
			if (!string.Equals(hash, expectedHash, StringComparison.Ordinal))
				return null;

			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES2);
			// After SECRET_BYTES2 and then SECRET_BYTES1 are applied, UncompressString inflates
			// the bytes into the level text.
			DataUtils.XorData(data, ApplicationConstants.SECRET_BYTES1);
			return new LevelData(name, index, ZlibStream.UncompressString(data));
		}
		catch (Exception)
		{
			// Bad Base64, a failed unmask or corrupt zlib all end here, so one broken level never
			// stops the rest from loading.
			return null;
		}
	}
	#endregion

	#region Boosters, gifts and packs
	public BoosterData GetBooster(string name)
	{
		BoosterData booster;
		// A null name is looked up as the empty string, as for levels.
		boosters.TryGetValue(name ?? string.Empty, out booster);
		return booster;
	}

	public IEnumerable<BoosterData> EnumerateBoosters()
	{
		return boosters.Values;
	}

	/// <summary>
	/// How many of the booster a new player has.
	/// </summary>
	public int GetBoosterInitialValue(string name)
	{
		// Initial counts live in the config table boosterInitialValues, keyed by booster name.
		return DataUtils.SafeGetInt(DataUtils.TryGetDictionaryElement<IDictionary>(config, "boosterInitialValues"), name);
	}

	public ReadOnlyList<GiftData> GetGifts()
	{
		return new ReadOnlyList<GiftData>(gifts);
	}

	public GiftData GetGiftByID(long id)
	{
		// Returns the first gift with that id; when none matches, List.Find gives the type's
		// default.
		return gifts.Find(gift => gift.id == id);
	}

	public GiftData GetGiftByType(GiftType type, GiftUseType useType)
	{
		return gifts.Find(gift => gift.type == type && gift.useType == useType);
	}

	/// <summary>
	/// The gifts a player sends to friends: the free ones and those sent on request.
	/// </summary>
	public IEnumerable<GiftData> GetGiftsToSend()
	{
		// Builds a new list on each call; gifts with any other use type are never included.
		return gifts.FindAll(gift => gift.useType == GiftUseType.Default || gift.useType == GiftUseType.RequestOnly);
	}

	public ReadOnlyList<PackData> GetPacks()
	{
		return new ReadOnlyList<PackData>(packs);
	}
	#endregion

	#region Config
	/// <summary>
	/// Each config property reads the raw dictionary on every call, and a missing key gives the
	/// default shown, so no livesMaxValue means 5.
	/// </summary>
	public int LivesInitialValue { get { return Int("livesInitialValue", 5); } }
	public int LivesMaxValue { get { return Int("livesMaxValue", 5); } }
	/// <summary>
	/// Read as an int and widened to long; the default refill time is 1800 s.
	/// </summary>
	public long LifeRefilTimeInSeconds { get { return Int("lifeRefillTimeInSeconds", 1800); } }
	public int LivesRefillBuffRate { get { return Int("livesRefillBuffRate", 1); } }
	public int GoldInitialValue { get { return Int("goldInitialValue", 0); } }
	public int BoostMovesInitialValue { get { return Int("boostMovesInitialValue", 0); } }
	public int ExtraGoldForFacebookConnect { get { return Int("extraGoldForFacebookConnect", 0); } }
	public int ExtraGoldForFacebookInvite { get { return Int("extraGoldForFacebookInvite", 0); } }
	public int ExtraLivesForQuaravelConnect { get { return Int("extraLivesForQuaravelConnect", 0); } }

	public int AdditionalLiveCost { get { return Int("additionalLiveCost", 0); } }
	public int FullLivesRefillCost { get { return Int("fullLivesRefillCost", 0); } }
	public int AdditionalMovesCount { get { return Int("additionalMovesCount", 5); } }
	public int AdditionalMovesCost { get { return Int("additionalMovesCost", 0); } }
	public int AdditionalMovesWithSpecialCount { get { return Int("additionalMovesWithSpecialCount", 5); } }
	public int AdditionalMovesWithSpecialCost { get { return Int("additionalMovesWithSpecialCost", 0); } }
	public string AdditionalMovesSpecialType { get { return DataUtils.SafeGetString(config, "additionalMovesSpecialType", string.Empty); } }
	public int SpecialRetryUnlockLevel { get { return Int("specialRetryUnlockLevel", 0); } }
	public int RestockCost { get { return Int("restockCost", 0); } }
	public bool GiftsRestockEnabled { get { return DataUtils.SafeGetBoolean(config, "giftsRestockEnabled"); } }
	public bool GatesEnabled { get { return DataUtils.SafeGetBoolean(config, "gatesEnabled"); } }

	public int GasTankCapacity { get { return Int("gasTankCapacity", 0); } }
	public int GasTankCost { get { return Int("gasTankCost", 0); } }
	public int GastankBuffFillRate { get { return Int("gastankBuffFillRate", 1); } }
	public int DiamondBalloonMultiplierBuffAmount { get { return Int("diamondBalloonMultiplierBuffAmount", 1); } }
	public int DiamondStarMinDestroyCount { get { return Int("diamondStarMinDestroyCount", 0); } }
	public int DiamondStarMaxDestroyCount { get { return Int("diamondStarMaxDestroyCount", 0); } }
	public int DiamondStarMinMove { get { return Int("diamondStarMinMove", 0); } }
	public int DiamondStarMaxMove { get { return Int("diamondStarMaxMove", 0); } }
	public int RocketsBonanzaMovesAmount { get { return Int("rocketsBonanzaMovesAmount", 5); } }
	public int RocketsBonanzaRocketsAmount { get { return Int("rocketsBonanzaRocketsAmount", 1); } }
	public int ShopSaleBuffPercents { get { return Int("shopSaleBuffPercents", 0); } }
	public int ShopTutorialEnabledOnLevel { get { return Int("shopTutorialEnabledOnLevel", 0); } }
	public int ClaimFreeHcLevel { get { return Int("claimFreeHcLevel", 0); } }

	/// <summary>
	/// Missing interval keys default to PackData.SECONDS_PER_DAY seconds.
	/// </summary>
	public TimeSpan DailyVideoInterval { get { return TimeSpan.FromSeconds(Int("dailyVideoIntervalInSeconds", PackData.SECONDS_PER_DAY)); } }
	public TimeSpan SpinnerFreeSpinInterval { get { return TimeSpan.FromSeconds(Int("spinnerFreeSpinIntervalInSeconds", PackData.SECONDS_PER_DAY)); } }
	public string SpinnerProbabilities { get { return DataUtils.SafeGetString(config, "spinnerProbabilities", string.Empty); } }
	public int SpinnerRespinCost { get { return Int("spinnerRespinCost", 0); } }
	public int SpinnerUnlockLevel { get { return Int("spinnerUnlockLevel", 0); } }
	public int VideoLimitLives { get { return Int("videoLimitLives", 0); } }
	public int VideoLimitPreBoostMoves { get { return Int("videoLimitPreBoostMoves", 0); } }
	public int VideoLimitRetryBoost { get { return Int("videoLimitRetryBoost", 0); } }
	public int VideoLimitSpinner { get { return Int("videoLimitSpinner", 0); } }

	public int InviteReminderFirstPeriodSessionsCount { get { return Int("inviteReminderFirstPeriodSessionsCount", 0); } }
	public int InviteReminderSecondPeriodCount { get { return Int("inviteReminderSecondPeriodCount", 0); } }
	public int InviteReminderSecondPeriodDurationInSeconds { get { return Int("inviteReminderSecondPeriodDurationInSeconds", 0); } }
	public int InviteReminderThirdPeriodDurationInSeconds { get { return Int("inviteReminderThirdPeriodDurationInSeconds", 0); } }

	public int RequiredLevelForAskForReview { get { return Int("requiredLevelForAskForReview", 0); } }
	public int TotalGameSessionsToAskForReview { get { return Int("totalGameSessionsToAskForReview", 0); } }
	public int TotalPlayedLevelsToAskForReview { get { return Int("totalPlayedLevelsToAskForReview", 0); } }
	public int CurrentSessionPlayedLevelsToAskForReview { get { return Int("currentSessionPlayedLevelsToAskForReview", 0); } }
	/// <summary>
	/// Double and boolean settings use SafeGetDouble and SafeGetBoolean without an explicit
	/// default.
	/// </summary>
	public double AskForReviewAfterSpendingSecondsInGame { get { return DataUtils.SafeGetDouble(config, "askForReviewAfterSpendingSecondsInGame"); } }
	public double NextAskForReviewAfterAskLater { get { return DataUtils.SafeGetDouble(config, "nextAskForReviewAfterAskLater"); } }
	public bool AskForReviewOnlyIfLastPlayedLevelWin { get { return DataUtils.SafeGetBoolean(config, "askForReviewOnlyIfLastPlayedLevelWin"); } }

	/// <summary>
	/// Shared reader for integer config keys that passes the caller's default to SafeGetInt.
	/// </summary>
	private int Int(string key, int defaultValue)
	{
		return DataUtils.SafeGetInt(config, key, defaultValue);
	}
	#endregion
}
