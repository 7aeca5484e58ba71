using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Bubble.Extensions;
using CaldaDex.Popups;
using Garravel;
using Server;
using UnityEngine;
using Xunit;

/// <summary>
/// The application flow as the start joins it: the first scene (Player) against the stand-in server, started in-process.
/// </summary>
public partial class FlowTests : IDisposable
{
	readonly StandInServer server = new StandInServer();
	ApplicationManager app;
	bool mainMenuActive, presentationEnded;

	public FlowTests()
	{
		TestWorld.Init();
		Host.DestroyAll();
		// The store sells what the first scene's Serve lists (the game's gold pack), unpaid unless a test pays for it.
		Prime31.GooglePlayStore.Clear();
		server.Start(0);
		FirstScene.Serve(server);
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
		Evt.Register("flowMainMenuActive", OnMainMenuActive);
		Evt.Register("presentationEnds", OnPresentationEnds);
		Install();
	}

	/// <summary>
	/// Each test starts as a new install: no saved player, no downloaded game data (the game log stays); the first
	/// scene loaded.
	/// </summary>
	void Install()
	{
		PlayerPrefs.DeleteAll();
		foreach (var file in Directory.GetFiles(TestWorld.DataPath, "*", SearchOption.AllDirectories))
			if (!Path.GetFileName(file).StartsWith("game_log", StringComparison.Ordinal)) File.Delete(file);
		app = FirstScene.Load();
	}

	public void Dispose()
	{
		Evt.Unregister("flowMainMenuActive", OnMainMenuActive);
		Evt.Unregister("presentationEnds", OnPresentationEnds);
		Host.DestroyAll();
		// Nobody is logged in to Facebook or Parse after a test, whoever it named.
		Facebook.Unity.FacebookAccount.Clear();
		Parse.ParseUser.LogOut();
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
		server.Stop();
	}

	void OnMainMenuActive() { mainMenuActive = true; }
	void OnPresentationEnds() { presentationEnded = true; }

	/// <summary>Runs frames at the player's pace (the server answers in real time) until the condition holds.</summary>
	static bool RunUntil(Func<bool> condition)
	{
		var clock = Stopwatch.StartNew();
		while (!condition()) {
			if (clock.Elapsed.TotalSeconds > 60) return false;
			Host.RunFrame();
			Thread.Sleep(2);
		}
		return true;
	}

	T Showed<T>() where T : Popup
	{
		T popup = null;
		Assert.True(RunUntil(() => (popup = ApplicationManager.instance.popupManager.CurrentPopup as T) != null && popup.popupState == PopupState.Showed), typeof(T).Name);
		return popup;
	}

	static void Click(Component button) { button.gameObject.SendMessage("OnClick"); }

	GameMap.MapManager Map { get { return app.GetComponent<ApplicationFlow>().mapManager; } }

	GameMap.MainMenu MainMenu() { return app.GetComponent<ApplicationFlow>().mainMenu.GetComponent<GameMap.MainMenu>(); }

	/// <summary>The main menu's play, then the level's item on the map once the map shows it: its info.</summary>
	LevelInfoPopup Info(int level)
	{
		Assert.True(RunUntil(() => mainMenuActive));
		Host.RunFrames(2);
		Click(MainMenu().buttonPlay.transform);
		return Tap(level);
	}

	/// <summary>The player drags the map until the level's point lies in the middle of the view, then taps its item: its info.</summary>
	LevelInfoPopup Tap(int level)
	{
		var scroll = Map.mapViewManager.ScrollView;
		scroll.onDragStarted();
		scroll.MoveRelative(new Vector3(0, scroll.panel.finalClipRegion.y - Map.levelControlPointsContainer.Find(level.ToString("000")).localPosition.y, 0));
		Host.RunFrame();
		scroll.onDragFinished();
		GameMap.MapItemRunner item = null;
		Assert.True(RunUntil(() => (item = UnityEngine.Object.FindObjectsOfType<GameMap.MapItemRunner>().FirstOrDefault(i => i.GetComponent<GameMap.MapItem>().levelNumber == level)) != null));
		Click(item);
		return Showed<LevelInfoPopup>();
	}

	/// <summary>
	/// The level's info from the main menu, then its play, until the game runs; the tutorial that a level shows first
	/// is closed by its play button once that has come in: its title.
	/// </summary>
	string Play(int level)
	{
		Click(Info(level).playButton);
		Assert.True(RunUntil(() => presentationEnded || Showing<TutorialPopup>()));
		string title = null;
		if (!presentationEnded) {
			var tutorial = Showed<TutorialPopup>();
			title = tutorial.titleLabel.text;
			Assert.True(RunUntil(() => tutorial.playButton.transform.localPosition == tutorial.playButtonVisible));
			Click(tutorial.playButton);
		}
		Assert.True(RunUntil(() => presentationEnded));
		return title;
	}

