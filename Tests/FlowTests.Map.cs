using System.Linq;
using CaldaDex.Popups;
using Garravel;
using GameMap;
using NotificationsControllerInternals;
using UnityEngine;
using Xunit;

/// <summary>
/// The level map after a level, its spinner button, the popup after the last level and the message center.
/// </summary>
public partial class FlowTests
{
	[Fact]
	public void BackOnTheMapAfterALevelLostOrWonItsItemsOpenTheirLevels()
	{
		Play(1);
		// Lost: out of moves, the offer of moves refused.
		app.dataLibrary.userData.SetFreeMovesRefillGived(true);
		Evt.Dispatch("flowEventGamePlayOutOfMoves");
		Click(Showed<PurchaseMovesPopup>().closeButton);
		Click(Showed<GameResultPopup>().closeButton);
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner && !GameObject.Find("GameLoader")));
		// The level's item is still there: played again, and won.
		Click(Map.GetComponentsInChildren<MapItem>().First(item => item.levelNumber == 1));
		presentationEnded = false;
		Click(Showed<LevelInfoPopup>().playButton);
		Assert.True(RunUntil(() => presentationEnded));
		Evt.Dispatch("flowEventGamePlayCompleted");
		Click(Showed<GameResultPopup>().closeButton);
		// The map unlocks the next level: its item opens its info, which asks for all of its ice.
		Assert.True(RunUntil(() => app.dataLibrary.userData.animatedUnlockedLevel.GetValue() == 2));
		Click(Map.GetComponentsInChildren<MapItem>().First(item => item.levelNumber == 2));
		Assert.Equal("Break all the ice", Showed<LevelInfoPopup>().objectiveDescription.text);
		Assert.Equal(2, (int)app.dataLibrary.sessionData.selectedLevel);
	}

	[Fact]
	public void TheMapsSpinnerButtonTappedWhileLockedTellsWhenItUnlocks()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		Host.RunFrames(2);
		Click(MainMenu().buttonPlay.transform);
		var button = Map.hud.GetComponentInChildren<SpinnerButton>();
		Assert.True(button.lockedState.activeSelf);
		bool backOnTheMap = false;
		EvtDelegate onMap = () => backOnTheMap = true;
		Evt.Register("levelSelectorEnter", onMap);
		Click(button);
		var locked = Showed<GenericPopupWithOneButton>();
		Assert.StartsWith("SpinnerLocked", locked.name);
		Click(locked.button1);
		Evt.Unregister("levelSelectorEnter", onMap);
		Assert.True(backOnTheMap);
	}

	[Fact]
	public void TheSpinnersRewardAndItsBuffShowTheMultiplierOfTheData()
	{
		Reached(app.dataLibrary.gameData.SpinnerUnlockLevel + 1);
		Host.RunFrames(2);
		Click(MainMenu().buttonPlay.transform);
		Click(Map.hud.GetComponentInChildren<SpinnerButton>());
		// The data's odds give the diamond balloons, whose multiplier in the data is 2; the shop sale's slot, a percentage, shows none.
		var wheel = Showed<SpinnerPopup>();
		Assert.Contains("x2", wheel.slots.Where(s => s.slotContainer.activeSelf).Select(s => s.iconContainer.GetComponentInChildren<UILabel>()?.text));
		Assert.Null(wheel.slots.Single(s => s.slotContainer.name == "spinner_buff_shopSale").iconContainer.GetComponentInChildren<UILabel>());
		Click(wheel.spinButton);
		var claim = Showed<SpinnerClaimReward>();
		Assert.Equal("Diamond balloons x2 for a day!", claim.rewardDescription.text);
		Click(claim.claimButton);
		// Claimed, it is the active buff: its button by the spinner's tells it.
		Assert.True(RunUntil(() => app.popupManager.CurrentPopup == null));
		Click(Map.GetComponentInChildren<UIBuff>());
		Assert.Equal("Diamond balloons count x2.", Showed<PopupBuffActive>().description.text);
	}

	[Fact]
	public void TheGateOpenedWithGoldThroughItsPopupLeadsToTheNextWorldsFirstLevel()
	{
		// Levels 1 to 16 won: the gate to world 2 stands before level 17; the player holds its price in gold.
		var userData = Reached(17);
		userData.gold.SetValue((int)app.dataLibrary.gameData.Gates.GetRequirements(2).Value.hcAmount);
		bool onMap = false;
		EvtDelegate enter = () => onMap = true;
		Evt.Register("levelSelectorEnter", enter);
		Host.RunFrames(2);
		Click(MainMenu().buttonPlay.transform);
		Assert.True(RunUntil(() => onMap));
		onMap = false;
		Click(Map.gateControlPointsContainer.Find("002").GetComponentInChildren<GateItem>());
		Click(Showed<GatePopup>().hcButton);
		// The gate opens on the map; level 17, the first of world 2, opens its info.
		Assert.True(RunUntil(() => onMap));
		Evt.Unregister("levelSelectorEnter", enter);
		Assert.Equal(0, userData.gold.GetValue());
		Assert.True(Tap(17));
		Assert.Equal(17, (int)app.dataLibrary.sessionData.selectedLevel);
	}

	[Fact]
	public void TheLastLevelCompletedShowsNoMoreLevelsOnTheMapOnce()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		// The player has reached the last level; what the map announces on the way was announced.
		var userData = app.dataLibrary.userData;
		int last = app.dataLibrary.AvailableLevelsCount;
		userData.unlockedLevel.SetValue(last);
		userData.animatedUnlockedLevel.SetValue(last);
		userData.unlockedGate.SetValue(QuaravelConstants.GetWorldInfoForLevel(last).number);
		foreach (var booster in app.dataLibrary.gameData.EnumerateBoosters())
			userData.SetCustomData("booster_unlocked_" + booster.name, true);
		app.dataLibrary.SetSpinnerUnlockPopupSowed(true);
		userData.SetCustomData("purchaseTutorialWatched", true);
		Play(last);
		Evt.Dispatch("flowEventGamePlayCompleted");
		Click(Showed<GameResultPopup>().closeButton);
		Click(Showed<NoMoreLevelsPopup>().closeButton[0]);

		// Once: back on the map after another level, it doesn't show again.
		Assert.True(RunUntil(() => app.popupManager.CurrentPopup == null));
		presentationEnded = false;
		Play(1);
		Evt.Dispatch("flowEventGamePlayCompleted");
		Click(Showed<GameResultPopup>().closeButton);
		Assert.True(RunUntil(() => !app.dataLibrary.sessionData.boardRunner && !GameObject.Find("GameLoader")));
		Host.RunFrames(30);
		Assert.Null(app.popupManager.CurrentPopup);
	}

	[Fact]
	public void TheMessageCenterShowsTheInboxsGiftAndRefreshesWhileOpen()
	{
		// A player who signed in to Quaravel starts the game again, signed in.
		Assert.True(RunUntil(() => mainMenuActive));
		server.Get<Server.QuaravelService>().AddUser("alice", "secret", "Alice");
		var passwordSignIn = new Quaravel.PasswordAuthorization(Quaravel.HostConfiguration.ProductionHost, app.quaravelConnect.ClientId);
		passwordSignIn.SetCredentials("alice", "secret");
		app.quaravelConnect.AuthorizationService = passwordSignIn;
		bool signedIn = false;
		app.quaravelConnect.Authorize().Wait(result => signedIn = true);
		Assert.True(RunUntil(() => signedIn));
		Host.DestroyAll();
		var game = FirstScene.Load();
		try
		{
			Assert.True(RunUntil(() => game.quaravelHelpers.IsAuthorizationCompleted));
			// A friend's gift waits in the inbox; out of lives, the player opens the message center from the lives' offer.
			string player = game.notificationsController.UserID;
			SendGift("bob", player);
			game.dataLibrary.userData.lives.SetValue(0);
			game.dataLibrary.userData.SetFreeLivesRefillGived(true);
			bool onMap = false;
			EvtDelegate enter = () => onMap = true;
			Evt.Register("levelSelectorEnter", enter);
			Assert.True(RunUntil(() => { Click(game.GetComponent<ApplicationFlow>().mainMenu.GetComponent<MainMenu>().buttonPlay.transform); return onMap; }));
			Evt.Unregister("levelSelectorEnter", enter);
			Click(game.GetComponent<ApplicationFlow>().mapManager.GetComponentsInChildren<MapItem>().First(item => item.levelNumber == 1));
			Click(Showed<LevelInfoPopup>().playButton);
			Click(Showed<PurchaseLivesPopup>().messageCenterButton);
			var list = Showed<MessageCenterMessagesPopup>().messagesScrollList;
			Assert.True(RunUntil(() => list.GetComponentsInChildren<MessageCenterMessageItem>().Length == 1));

			// Another friend's gift comes in while it is open: the next refresh, a minute on, shows it.
			SendGift("carol", player);
			Host.RunFor(61);
			Assert.True(RunUntil(() => list.GetComponentsInChildren<MessageCenterMessageItem>().Length == 2));

			// More gifts than the list has rows for: one that comes in past its rows still stretches the scroll bounds to
			// every message (a 100 high row each).
			foreach (var sender in new[] { "dave", "erin", "frank", "grace", "heidi", "ivan" })
				SendGift(sender, player);
			Host.RunFor(61);
			SendGift("judy", player);
			Host.RunFor(61);
			Assert.True(RunUntil(() => list.transform.Find("filler").GetComponent<UIWidget>().height == 9 * 100));
		}
		finally
		{
			// Signed out, as the tests that follow expect.
			game.quaravelConnect.Deauthorize();
		}
	}

	/// <summary>A heart from sender to receiver, through the game's backend.</summary>
	void SendGift(string sender, string receiver)
	{
		bool sent = false;
		var send = new SendNotificationCommand(sender, receiver, 1, Server.BackendService.Token(sender), ApplicationManager.instance.backendController, ApplicationManager.instance.dataLibrary);
		send.onCommandSuccess += c => sent = true;
		send.Execute();
		Assert.True(RunUntil(() => sent));
	}
}
