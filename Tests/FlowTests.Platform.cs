using Garravel;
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
}