	[Fact]
	public void StartReachesTheMainMenuWithEveryControllerCreated()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		Assert.Same(app, ApplicationManager.instance);
		Assert.All(new object[] { app.socialService, app.quaravelConnect, app.quaravelHelpers, app.facebookService, app.localizationManager,
			app.dataLibrary, app.popupFactory, app.popupManager, app.applicationFlow, app.lifeRefill, app.timeProtection,
			app.achievementsController, app.purchaseManager, app.shopController, app.backendController, app.challengeController,
			app.notificationsController, app.notificationsControllerForFacebook, app.giftsController, app.localNotifications,
			app.remoteContent, app.spinner, app.allBuffs, app.dataLibrary.userData }, Assert.NotNull);
	}

	[Fact]
	public void PlayLeadsToTheMapAndTheSelectedLevelThroughItsInfoToItsBoard()
	{
		Play(1);
		Assert.False(app.GetComponent<ApplicationFlow>().mainMenu.activeSelf);
		var session = app.dataLibrary.sessionData;
		Assert.Equal("level_1", (string)session.selectedLevelName);
		Assert.True(session.boardRunner);
		// The board's start went through its camera move: the start's last step (the replay's) has run.
		Assert.Null(session.boardRunner.stageView.onStartFinish);
		Assert.Equal(app.dataLibrary.gameData.GetLevel("level_1").GetMapDescription(), session.selectedLevelData.GetMapDescription());
	}

	[Fact]
	public void AWonLevelReturnsToTheMapWithTheNextLevelUnlocked()
	{
		Play(1);
		var userData = app.dataLibrary.userData;
		int lives = userData.lives.GetValue();
		var board = app.dataLibrary.sessionData.boardRunner;
		int score = board.GetScore(), movesLeft = Querry<int>.Ask("getRemainingMoves");
		Assert.True(movesLeft > 0);
		var played = new System.Collections.Generic.Dictionary<string, object>();
		var tracker = new DeltaDNATracker((name, parameters) => { if (name == "levelPlayed") played = parameters; });
		MetricsBroker.RegisterTracker(tracker);
		Evt.Dispatch("flowEventGamePlayCompleted");
		var result = Showed<GameResultPopup>();
		MetricsBroker.UnregisterTracker(tracker);
		// The level's metrics went out with its result.
		Assert.Equal(true, played["levelSuccess"]);
		Assert.Equal(1, played["level"]);
		Assert.Equal(movesLeft, played["movesLeft"]);
		// The balloon frenzy came between: the moves left went into specials that fired and scored.
		Assert.Equal(0, Querry<int>.Ask("getRemainingMoves"));
		Assert.True(board.GetScore() > score);
		Click(result.closeButton);
		// The loader takes the board down and hides once the map is back.
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner && !GameObject.Find("GameLoader")));
		Assert.Equal(2, userData.unlockedLevel.GetValue());
		// The map shows the next level's unlock.
		Assert.True(RunUntil(() => userData.animatedUnlockedLevel.GetValue() == 2));
		Assert.Equal(lives, userData.lives.GetValue());

		// On the map after a level an interstitial is due, once past the third level.
		userData.unlockedLevel.SetValue(4);
		Assert.True(ChartboostSDK.Chartboost.shouldDisplayInterstitial(ChartboostSDK.CBLocation.Default));
		userData.unlockedLevel.SetValue(2);
	}

	[Fact]
	public void ARetryWithASpecialSpendsItAsTheGameStarts()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		var userData = app.dataLibrary.userData;
		userData.SetCustomData("retrySpecial", true);
		userData.SetCustomData("retrySpecial_custom", "_bomb");
		Play(1);
		Assert.True(RunUntil(() => !userData.GetCustomScalar<bool>("retrySpecial")));
	}

	[Fact]
	public void SurrenderingToAMineGoesBackToTheBoardForItsExplosionAndThenToTheLoss()
	{
		Play(1);
		bool backToTheMine = false;
		EvtDelegate onBack = () => backToTheMine = true;
		Evt.Register("gameplayBeforeMineReturnSurrender", onBack);
		app.dataLibrary.userData.SetFreeMovesRefillGived(true);
		Evt.Dispatch("flowEventGamePlayMineWillExplode");
		Click(Showed<PurchaseMovesPopup>().closeButton);
		Evt.Unregister("gameplayBeforeMineReturnSurrender", onBack);
		Assert.True(backToTheMine);
		// The board, back in play, explodes the mine and reports the loss.
		Evt.Dispatch("flowEventGamePlayFailBecauseMine");
		Assert.True(Showed<GameResultPopup>());
	}

	[Fact]
	public void OutOfMovesBuyingGoldFailsUnpaidAndOncePaidGivesItToAPlayerNotSignedIn()
	{
		Play(1);
		var userData = app.dataLibrary.userData;
		userData.SetFreeMovesRefillGived(true);
		userData.gold.SetValue(0);
		Evt.Dispatch("flowEventGamePlayOutOfMoves");
		Click(Showed<PurchaseMovesPopup>().purchaseButton);

		// Not enough gold: the shop, where the gold pack goes to the store, which refuses it.
		var shop = Showed<ShopPopup>();
		bool failed = false, paid = false;
		shop.onPurchaseFail += p => failed = true;
		var gold = Array.Find(shop.GetComponentsInChildren<ShopPopupItem>(), item => item.shopItem.data.packId == "gold_small");
		string sku = gold.shopItem.data.resourceId;
		Click(gold.buyButton);
		Assert.True(RunUntil(() => failed));
		Assert.True(Showed<PurchaseMovesPopup>());
		Assert.Equal(0, userData.gold.GetValue());
		Assert.Equal(0, (int)app.dataLibrary.sessionData.additionalMoves);

		// Paid at the store, the receipt is verified by the service although nobody is signed in to it: the pack's gold.
		Assert.False(app.quaravelConnect.IsAuthorized);
		server.Get<Server.QuaravelService>().ConfirmedReceipts.Add(Prime31.GooglePlayStore.Pay(sku));
		userData.gold.onChange += (previous, value, diff) => paid |= diff == 100;
		Click(Showed<PurchaseMovesPopup>().purchaseButton);
		shop = Showed<ShopPopup>();
		Click(Array.Find(shop.GetComponentsInChildren<ShopPopupItem>(), item => item.shopItem.data.packId == "gold_small").buyButton);
		Assert.True(RunUntil(() => paid));
	}

	[Fact]
	public void ASwapOnTheBoardThatLinesUpThreeDestroysThemScoresAndUsesOneMove()
	{
		// The swaps of the seeded board, as the board's moves detector finds them once it starts.
		List<MovesDetector.Move> moves = null;
		EvtDelegate<List<MovesDetector.Move>> onMoves = found => moves = found;
		Evt.Register(MovesDetector.onMovesDetectEvent, onMoves);
		Play(1);
		Evt.Unregister(MovesDetector.onMovesDetectEvent, onMoves);
		var board = app.dataLibrary.sessionData.boardRunner;
		var stage = board.stageView;
		var move = moves.First(m => m.matches.All(match => match.match.Count == 3));
		var lined = move.matches.First().match.Select(n => n == move.node1 ? move.node2.gem : n == move.node2 ? move.node1.gem : n.gem).ToList();
		int score = board.GetScore(), remaining = Querry<int>.Ask("getRemainingMoves");
		// Each gem destroyed goes with the view its cell shows: the swap moved the views with the gems.
		bool viewsFollow = true;
		EvtDelegate<Bubble.Gem> onViewDestroy = gem => viewsFollow &= stage.GetNodeView(gem.parent).gemView?.gem == gem;
		Evt.Register(Bubble.Gem.onViewDestroyEvent, onViewDestroy);

		// The player drags the first gem onto the second.
		Drag(stage, move.node1, move.node2);
		Assert.True(RunUntil(() => board.GetScore() > score && !stage.GetTouchLocked()));
		Evt.Unregister(Bubble.Gem.onViewDestroyEvent, onViewDestroy);
		Assert.Empty(lined.Intersect(stage.graph.nodes.Select(n => n.gem)));
		Assert.True(viewsFollow);
		Assert.Equal(remaining - 1, Querry<int>.Ask("getRemainingMoves"));
		// Refilled: once the gems land, each cell shows the gem it holds, in its place.
		Assert.True(RunUntil(() => stage.graph.nodes.Where(n => !n.spawner && !n.portal && !n.locked).All(n => {
			var view = stage.GetNodeView(n);
			return n.gem != null && view.gemView && view.gemView.gem == n.gem && view.gemView.transform.position == view.transform.position;
		})));
	}

	[Fact]
	public void APreBoosterPickedInTheLevelInfoIsSpentOnAGemAtTheStart()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		var userData = app.dataLibrary.userData;
		// Level 5 reached: the pin, the extra moves and the prism are unlocked (and were given before).
		userData.unlockedLevel.SetValue(5);
		userData.animatedUnlockedLevel.SetValue(5);
		foreach (var booster in new[] { "pin", "moves", "prism" })
			userData.SetCustomData("booster_unlocked_" + booster, true);
		userData.boostPrism.SetValue(1);
		var info = Info(1);
		// The rocket unlocks after level 15: the popup says so and nothing is picked.
		Click(info.preBoostButtons.First(b => b.boosterName == "rocket"));
		Assert.Equal("Unlocks at level 15", info.preBoosterUnavailableInTutorial.text);
		Click(info.preBoostButtons.First(b => b.boosterName == "prism"));
		Click(info.playButton);
		Assert.True(RunUntil(() => presentationEnded));
		Assert.True(RunUntil(() => app.dataLibrary.sessionData.boardRunner.stageView.graph.nodes.Any(n => n.gem != null && n.gem.key == "prism")));
		Assert.Equal(0, userData.boostPrism.GetValue());
		Assert.False(app.dataLibrary.sessionData.ext.ContainsKey("rocket-selected"));
	}
}
