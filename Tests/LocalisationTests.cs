using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Quaravel.Localisation;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The localisation SDK as the game starts it (LocalisationManager.Instance), each test in a fresh data folder, with the
/// language server's host sent to the stand-in server.
/// </summary>
public class LocalisationTests : IDisposable
{
	readonly StandInServer server = new StandInServer();

	public LocalisationTests()
	{
		TestWorld.Init();
		// A new folder for each test keeps a culture or table saved by one test from being read by
		// the next.
		Host.dataPath = Path.Combine(TestWorld.DataPath, Guid.NewGuid().ToString("N"));
		server.Start(0);
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
	}

	public void Dispose()
	{
		Host.DestroyAll();
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
		server.Stop();
		Host.dataPath = TestWorld.DataPath;
	}

	static QuaravelCultureInfo Arabic
	{
		// First throws if no supported culture has the code ar.
		get { return LocalisationManager.Instance.AllSupportedCultures.First(c => c.LanguageCode == "ar"); }
	}

	[Fact]
	public void KeyGivesItsEnglishTextWithArguments()
	{
		Assert.Equal("Level 12", (string)"ask_for_gift.level".Localize(12));
		// The two arguments fill the text's two numbers in order, 4 and then 5.
		Assert.Equal("Complete level 4 to unlock level 5", LocalisationManager.Instance.GetTextValue("common.locked.require_higher_player_level", 4, 5).UnconvertedStringValue);
	}

	[Fact]
	public void MissingKeyAnswersWithTheErrorTextAndSafeLocalizeFallsBack()
	{
		Assert.Equal("ERROR! KEY NOT FOUND! Key:no.such.key", "no.such.key".LocalizeNotForRendering());
		// The missing key falls back to the English text of common.ok_button.
		Assert.Equal("OK", "no.such.key".SafeLocalize("common.ok_button"));
	}

	[Fact]
	public void ChangeCultureGivesTheSecondLanguageOnceAndIsKeptForTheNextStart()
	{
		int calls = 0;
		LocalisationManager.RegisterCultureChangedEvent(this, culture => calls++);
		Assert.True(LocalisationManager.Instance.ChangeCulture(Arabic));
		Assert.Equal(1, calls);
		Assert.Equal("موافق", "common.ok_button".LocalizeNotForRendering());
		// game_info.title still reads in English after the switch, so a key the Arabic table lacks
		// falls back to English.
		Assert.Equal("Game info", "game_info.title".LocalizeNotForRendering());

		// Host.DestroyAll stands in for the next start, and afterwards Instance still reports
		// Arabic.
		Host.DestroyAll();
		Assert.Equal("ar", LocalisationManager.Instance.CurrentlyLoadedCulture.LanguageCode);
	}

	[Fact]
	public void NewerVersionOnTheServerIsDownloadedSavedAndUsed()
	{
		// Publishes version 2 of the English table, with one key changed.
		server.Get<LanguageService>().Publish("Bubble", "en", 2, new Dictionary<string, string> { { "common.ok_button", "Okay" } }, false);
		var clock = Stopwatch.StartNew();
		// Runs a frame every 5 ms until the download has been applied, and fails after 10 s.
		while ("common.ok_button".LocalizeNotForRendering() != "Okay") {
			Assert.True(clock.Elapsed.TotalSeconds < 10, "the new text never came");
			Thread.Sleep(5);
			Host.RunFrame();
		}
		// Keys that are not in the published table still resolve after the update.
		Assert.Equal("Level 3", "ask_for_gift.level".LocalizeNotForRendering(3));

		Host.DestroyAll();
		// The downloaded text survives Host.DestroyAll, so it was saved and is used on the next
		// start.
		Assert.Equal("Okay", "common.ok_button".LocalizeNotForRendering());
	}

	[Fact]
	public void ArabicTextIsShownReorderedRightAlignedInTheArabicFont()
	{
		var go = new GameObject("Label");
		go.AddComponent<Text>().alignment = TextAnchor.MiddleLeft;
		var label = go.AddComponent<LocalisedText>();
		LocalisationManager.Instance.ChangeCulture(Arabic);
		label.Localise("ask_for_gift.level", 5);

		Assert.Equal("5 ىوتسملا", label.RenderedText);
		// Switching to Arabic changes the label's left alignment to the right one.
		Assert.Equal(TextAnchor.MiddleRight, label.GetComponent<Text>().alignment);
		Assert.Equal("Arabic", label.GetComponent<Text>().font.name);
	}

	[Fact]
	public void DynamicFontDrawsTheGlyphsOfItsKeyAgainInTheNewLanguage()
	{
		var title = new GameObject("Title").AddComponent<DynamicFont>();
		title.LocalisedKey = "common.ok_button";
		var glyphs = title.transform.Find("Scaler/FontRenderer").GetComponent<MeshFilter>();
		// There are four vertices for each glyph, so the two glyphs of the English text give 8.
		Assert.Equal(2 * 4, glyphs.sharedMesh.vertices.Length);

		LocalisationManager.Instance.ChangeCulture(Arabic);
		// The mesh is rebuilt when the culture changes, now for five glyphs.
		Assert.Equal(5 * 4, glyphs.sharedMesh.vertices.Length);
	}

	[Fact]
	public void AGenericPopupGivenNoMessageWakesWithEmptyLabels()
	{
		var exceptions = new List<string>();
		Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
		var go = new GameObject("generic_1_button");
		// The object is built inactive so the fields are set before the component wakes on
		// SetActive(true).
		go.SetActive(false);
		var popup = go.AddComponent<GenericPopupWithOneButton>();
		popup.messageLabel = new GameObject("message").AddComponent<UILabel>();
		popup.messageLabel.text = "left in the prefab";
		popup.messageDynamicLabel = new GameObject("message glyphs").AddComponent<DynamicFont>();
		// The log callback is attached only around the activation, to catch any exception thrown
		// while the popup wakes.
		Application.logMessageReceived += onLog;
		go.SetActive(true);
		Application.logMessageReceived -= onLog;
		Assert.Empty(exceptions);
		// The text left in the prefab is cleared because no message was given.
		Assert.Equal("", popup.messageLabel.text);
		Assert.Equal("", popup.messageDynamicLabel.TextToRender);
	}

	[Fact]
	public void BuiltInJsonLocalisationGoesIntoNGUILocalization()
	{
		LocalizationExtension.LoadJSONLocalization();
		Assert.Equal(new[] { "English", "Arabic" }, Localization.knownLanguages);
		// Each key holds one text for each known language, in the same order as knownLanguages.
		Assert.Equal(new[] { "OK", "موافق" }, Localization.mDictionary["common.ok_button"]);
	}
}
