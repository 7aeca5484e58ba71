using System.Collections;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;

/// <summary>
/// One level of the game data: its objective, moves and star thresholds, read from the level's
/// description, which is also the map the board is built from (GetMapDescription).
/// </summary>
public class LevelData
{
	/// <summary>
	/// The tutorial step of each level of the loaded game data, in level order (empty where none).
	/// </summary>
	public static readonly List<string> tutorialListInLevels = new List<string>();

	private readonly string description;

	/// <summary>
	/// Position of the level in the levels set, from 0.
	/// </summary>
	public readonly int index;
	public readonly string objective;
	public readonly int objectiveCount;
	public readonly Dictionary<string, ObscuredInt> objectiveColor = new Dictionary<string, ObscuredInt>();
	public readonly int maxMoves;
	public readonly int starThreshold1;
	public readonly int starThreshold2;
	public readonly int starThreshold3;
	public readonly int starThreshold4;
	public readonly bool isHard;
	public readonly bool requireGettingAllObjectiveObjects;
	public readonly string tutorialStep;

	public LevelData(string name, int index, string description)
	{
		this.index = index;
		this.description = description;

		IDictionary data = (IDictionary)JSON.Decode(description);
		objective = DataUtils.SafeGetString(data, "objective");
		objectiveCount = DataUtils.SafeGetInt(data, "objectiveCount");
		IDictionary colors = DataUtils.TryGetDictionaryElement<IDictionary>(data, "objectiveColor");
		if (colors != null)
		{
			foreach (DictionaryEntry pair in colors)
				objectiveColor[(string)pair.Key] = DataUtils.SafeToInt(pair.Value);
		}
		maxMoves = DataUtils.SafeGetInt(data, "maxMoves");
		IList thresholds = DataUtils.TryGetDictionaryElement<IList>(data, "starThresholds");
		starThreshold1 = DataUtils.SafeGetInt(thresholds, 0);
		starThreshold2 = DataUtils.SafeGetInt(thresholds, 1);
		starThreshold3 = DataUtils.SafeGetInt(thresholds, 2);
		starThreshold4 = DataUtils.SafeGetInt(thresholds, 3);
		isHard = DataUtils.SafeGetBoolean(data, "isHard");
		requireGettingAllObjectiveObjects = DataUtils.SafeGetBoolean(data, "requireGettingAllObjectiveObjects");
		tutorialStep = DataUtils.SafeGetString(data, "tutorialStep");
	}

	/// <summary>
	/// Color objectives count gems of each color in objectiveColor.
	/// </summary>
	public bool isColorMode
	{
		get { return objective == "color"; }
	}

	/// <summary>
	/// The level's JSON description, from which the board reads its map.
	/// </summary>
	public string GetMapDescription()
	{
		return description;
	}

	/// <summary>
	/// Stars (0 to 4) for a score: one for each threshold reached.
	/// </summary>
	public int GetStarsForScore(int score)
	{
		int stars = 0;
		foreach (int threshold in new[] { starThreshold1, starThreshold2, starThreshold3, starThreshold4 })
		{
			if (score >= threshold)
				stars++;
		}
		return stars;
	}
}
