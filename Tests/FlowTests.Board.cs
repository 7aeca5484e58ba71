using System;
using System.Collections.Generic;
using System.Linq;
using Bubble;
using Bubble.Extensions;
using Bubble.Extensions.Fish;
using Bubble.Extensions.Mine;
using Bubble.Extensions.Obstacles;
using CaldaDex.Popups;
using UnityEngine;
using Xunit;

/// <summary>
/// The levels of the built-in data played through the stage's input: won, lost, their ice broken, a special pair
/// fired, a mine met.
/// </summary>
public partial class FlowTests
{
	/// <summary>
	/// Plays the level from the map, then drags, move after move, the first of the moves the board finds that prefer
	/// takes (else the first found) until done; nothing logs an exception meanwhile.
	/// </summary>
	void PlayMoves(int level, Func<MovesDetector.Move, bool> prefer, Func<bool> done)
	{
		List<MovesDetector.Move> moves = null;
		EvtDelegate<List<MovesDetector.Move>> onMoves = found => moves = found;
		Evt.Register(MovesDetector.onMovesDetectEvent, onMoves);
		try {
			WithoutExceptions(() => {
				Play(level);
				var stage = app.dataLibrary.sessionData.boardRunner.stageView;
				for (int played = 0; !done(); played++) {
					Assert.True(played < 20 && RunUntil(() => done() || moves != null && !stage.GetTouchLocked()));
					if (done()) break;
					var move = moves.FirstOrDefault(prefer) ?? moves[0];
					moves = null;
					Drag(stage, move.node1, move.node2);
				}
			});
		} finally {
			Evt.Unregister(MovesDetector.onMovesDetectEvent, onMoves);
		}
	}

	/// <summary>The player presses the gem of one cell and drags it over the other's.</summary>
	static void Drag(StageView stage, Node from, Node to)
	{
		var view = stage.GetNodeView(from);
		view.SendMessage("OnPress", true);
		stage.GetNodeView(to).SendMessage("OnDragOver", view.gameObject);
	}

