/*
 * Turns matches destroyed on the board into progress for active challenges. OnEnter subscribes to
 * the challenge controller and the game-mode detector and records whether a challenge is already
 * running. Their events then flip the flags that decide whether FilterDestroyedMatches does
 * anything. For each match it counts destroyed uber gems as rescued bunnies, then credits either
 * the special gem the match spawned or, for a special swap, the combination formed by its first
 * two gems. OnExit unsubscribes and drops every reference.
 */
using System.Collections.Generic;
using Bubble;
using Bubble.Extensions;
using Bubble.Extensions.Fish;
using Bubble.Extensions.SpecialGems;
using Bubble.Extensions.UberGem;

public class MatchDetectorForChallenges : BubbleObjectBase, IDestroyFilter
{
	private iBoard board;
	private ChallengesController challengeController;
	private GameModeCompleteDetector gameModesController;

	private bool anyChallengeIsActive = false;
	/// <summary>
	/// Only OnPass sets this and nothing resets it, so once the level is passed this instance
	/// counts no more progress.
	/// </summary>
	private bool pass = false;

	public MatchDetectorForChallenges(
		iBoard board,
		ChallengesController challengeController,
		GameModeCompleteDetector gameModesController
	)
	{
		this.board = board;
		this.challengeController = challengeController;
		this.gameModesController = gameModesController;
	}

	public void OnEnter()
	{
		challengeController.onFirstActiveChallengeBegin += OnFirstChallengeBegin;
		challengeController.onLastActiveChallengeEnd += OnLastChallengeEnd;
		gameModesController.onPass += OnPass;
		// Read directly because the first challenge may have begun before the subscriptions above.
		anyChallengeIsActive = challengeController.AnyChallengeIsActive;
	}

	public void OnExit()
	{
		if (challengeController != null)
		{
			challengeController.onFirstActiveChallengeBegin -= OnFirstChallengeBegin;
			challengeController.onLastActiveChallengeEnd -= OnLastChallengeEnd;
		}

		if (gameModesController != null)
		{
			gameModesController.onPass -= OnPass;
		}

		challengeController = null;
		gameModesController = null;
		board = null;
		// Clearing the flag makes later FilterDestroyedMatches calls return before touching the
		// nulled board.
		anyChallengeIsActive = false;
	}

	public void FilterDestroyedMatches(HashSet<Match> destroyed)
	{
		// Progress is counted only while a challenge runs, before the level is passed and after
		// the board has started.
		if (!anyChallengeIsActive || pass || !board.started)
		{
			return;
		}

		var controller = challengeController;

		foreach (var match in destroyed)
		{
			var collection = match.destroyedGems;
			var count = match.destroyedGems.Count;
			for (var i = 0; i < count; i++)
			{
				var gem = collection[i];
				if (gem == null)
				{
					continue;
				}
				// Each non-null uber gem in the match adds one to RescuedBunnies.
				if (UberGemProperties.GetIsUber(gem))
				{
					controller.UpdateProgress(ChallengeType.RescuedBunnies, 1);
				}
			}

			// A spawned special always adds one to CreateSpecial and at most one type-specific
			// count, checked in the order fish (counted as rocket), line, bomb, prism.
			if (match.onMatchSpawned != null && match.onMatchSpawned.isSpecial)
			{
				var gem = match.onMatchSpawned;
				controller.UpdateProgress(ChallengeType.CreateSpecial, 1);

				if (gem.GetIsFish())
				{
					controller.UpdateProgress(ChallengeType.CreateSpecialRocket, 1);
				}
				else if (gem.GetIsLineDestroyer())
				{
					controller.UpdateProgress(ChallengeType.CreateSpecialLine, 1);
				}
				else if (gem.GetIsBomb())
				{
					controller.UpdateProgress(ChallengeType.CreateSpecialBomb, 1);
				}
				else if (gem.GetIsPrism())
				{
					controller.UpdateProgress(ChallengeType.CreateSpecialPrism, 1);
				}
			}
			else if (match.source == Match.DestroySource.swapSpecial && collection != null && count >= 2)
			{
				var gem1 = collection[0];
				var gem2 = collection[1];
				if (gem1 == null || gem2 == null)
				{
					// Skips to the next match without counting anything for this pair.
					continue;
				}

				var isGem1Bomb = gem1.GetIsBomb();
				var isGem2Bomb = gem2.GetIsBomb();

				var isGem1Rocket = gem1.GetIsFish();
				var isGem2Rocket = gem2.GetIsFish();

				var isGem1Line = gem1.GetIsLineDestroyer();
				var isGem2Line = gem2.GetIsLineDestroyer();

				var isGem1Prism = gem1.GetIsPrism();
				var isGem2Prism = gem2.GetIsPrism();

				var isGem1Special = isGem1Bomb || isGem1Rocket || isGem1Line || isGem1Prism;
				var isGem2Special = isGem2Bomb || isGem2Rocket || isGem2Line || isGem2Prism;

				// Counted for every special swap with two gems, even when neither gem passes the
				// type checks below.
				controller.UpdateProgress(ChallengeType.CreateSpecial, 1);

				if (isGem1Special && isGem2Special)
				{
					controller.UpdateProgress(ChallengeType.CreateSpecialCombination, 1);
				}

				// Pair types are chosen by priority: bomb, then rocket, then line, then prism, so
				// each swap adds at most one of them. Bomb with line gives LineBomb, and rocket
				// with prism gives PrismRocket. A bomb paired with a gem of none of these types
				// adds nothing here.
				if (isGem1Bomb || isGem2Bomb)
				{
					if (isGem1Bomb && isGem2Bomb)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialUberBomb, 1);
					}
					else if (isGem1Rocket || isGem2Rocket)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialRocketBomb, 1);
					}
					else if (isGem1Line || isGem2Line)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialLineBomb, 1);
					}
					else if (isGem1Prism || isGem2Prism)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialPrismBomb, 1);
					}
				}
				else if (isGem1Rocket || isGem2Rocket)
				{
					if (isGem1Rocket && isGem2Rocket)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialRocketRocket, 1);
					}
					else if (isGem1Line || isGem2Line)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialRocketLine, 1);
					}
					else if (isGem1Prism || isGem2Prism)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialPrismRocket, 1);
					}
				}
				else if (isGem1Line || isGem2Line)
				{
					if (isGem1Line && isGem2Line)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialLineLine, 1);
					}
					else if (isGem1Prism || isGem2Prism)
					{
						controller.UpdateProgress(ChallengeType.CreateSpecialPrismLine, 1);
					}
				}
				else if (isGem1Prism && isGem2Prism)
				{
					controller.UpdateProgress(ChallengeType.CreateSpecialPrismPrism, 1);
				}
			}
		}
	}

	private void OnFirstChallengeBegin()
	{
		anyChallengeIsActive = true;
	}

	private void OnLastChallengeEnd()
	{
		anyChallengeIsActive = false;
	}

	private void OnPass()
	{
		pass = true;
	}
}
