using System.Collections.Generic;
using System.Linq;
using CaldaDex.Popups;
using Facebook.Unity;
using Garravel;
using Garravel.Social;
using NotificationsControllerInternals;
using Parse;
using Quaravel;
using UnityEngine;
using Xunit;

public partial class FlowTests
{
	[Fact]
	public void TheConnectButtonOnTheAndroidPlayerEndsInTheSignInOfAClientThatIsNotInstalled()
	{
		// The device's sign-in: the Quaravel client is not installed, so no one is signed in and the failure is told.
		Connect("palring_connect_popup_fail");
		Assert.IsType<AndroidAuthorization>(app.quaravelConnect.AuthorizationService);
		Assert.False(app.quaravelConnect.IsClientInstalled);
		Assert.False(app.quaravelConnect.IsAuthorized);
	}

	[Fact]
	public void ConnectingWithFacebookGivesItsRewardAndShowsTheConnectedMenuAndAFriendAtTheirLevel()
	{
		// A friend who plays has reached level 7.
		var friend = Friend("1002", "Bob", "userLevel", 7);
		Assert.True(RunUntil(() => mainMenuActive));
		var userData = app.dataLibrary.userData;
		int gold = userData.gold.GetValue();
		// Facebook alone loads its friends (Quaravel is signed out): the game's social hub reads as loading.
		bool loadingAtBegin = false;
		app.socialService.onFriendListUpdateBegin += () => loadingAtBegin = app.socialService.isFriendListUpdating;
		ConnectAsAlice(new Dictionary<string, string> { { "1002", "Bob" } });
		Assert.True(loadingAtBegin);
		Assert.Equal(gold + app.dataLibrary.gameData.ExtraGoldForFacebookConnect, userData.gold.GetValue());
		Assert.Equal("1001", ParseUser.CurrentUser.Get<string>("authData.facebook.id"));
		Assert.NotSame(friend, ParseUser.CurrentUser);
		Assert.Equal("menu.facebook.connected".LocalizeNotForRendering(), MainMenu().labelConnectFacebook.text);
		Assert.True(MainMenu().buttonConnectFacebook.activeInHierarchy && MainMenu().buttonConnectFacebook_connected_content.activeSelf);
		// On the map, Bob's face (with the Facebook logo) stands at level 7.
		Click(MainMenu().buttonPlay.transform);
		GameMap.FacePile face = null;
		Assert.True(RunUntil(() => (face = Map.facepileContainers.GetComponentInChildren<GameMap.FacePile>()) != null));
		Assert.Equal(Map.GetPlayerPileWorldPosition(7), face.transform.position);
		Assert.True(face.facebookLogo.activeSelf);
		Assert.NotNull(face.avatarTexture.mainTexture);
	}

