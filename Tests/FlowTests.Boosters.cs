using System;
using System.Collections.Generic;
using System.Linq;
using Bubble;
using Bubble.Extensions;
using Bubble.Extensions.SpecialGems;
using CaldaDex.Popups;
using UnityEngine;
using Xunit;

/// <summary>The board's boosters as a player uses them: its button tapped, then the board.</summary>
public partial class FlowTests
{
	/// <summary>
	/// The booster given once and a level past its unlock reached, the level played: its button tapped once the
	/// board takes input, then the board as use taps it, until the booster is spent and the board at rest again;
	/// nothing logs an exception meanwhile.
	/// </summary>
	StageView Boosted(int reached, int level, Func<UserData, Scalar> booster, Func<BoardRunner, UIBoostButton[]> buttons, Action<StageView> use)
	{
		var count = booster(Reached(reached));
		count.SetValue(1);
		StageView stage = null;
		WithoutExceptions(() => {
			Play(level);
			var board = app.dataLibrary.sessionData.boardRunner;
			stage = board.stageView;
			Assert.True(RunUntil(() => !stage.GetTouchLocked()));
			Click(buttons(board)[0]);
			use(stage);
			Assert.True(RunUntil(() => stage.boost == null && !stage.GetTouchLocked()));
		});
		Assert.Equal(0, count.GetValue());
		return stage;
	}

	static UILabel ScorePanelLabel(BoardRunner board) { return board.uiScoreCounters[0].transform.Find("debug_counter").GetComponent<UILabel>(); }

	static Node AGem(StageView stage, int skip = 0)
	{
		return stage.graph.nodes.Where(n => n.gem != null && n.gem.baseGem && !n.spawner).Skip(skip).First();
	}

	[Fact]
	public void ThePinTappedThenAGemTappedDestroysThatGemAndItsButtonCountsOneLess()
	{
		Reached(4).boostShuffle.SetValue(3);
		Gem gem = null;
		BoardRunner runner = null;
		string score = null;
		int combo = 0;
		EvtDelegate<int> onCombo = c => { if (c >= 3) combo = c; };
		Evt.Register(ScoreCounter.onFinishEvent, onCombo);
		var stage = Boosted(4, 3, user => user.boostPin, board => (runner = board).uiBoostButtonsPin, s => {
			Assert.Equal("pin", s.boost.BoosterName);
			// Each booster's button reads the player's count of its own booster.
			Assert.Equal("1", runner.uiBoostButtonsPin[0].countLabel.text);
			Assert.Equal("3", runner.uiBoostButtonsShuffle[0].countLabel.text);
			// Armed, the boosters' buttons fade out, its tooltip in their place.
			Assert.True(RunUntil(() => runner.uiBoostButtonsPin[0].gameObject.GetUIAlpha() == 0 && runner.uiBoostButtonsShuffle[0].gameObject.GetUIAlpha() == 0));
			score = ScorePanelLabel(runner).text;
			// Its tooltip shows the pin's icon on a sprite of its own: the objective's icon keeps its gem.
			Assert.Equal("gem_red", runner.GetComponentInChildren<UIGameModes>().iconVariants[0].icons[0].spriteName);
			// The blue gem at (2, 1): what falls in its place sets off a chain of five matches.
			gem = s.graph.nodes.Single(n => n.position.x == 2 && n.position.y == 1).gem;
			Click(s.GetNodeView(gem.parent));
		});
		Assert.True(gem.destroyed);
		Assert.DoesNotContain(gem, stage.graph.nodes.Select(n => n.gem));
		// Used, the pin's button reads one less; the shuffle's and the score panel's labels are as they were.
		Assert.Equal("0", runner.uiBoostButtonsPin[0].countLabel.text);
		Assert.Equal("3", runner.uiBoostButtonsShuffle[0].countLabel.text);
		Assert.Equal(score, ScorePanelLabel(runner).text);
		// The blast's combo shows its caption on a label of its own.
		Evt.Unregister(ScoreCounter.onFinishEvent, onCombo);
		var caption = runner.comboTextAnimator.comboLabel;
		Assert.True(caption.gameObject.activeInHierarchy);
		Assert.Equal((string)("combo_text." + Math.Min(combo, 7)).Localize(), caption.text);
		Assert.NotSame(ScorePanelLabel(runner), caption);
	}

	/// <summary>Each cell of the board shows the view of the gem it holds.</summary>
	static void ViewsFollowTheirGems(StageView stage)
	{
		Assert.All(stage.graph.nodes.Where(n => n.gem != null && !n.spawner), n => Assert.Same(n.gem, stage.GetNodeView(n).gemView.gem));
	}

	[Fact]
	public void TheShuffleTappedThenTheBoardTappedShufflesItsGemsAndTheirViews()
	{
		List<Gem> before = null;
		// Level 3 played again once the shuffle is unlocked: its specials are shuffled too.
		var stage = Boosted(6, 3, user => user.boostShuffle, board => board.uiBoostButtonsShuffle, s => {
			before = s.graph.nodes.Select(n => n.gem).ToList();
			Click(s.GetNodeView(AGem(s)));
		});
		Assert.NotEqual(before, stage.graph.nodes.Select(n => n.gem));
		ViewsFollowTheirGems(stage);

		// The prism dragged onto a red gem takes every red one, which completes the level: the line gems among them
		// fire, the fish they reach fly, and the level ends in its result.
		var prism = stage.graph.nodes.Single(n => n.gem != null && n.gem.GetIsPrism());
		var red = prism.neighbours.Where((n, i) => prism.matchLut[i] && n != null && n.gem != null && n.gem.type == "red").First();
		WithoutExceptions(() => {
			Drag(stage, prism, red);
			Assert.True(Showed<GameResultPopup>());
		});
	}

