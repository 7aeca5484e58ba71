using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Garravel;

/// <summary>
/// One player's progress: lives, gold, levels, gates, boosters, level stats and custom data. It is
/// kept in the data store as one JSON record under the user's name; Synchronize writes it back.
/// </summary>
public class UserData
{
	/// <summary>
	/// Version of the record. An older record raises onVersionChange once it is loaded.
	/// </summary>
	public const int VERSION = 3;

	private const string KEY_RECORD = "user_data_{0}";
	private const string KEY_VERSION = "version";
	private const string KEY_LIVES_MAX = "livesMax";
	private const string KEY_LEVELS = "levels";
	private const string KEY_ANIMATED_LEVELS = "animatedLevels";
	private const string KEY_CUSTOM = "custom";
	private const string KEY_CONTACTS = "contacts";
	private const string KEY_REFILL_START = "livesRefillStartTime";
	private const string KEY_REFILL_RATE = "livesRefillStartTimeRate";
	private const string KEY_LEVEL_SYNCHRONIZED = "unlockedLevelSynchronized";
	private const string KEY_FREE_HC = "freeHardCurrencyGived";
	private const string KEY_FREE_LIVES = "freeLivesRefillGived";
	private const string KEY_FREE_MOVES = "freeMovesRefillGived";
	private const string KEY_EXTRA_LIVES = "extraLivesForQuaravelConnect";
	private const string KEY_INF_LIVES_LEFT = "infLivesSecondsLeft";
	private const string KEY_INF_LIVES_DURATION = "infLivesDuration";
	private const string KEY_INF_LIVES_TIMESTAMP = "infLivesTimestamp";

	/// <summary>
	/// Raised with the user and the version of the record it was loaded from, when that is older.
	/// </summary>
	public static event Action<UserData, int> onVersionChange;

	/// <summary>
	/// The user loaded last, whose gate ShouldLockOnCurrentGate checks.
	/// </summary>
	private static UserData current;

	private readonly IDataStore dataStore;
	private readonly GameData gameData;
	private readonly IDictionary record;
	private readonly Dictionary<string, Scalar> scalars = new Dictionary<string, Scalar>();
	private readonly Dictionary<string, ContactStats> contacts = new Dictionary<string, ContactStats>();
	private string savedRecord;

	public readonly string userName;
	public readonly bool GoldHasDefaultValue;

	public readonly Scalar lives;
	public readonly Scalar gold;
	public readonly Scalar goldenTickets;
	public readonly Scalar unlockedLevel;
	public readonly Scalar animatedUnlockedLevel;
	public readonly Scalar unlockedGate;
	public readonly Scalar lastPlayedLevel;
	public readonly Scalar latestPlayedLevel;
	public readonly Scalar latestWinLevel;
	public readonly Scalar boostPin;
	public readonly Scalar boostSwap;
	public readonly Scalar boostShuffle;
	public readonly Scalar boostPinGifted;
	public readonly Scalar boostSwapGifted;
	public readonly Scalar boostShuffleGifted;
	public readonly Scalar boostMoves;
	public readonly Scalar boostPrism;
	public readonly Scalar boostBlaster;
	public readonly Scalar boostRocket;
	public readonly Scalar gasTank;
	public readonly Scalar gasTankTmp;
	public readonly Scalar extraGoldForLevel;
	public readonly Scalar extraDiamondGemGoldForLevel;
	public readonly Scalar extraGoldForDailyVideo;
	public readonly Scalar diamondStarDestroyGems;

