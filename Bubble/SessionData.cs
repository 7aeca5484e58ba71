/*
 * Carries state for the current play session: the level and world the player picked, the level
 * data and board runner in use, results of the last finished level, and flags read by map and
 * review logic. ResetSingleGameSpecificData clears only the per-game part between levels, leaving
 * selection, level data, boardRunner and ext as they are.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;

public class SessionData
{
	/// <summary>
	/// A struct, so it is held by value inside SessionData and Reset is called on that field
	/// directly rather than on a copy.
	/// </summary>
	public struct LevelResult
	{
		public ObscuredInt score; // score
		public ObscuredInt stars;
		public ObscuredInt notFulfilledObjectives;
		public ObscuredInt usedSpecials;
		public ObscuredInt usedGastank;
		public ObscuredInt createdCombinations;

		/// <summary>
		/// Zeroes all six counters, so a new level starts with an empty result.
		/// </summary>
		public void Reset()
		{
			score = 0;
			stars = 0;
			notFulfilledObjectives = 0;
			usedSpecials = 0;
			createdCombinations = 0;
			usedGastank = 0;
		}
	}

	public ObscuredInt lastPlayedLevel;
	public ObscuredInt selectedLevel; // Выбранный игроком, на карте, level number
	public ObscuredInt selectedWorldNumber; // Выбранный игроком мир
	public ObscuredInt selectedWorldThemeNumber; // Выбранная тема мира
	public ObscuredString selectedLevelName;
	public LevelData selectedLevelData;
	public ObscuredInt additionalMoves;
	public ObscuredBool goldenGemCollected;
	public Bubble.BoardRunner boardRunner;
	public LevelResult currentCompletedLevelResult;
	public bool autoOpenLevelInfoOnMapViewShow; // Флаг, чтобы при показе карты открыть информацию об уровне.
	public bool ignoreProgressSynchronization;
	public bool allMapFragmentsWasAvailableOnMapSetup;
	public int playedLevelsForReview;
	public ObscuredBool lastLevelWinForReview;
	public ObscuredString unlockedBoostName;
	/// <summary>
	/// Created inline, so it is never null right after construction.
	/// </summary>
	public Dictionary<string, object> ext = new Dictionary<string, object>();

	public SessionData()
	{
	}

	/// <summary>
	/// Does not touch lastPlayedLevel, playedLevelsForReview or unlockedBoostName, so those survive
	/// from one game to the next.
	/// </summary>
	public void ResetSingleGameSpecificData()
	{
		currentCompletedLevelResult.Reset();
		additionalMoves = 0;
		goldenGemCollected = false;
		autoOpenLevelInfoOnMapViewShow = false;
		lastLevelWinForReview = false;
	}
}
