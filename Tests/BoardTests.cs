/*
 * Runs the match-three board logic without a stage. The Level helper wires a Board with the game's
 * extensions and event hooks, loads a level from JSON, records every flow event and Result, and
 * replays loops until nothing is pending. Map writes small levels from character rows so each test
 * can place exact gems, ice, nets and mines, and Play wraps that in a Level. Tests swap nodes
 * through the board's swap event and check destroyed nodes, moves, scores and the flow events
 * fired. Each Level is disposed so its global listeners and object constructors don't carry into
 * the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bubble;
using Bubble.Extensions;
using Bubble.Extensions.Boosts;
using Bubble.Extensions.Fish;
using Bubble.Extensions.SpecialGems;
using Bubble.Extensions.Mine;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.UberGem;
using Garravel;
using UnityEngine;
using Xunit;

public class BoardTests
{
	public BoardTests() { TestWorld.Init(); }

	/// <summary>
	/// A level's board, joined as BoardRunner.Initialize joins it (less the parts that need the
	/// application's services). The stage's part, playing each result (a frenzy conversion spends
	/// its move there) and then starting the next loop, is done at once.
	/// </summary>
	sealed class Level : IDisposable
	{
		public readonly Board board = new Board();
		public readonly WeakBoard weakBoard;
		public readonly MovesCounter movesCounter;
		public readonly ScoreCounter scoreCounter;
		public readonly BoostShuffle boostShuffle;
		/// <summary>
		/// Every Result delivered while this Level listens, in order. Tests read actions from it
		/// through Actions&lt;T&gt; and can clear it to look only at later swaps.
		/// </summary>
		public readonly List<Result> results = new List<Result>();
		/// <summary>
		/// Names of the recorded flow events in the order they fired, so tests can assert on order
		/// and on absence.
		/// </summary>
		public readonly List<string> flow = new List<string>();
		/// <summary>
		/// Kept so Dispose can unregister exactly the delegates the constructor registered.
		/// </summary>
		readonly List<KeyValuePair<string, EvtDelegate>> listeners = new List<KeyValuePair<string, EvtDelegate>>();
		readonly EvtDelegate<Result> onResult;
		/// <summary>
		/// Set when a result arrives; Settle keeps triggering loops while it stays set.
		/// </summary>
		bool pending;

		public Level(string levelJson, LevelData levelData)
		{
			var actions = Garravel.ActionManager.instance;
			weakBoard = new WeakBoard(board);
			var levelConfig = JsonFx.Json.JsonReader.Deserialize<Dictionary<string, object>>(levelJson);
			// Gem weights and both seeds come from the level JSON, so one level gives the same
			// board on every build, as the level_1 test checks.
			var gemRandom = new GemRandom(levelConfig.GetVal<Dictionary<string, object>>("gems"), levelConfig.GetVal<int>("seed"), levelConfig.GetVal<int>("seedRefill"));
			var patternList = new MatchPatternList(Text("Patterns"));
			// These kinds go into a shared static table, and Dispose removes the same keys so the
			// next Level can add them again.
			ObjectsDefinitions.constructors.Add("ICE", Ice.constructor);
			ObjectsDefinitions.constructors.Add("NET", Net.constructor);
			ObjectsDefinitions.constructors.Add("GEM_COTTON", Cotton.constructor);
			ObjectsDefinitions.constructors.Add("GEM_CRATE", Crate.constructor);
			ObjectsDefinitions.constructors.Add("GEM_CANNON", Cannon.constructor);
			ObjectsDefinitions.constructors.Add("GEM_WHIRL", Whirl.constructor);
			ObjectsDefinitions.constructors.Add("CRYSTAL", Crystal.constructor);
			ObjectsDefinitions.constructors.Add("BAT", Bat.constructor);
			var defs = new ObjectsDefinitions(Text("Gems"));
			var spawnConfig = new PatternSpawnConfig(defs, Text("PatternSpawnConfig"));

			weakBoard.Add(new BaseSwapProvider());
			weakBoard.Add(new BaseLoopTrigger());
			weakBoard.Add(new SpecialSwapChecker());
			weakBoard.Add(new GroupFinderOptimised());
			weakBoard.Add(new PatternComparer(patternList));
			weakBoard.Add(new MatchSeparator());
			weakBoard.Add(new JoinMatchRest());
			// The will-complete event is not among the names recorded at the end of the
			// constructor, so it never appears in flow.
			var gameModeCompleteDetector = new GameModeCompleteDetector(levelData, () => Evt.Dispatch("flowEventGamePlayWillComplete"), weakBoard.graph, weakBoard);
			var gemDestroyMode = new GemDestroyMode(gameModeCompleteDetector, levelData);
			EvtDelegate<int> onAddMoves;
			movesCounter = new MovesCounter(levelData, () => Evt.Dispatch("flowEventGamePlayOutOfMoves"), out onAddMoves);
			var movesDetector = new MovesDetector(weakBoard, movesCounter, Text("BaseMoves"));
			weakBoard.Add(new GameStateInfo(gameModeCompleteDetector, movesCounter));
			weakBoard.Add(movesDetector);
			weakBoard.Add(new Shuffler(weakBoard, gameModeCompleteDetector, movesDetector, () => Evt.Dispatch("flowEventGamePlayOutOfMatches")));
			weakBoard.Add(new PreventInitialMatches(movesDetector, weakBoard));
			weakBoard.Add(new PreventMatchesOnRefill(patternList, weakBoard));
			weakBoard.Add(new BalloonCounter());
			var controller = new ObstacleController();
			// The destroy delay is always 0, matching NoTime, so destruction never waits on an
			// animation.
			var destroyer = new SynchronizedDestroyer(weakBoard.graph, defs, (gem, match) => 0f, controller);
			var estimator = new NoTime();
			var emitter = new FishEmitter(weakBoard.graph, destroyer, gemDestroyMode, controller, estimator, estimator, new string[0]);
			controller.RegisterObstacleWorker(new IceWorker(defs));
			controller.RegisterObstacleWorker(new CrateWorker(defs));
			controller.RegisterObstacleWorker(new CottonWorker(defs, weakBoard.graph));
			controller.RegisterObstacleWorker(new NetWorker(defs));
			controller.RegisterObstacleWorker(new CrystalWorker(defs));
			controller.RegisterObstacleWorker(new BatWorker(defs, weakBoard, estimator, estimator));
			// Assigned after construction, since the emitter is built from the destroyer and the
			// destroyer then needs the emitter's matcher.
			destroyer.specialSwapMatcher = emitter.MakeSpecialMatch;
			weakBoard.Add(destroyer);
			weakBoard.Add(new ConsequentSpawner(defs));
			weakBoard.Add(new PatternSpawner(spawnConfig));
			weakBoard.Add(emitter);
			weakBoard.Add(controller);
			weakBoard.Add(new CannonController(defs, destroyer));
			weakBoard.Add(new WhirlController(defs, controller));
			weakBoard.Add(new AutoDestroyScheduler());
			weakBoard.Add(new GiftBoxController(defs, weakBoard.graph));
			weakBoard.Add(new Refiller(weakBoard.graph, defs));
			weakBoard.Add(new ResultDeliver());
			weakBoard.Add(new UberGemController(movesCounter, gameModeCompleteDetector));
			EvtDelegate<int> onAddMovesToMines;
			var mineController = new MineController(() => Evt.Dispatch("flowEventGamePlayFailBecauseMine"), out onAddMovesToMines, weakBoard);
			gameModeCompleteDetector.onPass += () => Evt.Dispatch("flowEventGamePlayCompleted");
			gameModeCompleteDetector.onLogicPass += () => Evt.Dispatch("gamePlayLogicCompleted");
			weakBoard.Add(gameModeCompleteDetector);
			weakBoard.Add(gemDestroyMode);
			weakBoard.Add(mineController);
			weakBoard.Add(new BalloonFrenzy(weakBoard, movesCounter, () => Evt.Dispatch("flowEventBAlloonFrenzyCompleted")));
			weakBoard.Add(movesCounter);
			weakBoard.Add(scoreCounter = new ScoreCounter(null));
			weakBoard.Add(boostShuffle = new BoostShuffle(new Scalar(1), new Scalar(0), null, weakBoard));
			// Init is called only after every extension is added, and it receives the definitions,
			// level config and seeded gem source.
			weakBoard.Init(defs, levelConfig, gemRandom);

			// Each listener captures its own loop variable, which C# gives fresh to each foreach
			// pass, so every one records its own name.
			foreach (var name in new[] { "flowEventGamePlayOutOfMoves", "flowEventGamePlayCompleted", "gamePlayLogicCompleted", "flowEventGamePlayMineWillExplode", "flowEventGamePlayFailBecauseMine", "flowEventGamePlayOutOfMatches", "flowEventBAlloonFrenzyCompleted" })
			{
				EvtDelegate listener = () => flow.Add(name);
				listeners.Add(new KeyValuePair<string, EvtDelegate>(name, listener));
				Evt.Register(name, listener);
			}
			onResult = result =>
			{
				results.Add(result);
				// Each converted gem must carry an onConvertAction entry in ext; the cast would
				// throw if one were missing.
				foreach (var convert in result.list.OfType<Result.FrenzyConvert>())
					foreach (var gem in convert.gems)
						((EvtDelegate)gem.ext["onConvertAction"])();
				// Marks that another loop should follow; Settle clears it before each trigger.
				pending = true;
			};
			Evt.Register<Result>(ResultDeliver.resultEvent, onResult);
			// Entered only after the result listener is registered, so any result the board
			// delivers on entering is recorded.
			weakBoard.OnEnter();
		}

		/// <summary>
		/// Level data such as Patterns, Gems and BaseMoves is read as text assets from the Board
		/// folder under Resources.
		/// </summary>
		static string Text(string name) { return Resources.Load<TextAsset>("Board/" + name).text; }

		/// <summary>
		/// A linear search over all nodes that throws if no node sits at the position. y counts up
		/// from the bottom row, as Map lays it out.
		/// </summary>
		public Node this[int x, int y] { get { return board.graph.nodes.First(n => n.position.x == x && n.position.y == y); } }

		/// <summary>Swaps two nodes as the stage does, then plays the loops until the board rests.</summary>
		public void Swap(int x1, int y1, int x2, int y2)
		{
			Evt<Node, Node, bool>.Dispatch(BaseSwapProvider.swapEvent, this[x1, y1], this[x2, y2], false);
			Settle();
		}

		public void Settle()
		{
			// Capped at 100 loops so a board that keeps producing results can't hang a test. When
			// no result arrived since the last loop, nothing runs.
			for (int i = 0; pending && i < 100; i++)
			{
				pending = false;
				Evt.Dispatch(BaseLoopTrigger.triggerEvent);
			}
		}

		/// <summary>
		/// The first action of that type across all recorded results, or null when none was
		/// recorded.
		/// </summary>
		public T Actions<T>() where T : Result.ResultAction { return results.SelectMany(r => r.list).OfType<T>().FirstOrDefault(); }

		/// <summary>Lets a stage view play the results from now on.</summary>
		public void UseStage() { Evt.Unregister<Result>(ResultDeliver.resultEvent, onResult); }

		/// <summary>
		/// The board is exited before the listeners go, then the shared constructor table is
		/// cleared of the eight keys added above.
		/// </summary>
		public void Dispose()
		{
			weakBoard.OnExit();
			Evt.Unregister<Result>(ResultDeliver.resultEvent, onResult);
			foreach (var listener in listeners)
				Evt.Unregister(listener.Key, listener.Value);
			foreach (var key in new[] { "ICE", "NET", "GEM_COTTON", "GEM_CRATE", "GEM_CANNON", "GEM_WHIRL", "CRYSTAL", "BAT" })
				ObjectsDefinitions.constructors.Remove(key);
		}
	}

	/// <summary>The stage's timing: every animation takes no time.</summary>
	sealed class NoTime : ITimeEstimator
	{
		public float TimeFromFlashToAllDestroysFinish(ICollection<Match> destroyed, Gem gem) { return 0f; }
		public float TotalDestroyTime(ICollection<Match> destroyed) { return 0f; }
		public float EstimatePaths(ICollection<Path> path) { return 0f; }
	}

	/// <summary>
	/// A level of the rows given top down (r, g, b, y: a gem of that colour, in capitals on ice; n: a
	/// red gem on ice under a net; m: a mine due in two moves; '.': a random gem), with a spawner over
	/// each column, falling down; extra holds more level values, e.g. "maxMoves".
	/// </summary>
	static string Map(string extra, params string[] rows)
	{
		// Capital letters are looked up in lowercase, so 'R' is a red gem like 'r'; case only
		// decides the ice.
		var keys = new Dictionary<char, string> { { 'r', "red" }, { 'g', "green" }, { 'b', "blue" }, { 'y', "yellow" } };
		int w = rows[0].Length, h = rows.Length;
		var nodes = new List<string>();
		var edges = new List<string>();
		for (int x = 0; x < w; x++)
		{
			for (int y = 0; y < h; y++)
			{
				// Rows are given top down but y counts up. With four rows, y = 0 reads rows[3] and
				// y = 3 reads rows[0].
				char c = rows[h - 1 - y][x];
				string gem = c == 'm' ? ",\"gem\":\"mine\",\"mc\":2" : c == 'n' ? ",\"gem\":\"red\",\"net\":\"net1\"" : keys.ContainsKey(char.ToLower(c)) ? ",\"gem\":\"" + keys[char.ToLower(c)] + "\"" : "";
				// A mine node gets the gem "mine" with count 2, and 'n' gets a red gem with a net.
				// Characters not in the table get no gem field.
				nodes.Add("{\"pos\":[" + x + "," + y + "]" + gem + (char.IsUpper(c) || c == 'n' ? ",\"ice\":\"ice1\"" : "") + "}");
				// Each node is linked to its right neighbour as matchable, except in the last
				// column.
				if (x + 1 < w) edges.Add("{\"n1\":[" + x + "," + y + "],\"n2\":[" + (x + 1) + "," + y + "],\"match\":true}");
				// Each node gets an edge to the node above; from the top row that edge leads to
				// the spawner at y = h and is not matchable.
				edges.Add("{\"n1\":[" + x + "," + y + "],\"n2\":[" + x + "," + (y + 1) + "]" + (y + 1 < h ? ",\"match\":true}" : "}"));
			}
			// One spawner per column, sitting just above the top row.
			nodes.Add("{\"pos\":[" + x + "," + h + "],\"spawner\":true}");
		}
		// Fixed seeds and equal weights for the four colours make the random gems repeatable. The
		// directions are (0,-1), (-1,-1) and (1,-1): down and the two down diagonals.
		return "{\"seed\":7,\"seedRefill\":11,\"gems\":{\"red\":1,\"green\":1,\"blue\":1,\"yellow\":1},\"directions\":[[0,-1],[-1,-1],[1,-1]]," +
			"\"nodes\":[" + string.Join(",", nodes) + "],\"edges\":[" + string.Join(",", edges) + "]" + (extra.Length > 0 ? "," + extra : "") + "}";
	}

	static Level Play(string extra, params string[] rows)
	{
		var json = Map(extra, rows);
		// The same JSON serves as both the board config and the LevelData, so maxMoves and
		// objectives in extra reach both.
		return new Level(json, new LevelData("test", 0, json));
	}

	[Fact]
	public void LevelOfTheGameDataLoadsSeededWithoutReadyMatchAndWithAMove()
	{
		// level_1 is taken from the built-in game data and re-encoded as the Level's JSON.
		var levels = (System.Collections.IDictionary)((System.Collections.IDictionary)JSON.Decode(Resources.Load<TextAsset>("BuildInGameData").text))["levels"];
		var description = JSON.Encode(levels["level_1"]);
		var keys = new List<string>();
		// The same level is built twice. Each build must start with no ready match and at least
		// one move, and both must give the same gem keys.
		for (int run = 0; run < 2; run++)
		{
			using (var level = new Level(description, new LevelData("level_1", 0, description)))
			{
				var playable = level.board.graph.nodes.Where(n => !n.spawner).ToList();
				Assert.Equal(36, playable.Count);
				Assert.Empty(level.board.CheckMatches());
				Assert.False(level.board.GetExtension<MovesDetector>().NoAvailableMoves());
				keys.Add(string.Join(",", playable.Select(n => n.gem.key)));
			}
		}
		Assert.Equal(keys[0], keys[1]);
	}

	[Fact]
	public void SwapThatLinesUpThreeRedsDestroysThemScoresRefillsAndUsesOneMove()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			// Row y = 1 reads r r y r. Swapping x = 2 with x = 3 gives r r r y, a red three from x
			// 0 to 2.
			level.Swap(2, 1, 3, 1);
			var destroyed = level.Actions<Result.Destroy>().destroyed.SelectMany(m => m.match).ToList();
			Assert.Contains(level[0, 1], destroyed);
			Assert.Contains(level[2, 1], destroyed);
			Assert.NotNull(level.Actions<Result.Refill>());
			Assert.True(level.scoreCounter.score > 0);
			// One of the ten moves is used.
			Assert.Equal(1, (int)level.movesCounter.moves);
			// After the refill, every node below the spawners holds a gem again.
			Assert.All(level.board.graph.nodes.Where(n => !n.spawner), n => Assert.NotNull(n.gem));
		}
	}

	[Fact]
	public void FourInALineSpawnsALineGemThatClearsItsRowWhenMatched()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbgyg",
			"bgbgy",
			"rbrry",
			"rryrg"))
		{
			// Row y = 0 reads r r y r g. Bringing the red down from (2,1) makes four reds from x 0
			// to 3, and the line gem appears at (2,0), where that red landed.
			level.Swap(2, 1, 2, 0);
			Assert.Equal("red_line", level[2, 0].gem.key);
			level.results.Clear();
			// The second swap must match the line gem at (2,0), which then takes the whole bottom
			// row, x 0 to 4.
			level.Swap(0, 0, 1, 0);
			var destroyed = level.Actions<Result.Destroy>().destroyed.SelectMany(m => m.match).ToList();
			for (int x = 0; x < 5; x++)
				Assert.Contains(level[x, 0], destroyed);
		}
	}

	[Fact]
	public void IceUnderAMatchLosesALayerAndAllIceDestroyedFiresAtZero()
	{
		using (var level = Play("\"maxMoves\":10,\"objective\":\"ice\"",
			"gbgb",
			"bgbg",
			"rRyr",
			"gbgb"))
		{
			// The capital R at (1,1) is a red on one layer of ice, and it is part of the red three
			// the swap makes.
			var ice = level[1, 1].GetChild<Ice>();
			Assert.Equal(1, ice.lives);
			level.Swap(2, 1, 3, 1);
			Assert.Equal(0, ice.lives);
			// With objective ice and the only ice gone, the logic-complete event is recorded.
			Assert.Contains("gamePlayLogicCompleted", level.flow);
		}
	}

	[Fact]
	public void ADiamondStarAskedOfTheRefillComesDownAsALiveGem()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			// The diamond star controller asks for one, as it does once enough gems went.
			Evt<string, bool>.Dispatch(Refiller.switchGemOnRefill, "_ds", false);
			level.Swap(2, 1, 3, 1);
			// Exactly one gem on the refill paths must be the diamond star, and it must stay alive
			// with the requested _ds suffix on its type.
			var star = level.Actions<Result.Refill>().paths.Select(p => p.gem).Single(g => g.isDiamodStar);
			Assert.False(star.destroyed);
			Assert.Equal(star.type + "_ds", star.key);
		}
	}

	[Fact]
	public void MineCountedDownTwoMovesFiresMineWillExplode()
	{
		using (var level = Play("\"maxMoves\":10",
			"mgbgg",
			"gbgyb",
			"bgryb",
			"rrybg"))
		{
			// Row y = 0 reads r r y b g, so the red from (2,1) completes a three. After one move
			// the mine, set to two by Map, has not warned.
			level.Swap(2, 1, 2, 0);
			Assert.DoesNotContain("flowEventGamePlayMineWillExplode", level.flow);
			// The second match spends the second move, which brings the warning.
			level.Swap(3, 0, 4, 0);
			Assert.Equal(2, (int)level.movesCounter.moves);
			Assert.Contains("flowEventGamePlayMineWillExplode", level.flow);
			// The flow comes back after a surrender: the mine explodes and the level is lost.
			Evt.Dispatch("gameplayBeforeMineReturnSurrender");
			level.Settle();
			// Only after the surrender event and another settle does the loss by mine reach the
			// flow.
			Assert.Contains("flowEventGamePlayFailBecauseMine", level.flow);
		}
	}

	[Fact]
	public void BoardWithoutMovesIsShuffledToNoReadyMatchAndAMove()
	{
		using (var level = Play("\"maxMoves\":10",
			"rgby",
			"byrg",
			"grby",
			"ybgr"))
		{
			var detector = level.board.GetExtension<MovesDetector>();
			// The grid is built so that no single swap makes a three.
			Assert.True(detector.NoAvailableMoves());
			bool shuffled = false;
			EvtDelegate<List<Node>, List<Gem>> onShuffle = (nodes, gems) => shuffled = true;
			Evt.Register(Shuffler.shuffleEvent, onShuffle);
			// The shuffle is expected to come as the host clock runs, so time is advanced for at
			// most 5 s until the event is seen.
			Host.RunUntil(() => shuffled, 5f);
			Evt.Unregister(Shuffler.shuffleEvent, onShuffle);
			Assert.True(shuffled);
			// After shuffling, the board must again have no ready match yet at least one move.
			Assert.Empty(level.board.CheckMatches());
			Assert.False(detector.NoAvailableMoves());
		}
	}

	[Fact]
	public void ReachingTheObjectiveCompletesTheGameAtTheLoopEnd()
	{
		using (var level = Play("\"maxMoves\":10,\"objective\":\"color\",\"objectiveColor\":{\"red\":3},\"objectiveCount\":3",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			level.Swap(2, 1, 3, 1);
			// The logic completion comes before the flow completion, and nothing else fires.
			Assert.Equal(new[] { "gamePlayLogicCompleted", "flowEventGamePlayCompleted" }, level.flow);
		}
	}

	[Fact]
	public void LastMoveWithoutTheObjectiveRunsOutOfMoves()
	{
		using (var level = Play("\"maxMoves\":1,\"objective\":\"color\",\"objectiveColor\":{\"blue\":9},\"objectiveCount\":9",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			level.Swap(2, 1, 3, 1);
			// With one move allowed and nine blues needed, the single red match ends the level on
			// moves alone.
			Assert.Equal(new[] { "flowEventGamePlayOutOfMoves" }, level.flow);
		}
	}

	[Fact]
	public void RestJoinedIntoAMatchAddsEachNodeOnce()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbrbg",
			"bgrgb",
			"rryrg",
			"gbrby"))
		{
			// Bringing the red up from (2,0) makes reds from x 0 to 3 on y = 1 and a column at x =
			// 2 from y 1 to 3. The two meet at (2,1), and that shared node must appear only once
			// in each match.
			level.Swap(2, 0, 2, 1);
			foreach (var match in level.Actions<Result.Destroy>().destroyed)
				Assert.Equal(match.match.Distinct().Count(), match.match.Count);
		}
	}

	[Fact]
	public void OneHitTakesOneLayer()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbgb",
			"bgbg",
			"rnyr",
			"gbgb"))
		{
			// The 'n' at (1,1) is a red on ice under a net, and it is in the red three.
			var net = level[1, 1].GetChild<Net>();
			var ice = level[1, 1].GetChild<Ice>();
			level.Swap(2, 1, 3, 1);
			// The single hit removes only the top layer: the net goes and the ice under it stays.
			Assert.True(net.destroyed);
			Assert.False(ice.destroyed);
		}
	}

	[Fact]
	public void TheFourthStarEndsTheDiamondStarModeAtTheLoopEnd()
	{
		// Built on its own rather than through Level, with four low star thresholds so small score
		// updates reach them.
		var diamond = new Bubble.Extensions.GoldenGem.DiamondStarController(new LevelData("test", 0, "{\"starThresholds\":[1,2,3,4]}"), false, null);
		var modes = new List<string>();
		EvtDelegate<bool> onStart = c => modes.Add("on"), onEnd = c => modes.Add("off");
		Evt<bool>.Register(Bubble.Extensions.GoldenGem.DiamondStarController.enableDiamondStarModeEvent, onStart);
		Evt<bool>.Register(Bubble.Extensions.GoldenGem.DiamondStarController.disableDiamondStarModeEvent, onEnd);
		diamond.OnEnter();
		Evt<int>.Dispatch("updateScoreCounterEvent", 3);
		Evt<int>.Dispatch("updateScoreCounterEvent", 1);
		Evt<Board.LoopEndState>.Dispatch("loopEnd", new Board.LoopEndState());
		diamond.OnExit();
		Evt<bool>.Unregister(Bubble.Extensions.GoldenGem.DiamondStarController.enableDiamondStarModeEvent, onStart);
		Evt<bool>.Unregister(Bubble.Extensions.GoldenGem.DiamondStarController.disableDiamondStarModeEvent, onEnd);
		// The mode must start once and end once, the end coming with the loop end.
		Assert.Equal(new[] { "on", "off" }, modes);
	}

	[Fact]
	public void BalloonFrenzyAfterAWinSpendsTheMovesLeft()
	{
		using (var level = Play("\"maxMoves\":5,\"objective\":\"color\",\"objectiveColor\":{\"red\":3},\"objectiveCount\":3",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			// The winning swap uses one of five moves, leaving four for the frenzy to spend.
			level.Swap(2, 1, 3, 1);
			Evt.Dispatch(BalloonFrenzy.startBalloonFrenzyEvent);
			Evt.Dispatch(BalloonFrenzy.startBalloonFrenzyFlow);
			level.Settle();
			// The frenzy has used up every remaining move.
			Assert.Equal(0, (int)level.movesCounter.remainingMoves);
			Assert.Contains("flowEventBAlloonFrenzyCompleted", level.flow);
		}
	}

	[Fact]
	public void StagePlaysASwapWithoutMatchAndHandsBackToTheBoard()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			// From here results are no longer recorded or set pending in Level, so the stage view
			// plays them.
			level.UseStage();
			var prefabs = new GameObject("prefabs");
			// The template parent is inactive, so the prefab objects made under it stay inactive.
			prefabs.SetActive(false);
			Func<string, GameObject> prefab = name =>
			{
				var go = new GameObject(name);
				go.transform.parent = prefabs.transform;
				return go;
			};
			var stageObject = new GameObject("stage");
			var list = stageObject.AddComponent<GameObjectList>();
			// One gem view template per colour, named by its key, with a single anchor sprite
			// reused for all three anchor slots.
			foreach (var key in new[] { "red", "green", "blue", "yellow" })
			{
				var gem = prefab(key).AddComponent<GemView>();
				gem.anchor = prefab("anchor");
				gem.anchor.AddComponent<UISprite>().spriteName = key;
				gem.anchor.transform.parent = gem.transform;
				gem.anchor2 = gem.anchor3 = gem.anchor;
				list.list.Add(gem.gameObject);
			}
			var stage = stageObject.AddComponent<StageView>();
			stage.prefabsList = list;
			stage.nodeViewPrefab = prefab("node");
			stage.nodeViewPrefab.AddComponent<NodeView>();
			stage.spawnerViewPrefab = stage.nodeViewPrefab;
			stage.gemsContainer = new GameObject("gems");
			stage.gemsBottomPanel = stage.gemsTopPanel = stage.gemsTopPanel2 = stage.gemsTopPanel3 = stage.gemsTopPanel4 = stage.gemsContainer.transform;
			stage.gemsGamera = new GameObject("camera").transform;
			stage.pool = new GameObject("pool").AddComponent<Pool>();
			stage.selectView = prefab("select").AddComponent<UISprite>();
			stageObject.AddComponent<NodePairClickDetector>();
			stageObject.AddComponent<NodePairSwipeDetector>();
			stageObject.AddComponent<StageViewPresentation>();
			var swapAnimator = stageObject.AddComponent<SwapAnimator>();
			swapAnimator.twoPrismsAnimation = stageObject.AddComponent<SwapSpecialAnimationMulti>();
			// One frame lets the added components start before the stage is initialised.
			Host.RunFrame();
			stage.Init(level.weakBoard);
			Evt.Dispatch(StageView.startLevelEvent);
			Evt.Dispatch(StageView.unlockViewEvent);
			var view1 = stage.GetNodeView(level[0, 0]);
			var view2 = stage.GetNodeView(level[1, 0]);
			var gemView = view1.gemView;
			bool loopEnd = false;
			EvtDelegate<Board.LoopEndState> onLoopEnd = state => loopEnd = true;
			Evt.Register("loopEnd", onLoopEnd);
			// Row y = 0 reads g b g b, and swapping x 0 and 1 gives b g g b, which is not a match.
			stage.OnPairSwap(view1, view2);
			// Touch is locked while the swap and its undo play.
			Assert.True(stage.touchLocked);
			Host.RunUntil(() => loopEnd, 2f);
			Evt.Unregister("loopEnd", onLoopEnd);
			Assert.True(loopEnd);
			Assert.False(stage.touchLocked);
			// With no match, the same gem view returns to its node and lines up with it to three
			// decimals.
			Assert.Same(gemView, view1.gemView);
			Assert.Equal(view1.transform.localPosition.x, gemView.transform.localPosition.x, 3);
			// Unity destroys objects at the end of a frame, so one more frame completes the
			// removal before the level is disposed.
			UnityEngine.Object.Destroy(stageObject);
			UnityEngine.Object.Destroy(prefabs);
			Host.RunFrame();
		}
	}

	[Fact]
	public void SwapWithoutMatchIsUndoneAndCostsNothing()
	{
		using (var level = Play("\"maxMoves\":10",
			"gbgb",
			"bgbg",
			"rryr",
			"gbgb"))
		{
			var gem = level[0, 0].gem;
			// Swapping (0,0) and (1,0) gives b g g b with no match, so the board reports
			// MatchNotFound, puts the gem back and spends no move.
			level.Swap(0, 0, 1, 0);
			Assert.NotNull(level.Actions<Result.MatchNotFound>());
			Assert.Same(gem, level[0, 0].gem);
			Assert.Equal(0, (int)level.movesCounter.moves);
		}
	}
}