	#region Lifecycle
	/// <summary>
	/// Loads the user's record; a user with none starts from the game data's initial values.
	/// </summary>
	public UserData(IDataStore dataStore, string userName, int livesInitialValue, int livesMaxValue, GameData gameData)
	{
		this.dataStore = dataStore;
		this.userName = userName;
		this.gameData = gameData;

		savedRecord = dataStore.GetString(RecordKey(userName), null);
		IDictionary loaded = null;
		try
		{
			loaded = JSON.Decode(savedRecord) as IDictionary;
		}
		catch (Exception)
		{
		}
		bool isNew = loaded == null;
		record = isNew ? new Dictionary<string, object>() : loaded;
		GoldHasDefaultValue = !record.Contains("gold");

		lives = AddScalar("lives", livesInitialValue, 0, DataUtils.SafeGetInt(record, KEY_LIVES_MAX, livesMaxValue));
		gold = AddScalar("gold", isNew ? gameData.GoldInitialValue : 0);
		goldenTickets = AddScalar("goldenTickets", 0);
		unlockedLevel = AddScalar("unlockedLevel", 1, 1);
		// A level reached is progress the service has not had yet.
		unlockedLevel.onChange += (previousValue, newValue, diff) => { if (diff > 0) UnlockedLevelSynchronized = false; };
		animatedUnlockedLevel = AddScalar("animatedUnlockedLevel", 1, 1);
		unlockedGate = AddScalar("unlockedGate", 1, 1);
		lastPlayedLevel = AddScalar("lastPlayedLevel", 0);
		latestPlayedLevel = AddScalar("latestPlayedLevel", 0);
		latestWinLevel = AddScalar("latestWinLevel", 0);
		boostPin = AddScalar("pin", isNew ? gameData.GetBoosterInitialValue("pin") : 0);
		boostSwap = AddScalar("changeOfHeart", isNew ? gameData.GetBoosterInitialValue("changeOfHeart") : 0);
		boostShuffle = AddScalar("shuffle", isNew ? gameData.GetBoosterInitialValue("shuffle") : 0);
		boostPinGifted = AddScalar("pinGifted", 0);
		boostSwapGifted = AddScalar("changeOfHeartGifted", 0);
		boostShuffleGifted = AddScalar("shuffleGifted", 0);
		boostMoves = AddScalar("moves", isNew ? gameData.BoostMovesInitialValue : 0);
		boostPrism = AddScalar("prism", 0);
		boostBlaster = AddScalar("blaster", 0);
		boostRocket = AddScalar("rocket", 0);
		// The tank holds at most its capacity: only a full one fires (UIGastank), and gems beyond that are lost.
		gasTank = AddScalar("gasTank", 0, 0, gameData.GasTankCapacity);
		gasTankTmp = AddScalar("gasTankTmp", 0);
		extraGoldForLevel = AddScalar("extraGoldForLevel", 0);
		extraDiamondGemGoldForLevel = AddScalar("extraDiamondGemGoldForLevel", 0);
		extraGoldForDailyVideo = AddScalar("extraGoldForDailyVideo", 0);
		diamondStarDestroyGems = AddScalar("diamondStarDestroyGems", 0);

		IDictionary storedContacts = GetSection(KEY_CONTACTS);
		foreach (DictionaryEntry pair in storedContacts)
			contacts[(string)pair.Key] = new ContactStats(pair.Value);

		current = this;

		int version = DataUtils.SafeGetInt(record, KEY_VERSION, 1);
		record[KEY_VERSION] = VERSION;
		if (!isNew && version < VERSION && onVersionChange != null)
			onVersionChange(this, version);
	}

	/// <summary>
	/// Drops the listeners of the values; the data stays readable.
	/// </summary>
	public void Cleanup()
	{
		foreach (Scalar scalar in scalars.Values)
			scalar.Cleanup();
		foreach (ContactStats stats in contacts.Values)
			stats.Cleanup();
		if (current == this)
			current = null;
	}

	/// <summary>
	/// Writes the record to the data store when it has changed since it was read or written.
	/// </summary>
	public void Synchronize()
	{
		foreach (KeyValuePair<string, Scalar> pair in scalars)
			record[pair.Key] = pair.Value.GetValue();
		record[KEY_LIVES_MAX] = lives.GetMaxValue();
		IDictionary storedContacts = GetSection(KEY_CONTACTS);
		foreach (KeyValuePair<string, ContactStats> pair in contacts)
			storedContacts[pair.Key] = pair.Value.Serialize();

		string text = JSON.Encode(record, false, false, int.MaxValue);
		if (!string.Equals(text, savedRecord, StringComparison.Ordinal))
		{
			dataStore.SetString(RecordKey(userName), text);
			savedRecord = text;
		}
	}

	/// <summary>
	/// Copies the record of one user to another user's name.
	/// </summary>
	public static void Migrate(IDataStore fromStore, string fromUserName, IDataStore toStore, string toUserName)
	{
		string text = fromStore.GetString(RecordKey(fromUserName), null);
		if (text != null)
			toStore.SetString(RecordKey(toUserName), text);
	}

	public bool IsDefaultUser
	{
		get { return string.Equals(userName, "0"); }
	}
	#endregion

