using System;
using System.Collections.Generic;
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
}
