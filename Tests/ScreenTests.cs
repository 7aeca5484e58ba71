/*
 * Builds generic popups, cheat objects and the options view by hand on a bare NGUI popup
 * hierarchy, and taps them by sending OnClick. Each component is added to an inactive object and
 * its fields are wired before SetActive(true), so it wakes with everything set. The tests check
 * when taps are taken, which callbacks run and in what order, and what is removed or saved.
 */
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Xunit;

public class ScreenTests
{
	readonly PopupManager manager;

	public ScreenTests()
	{
		TestWorld.Init();
		// Clears objects left over from earlier tests before the hierarchy is rebuilt.
		Host.DestroyAll();
		var root = new GameObject("UI Root");
		var layer = new GameObject("GamePopupsContainer");
		layer.transform.SetParent(root.transform);
		layer.AddComponent<UIPanel>();
		var shadow = new GameObject("GamePopupsShadow", typeof(UISprite));
		shadow.transform.SetParent(root.transform);
		manager = new GameObject("PopupManager").AddComponent<PopupManager>();
		manager.popupsLayer = layer;
		manager.popupShadow = shadow;
		manager.Initialize();
		ApplicationUtils.Initialize();
	}

	/// <summary>
	/// Makes a named child object under parent that carries one component of type T.
	/// </summary>
	static T Child<T>(GameObject parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform);
		return go.AddComponent<T>();
	}

	/// <summary>
	/// Sends OnClick the way an NGUI tap does, with no input or hit test involved.
	/// </summary>
	static void Click(Component control) { control.gameObject.SendMessage("OnClick"); }

	GenericPopupWithTextInput MakeTextInputPopup()
	{
		var go = new GameObject("text input popup");
		// Kept inactive while the fields are wired, so the popup wakes with them set.
		go.SetActive(false);
		var popup = go.AddComponent<GenericPopupWithTextInput>();
		popup.textInput = Child<UIInput>(go, "input");
		popup.titleLabel = Child<UILabel>(go, "title");
		popup.descriptionLabel = Child<UILabel>(go, "description");
		popup.button1Label = Child<UILabel>(go, "button1 label");
		popup.button1 = Child<UIButton>(go, "button1");
		popup.closeButton = Child<UIButton>(go, "close");
		go.SetActive(true);
		return popup;
	}

	[Fact]
	public void TextInputPopupButtonRunsItsCallbackOnceShownAndCloses()
	{
		var popup = MakeTextInputPopup();
		var log = new List<string>();
		popup.onButton1Click += p => log.Add("button1 " + ((GenericPopupWithTextInput)p).textInput.value);
		popup.onCloseClick += p => log.Add("close");
		popup.onAnyButtonClick += p => log.Add("any");
		popup.Show(manager);
		Click(popup.button1);
		// A tap before the popup is Showed runs no callback.
		Assert.Empty(log);

		Assert.True(Host.RunUntil(() => popup.popupState == PopupState.Showed, 5f));
		popup.textInput.value = "Anna";
		Click(popup.button1);
		// The button's own callback runs first and sees the typed value, then onAnyButtonClick
		// runs. The popup then closes and is destroyed.
		Assert.Equal(new[] { "button1 Anna", "any" }, log);
		Assert.True(Host.RunUntil(() => popup == null, 5f));
	}

	[Fact]
	public void TwoButtonPopupTakesOnlyTheFirstTapAndCloses()
	{
		var go = new GameObject("two buttons popup");
		go.SetActive(false);
		var popup = go.AddComponent<GenericPopupWithTwoButtons>();
		popup.button1 = Child<UIButton>(go, "button1");
		popup.button2 = Child<UIButton>(go, "button2");
		go.SetActive(true);
		var log = new List<string>();
		popup.onButton1Click += p => log.Add("button1");
		popup.onButton2Click += p => log.Add("button2");
		popup.onAnyButtonClick += p => log.Add("any");
		popup.Show(manager);
		Assert.True(Host.RunUntil(() => popup.popupState == PopupState.Showed, 5f));

		Click(popup.button2);
		Click(popup.button1);
		// The first tap closes the popup, so the second tap runs nothing.
		Assert.Equal(new[] { "button2", "any" }, log);
		Assert.True(Host.RunUntil(() => popup == null, 5f));
	}

	[Fact]
	public void CheatsAndDevelopmentObjectsRemoveThemselvesAsInARelease()
	{
		var cheats = new GameObject("Cheats");
		cheats.SetActive(false);
		cheats.AddComponent<CheatsGameObject>().elementsToActivate = new[] { new GameObject("cheat menu") };
		cheats.SetActive(true);
		var development = new GameObject("Development", typeof(DevelopmentGameObject));
		var goldButton = new GameObject("gold cheat", typeof(CheatGoldAdd));
		// Adding CheatGoldAdd alone also brings a UIButton.
		Assert.NotNull(goldButton.GetComponent<UIButton>());

		Host.RunFrame();
		// One frame is enough for all three objects to be destroyed.
		Assert.True(cheats == null && development == null && goldButton == null);
	}

	[Fact]
	public void OptionsSoundToggleSavesTheSettingOnlyWhileThePanelIsOpen()
	{
		var sound = SoundManager.instance;
		sound.SoundMute = false;
		var go = new GameObject("options");
		go.SetActive(false);
		var view = go.AddComponent<OptionsView>();
		view.optionsButton = Child<UIButton>(go, "options button");
		view.outsideOptionsButton = Child<UIButton>(go, "outside");
		view.musicToggle = Child<UIToggle>(go, "music");
		view.soundToggle = Child<UIToggle>(go, "sound");
		view.rotateToggle = Child<UIToggle>(go, "rotate");
		view.optionsPanel = Child<UIWidget>(go, "panel").gameObject;
		view.touchOutsideOptionsDetector = Child<UIWidget>(go, "outside detector").gameObject;
		go.SetActive(true);
		Host.RunFrame();
		// With the sound on, the toggle starts out checked.
		Assert.True(view.soundToggle.value);

		Click(view.soundToggle);
		// A tap while the panel is closed leaves the sound setting as it was.
		Assert.False(sound.SoundMute);
		Click(view.optionsButton);
		Click(view.soundToggle);
		Click(view.soundToggle);
		Assert.True(sound.SoundMute);
		// The setting is saved to PlayerPrefs under SoundMute, as 1.
		Assert.Equal(1, PlayerPrefs.GetInt("SoundMute"));
	}
}
