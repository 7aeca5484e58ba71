using System.Collections.Generic;
using System.Linq;
using CaldaDex.Popups;
using Facebook.Unity;
using Garravel;
using Garravel.Social;
using Parse;
using Quaravel;
using UnityEngine;
using Xunit;

public partial class FlowTests
{
	[Fact]
	public void TheConnectButtonOnTheAndroidPlayerEndsInTheSignInOfAClientThatIsNotInstalled()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		mainMenuActive = false;
		Click(MainMenu().buttonConnectQuaravel.transform);
		Click(Showed<QuaravelConnectPopup>().connectButton);
		// The device's sign-in: the Quaravel client is not installed, so no one is signed in and the failure is told.
		GenericPopupWithOneButton failed = null;
		Assert.True(RunUntil(() => (failed = Showed<GenericPopupWithOneButton>()).titleLabel.text == "palring_connect_popup_fail.title".LocalizeNotForRendering()));
		Assert.IsType<AndroidAuthorization>(app.quaravelConnect.AuthorizationService);
		Assert.False(app.quaravelConnect.IsClientInstalled);
		Assert.False(app.quaravelConnect.IsAuthorized);
		Click(failed.button1);
		Assert.True(RunUntil(() => mainMenuActive));
	}

	[Fact]
	public void ConnectingWithFacebookGivesItsRewardAndShowsTheConnectedMenuAndAFriendAtTheirLevel()
	{
		// A friend who plays: their Parse user, as their own connect left it, has reached level 7.
		var friend = ParseFacebookUtils.LogInAsync("1002", "token", System.DateTime.UtcNow.AddDays(1)).Result;
		friend["fbId"] = "1002";
		friend["fbUserName"] = "Bob";
		friend.SaveAsync().Wait();
		var level = new FacebookScore { User = friend, LeaderboardName = "userLevel", Value = 7 };
		level.SaveAsync().Wait();
		ParseUser.LogOut();
		// The player logs in to Facebook as Alice, Bob's friend.
		FacebookAccount.Grant("1001", "Alice", new Dictionary<string, string> { { "1002", "Bob" } });

		Assert.True(RunUntil(() => mainMenuActive));
		var userData = app.dataLibrary.userData;
		int gold = userData.gold.GetValue();
		Click(MainMenu().buttonConnectFacebook.transform);
		Click(Showed<FacebookConnectPopup>().connectButton);
		Assert.True(RunUntil(() => app.facebookService.isUserAuthorized));
		Assert.Equal(gold + app.dataLibrary.gameData.ExtraGoldForFacebookConnect, userData.gold.GetValue());
		Assert.Equal("1001", ParseUser.CurrentUser.Get<string>("authData.facebook.id"));
		Assert.NotSame(friend, ParseUser.CurrentUser);
		Assert.Equal("menu.facebook.connected".LocalizeNotForRendering(), MainMenu().labelConnectFacebook.text);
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
}
