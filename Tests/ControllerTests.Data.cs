/*
 * Drives the game's controllers end to end: each test starts the first scene in a new data folder
 * against a local server, then checks achievements, challenges, gifts, lives, store purchases and
 * metrics through the same calls and events the game uses. StartGame must run first, because it
 * starts the server, points GAME_SERVER_URL at it and fills the shared app field. Wait pumps
 * frames so that HTTP answers reach the controllers. SignInToBackend must finish, with the server
 * time known, before any gift or challenge call. Dispose undoes the global state: hosted objects,
 * the data path, the store, the URL variable and the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using ChallengeControllerInternals;
using Garravel;
using Garravel.GameShop;
using NotificationsControllerInternals;
using UnityEngine;
using Xunit;

/// <summary>
/// The controllers as the game joins them: ApplicationManager starts on a fresh install, as the start scene does, against
/// the stand-in servers.
/// </summary>
public partial class ControllerTests : IDisposable
{
	/// <summary>
	/// One server per test instance, which StartGame starts and Dispose stops, so tests never share
	/// challenges, users or receipts.
	/// </summary>
	readonly Server.StandInServer server = new Server.StandInServer();
	/// <summary>
	/// Set by StartGame; every test except the metrics one reads its controllers from it.
	/// </summary>
	ApplicationManager app;

	public void Dispose()
	{
		// Host, the store and the environment variable outlive this instance, so they are reset
		// here; otherwise the next test would inherit another test's objects, folder and server
		// URL.
		Host.DestroyAll();
		Host.dataPath = TestWorld.DataPath;
		Prime31.GooglePlayStore.Clear();
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
		server.Stop();
	}

	/// <summary>
	/// A fresh install: the first scene, ApplicationManager with the built-in game data, as the editor sets it.
	/// </summary>
	ApplicationManager StartGame()
	{
		// The game log keeps the file it opened first: it is opened in the tests' own data folder.
		GameLog.Synchronize();
		// A new folder for every call gives every test an empty save; the N format makes the name
		// 32 hex digits with no dashes.
		Host.dataPath = Path.Combine(TestWorld.DataPath, Guid.NewGuid().ToString("N"));
		// The URL is read from the running server, so Start has to come before it.
		server.Start(0);
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
		// FirstScene is given the server before Load, and one frame runs afterwards so the scene's
		// start-up has happened before the test uses app.
		FirstScene.Serve(server);
		app = FirstScene.Load();
		Host.RunFrame();
		return app;
	}

	/// <summary>
	/// Runs frames until the condition holds, for at most a minute of real time (the requests are real HTTP; under load a few take seconds).
	/// </summary>
	static bool Wait(Func<bool> condition)
	{
		// The condition is checked once more after the loop, so a success on the last frame still
		// counts; a timeout returns false, which callers turn into a failed Assert.True. The 2 ms
		// sleep gives the HTTP threads time between frames.
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (!condition() && clock.Elapsed.TotalSeconds < 60)
		{
			Host.RunFrame();
			Thread.Sleep(2);
		}
		return condition();
	}

	/// <summary>
	/// The player is "alice" on the game's backend, with the server's time known.
	/// </summary>
	void SignInToBackend(NotificationsController notifications)
	{
		// The data library, the notifications controller and the backend must all name the same
		// user; the time check is forced and awaited because gift limits and challenge ends go by
		// server time.
		app.dataLibrary.SwitchUser("alice");
		notifications.UserID = "alice";
		app.backendController.CheckServerTime(true);
		Assert.True(Wait(() => app.backendController.IsLastKnownServerTimeConfident));
	}

	[Fact]
	public void TenProgressStepsCompleteTheSupporterAchievementAndFireItsEvent()
	{
		StartGame();
		var completed = new List<int>();
		app.achievementsController.onNewAchievementComplete += completed.Add;
		// Nine steps of 1 leave the achievement open and fire nothing; the tenth step brings the
		// count to 10 and fires the event exactly once.
		for (int i = 0; i < 9; i++)
			app.achievementsController.UpdateProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_SUPPORTER, 1);
		Assert.Empty(completed);
		app.achievementsController.UpdateProgressiveAchievement(QuaravelConstants.ACHIEVEMENT_SUPPORTER, 1);
		Assert.Equal(new[] { QuaravelConstants.ACHIEVEMENT_SUPPORTER }, completed);
		Assert.Contains(QuaravelConstants.ACHIEVEMENT_SUPPORTER, app.achievementsController.GetCompletedAchivements());
	}

	[Fact]
	public void ChallengeRunsCompletesAtItsEndAndIsConfirmedWithItsReward()
	{
		StartGame();
		long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// The challenge started an hour ago and ends 2000 ms from now, so it is running at sign-in
		// and ends during the test. Its one tier needs progress 2 and rewards gift 3 with quantity
		// 5, which later shows up as 5 more gold.
		server.Get<Server.BackendService>().Challenges.Add(JsonNode.Parse("{\"id\": 7, \"type\": \"UseAnyBooster\", \"startTime\": " + (now - 3600000)
			+ ", \"endTime\": " + (now + 2000) + ", \"minGlobalProgress\": 1, \"tiers\": [{\"treshold\": 2, \"rewards\": [{\"giftId\": 3, \"quantity\": 5}]}]}"));
		var challenges = app.challengeController;
		var states = new List<string>();
		challenges.onChallengeBegin += c => states.Add("begin " + c.GetState());
		challenges.onChallengeAwaitsConfirmation += c => states.Add("await " + c.GetState());
		SignInToBackend(app.notificationsController);
		challenges.UserID = "alice";
		// InitCompleted comes only after the user id and server time are set; the begin event
		// arrives asynchronously, hence the wait for one state.
		challenges.InitCompleted();
		Assert.True(Wait(() => states.Count == 1));
		Assert.Equal("begin InProgress", states[0]);

		// Progress 3 passes the tier's threshold of 2. The wait holds until no progress is left
		// unsynchronized, meaning the backend has taken it, and then global progress reads 3.
		challenges.UpdateProgress(ChallengeType.UseAnyBooster, 3);
		var running = new List<ReadOnlyChallenge>();
		// running[0] is read again and again inside the wait after a single GetAllAcitveChallenges
		// call, so the test relies on that view showing later changes.
		challenges.GetAllAcitveChallenges(running);
		Assert.True(Wait(() => running[0].unsynchronizedUserProgress == 0));
		Assert.Equal(3, running[0].globalProgress);

		// The challenge ends by the server's clock; its reward tier's gift comes to the inbox.
		NotificationData reward = null;
		app.notificationsController.onNotificationAdded += data => reward = data;
		Assert.True(Wait(() => reward != null));
		Assert.Equal(new[] { "begin InProgress", "await Completed" }, states);
		Assert.True(reward.isChallenge);
		// Confirming challenge 7 clears the completed flag and records the first-challenge
		// achievement; only after that is the reward notification accepted, adding its quantity of
		// 5 to gold.
		Assert.True(challenges.ConfirmCompletedChallenge(7));
		Assert.False(challenges.AnyChallengeIsCompleted);
		Assert.Contains(QuaravelConstants.ACHIEVEMENT_FIRST_CHALLENGE_COMPLETED, app.achievementsController.GetCompletedAchivements());
		var gold = app.dataLibrary.userData.gold;
		int goldBefore = gold.GetValue();
		Assert.True(app.notificationsController.AcceptGift(reward.id));
		Assert.Equal(goldBefore + 5, gold.GetValue());
	}

	[Fact]
	public void AcceptingAHeartGiftGivesALife()
	{
		StartGame();
		var notifications = app.notificationsController;
		SignInToBackend(notifications);
		var lives = app.dataLibrary.userData.lives;
		// Taking one life leaves 4, so the heart has room to add one; the test later sees 5.
		lives.Substract(1);

		bool sent = false;
		// The gift is sent as bob, with bob's token from the server, so alice's inbox gets it from
		// another user.
		var send = new SendNotificationCommand("bob", "alice", 1, Server.BackendService.Token("bob"), app.backendController, app.dataLibrary);
		send.onCommandSuccess += c => sent = true;
		send.Execute();
		Assert.True(Wait(() => sent));

		NotificationData heart = null;
		notifications.onNotificationAdded += data => heart = data;
		// Polling is switched on only after the handler is attached, so the refresh that finds the
		// heart is seen. Lives stay at 4 until the gift is accepted, and an accepted gift cannot
		// be accepted again.
		notifications.SetAutoRefreshEnabled(true, "test");
		Assert.True(Wait(() => heart != null));
		Assert.Equal(4, lives.GetValue());
		Assert.True(notifications.AcceptGift(heart.id));
		Assert.Equal(5, lives.GetValue());
		Assert.False(notifications.CanAcceptConcreteGift(heart.id));
	}

	[Fact]
	public void SecondGiftToTheSameFriendWithin24HoursIsRefused()
	{
		StartGame();
		var notifications = app.notificationsController;
		SignInToBackend(notifications);
		var sentGifts = new List<long>();
		int restrictionChanges = 0;
		notifications.onGiftSended += sentGifts.Add;
		notifications.onGiftsRestrictionsChange += () => restrictionChanges++;

		// SendGift returns true and raises onGiftSended at once, before the backend answers.
		Assert.True(notifications.SendGift(1, "bob"));
		Assert.Equal(new[] { 1L }, sentGifts);
		// Queued, then sent: the backend's answer takes the send out of the queue and keeps its date.
		Assert.True(Wait(() => restrictionChanges >= 3));
		Assert.True(notifications.GiftWasSend(1, "bob"));
		// The refusal is per friend and gift type: bob is blocked for gift 1, carol is not, and
		// the refused send raises no second event.
		Assert.False(notifications.CanSendGiftToUser(1, "bob"));
		Assert.False(notifications.SendGift(1, "bob"));
		Assert.True(notifications.CanSendGiftToUser(1, "carol"));
		Assert.Equal(new[] { 1L }, sentGifts);
		// The send's limit lasts a day: meanwhile the server's time is not asked for again and again.
		int timeChecks = 0;
		app.backendController.RegisterForLastKnownServerTimeChange(time => timeChecks++);
		var clock = System.Diagnostics.Stopwatch.StartNew();
		// The wait ends as soon as a third change arrives or after 2 s, so the range check fails
		// exactly when the time changed more than twice.
		Wait(() => timeChecks > 2 || clock.Elapsed.TotalSeconds > 2);
		Assert.InRange(timeChecks, 0, 2);
	}

	[Fact]
	public void LivesRefillOnePerInterval()
	{
		StartGame();
		var userData = app.dataLibrary.userData;
		// Taking 2 of the 5 lives leaves 3 and sets the refiller working; one second is shorter
		// than an interval, so the count stays 3.
		userData.lives.Substract(2);
		Assert.True(app.lifeRefill.RefillerWorks);
		Host.RunFor(1);
		Assert.Equal(3, userData.lives.GetValue());

		// Moving the refill start back by one full interval makes the next frames find one
		// interval elapsed, so exactly one life is added, 3 to 4, and the refiller keeps running
		// below the maximum.
		userData.livesRefillStartTime -= app.dataLibrary.gameData.LifeRefilTimeInSeconds;
		Host.RunFor(1);
		Assert.Equal(4, userData.lives.GetValue());
		Assert.True(app.lifeRefill.RefillerWorks);
	}

	[Fact]
	public void StorePurchaseGivesItsPackOnlyWhenPaidAndValidated()
	{
		const string sku = "com.example.game.gold_small";
		StartGame();
		var quaravel = server.Get<Server.QuaravelService>();
		// The user and password must exist on the server before PasswordAuthorization uses them;
		// the sign-in result is awaited before the shop is touched.
		quaravel.AddUser("alice", "secret", "Alice");
		var passwordSignIn = new Quaravel.PasswordAuthorization(Quaravel.HostConfiguration.ProductionHost, app.quaravelConnect.ClientId);
		passwordSignIn.SetCredentials("alice", "secret");
		app.quaravelConnect.AuthorizationService = passwordSignIn;
		Quaravel.AuthorizationResult? signedIn = null;
		app.quaravelConnect.Authorize().Wait(r => signedIn = r);
		Assert.True(Wait(() => signedIn.HasValue));

		var shop = app.shopController;
		// Items and prices come from the purchase manager, so it must be initialized before the
		// 0.99 EUR price can be read.
		Assert.True(Wait(() => app.purchaseManager.IsInitialized));
		var pack = shop.GetVisibleItems().First(item => item.data.resourceId == sku);
		Assert.Equal("0.99 EUR", pack.price);
		var gold = app.dataLibrary.userData.gold;
		int goldBefore = gold.GetValue();

		string result = null;
		// The server has no confirmed receipt yet, so validation fails. The failure callback runs,
		// nothing waits for confirmation and gold is unchanged.
		shop.Purchase(pack, item => result = "paid", item => result = "failed", null);
		Assert.True(Wait(() => result != null));
		Assert.Equal("failed", result);
		Assert.Empty(shop.GetItemsPendingForConfirmation());
		Assert.Equal(goldBefore, gold.GetValue());

		// Pay records a paid order for the sku and its receipt is added to the server's confirmed
		// list. The second purchase then succeeds, but gold changes only when the pending item is
		// confirmed, adding the pack's 100.
		quaravel.ConfirmedReceipts.Add(Prime31.GooglePlayStore.Pay(sku));
		result = null;
		shop.Purchase(pack, item => result = "paid", item => result = "failed", null);
		Assert.True(Wait(() => result != null));
		Assert.Equal("paid", result);
		Assert.True(shop.ConfirmProductPurchase(shop.GetItemsPendingForConfirmation().Single(), null));
		Assert.Equal(goldBefore + 100, gold.GetValue());
		Assert.False(shop.AnyItemWaitForConfirmation);
	}

	[Fact]
	public void GiftSentReachesTheDeltaDNATrackerWithItsParameters()
	{
		var sent = new List<KeyValuePair<string, Dictionary<string, object>>>();
		// The callback collects each event name with its parameter dictionary, so the test can
		// read what the tracker was given.
		var tracker = new DeltaDNATracker((eventName, parameters) => sent.Add(new KeyValuePair<string, Dictionary<string, object>>(eventName, parameters)));
		MetricsBroker.RegisterTracker(tracker);
		try
		{
			MetricsBroker.GiftSent("Heart", 1, 7);
		}
		finally
		{
			// Unregistering in finally stops the static broker from sending later events to this
			// list, even if GiftSent throws.
			MetricsBroker.UnregisterTracker(tracker);
		}
		// Single proves exactly one event was produced; the arguments "Heart", 1 and 7 come back
		// as giftType, numGiftsSent and maxLevel.
		var gift = sent.Single();
		Assert.Equal("giftSent", gift.Key);
		Assert.Equal("Heart", gift.Value["giftType"]);
		Assert.Equal(1, gift.Value["numGiftsSent"]);
		Assert.Equal(7, gift.Value["maxLevel"]);
	}
}
