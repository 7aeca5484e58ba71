/*
 * Adds to the current level result's usedSpecials and createdCombinations counts as matches are
 * destroyed, from board start until the level is passed. A special swap whose first two gems are
 * both special counts as one combination and nothing else; every other match adds one used special
 * per destroyed special gem.
 */
using System.Collections.Generic;
using Bubble;
using Bubble.Extensions;
using Bubble.Extensions.Fish;
using Bubble.Extensions.SpecialGems;
using Bubble.Extensions.UberGem;

public class MatchDetectorForMetrics : BubbleObjectBase, IDestroyFilter
{
	private iBoard board;
	private GameModeCompleteDetector gameModesController;
	private SessionData sessionData;

	private bool pass = false;

	public MatchDetectorForMetrics(
		iBoard board,
		GameModeCompleteDetector gameModesController,
		SessionData sessionData
	)
	{
		this.board = board;
		this.gameModesController = gameModesController;
		this.sessionData = sessionData;
	}

	public void OnEnter()
	{
		gameModesController.onPass += OnPass;
	}

	public void OnExit()
	{
		gameModesController.onPass -= OnPass;
	}

	public void FilterDestroyedMatches(HashSet<Match> destroyed)
	{
		if (pass || !board.started)
		{
			return;
		}

		foreach (var match in destroyed)
		{
			var collection = match.destroyedGems;
			// -1 for a null list keeps both the swap check and the loop below from running.
			var count = collection != null ? collection.Count : -1;
			if (match.source == Match.DestroySource.swapSpecial && count >= 2)
			{
				var gem1 = collection[0];
				var gem2 = collection[1];
				if (gem1 != null && gem2 != null && IsSpecial(gem1) && IsSpecial(gem2))
				{
					sessionData.currentCompletedLevelResult.createdCombinations++;
					// Skips the per-gem count so a combination is not also recorded as used
					// specials.
					continue;
				}
			}

			for (var i = 0; i < count; i++)
			{
				var gem = collection[i];
				if (gem != null && IsSpecial(gem))
				{
					sessionData.currentCompletedLevelResult.usedSpecials++;
				}
			}
		}
	}

	private void OnPass()
	{
		pass = true;
	}

	private static bool IsSpecial(Gem gem)
	{
		return gem.GetIsFish() || gem.GetIsLineDestroyer() || gem.GetIsBomb() || gem.GetIsPrism();
	}
}
