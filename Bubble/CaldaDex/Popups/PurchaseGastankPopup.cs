/*
 * Offers to refill the gas tank with gold, priced in proportion to the missing capacity. A
 * purchase deducts Cost, zeroes gasTankTmp, fills gasTank to capacity and raises onPurchased; too
 * little gold raises onNotEnoughHardCurrency, and close or escape raise onCanceled, leaving
 * closing to the subscriber. Labels are refreshed on each enable, and the gold counter is shown
 * and hidden through events while the popup is up.
 */
using UnityEngine;
using System.Collections.Generic;

using Garravel;

namespace CaldaDex.Popups
{
	public class PurchaseGastankPopup : Match3Popup
	{
		#region Attributes

		[NotEmptyReference]
		public UIButton purchaseButton;
		
		[NotEmptyReference]
		public UIButton closeButton;
		
		[NotEmptyReference]
		public UILabel descriptionLabel;
		
		[NotEmptyReference]
		public UILabel purchaseButtonLabel;

		[NotEmptyReference]
		public UISprite objectiveSprite;
		
		[NotEmptyReference]
		public TextAsset objectiveIconNames;

		#endregion
		
		
		#region Properties
		
		public event PopupAction onNotEnoughHardCurrency;
		public event PopupAction onPurchased;
		public event PopupAction onCanceled;

		#endregion
		

		#region Popup Delegate Methods
		
		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();
			
			//call gold counter
			Evt.Dispatch("showGoldCounter");
		}
		
		public override void OnHiden()
		{
			//hide gold counter
			Evt.Dispatch("hideGoldCounter");
			
			base.OnHiden();
		}
		
		#endregion

		#region View events 
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if(this.purchaseButton)
			{
				EventDelegate.Add( this.purchaseButton.onClick, OnPurchaseClick );
			}
			
			if( this.closeButton )
			{
				EventDelegate.Add( this.closeButton.onClick, OnCloseClick );
			}
			
			this.UpdateTranslations();
		}
		
		protected override void OnDisable()
		{
			if( this.purchaseButton )
			{
				EventDelegate.Remove( this.purchaseButton .onClick, OnPurchaseClick );
			}
			
			if ( this.closeButton )
			{
				EventDelegate.Remove( this.closeButton.onClick, OnCloseClick );
			}
			
			base.OnDisable();
		}
		
		protected override void OnEscapeButton()
		{
			this.OnCloseClick();
		}
		
		#endregion

		#region Controlling events
		
		private void OnPurchaseClick()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			// Cost is computed again on the next line from the same state, so the checked and
			// deducted amounts are equal.
			if( userData.gold.GetValue() >= this.Cost() )
			{
				userData.gold.SetValue( userData.gold.GetValue()-this.Cost() );
				// gasTankTmp is cleared along with the refill because Cost counts it as part of
				// what the tank already holds.
				userData.gasTankTmp.SetValue( 0 );
				userData.gasTank.SetValue( gameData.GasTankCapacity );
				if(null!=this.onPurchased)
				{
					this.onPurchased( this );
				}
			}
			else
			{
				if(null!=this.onNotEnoughHardCurrency)
				{
					this.onNotEnoughHardCurrency( this );
				}
			}
		}
		
		private void OnCloseClick()
		{
			if(null!=this.onCanceled)
			{
				this.onCanceled( this );
			}
		}
		
		#endregion

		#region Internal methods
		
		private int Cost()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			// Example: capacity 10, gasTank 4, gasTankTmp 1 give count 5; with GasTankCost 7 the
			// cost is 7*5/10 = 3.5, rounded up to 4. A full tank costs 0.
			float count = gameData.GasTankCapacity-userData.gasTank.GetValue()-userData.gasTankTmp.GetValue();
			float total = (float)gameData.GasTankCapacity;
			float cost = (float)gameData.GasTankCost*count/total;
			return Mathf.CeilToInt(cost);
		}
		
		private void UpdateTranslations()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			UserData userData = dataLibrary.userData;
			GameData gameData = dataLibrary.gameData;
			
			// The description shows the missing units, computed with the same formula Cost uses
			// for count.
			UILabelExtensions.SetLocalizationKey( descriptionLabel, "no_gastank_popup.description" , gameData.GasTankCapacity-userData.gasTank.GetValue()-userData.gasTankTmp.GetValue() );
			UILabelExtensions.SetLocalizationKey( purchaseButtonLabel, "no_gastank_popup.buy_button" , this.Cost() );
		}
		
		#endregion
	}
}
