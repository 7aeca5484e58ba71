using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Garravel;
using Server;
using UnityEngine;
using Xunit;

/// <summary>
/// The application flow as the start joins it: the first scene (Player) against the stand-in server, started in-process.
/// </summary>
public class FlowTests : IDisposable
{
	readonly StandInServer server = new StandInServer();
	readonly ApplicationManager app;
	bool mainMenuActive;

	public FlowTests()
	{
		TestWorld.Init();
		Host.DestroyAll();
		PlayerPrefs.DeleteAll();
		server.Start(0);
		FirstScene.Serve(server);
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
		Evt.Register("flowMainMenuActive", OnMainMenuActive);
		Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) Console.Error.WriteLine(stack); };
		app = FirstScene.Load();
	}

	public void Dispose()
	{
		Evt.Unregister("flowMainMenuActive", OnMainMenuActive);
		Host.DestroyAll();
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
		server.Stop();
	}

	void OnMainMenuActive() { mainMenuActive = true; }

	/// <summary>Runs frames at the player's pace (the server answers in real time) until the condition holds.</summary>
	static bool RunUntil(Func<bool> condition, float seconds = 10)
	{
		var clock = Stopwatch.StartNew();
		while (!condition()) {
			if (clock.Elapsed.TotalSeconds > seconds) return false;
			Host.RunFrame();
			Thread.Sleep(5);
		}
		return true;
	}

	static T Showed<T>(PopupManager manager) where T : Popup
	{
		T popup = null;
		RunUntil(() => (popup = manager.CurrentPopup as T) != null && popup.popupState == PopupState.Showed);
		return popup;
	}

	[Fact]
	public void Explore()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		Host.RunFrames(2);
		Evt.Dispatch("flowEventMainMenuPlayClick");
		Host.RunFrames(3);
		app.dataLibrary.SetSelectedLevel(1);
		Evt.Dispatch("flowEventLevelOnMapSelected");
		var info = Showed<CaldaDex.Popups.LevelInfoPopup>(app.popupManager);
		Assert.NotNull(info);
		info.playButton.gameObject.SendMessage("OnClick");
		Assert.True(RunUntil(() => app.dataLibrary.sessionData.boardRunner != null));
		Host.RunFrames(100);
	}
}
