using UnityEngine;
using Xunit;

/// <summary>The screens that rest on ApplicationManager (out of the build until it is in: Tests.csproj).</summary>
public partial class ScreenTests
{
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
		Assert.True(view.soundToggle.value);

		Click(view.soundToggle);
		Assert.False(sound.SoundMute);
		Click(view.optionsButton);
		Click(view.soundToggle);
		Click(view.soundToggle);
		Assert.True(sound.SoundMute);
		Assert.Equal(1, PlayerPrefs.GetInt("SoundMute"));
	}
}
