using System;
using System.Collections.Generic;
using System.Linq;
using CaldaDex.Popups;
using UnityEngine;
using Xunit;

public partial class FlowTests
{
	[Fact]
	public void ALevelPlayedOutOfMovesAndLostShowsNoMissingText()
	{
		var missing = new List<string>();
		Application.LogCallback onLog = (message, stack, type) => {
			if (message.StartsWith("(Localisation) No value available", StringComparison.Ordinal)) missing.Add(message);
		};
		Application.logMessageReceived += onLog;
		try {
			// The main menu, the map, the level's info, the loader's hint, the board with its goal.
			Play(1);
			// Out of moves: the free refill the first time, then the offer of moves, given up.
			Evt.Dispatch("flowEventGamePlayOutOfMoves");
			Click(Showed<GenericPopupWithOneButton>().button1);
			Assert.True(RunUntil(() => app.popupManager.CurrentPopup == null));
			Evt.Dispatch("flowEventGamePlayOutOfMoves");
			Click(Showed<PurchaseMovesPopup>().closeButton);
			Assert.True(Showed<GameResultPopup>());
		} finally {
			Application.logMessageReceived -= onLog;
		}
		Assert.Empty(missing);
	}

	[Fact]
	public void TheBoostersALevelUnlocksAreEachAnnouncedOnceOnTheMap()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		var userData = app.dataLibrary.userData;
		userData.unlockedLevel.SetValue(5);
		var unlocked = app.dataLibrary.gameData.EnumerateBoosters().Where(b => b.requiredPassLevel > 0 && b.IsUnlocked(5)).Select(b => b.name).ToList();
		Assert.True(unlocked.Count > 1);
		Host.RunFrames(2);
		Click(MainMenu().buttonPlay.transform);
		// One popup a booster, one after the other, each with its icon; its continue announces it.
		var announced = new List<string>();
		foreach (var booster in unlocked) {
			var popup = Showed<PopupBoostUnlocked>();
			announced.Add(popup.boosterIcon.spriteName);
			Click(popup.continueButton);
			Assert.True(RunUntil(() => !popup));
		}
		Assert.Equal(unlocked.OrderBy(b => b), announced.OrderBy(b => b));
		Assert.All(unlocked, booster => Assert.True(userData.IsBoosterUnlocked(booster)));
		Host.RunFrames(60);
		Assert.Null(app.popupManager.CurrentPopup);
	}
}
