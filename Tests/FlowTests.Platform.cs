using System.Collections.Generic;
using Facebook.Unity;
using Garravel;
using Garravel.Social;
using Parse;
using Quaravel;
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
}
