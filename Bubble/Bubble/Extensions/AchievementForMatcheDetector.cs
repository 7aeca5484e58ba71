/*
 * Watches destroyed matches for swaps of two special gems and credits achievements for them. For
 * each such match, the first two destroyed gems are classified into one of ten combination kinds.
 * Any supported kind awards Match_Combination_Any and adds the kind's name as a distinct key
 * toward Match_Combination_All, which needs all ten. Gem roles are checked in priority order
 * (bomb, fish, line, then prism), so a pair is named after its highest-ranked member.
 */
using Bubble.Extensions.Fish;
using Bubble.Extensions.SpecialGems;

namespace Bubble.Extensions
{
	public class AchievementForMatcheDetector : BubbleObjectBase, IDestroyFilter
	{
		/// <summary>
		/// The values other than NotSupported are the ten counted kinds; their ToString names serve
		/// as the unique keys.
		/// </summary>
		private enum CombinationType
		{
			NotSupported = -1,
			UberBomb,
			FishBomb,
			LineBomb,
			PrismBomb,
			UberFish,
			LineFish,
			PrismFish,
			UberLine,
			PrismLine,
			UberPrism
		}
		
		/// <summary>
		/// Equals the number of enum values other than NotSupported.
		/// </summary>
		private const int ALL_COMBINATIONS_COUNT = 10;
		
		private AchievementsController achievementController;
		
		public AchievementForMatcheDetector (AchievementsController achievementController, DataLibrary dataLibrary)
		{
			this.achievementController = achievementController;
			// Redefining on each construction is allowed; a stored key set that already holds ten
			// keys is awarded here.
			achievementController.DefineProgressiveAchievement ((int)AchievementID.Match_Combination_All, ALL_COMBINATIONS_COUNT);
		}
		
		public void OnEnter ()
		{
		}
		
		public void OnExit ()
		{
			achievementController = null;
		}
		
		/// <summary>
		/// Only reads the set. Matches not caused by swapping a special gem, or with fewer than two
		/// destroyed gems, are skipped.
		/// </summary>
		public void FilterDestroyedMatches (System.Collections.Generic.HashSet<Match> destroyed)
		{
			foreach (var match in destroyed)
			{
				if (match.source != Match.DestroySource.swapSpecial || match.destroyedGems == null || match.destroyedGems.Count < 2)
					continue;

				var gemOne = match.destroyedGems[0];
				var gemTwo = match.destroyedGems[1];
				if (gemOne == null || gemTwo == null)
					continue;

				var isBaseOne = gemOne.baseGem;
				var isBaseTwo = gemTwo.baseGem;
				var isBombOne = gemOne.GetIsBomb ();
				var isBombTwo = gemTwo.GetIsBomb ();
				var isFishOne = gemOne.GetIsFish ();
				var isFishTwo = gemTwo.GetIsFish ();
				var isLineOne = gemOne.GetIsLineDestroyer ();
				var isLineTwo = gemTwo.GetIsLineDestroyer ();
				var isPrismOne = gemOne.GetIsPrism ();
				var isPrismTwo = gemTwo.GetIsPrism ();
				var combinationType = CombinationType.NotSupported;

				// For example, a bomb swapped with a line destroyer is LineBomb, while a bomb with
				// a gem that is none of fish, line or prism stays NotSupported.
				if (isBombOne || isBombTwo)
				{
					if (isBombOne && isBombTwo)
					{
						combinationType = CombinationType.UberBomb;
					}
					else if (isFishOne || isFishTwo)
					{
						combinationType = CombinationType.FishBomb;
					}
					else if (isLineOne || isLineTwo)
					{
						combinationType = CombinationType.LineBomb;
					}
					else if (isPrismOne || isPrismTwo)
					{
						combinationType = CombinationType.PrismBomb;
					}
				}
				else if (isFishOne || isFishTwo)
				{
					if (isFishOne && isFishTwo)
					{
						combinationType = CombinationType.UberFish;
					}
					else if (isLineOne || isLineTwo)
					{
						combinationType = CombinationType.LineFish;
					}
					else if (isPrismOne || isPrismTwo)
					{
						combinationType = CombinationType.PrismFish;
					}
				}
				else if (isLineOne || isLineTwo)
				{
					if (isLineOne && isLineTwo)
					{
						combinationType = CombinationType.UberLine;
					}
					else if (isPrismOne || isPrismTwo)
					{
						combinationType = CombinationType.PrismLine;
					}
				}
				else if (isBaseOne || isBaseTwo)
				{
					//	Do nothing
					if (isPrismOne || isPrismTwo)
					{
						continue;
					}
				}
				else if (isPrismOne && isPrismTwo)
				{
					combinationType = CombinationType.UberPrism;
				}

				if (combinationType == CombinationType.NotSupported)
				{
					continue;
				}

				// Repeat awards are no-ops, and a repeated kind adds no new key, so only distinct
				// kinds advance the count.
				achievementController.AwardAchievement ((int)AchievementID.Match_Combination_Any);
				achievementController.UpdateProgressiveAchievementWithUniqueKey ((int)AchievementID.Match_Combination_All, combinationType.ToString ());
			}
		}
	}
}