	#region Levels and gates
	/// <summary>
	/// Whether the level (the unlocked one for 0) lies behind the gate the current user has not
	/// unlocked yet: gate N opens world N.
	/// </summary>
	public static bool ShouldLockOnCurrentGate(int levelNumber)
	{
		UserData userData = current;
		if (userData == null || !userData.gameData.GatesEnabled)
			return false;
		if (levelNumber <= 0)
			levelNumber = userData.unlockedLevel.GetValue();
		return QuaravelConstants.GetWorldInfoForLevel(levelNumber).number > userData.unlockedGate.GetValue();
	}

	/// <summary>
	/// The best result of a level; completed is false for a level never won.
	/// </summary>
	public void GetLevelStats(int levelNumber, out bool completed, out int score, out int stars)
	{
		IList stats = DataUtils.TryGetDictionaryElement<IList>(GetSection(KEY_LEVELS), LevelKey(levelNumber));
		completed = stats != null;
		score = DataUtils.SafeGetInt(stats, 0);
		stars = DataUtils.SafeGetInt(stats, 1);
	}

	/// <summary>
	/// Records a won level, keeping the best score and stars, and that the golden gem was
	/// collected once it was.
	/// </summary>
	public void UpdateLevelStats(int levelNumber, bool goldenGemCollected, int score, int stars)
	{
		bool completed;
		int oldScore, oldStars;
		GetLevelStats(levelNumber, out completed, out oldScore, out oldStars);
		goldenGemCollected |= GetGoldenGemWasCollected(levelNumber);
		GetSection(KEY_LEVELS)[LevelKey(levelNumber)] = new List<object> { Math.Max(score, oldScore), Math.Max(stars, oldStars), goldenGemCollected };
		if (!completed || score > oldScore || stars > oldStars)
			UnlockedLevelSynchronized = false;
	}

	public bool GetGoldenGemWasCollected(int levelNumber)
	{
		IList stats = DataUtils.TryGetDictionaryElement<IList>(GetSection(KEY_LEVELS), LevelKey(levelNumber));
		return DataUtils.SafeGetBoolean(stats, 2);
	}

	/// <summary>
	/// The level result the map has shown so far.
	/// </summary>
	public void GetAnimatedLevelStats(int levelNumber, out int score, out int stars)
	{
		IList stats = DataUtils.TryGetDictionaryElement<IList>(GetSection(KEY_ANIMATED_LEVELS), LevelKey(levelNumber));
		score = DataUtils.SafeGetInt(stats, 0);
		stars = DataUtils.SafeGetInt(stats, 1);
	}

	public void SetAnimatedLevelStats(int levelNumber, int score, int stars, bool synchronize)
	{
		GetSection(KEY_ANIMATED_LEVELS)[LevelKey(levelNumber)] = new List<object> { score, stars };
		if (synchronize)
			Synchronize();
	}

	/// <summary>
	/// Raises the shown result to the given one where that is better.
	/// </summary>
	public void UpdateAnimatedLevelStats(int levelNumber, int score, int stars)
	{
		int oldScore, oldStars;
		GetAnimatedLevelStats(levelNumber, out oldScore, out oldStars);
		SetAnimatedLevelStats(levelNumber, Math.Max(score, oldScore), Math.Max(stars, oldStars), false);
	}

	/// <summary>
	/// The player's levels and position were sent to the service since they last changed.
	/// </summary>
	public bool UnlockedLevelSynchronized
	{
		get { return DataUtils.SafeGetBoolean(record, KEY_LEVEL_SYNCHRONIZED); }
		set { record[KEY_LEVEL_SYNCHRONIZED] = value; }
	}
	#endregion

	#region Boosters and lives
	/// <summary>
	/// The player's amount of the booster of that name, null for an unknown name.
	/// </summary>
	public Scalar GetBoostByName(string name)
	{
		switch (name)
		{
			case "pin": return boostPin;
			case "changeOfHeart": return boostSwap;
			case "shuffle": return boostShuffle;
			case "moves": return boostMoves;
			case "prism": return boostPrism;
			case "blaster": return boostBlaster;
			case "rocket": return boostRocket;
			default: return null;
		}
	}

	/// <summary>
	/// Whether the player was given the booster once its level was reached: the custom data flag
	/// "booster_unlocked_" + name.
	/// </summary>
	public bool IsBoosterUnlocked(string name)
	{
		return GetCustomScalar<bool>("booster_unlocked_" + name);
	}

	/// <summary>
	/// Start of the current lives refill period (timestamp in seconds).
	/// </summary>
	public long livesRefillStartTime
	{
		get { return DataUtils.SafeGetLong(record, KEY_REFILL_START); }
		set { record[KEY_REFILL_START] = value; }
	}

