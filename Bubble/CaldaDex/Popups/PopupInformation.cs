/*
 * Shows an information popup with a version label, three buttons that open fixed web pages in the
 * system browser through Application.OpenURL, and a close button. Click handlers are attached in
 * OnEnable and detached in OnDisable, so each enable of the object is matched by a removal when it
 * is disabled.
 */
using UnityEngine;

using Garravel;

namespace CaldaDex.Popups
{
	public class PopupInformation : Match3Popup
	{
		/// -------- Attributes ------
		
		[NotEmptyReference]
		public UIButton termsButton;
		
		[NotEmptyReference]
		public UIButton privacyButton;
		
		[NotEmptyReference]
		public UIButton faqButton;

        [NotEmptyReference]
        public UIButton closeButton;
		
		[NotEmptyReference]
		public UILabel gameVersion;
		
		/// -------- View events ------
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if( gameVersion )
			{
				string tmpVersion = string.Empty;
				
				var versionInfo = VersionInfo.GetDefaultVersionInfo();
				if( versionInfo != null )
				{
					tmpVersion = versionInfo.version + "." + ApplicationConstants.CLIENT_VERSION;
				}
				
				// Each link of the manager, data library, game data and version chain is
				// null-checked, so the label still gets whatever partial text was built when that
				// data is not loaded.
				var manager = ApplicationManager.instance;
				if( manager != null )
				{
					var dataLib = manager.dataLibrary;
					if( dataLib != null )
					{
						var gameData = dataLib.gameData;
						if( gameData != null )
						{
							var gameDataVersion = gameData.version;
							if( gameDataVersion != null )
							{
								tmpVersion += "." + gameDataVersion.definition;
							}
						}
					}
					
				}
				
				gameVersion.text = tmpVersion;			
			}
			
			if( termsButton )
			{
				EventDelegate.Add( termsButton.onClick, OnTermsClick ); 
			}
			
			if( privacyButton )
			{
				EventDelegate.Add( privacyButton.onClick, OnPrivacyClick ); 
			}
			
			if( faqButton )
			{
				EventDelegate.Add( faqButton.onClick, OnFAQClick ); 
			}
            
            if( closeButton )
            {
                EventDelegate.Add( closeButton.onClick, OnCloseClick ); 
            }

		}
		
		/// <summary>
		/// Handlers are removed before base.OnDisable runs, the reverse of the order used in
		/// OnEnable.
		/// </summary>
		protected override void OnDisable()
		{
			if( termsButton )
			{
				EventDelegate.Remove( termsButton.onClick, OnTermsClick ); 
			}
			
			if( privacyButton )
			{
				EventDelegate.Remove( privacyButton.onClick, OnPrivacyClick ); 
			}
			
			if( faqButton )
			{
				EventDelegate.Remove( faqButton.onClick, OnFAQClick ); 
			}
            
            if( closeButton )
            {
                EventDelegate.Remove( closeButton.onClick, OnCloseClick ); 
            }
			
			base.OnDisable();
		}
		
		/// -------- Controlling events ------
	
		private void OnTermsClick()
		{
			Application.OpenURL( "http://www.bubblegame.example/en/gb/terms-and-conditions" );
		}
		
		private void OnPrivacyClick()
		{
			Application.OpenURL( "http://www.bubblegame.example/en/gb/privacy-policy" );
		}
		
		private void OnFAQClick()
		{
			Application.OpenURL( "https://support.bubblegame.example/hc/sections/201007985-Balloony-Land" );
		}
        
        private void OnCloseClick()
        {
            this.Close();
        }
		
	}
}