	[Fact]
	public void TheChangeOfHeartTappedThenTwoGemsTappedSwapsThem()
	{
		Node node1 = null, node2 = null;
		Gem gem1 = null, gem2 = null;
		Boosted(8, 7, user => user.boostSwap, board => board.uiBoostButtonsSwap, s => {
			node1 = AGem(s);
			node2 = AGem(s, 1);
			gem1 = node1.gem;
			gem2 = node2.gem;
			Click(s.GetNodeView(node1));
			Click(s.GetNodeView(node2));
		});
		Assert.Same(gem2, node1.gem);
		Assert.Same(gem1, node2.gem);
	}

	[Fact]
	public void ABoosterStillLockedIsArmedOnlyOnTheLevelOfItsTutorial()
	{
		// Level 3, on which the pin unlocks, shows the pin's tutorial before its board.
		Reached(3).boostShuffle.SetValue(1);
		Assert.Equal("Pin", Play(3));
		var board = app.dataLibrary.sessionData.boardRunner;
		var stage = board.stageView;
		Assert.True(RunUntil(() => !stage.GetTouchLocked()));
		// The shuffle (unlocked once level 5 is passed) is held but locked: its tap arms nothing.
		Click(board.uiBoostButtonsShuffle[0]);
		Host.RunFrame();
		Assert.Null(stage.boost);
		// The pin, locked too, arms on the level of its tutorial.
		Click(board.uiBoostButtonsPin[0]);
		Host.RunFrame();
		Assert.Equal("pin", stage.boost.BoosterName);
	}

	[Fact]
	public void TheGasTankFilledByMatchesFiresOnTheCellsItIsDraggedOverThenSellsARefill()
	{
		// Past level 10 the gas tank works (here on level 2 played again); the levels before filled it but for the last
		// three gems.
		var userData = Reached(11);
		int capacity = app.dataLibrary.gameData.GasTankCapacity;
		userData.gasTank.SetValue(capacity - 3);
		List<MovesDetector.Move> moves = null;
		EvtDelegate<List<MovesDetector.Move>> onMoves = found => moves = found;
		Evt.Register(MovesDetector.onMovesDetectEvent, onMoves);
		bool fired = false;
		EvtDelegate onFire = () => fired = true;
		Evt.Register(GastankController.performEvent, onFire);
		Play(2);
		var board = app.dataLibrary.sessionData.boardRunner;
		var stage = board.stageView;
		var tank = board.GetComponentInChildren<UIGastank>();
		List<Gem> gems = null;
		WithoutExceptions(() => {
			// A match of three, away from the ice, fills it: its gauge grows to its full width.
			Assert.True(RunUntil(() => moves != null && !stage.GetTouchLocked()));
			int gauge = tank.progress.width;
			var move = moves.First(m => m.matches.All(match => match.match.Count == 3) && !OnIce(m));
			Drag(stage, move.node1, move.node2);
			Assert.True(RunUntil(() => userData.gasTank.GetValue() == capacity && !stage.GetTouchLocked()));
			Assert.True(RunUntil(() => tank.progress.width == (int)tank.progressIndicatorThreshold2));
			Assert.True(gauge < tank.progress.width && tank.progress.gameObject.activeInHierarchy && tank.progress.transform.parent == tank.transform);

			// Pressed, it tilts; dragged until its anchor lies over a cell, then let go: it fires on that cell and the
			// four beside it.
			UICamera.Press(tank.gameObject, tank.cameraUI.WorldToScreenPoint(tank.transform.position), true);
			Host.RunFrames(20);
			var target = stage.graph.nodes.Single(n => n.position.x == 1 && n.position.y == 4);
			var anchor = tank.cameraUI.ScreenToWorldPoint(tank.cameraGems.WorldToScreenPoint(stage.GetNodeView(target).transform.position));
			var touch = tank.cameraUI.WorldToScreenPoint(anchor - (tank.anchor.position - tank.transform.position));
			UICamera.Drag(tank.gameObject, touch);
			Host.RunFrame();
			gems = target.neighbours.Where((n, i) => n != null && Math.Abs(target.directions[i].x) + Math.Abs(target.directions[i].y) == 1)
				.Select(n => n.gem).Concat(new[] { target.gem }).ToList();
			UICamera.Press(tank.gameObject, touch, false);
			Assert.True(RunUntil(() => fired && gems.All(gem => gem.destroyed) && !stage.GetTouchLocked()));
		});
		Evt.Unregister(MovesDetector.onMovesDetectEvent, onMoves);
		Evt.Unregister(GastankController.performEvent, onFire);
		Assert.Equal(5, gems.Count);
		// Emptied, it fills again from what is destroyed since.
		Assert.True(userData.gasTank.GetValue() < capacity);

		// Not full, a tap offers a refill for gold; with none, the shop's gold, which the store doesn't sell unpaid.
		userData.gold.SetValue(0);
		UICamera.Press(tank.gameObject, Vector2.zero, true);
		UICamera.Press(tank.gameObject, Vector2.zero, false);
		Click(Showed<PurchaseGastankPopup>().purchaseButton);
		var shop = Showed<ShopPopup>();
		var gold = Array.Find(shop.GetComponentsInChildren<ShopPopupItem>(), item => item.shopItem.data.packId == "gold_small");
		Click(gold.buyButton);
		Assert.True(RunUntil(() => Showing<PurchaseGastankPopup>()));
		Assert.Equal(0, userData.gold.GetValue());
	}
}
