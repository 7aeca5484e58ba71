/*
 * Shows an information popup with the build version and revision, the game data version, the
 * client version and a label for the configured backend host, and leaves through the back
 * transition when that popup closes. If the application manager, its data library, the game data
 * or the version source is missing, OnEnter performs back at once without showing anything.
 */
using UnityEngine;

namespace ApplicationFlowStates {
    public class StateGameInfo : State 
	{
		public Transition back;
		
		private Garravel.PopupFactory popupFactory;
		
		private GenericPopupWithOneButton popup;
		
		public StateGameInfo (StateMachine machine, string name, Garravel.PopupFactory popupFactory) : base(machine, name)
		{
			this.popupFactory = popupFactory;
		}

		protected override void OnEnter ()
		{
			base.OnEnter ();

            ApplicationManager applicationManager = ApplicationManager.instance;
            Garravel.VersionInfoSource versionInfoSource = Garravel.VersionInfo.GetDefaultVersionInfo();

            if(applicationManager == null || //Sanity check.
                applicationManager.dataLibrary == null ||
                applicationManager.dataLibrary.gameData == null ||
                versionInfoSource == null)
            {
                back.Perform();
                return;
            }

            string host = string.Empty;
            Quaravel.HostConfiguration hostConfiguration = applicationManager.quaravelConnect.BackendApiHost;
            // The backend host enum maps to a plain label for the message; any other value is
            // shown as unknown.
            if(hostConfiguration == Quaravel.HostConfiguration.DevelopmentHost) 
            {
                host = "development";
            }
            else if(hostConfiguration == Quaravel.HostConfiguration.TestHost)
            {
                host = "test";
            }
            else if(hostConfiguration == Quaravel.HostConfiguration.ProductionHost)
            {
                host = "production";
            }
            else
            {
                host = "unknown";
            }

			popup = (GenericPopupWithOneButton) popupFactory.Show("generic_1_button_without_hint", null);
            popup.SetTitleLocalizationKey("game_info.title");
            popup.SetMessageLocalizationKey("game_info.message", 
                versionInfoSource.version, 
                versionInfoSource.revision,
                applicationManager.dataLibrary.gameData.version.definition,
                ApplicationConstants.CLIENT_VERSION,
                "Quaravel live",
                host);
			popup.SetHintLocalizationKey(null);
			popup.SetButton1Enabled(true);
            popup.SetButton1LabelLocalizationKey("game_info.ok_button");
			popup.SetDecorationType (GenericPopupWithOneButton.DecorationType.Info);

			// Closing the popup performs back through OnPopupClosed.
			popup.onClosed += OnPopupClosed;
		}
		
		protected override void OnExit ()
		{
			// Closes the popup if the state is left while it is still open.
			if (popup) 
			{
				popup.Close ();
			}
			
			popup = null;

			base.OnExit ();
		}

		private void OnPopupClosed (Garravel.Popup popup)
		{
			back.Perform ();
		}
	}
}