	[Fact]
	public void StartsAndLevelsAreCountedAndAWonLevelGoesToTheFacebookFriendsOnceThePlayerLogsIn()
	{
		// Level 1 won before any Facebook login.
		Play(1);
		Evt.Dispatch("flowEventGamePlayCompleted");
		Click(Showed<GameResultPopup>().closeButton);
		int score = app.dataLibrary.sessionData.currentCompletedLevelResult.score;
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner && !GameObject.Find("GameLoader")));

		// Started again, the player logs in to Facebook as Alice, Bob's friend.
		Host.DestroyAll();
		FacebookAccount.Grant("1001", "Alice", new Dictionary<string, string> { { "1002", "Bob" } });
		mainMenuActive = false;
		var game = FirstScene.Load();
		Assert.True(RunUntil(() => mainMenuActive));
		Assert.Equal(2, game.dataLibrary.GetTotalPlayedSessionsCount());
		Assert.Equal(1, game.dataLibrary.GetTotalPlayedLevels());
		Click(game.GetComponent<ApplicationFlow>().mainMenu.GetComponent<GameMap.MainMenu>().buttonConnectFacebook.transform);
		Click(Showed<FacebookConnectPopup>().connectButton);
		Assert.True(RunUntil(() => game.facebookService.isUserAuthorized));

		// What a friend's game reads of Alice (the scores of the Parse user with her Facebook id), once sent: her level
		// reached and her score of level 1.
		List<FacebookScore> alices = null;
		Assert.True(RunUntil(() => (alices = new ParseQuery<FacebookScore>().FindAsync().Result.Where(s => s.User.Get<string>("fbId") == "1001").ToList()).Count == 2));
		Assert.Equal(2, alices.Single(s => s.LeaderboardName == "userLevel").Value);
		Assert.Equal(score, alices.Single(s => s.LeaderboardName == "lvl1").Value);
	}

	[Fact]
	public void ALevelsInfoShowsTheFacebookFriendsScoresInOrder()
	{
		Friend("1003", "Carol", "lvl1", 3100);
		Friend("1002", "Bob", "lvl1", 4200);
		ConnectAsAlice(new Dictionary<string, string> { { "1002", "Bob" }, { "1003", "Carol" } });
		Assert.True(RunUntil(() => app.facebookService.isFriendListLoaded));
		var board = Info(1).leaderboard.facebookLeaderboard;
		GameResultLeaderboardUser[] rows = null;
		Assert.True(RunUntil(() => (rows = board.grid.GetComponentsInChildren<GameResultLeaderboardUser>()).Length == 2));
		Assert.Equal(new[] { "Bob 4200", "Carol 3100" }, rows.Select(row => row.userName.text + " " + row.score.text));
		Assert.False(board.emptyListNotification.activeSelf);
	}

	[Fact]
	public void AHeartToAFacebookFriendFromTheMessageCenterReachesTheirRequests()
	{
		Friend("1002", "Bob", "userLevel", 7);
		ConnectAsAlice(new Dictionary<string, string> { { "1002", "Bob" } });
		// Out of lives, the player opens the message center from the lives' offer, then its friends.
		app.dataLibrary.userData.lives.SetValue(0);
		app.dataLibrary.userData.SetFreeLivesRefillGived(true);
		Click(Info(1).playButton);
		Click(Showed<PurchaseLivesPopup>().messageCenterButton);
		Click(Showed<MessageCenterMessagesPopup>().openFriendListButton);
		var friends = Showed<MessageCenterFriendsPopup>();
		MessageCenterFriendItem bob = null;
		Assert.True(RunUntil(() => (bob = friends.GetComponentsInChildren<MessageCenterFriendItem>().FirstOrDefault(item => item.nameLabel.text == "Bob")) != null));
		Click(bob.giftButtons[0].button);
		// Bob's requests on the backend hold Alice's heart, once her controller has sent it.
		string alice = "__fb__1001".PadRight(32, '_'), receiver = "__fb__1002".PadRight(32, '_');
		Assert.True(RunUntil(() => Requests(receiver).Any(request => request.senderID == alice && request.giftID == 1)));
	}

	[Fact]
	public void ALevelWonAfterTheQuaravelSignInReachesTheServiceOnTheWayBackToTheMap()
	{
		var quaravel = server.Get<Server.QuaravelService>();
		quaravel.AddUser("alice", "secret", "Alice");
		quaravel.AddUser("bob", "secret", "Bob");
		try
		{
			// Alice, past level 1, signs in through the main menu, then wins level 2 by play.
			Reached(2);
			SignIn("alice");
			PlayMoves(2, OnIce, Showing<GameResultPopup>);
			int score = app.dataLibrary.sessionData.currentCompletedLevelResult.score;
			Click(Showed<GameResultPopup>().closeButton);
			// Back on the map, the service's boards hold her score of level 2 and her position: two levels completed.
			Assert.True(RunUntil(() => app.dataLibrary.userData.animatedUnlockedLevel.GetValue() == 3 && app.dataLibrary.userData.UnlockedLevelSynchronized));
			Assert.Equal(score, Board("level2").Single(e => e.User.Nickname == "Alice").Score);
			Assert.Equal(2, Board("PlayerPosition").Single(e => e.User.Nickname == "Alice").Score);
			app.quaravelConnect.Deauthorize();

			// Bob, on a device of his own and signed in, reads it in level 2's info.
			Host.DestroyAll();
			mainMenuActive = false;
			Install();
			Reached(3);
			SignIn("bob");
			var board = Info(2).leaderboard.quaravelLeaderboard;
			GameResultLeaderboardUser row = null;
			Assert.True(RunUntil(() => (row = board.grid.GetComponentsInChildren<GameResultLeaderboardUser>().FirstOrDefault()) != null));
			Assert.Equal("Alice " + score, row.userName.text + " " + row.score.text);
		}
		finally
		{
			app.quaravelConnect.Deauthorize();
		}
	}

	/// <summary>The player signs in to Quaravel with a password through the main menu's connect.</summary>
	void SignIn(string login)
	{
		var passwordSignIn = new PasswordAuthorization(HostConfiguration.ProductionHost, app.quaravelConnect.ClientId);
		passwordSignIn.SetCredentials(login, "secret");
		app.quaravelConnect.AuthorizationService = passwordSignIn;
		Connect("palring_connect_popup_success");
	}

	/// <summary>The main menu's Quaravel connect, its popup's connect, then the button of the popup that tells the end (of that key), back to the menu.</summary>
	void Connect(string told)
	{
		Assert.True(RunUntil(() => mainMenuActive));
		mainMenuActive = false;
		Click(MainMenu().buttonConnectQuaravel.transform);
		Click(Showed<QuaravelConnectPopup>().connectButton);
		GenericPopupWithOneButton popup = null;
		Assert.True(RunUntil(() => (popup = Showed<GenericPopupWithOneButton>()).titleLabel.text == (told + ".title").LocalizeNotForRendering()));
		Click(popup.button1);
		Assert.True(RunUntil(() => mainMenuActive));
	}

	/// <summary>A board of the service as the game reads it.</summary>
	List<LeaderboardEntry> Board(string id)
	{
		List<LeaderboardEntry> entries = null;
		app.quaravelHelpers.GetLeaderboardScores(id, LeaderboardViewType.Alltime, 0, 10, list => entries = list);
		Assert.True(RunUntil(() => entries != null));
		return entries;
	}

	/// <summary>The user's requests, as the game's backend answers them.</summary>
	List<NotificationData> Requests(string user)
	{
		var requests = new GetNotificationsListCommand(user, Server.BackendService.Token(user), app.backendController, app.dataLibrary);
		bool answered = false;
		requests.onCommandSuccess += c => answered = true;
		requests.Execute();
		Assert.True(RunUntil(() => answered));
		return requests.notoficationsList;
	}

	/// <summary>A friend who plays: their Parse user, as their own connect left it, with their score on a leaderboard.</summary>
	static ParseUser Friend(string id, string name, string leaderboard, int value)
	{
		var friend = ParseFacebookUtils.LogInAsync(id, "token", System.DateTime.UtcNow.AddDays(1)).Result;
		friend["fbId"] = id;
		friend["fbUserName"] = name;
		friend.SaveAsync().Wait();
		new FacebookScore { User = friend, LeaderboardName = leaderboard, Value = value }.SaveAsync().Wait();
		ParseUser.LogOut();
		return friend;
	}

	/// <summary>The player logs in to Facebook as Alice, with these friends, through the main menu's connect and its popup.</summary>
	void ConnectAsAlice(Dictionary<string, string> friends)
	{
		FacebookAccount.Grant("1001", "Alice", friends);
		Assert.True(RunUntil(() => mainMenuActive));
		Click(MainMenu().buttonConnectFacebook.transform);
		Click(Showed<FacebookConnectPopup>().connectButton);
		Assert.True(RunUntil(() => app.facebookService.isUserAuthorized));
	}
}
