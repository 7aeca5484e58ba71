/*
 * Lets the player pay gold to restock gift sending on two notification controllers at once.
 * OnQueued caches the services from ApplicationManager and subscribes to both controllers'
 * restock-completed events; OnClosed unsubscribes and clears them, so the click handlers and
 * GetRestockStats need OnQueued to have run first. On purchase, GetRestockStats decides which
 * controllers need a restock and the total price. If gold suffices, a processing popup is shown
 * and each needed restock is started, with per-controller in-progress and success flags merged
 * once both callbacks have come in. Without enough gold, the shop opens on its hard currency tab.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using Garravel;
using Garravel.Social;

using CaldaDex;

namespace CaldaDex.Popups
{
	public class PopupPurchaseRestock : Match3Popup
	{
		[NotEmptyReference]
		public UIButton closeButton;
		
		[NotEmptyReference]
		public UIButton purchaseButton;
		
		[NotEmptyReference]
		public UILabel purchaseButtonLabel;
		
		private NotificationsController quaravelNotificationsController = null;
		private NotificationsController facebookNotificationsController = null;
		private DataLibrary dataLibrary = null;
		private PopupFactory popupFactory = null;
		private ISocialService quaravelSocialService = null;
		private ISocialService facebookSocialService = null;
		
		/// <summary>
		/// Copy of the gifts-to-send list taken in OnQueued and passed to the restock check for
		/// both controllers.
		/// </summary>
		private List<GiftData> availableGiftsToSend = null;
		
		/// <summary>
		/// Kept so OnRestockCompleted can close the processing popup once the outcome is known.
		/// </summary>
		private Popup processingPopup = null;
		
		/// <summary>
		/// InProgress is set when a restock is started and cleared by its callback; Success is set
		/// by that callback, or preset to true when the controller needed no restock.
		/// </summary>
		private bool quaravelRestockInProgress = false;
		private bool quaravelRestockSuccess = false;
		private bool facebookRestockInProgress = false;
		private bool facebookRestockSuccess = false;
		
		/// <summary>
		/// True once neither controller is waiting, e.g. when only the Facebook restock was
		/// started, its callback alone makes this true.
		/// </summary>
		private bool allCompleted
		{
			get
			{
				return !( quaravelRestockInProgress || facebookRestockInProgress );
			}
		}
		
		private bool allSuccesss
		{
			get
			{
				return quaravelRestockSuccess && facebookRestockSuccess;
			}
		}
		
		/// -------- Match3Popup Delegate ------		
		
		public override void OnQueued()
		{
			base.OnQueued();
						
			var manager = ApplicationManager.instance;
			quaravelNotificationsController = manager.notificationsController;
			facebookNotificationsController = manager.notificationsControllerForFacebook;
			dataLibrary = manager.dataLibrary;
			popupFactory = manager.popupFactory;
			quaravelSocialService = manager.quaravelHelpers as ISocialService;
			facebookSocialService = manager.facebookService;
			
			// These subscriptions are removed again in OnClosed.
			quaravelNotificationsController.onRestockCompleted += OnQuaravelRestockCompleted;
			facebookNotificationsController.onRestockCompleted += OnFacebookRestockCompleted;
			
			availableGiftsToSend = new List<GiftData>( manager.dataLibrary.gameData.GetGiftsToSend() );
		}
		
		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();
			
			// Refreshes the price label, which depends on the services cached in OnQueued.
			UpdateTranslations();
		}
		
		protected override void OnClosed()
		{
			if( quaravelNotificationsController )
			{
				quaravelNotificationsController.onRestockCompleted -= OnQuaravelRestockCompleted;
			}
			
			if( facebookNotificationsController )
			{
				facebookNotificationsController.onRestockCompleted -= OnFacebookRestockCompleted;
			}
			
			quaravelNotificationsController = null;
			facebookNotificationsController = null;
			dataLibrary = null;
			popupFactory = null;
			quaravelSocialService = null;
			facebookSocialService = null;
			
			base.OnClosed();
		}
		
		/// -------- View events ------
		
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if( this.closeButton )
			{
				EventDelegate.Add( this.closeButton.onClick, OnCloseClick );
			}
			
			if( this.purchaseButton )
			{
				EventDelegate.Add( this.purchaseButton.onClick, OnPurchaseClick );
			}
			
			this.UpdateTranslations();
		}
		
		protected override void OnDisable()
		{
			if( this.closeButton )
			{
				EventDelegate.Remove( this.closeButton.onClick, OnCloseClick );
			}
			
			if( this.purchaseButton )
			{
				EventDelegate.Remove( this.purchaseButton.onClick, OnPurchaseClick );
			}
			
			base.OnDisable();
		}
		
		/// -------- Controlling events ------
		
		protected override void OnEscapeButton()
		{
			// Escape goes through OnCloseClick so the ignoreInput check also applies to it.
			this.OnCloseClick();
		}
		
		private void OnCloseClick()
		{
			if( this.ignoreInput )
				return;
		
			this.Close();
		}
		
		private void OnPurchaseClick()
		{
			if( this.ignoreInput )
				return;
				
			bool palRequireRestock, fkRequireRestock;
			int totalRestockCost;
			this.GetRestockStats( out palRequireRestock, out fkRequireRestock, out totalRestockCost );
			
			// Nothing needs restocking, so the popup closes without starting anything or logging
			// metrics.
			if( !palRequireRestock && !fkRequireRestock )
			{
				this.Close();
				return;
			}
		
			UserData userData = dataLibrary.userData;
			Scalar gold = userData.gold;
			
			if( gold.CanSubstract( totalRestockCost ) )
			{
				GenericPopupWithOneButton pp = popupFactory.Show( "generic_1_button_without_hint" , this ) as GenericPopupWithOneButton; // Use the generic popup to avoid title and X button.
				processingPopup = pp;
				
				// The processing popup has its button and close disabled, so the player can only
				// wait for the restock callbacks.
				pp.SetTitleLocalizationKey("restock_gifts_processing.title");
				pp.SetMessageLocalizationKey( "restock_gifts_processing.description" );
				pp.SetButton1Enabled( false );
				pp.SetCloseButtonEnable( false );
				pp.SetDecorationType( GenericPopupWithOneButton.DecorationType.None );
				pp.SetHint( null );
							
				// A controller that needs no restock is marked successful up front, so allSuccesss
				// depends only on the restocks actually started.
				if( palRequireRestock )
				{
					quaravelRestockInProgress = true;
					quaravelNotificationsController.Restock();
				}
				else
				{
					quaravelRestockSuccess = true;
				}
				
				if( fkRequireRestock )
				{
					facebookRestockInProgress = true;	
					facebookNotificationsController.Restock();
				}
				else
				{
					facebookRestockSuccess = true;
				}
				
				// The transaction metric is sent as soon as the restocks start, before their
				// outcome is known, with quantity 1 and the total cost.
				MetricsBroker.Transaction( "gifts_restock", 
				                           ApplicationManager.instance.quaravelConnect.ClientId, 
				                           1, 
				                           totalRestockCost, 
				                           dataLibrary.userData.unlockedLevel.GetValue(), 
				                           -1 );
			}
			else
			{
				// Logs the failed attempt with the price and the current gold balance before
				// opening the shop.
				MetricsBroker.TransactionFailed( "gifts_restock", 
				                                 totalRestockCost, 
				                                 gold.GetValue(), 
				                                 MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency );
				
				ShopPopup purchasePopup = popupFactory.Show( "Shop", this ) as ShopPopup;
				purchasePopup.SetActiveTab( "hc" ); // The restock is only available for hard currency
				// The shop closes itself on success or failure, and this popup stays open so the
				// player can press purchase again.
				purchasePopup.onPurchaseSuccess += delegate(Popup a) {
					purchasePopup.Close();
				};
				purchasePopup.onPurchaseFail += delegate(Popup a) {
					purchasePopup.Close();
				};
			}
		}
		
		private void OnQuaravelRestockCompleted( bool success )
		{
			// Completion events that arrive while no restock is pending for this controller are
			// ignored, so a repeated event for the same controller does nothing.
			if( quaravelRestockInProgress )
			{
				quaravelRestockInProgress = false;
				quaravelRestockSuccess = success;
				
				// Only the later of the two callbacks reports the combined result.
				if( allCompleted )
				{
					this.OnRestockCompleted( this.allSuccesss );				
				}
			}
		}
		
		private void OnFacebookRestockCompleted( bool success )
		{
			if( facebookRestockInProgress )
			{
				facebookRestockInProgress = false;
				facebookRestockSuccess = success;
				
				if( allCompleted )
				{
					this.OnRestockCompleted( this.allSuccesss );				
				}
			}
		}
		
		private void OnRestockCompleted( bool success )
		{
			if( success )
			{
				// If the processing popup is present, wait until it's ready to close
				// This is usually during testing. In a real player flow the popup will
				// be already visible.
				if( processingPopup )
				{
					if( processingPopup.popupState == PopupState.Showing )
					{
						// The close is deferred to the processing popup's onShowed event, and the
						// closure reads the field when it runs, so a popup already cleared by then
						// is skipped.
						processingPopup.onShowed += delegate(Popup a) {
							this.Close();
							if( processingPopup != null )
							{
								processingPopup.Close();
							}
							processingPopup = null;
						};
					}
					else
					{
						this.Close();
						if( processingPopup != null )
						{
							processingPopup.Close();
						}
						processingPopup = null;
					}
				}
				else
				{
					this.Close();
				}
			}
			else
			{
				ApplicationManager manager = ApplicationManager.instance;
				// On failure an error popup is shown and this popup stays open, so the purchase
				// can be retried.
				GenericPopupWithOneButton pp = manager.popupFactory.Show( "generic_1_button" , this ) as GenericPopupWithOneButton;
				
				pp.SetTitleLocalizationKey( "restock_gifts_fail.title" );
				pp.SetMessageLocalizationKey( "restock_gifts_fail.description" );
				pp.SetButton1Enabled( true );
				pp.SetButton1LabelLocalizationKey( "restock_gifts_fail.ok_button" );
				pp.SetCloseButtonEnable( true );
				pp.SetDecorationType( GenericPopupWithOneButton.DecorationType.Error );
				
				if( processingPopup )
				{
					processingPopup.Close();
				}
				processingPopup = null;
			}
		}
		
		/// -------- Internal methods ------
		
		private void UpdateTranslations()
		{
			bool palRequireRestock, fkRequireRestock;
			int totalRestockCost;
			this.GetRestockStats( out palRequireRestock, out fkRequireRestock, out totalRestockCost );
		
			// The button shows the total, e.g. RestockCost 5 gives 10 when both controllers need a
			// restock and 5 when only one does.
			UILabelExtensions.SetLocalizationKey( purchaseButtonLabel , "restock_gifts.purchase_button" , totalRestockCost );
		}
		
		/// <summary>
		/// Reads dataLibrary, both social services and both controllers, so it only works between
		/// OnQueued and OnClosed.
		/// </summary>
		private void GetRestockStats( out bool quaravelRequireRestock, out bool facebookRequireRestock, out int totalRestockCost )
		{
			var gameData = dataLibrary.gameData;
			
			bool palRequireRestock, fkRequireRestock;
			int palLimitResetTimeDiff, fkLimitResetTimeDiff;
			
			GameUtils.CheckNotificationsControllerLimitResetTime( quaravelSocialService, quaravelNotificationsController, availableGiftsToSend, out palRequireRestock, out palLimitResetTimeDiff );
			GameUtils.CheckNotificationsControllerLimitResetTime( facebookSocialService, facebookNotificationsController, availableGiftsToSend, out fkRequireRestock, out fkLimitResetTimeDiff );
			
			int restockCost = gameData.RestockCost;
			
			totalRestockCost = 0;
			if( palRequireRestock )
			{
				totalRestockCost += restockCost;
			}
			
			if( fkRequireRestock )
			{
				totalRestockCost += restockCost;
			}
			
			// Keeps the total non-negative, e.g. a RestockCost of -5 on both controllers gives 10.
			totalRestockCost = Math.Abs(totalRestockCost);
			
			quaravelRequireRestock = palRequireRestock;
			facebookRequireRestock = fkRequireRestock;
		}
	}
}
