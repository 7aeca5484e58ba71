using System;
using System.Collections.Generic;
using System.Linq;
using Bubble;
using Xunit;

/// <summary>The board's boosters as a player uses them: its button tapped, then the board.</summary>
public partial class FlowTests
{
	/// <summary>
	/// The booster given once and the level where it unlocks reached and played: its button tapped once the board
	/// takes input, then the board as use taps it, until the booster is spent and the board at rest again; nothing
	/// logs an exception meanwhile.
	/// </summary>
	StageView Boosted(int level, Func<UserData, Scalar> booster, Func<BoardRunner, UIBoostButton[]> buttons, Action<StageView> use)
	{
		var count = booster(Reached(level));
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

	static Node AGem(StageView stage, int skip = 0)
	{
		return stage.graph.nodes.Where(n => n.gem != null && n.gem.baseGem && !n.spawner).Skip(skip).First();
	}

	[Fact]
	public void ThePinTappedThenAGemTappedDestroysThatGem()
	{
		Gem gem = null;
		var stage = Boosted(3, user => user.boostPin, board => board.uiBoostButtonsPin, s => {
			Assert.Equal("pin", s.boost.BoosterName);
			gem = AGem(s).gem;
			Click(s.GetNodeView(gem.parent));
		});
		Assert.True(gem.destroyed);
		Assert.DoesNotContain(gem, stage.graph.nodes.Select(n => n.gem));
	}

	[Fact]
	public void TheShuffleTappedThenTheBoardTappedShufflesItsGems()
	{
		List<Gem> before = null;
		var stage = Boosted(5, user => user.boostShuffle, board => board.uiBoostButtonsShuffle, s => {
			before = s.graph.nodes.Select(n => n.gem).ToList();
			Click(s.GetNodeView(AGem(s)));
		});
		Assert.NotEqual(before, stage.graph.nodes.Select(n => n.gem));
	}

	[Fact]
	public void TheChangeOfHeartTappedThenTwoGemsTappedSwapsThem()
	{
		Node node1 = null, node2 = null;
		Gem gem1 = null, gem2 = null;
		Boosted(7, user => user.boostSwap, board => board.uiBoostButtonsSwap, s => {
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
}