	/// <summary>Runs the play; nothing logs an exception meanwhile.</summary>
	static void WithoutExceptions(Action play)
	{
		var exceptions = new List<string>();
		Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception) exceptions.Add(text + stack); };
		Application.logMessageReceived += onLog;
		try {
			play();
		} finally {
			Application.logMessageReceived -= onLog;
		}
		Assert.Empty(exceptions);
	}

	bool Showing<T>() where T : Garravel.Popup { return app.popupManager.CurrentPopup is T; }

	/// <summary>The level reached, its popups of the boosters and the spinner unlocked, of the purchase tutorial and the free gold on the way already seen.</summary>
	UserData Reached(int level)
	{
		Assert.True(RunUntil(() => mainMenuActive));
		var userData = app.dataLibrary.userData;
		userData.unlockedLevel.SetValue(level);
		userData.animatedUnlockedLevel.SetValue(level);
		foreach (var booster in app.dataLibrary.gameData.EnumerateBoosters().Where(b => b.IsUnlocked(level)))
			userData.SetCustomData("booster_unlocked_" + booster.name, true);
		app.dataLibrary.SetSpinnerUnlockPopupSowed(true);
		userData.SetCustomData("purchaseTutorialWatched", true);
		userData.SetFreeHardCurrencyGived(true);
		return userData;
	}

	static bool OnIce(MovesDetector.Move move)
	{
		return move.matches.SelectMany(m => m.match).Any(n => n.GetChild<Ice>() != null && !n.GetChild<Ice>().destroyed);
	}

	[Fact]
	public void Level1WonByItsMovesEndsInTheResultAndUnlocksLevel2()
	{
		PlayMoves(1, move => true, Showing<GameResultPopup>);
		Click(Showed<GameResultPopup>().closeButton);
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner));
		Assert.Equal(2, app.dataLibrary.userData.unlockedLevel.GetValue());
	}

	[Fact]
	public void Level2WonByBreakingItsIceGoesThroughTheFrenzyToTheResultAndShowsItsStars()
	{
		var userData = Reached(2);
		PlayMoves(2, OnIce, Showing<GameResultPopup>);
		var ice = app.dataLibrary.sessionData.boardRunner.stageView.graph.nodes.Select(n => n.GetChild<Ice>()).Where(i => i != null).ToList();
		Assert.Equal(4, ice.Count(i => i.destroyed));
		// The result lights as many of its four stars as the level gave (with the frenzy, all); the rest stay off.
		int stars = app.dataLibrary.sessionData.currentCompletedLevelResult.stars;
		Assert.True(stars > 0);
		var result = Showed<GameResultPopup>();
		Assert.True(RunUntil(() => result.starsSet.Take(stars).All(s => s.on.activeSelf && s.on.GetUI().alpha == 1)));
		Assert.All(result.starsSet.Skip(stars), s => Assert.True(!s.on.activeSelf && s.off.activeSelf));
		Click(result.closeButton);
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner));
		Assert.Equal(3, userData.unlockedLevel.GetValue());
		// The map's item of the level and its info show as many; the next level's item, none.
		Assert.True(RunUntil(() => userData.animatedUnlockedLevel.GetValue() == 3));
		var item = Map.GetComponentsInChildren<GameMap.MapItem>().First(i => i.levelNumber == 2);
		Assert.Equal(stars, item.stars.Count(s => s.starOn.activeSelf));
		Assert.All(Map.GetComponentsInChildren<GameMap.MapItem>().First(i => i.levelNumber == 3).stars, s => Assert.True(!s.starOn.activeSelf && s.starOff.activeSelf));
		Click(item);
		var info = Showed<LevelInfoPopup>();
		Assert.Equal(stars, info.stars.Count(s => s.on.activeSelf && !s.off.activeSelf));
		Assert.All(info.stars.Skip(stars), s => Assert.True(s.off.activeSelf));
	}

	[Fact]
	public void Level2OutOfMovesWithItsIceLeftIsLostForALife()
	{
		var userData = Reached(2);
		userData.SetFreeMovesRefillGived(true);
		int lives = userData.lives.GetValue();
		PlayMoves(2, move => !OnIce(move), Showing<PurchaseMovesPopup>);
		Click(Showed<PurchaseMovesPopup>().closeButton);
		Click(Showed<GameResultPopup>().closeButton);
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner));
		Assert.Equal(lives - 1, userData.lives.GetValue());
		Assert.Equal(2, userData.unlockedLevel.GetValue());
	}

	/// <summary>The board's quit: the options' back button, then the quit question's yes, to the result.</summary>
	GameResultPopup Quit()
	{
		var options = UnityEngine.Object.FindObjectOfType<OptionsView>();
		Click(options.optionsButton);
		Click(options.backButton);
		Click(Showed<GenericPopupWithTwoButtons>().button1);
		return Showed<GameResultPopup>();
	}

	[Fact]
	public void QuittingALevelBeforeAnyMoveKeepsTheLivesAndAfterAMoveTakesOne()
	{
		List<MovesDetector.Move> moves = null;
		EvtDelegate<List<MovesDetector.Move>> onMoves = found => moves = found;
		Evt.Register(MovesDetector.onMovesDetectEvent, onMoves);
		Play(1);
		var userData = app.dataLibrary.userData;
		int lives = userData.lives.GetValue();
		var result = Quit();
		Assert.Equal(lives, userData.lives.GetValue());

		// Retried: one swap dragged, then the quit.
		presentationEnded = false;
		moves = null;
		Click(result.retryButton[0]);
		Assert.True(RunUntil(() => presentationEnded && moves != null));
		Evt.Unregister(MovesDetector.onMovesDetectEvent, onMoves);
		var runner = app.dataLibrary.sessionData.boardRunner;
		Drag(runner.stageView, moves[0].node1, moves[0].node2);
		Assert.True(RunUntil(() => Querry<int>.Ask("getRemainingMoves") < Querry<int>.Ask("getMaxMoves") && !runner.stageView.GetTouchLocked()));
		// The board shows the moves left and the score, each on a label of its own.
		var movesLabel = runner.uiMovesCounters[0].label;
		var scoreLabel = runner.uiScoreCounters[0].label;
		Assert.NotSame(movesLabel, scoreLabel);
		Assert.True(RunUntil(() => movesLabel.text == Querry<int>.Ask("getRemainingMoves").ToString() && scoreLabel.text == runner.GetScore().ToString()));
		Assert.True(movesLabel.gameObject.activeInHierarchy && scoreLabel.gameObject.activeInHierarchy);
		Quit();
		Assert.Equal(lives - 1, userData.lives.GetValue());
	}

	[Fact]
	public void TwoFishSwappedOnLevel3FireTogether()
	{
		Reached(3);
		var fired = new List<Gem>();
		EvtDelegate<Result> onResult = result => fired.AddRange(result.list.OfType<Result.Destroy>().SelectMany(d => d.destroyed)
			.Where(m => m.source == Match.DestroySource.swapSpecial).SelectMany(m => m.destroyedGems));
		Evt.Register<Result>(ResultDeliver.resultEvent, onResult);
		PlayMoves(3, move => move.node1.gem.GetIsFish() && move.node2.gem.GetIsFish(), () => fired.Count > 0);
		Evt.Unregister<Result>(ResultDeliver.resultEvent, onResult);
		Assert.Equal(2, fired.Count(gem => gem.GetIsFish() && gem.destroyed));
	}

	[Fact]
	public void TheMineOfLevel4LeftAloneOffersMovesThenExplodesAndTheLevelIsLost()
	{
		Reached(4).SetFreeMovesRefillGived(true);
		PlayMoves(4, move => !move.matches.SelectMany(m => m.match).Any(n => n.neighbours.Any(b => b != null && b.gem != null && b.gem.GetIsMine())),
			Showing<PurchaseMovesPopup>);
		var mine = app.dataLibrary.sessionData.boardRunner.stageView.graph.nodes.Single(n => n.gem != null && n.gem.GetIsMine()).gem;
		Click(Showed<PurchaseMovesPopup>().closeButton);
		Assert.True(Showed<GameResultPopup>());
		Assert.True(mine.destroyed);
	}
}