	/// <summary>
	/// Refill rate the start time was computed for.
	/// </summary>
	public double livesRefillStartTimeRate
	{
		get { return DataUtils.SafeGetDouble(record, KEY_REFILL_RATE, 1); }
		set { record[KEY_REFILL_RATE] = value; }
	}

	/// <summary>
	/// The infinite lives pack of an older record, to move into the buff: false when there is none.
	/// </summary>
	public bool GetInfiniteLivesPackData(out long secondsLeft)
	{
		secondsLeft = DataUtils.SafeGetLong(record, KEY_INF_LIVES_LEFT);
		return record.Contains(KEY_INF_LIVES_LEFT);
	}

	public long GetInfiniteLivesDuration()
	{
		return DataUtils.SafeGetLong(record, KEY_INF_LIVES_DURATION);
	}

	public long GetInfiniteLivesPackLastTimestamp()
	{
		return DataUtils.SafeGetLong(record, KEY_INF_LIVES_TIMESTAMP);
	}

	public bool IsExtraLivesForQuaravelConnectActive()
	{
		return DataUtils.SafeGetBoolean(record, KEY_EXTRA_LIVES);
	}

	public void SetExtraLivesForQuaravelConnectActive(bool value)
	{
		record[KEY_EXTRA_LIVES] = value;
	}

	public bool WasFreeHardCurrencyGived()
	{
		return DataUtils.SafeGetBoolean(record, KEY_FREE_HC);
	}

	public void SetFreeHardCurrencyGived(bool value)
	{
		record[KEY_FREE_HC] = value;
	}

	public bool WasFreeLivesRefillGived()
	{
		return DataUtils.SafeGetBoolean(record, KEY_FREE_LIVES);
	}

	public void SetFreeLivesRefillGived(bool value)
	{
		record[KEY_FREE_LIVES] = value;
	}

	public bool WasFreeMovesRefillGived()
	{
		return DataUtils.SafeGetBoolean(record, KEY_FREE_MOVES);
	}

	public void SetFreeMovesRefillGived(bool value)
	{
		record[KEY_FREE_MOVES] = value;
	}
	#endregion

	#region Custom data and contacts
	public object GetCustomData(string key)
	{
		IDictionary custom = GetSection(KEY_CUSTOM);
		return custom.Contains(key) ? custom[key] : null;
	}

	/// <summary>
	/// The value as T, or T's default when it is missing or of another type.
	/// </summary>
	public T GetCustomData<T>(string key)
	{
		object value = GetCustomData(key);
		return value is T ? (T)value : default(T);
	}

	/// <summary>
	/// The value converted to the scalar type T (e.g. a stored number to long), or T's default.
	/// </summary>
	public T GetCustomScalar<T>(string key)
	{
		try
		{
			object value = GetCustomData(key);
			return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
		catch (Exception)
		{
			return default(T);
		}
	}

	public void SetCustomData(string key, object value)
	{
		GetSection(KEY_CUSTOM)[key] = value;
	}

	public void RemoveCustomData(string key)
	{
		GetSection(KEY_CUSTOM).Remove(key);
	}

	public void SynchronizeCustomData()
	{
		Synchronize();
	}

	/// <summary>
	/// The gift counters kept for a friend, made on first use.
	/// </summary>
	public ContactStats CreateNewOrGetContactStats(string contactID)
	{
		ContactStats stats;
		if (!contacts.TryGetValue(contactID, out stats))
		{
			stats = new ContactStats();
			contacts[contactID] = stats;
		}
		return stats;
	}
	#endregion

	#region Helpers
	private static string RecordKey(string userName)
	{
		return string.Format(KEY_RECORD, userName);
	}

	private static string LevelKey(int levelNumber)
	{
		return levelNumber.ToString(CultureInfo.InvariantCulture);
	}

	private Scalar AddScalar(string key, int defaultValue, int minValue = 0, int maxValue = int.MaxValue)
	{
		Scalar scalar = new Scalar(DataUtils.SafeGetInt(record, key, defaultValue), minValue, maxValue);
		scalars[key] = scalar;
		return scalar;
	}

	/// <summary>
	/// A dictionary of the record, made when missing.
	/// </summary>
	private IDictionary GetSection(string key)
	{
		IDictionary section = DataUtils.TryGetDictionaryElement<IDictionary>(record, key);
		if (section == null)
		{
			section = new Dictionary<string, object>();
			record[key] = section;
		}
		return section;
	}
	#endregion
}
