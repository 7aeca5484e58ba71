/*
 * Each test waits for mainMenuActive, then taps controls with Click and checks the popup that
 * Showed finds or the state that changed. mainMenuActive is shared by all the tests, so a test
 * that needs to see the menu come back has to clear the flag itself first.
 */
using System.Linq;
using CaldaDex.Popups;
using Garravel;
using UnityEngine;
using Xunit;

/// <summary>The first scene's screens as a player taps them.</summary>
public partial class FlowTests
{
	[Fact]
	public void TheMainMenusQuaravelConnectAsksFirstAndItsCloseGoesBackToTheMenu()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		// Cleared before the tap so the last RunUntil waits for the menu to become active again
		// after the popup closes, and not for the value that was already set.
		mainMenuActive = false;
		Click(MainMenu().buttonConnectQuaravel.transform);
		Click(Showed<QuaravelConnectPopup>().closeButton);
		Assert.True(RunUntil(() => mainMenuActive));
	}

	[Fact]
	public void TheMainMenusFacebookConnectAsksFirst()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		Click(MainMenu().buttonConnectFacebook.transform);
		Assert.True(Showed<FacebookConnectPopup>());
	}

	[Fact]
	public void TheOptionsSoundToggleMutesTheSoundAndTheirInformationButtonShowsTheInformation()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		var options = Object.FindObjectOfType<OptionsView>();
		Click(options.optionsButton);
		Click(options.soundToggle);
		Assert.True(SoundManager.instance.SoundMute);
		Click(options.infoButton);
		Assert.True(Showed<PopupInformation>());
	}

	[Fact]
	public void AShopTabTappedShowsItsItems()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		app.popupFactory.Show("Shop");
		var shop = Showed<ShopPopup>();
		// The gold pack stands in the hard currency tab, the first one shown.
		Assert.Contains(shop.tabs[0].items, item => item.shopItem.data.packId == "gold_small");
		Click(shop.tabs[3].activator);
		// After the tap only the fourth tab's container is active, and the first one, shown on
		// opening, is switched off.
		Assert.Equal(new[] { false, false, false, true }, shop.tabs.Select(tab => tab.tabContainer.activeSelf));
	}

	[Fact]
	public void TheBuffButtonTappedDescribesTheActiveBuff()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		// Starts the sale buff, so the UIBuff on the menu has an active buff to describe when it
		// is tapped.
		app.buffShopSale.Apply(3600);
		Click(Object.FindObjectOfType<UIBuff>());
		Assert.True(Showed<PopupBuffActive>());
	}

	[Fact]
	public void ALanguageButtonTappedSwitchesTheLanguageOfWhatIsOnScreen()
	{
		Assert.True(RunUntil(() => mainMenuActive));
		var options = Object.FindObjectOfType<OptionsView>();
		Click(options.optionsButton);
		Click(options.optionsPanel.transform.Find("languageButton"));
		Click(Showed<LanguageSelectPopup>().buttonsContainer.Find("ar"));
		var localisation = Quaravel.Localisation.LocalisationManager.Instance;
		// Waits until the Arabic culture has loaded and the language popup has closed before the
		// label is read.
		Assert.True(RunUntil(() => localisation.CurrentlyLoadedCulture.LanguageCode == "ar" && app.popupManager.CurrentPopup == null));
		// The main menu's play, set by its key in English, reads its Arabic text.
		Assert.Equal(localisation.ConvertForRendering("العب"), MainMenu().labelPlay.text);
	}
}
