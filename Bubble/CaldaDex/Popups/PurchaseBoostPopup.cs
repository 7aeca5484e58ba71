/*
 * Sells one booster type for gold. SetupForBoostType loads the booster's data and labels and picks
 * its tutorial prefab, and a purchase deducts the price, adds the booster amount, saves and raises
 * onPurchased. Except when no tutorial matches the booster, the popup does not close itself:
 * outcomes go out through onPurchased, onNotEnoughHardCurrency and onCanceled for the caller to
 * act on. The tutorial prefab is instantiated into tutorialContainer when it is played and
 * destroyed when the popup is hidden. The gold counter is shown and hidden through events around
 * the popup's lifetime.
 */
using UnityEngine;
using System.Collections.Generic;

using Garravel;

using CaldaDex;

namespace CaldaDex.Popups
{
	public class PurchaseBoostPopup : Match3Popup
	{
		/// <summary>
		/// Pairs a booster name with its tutorial prefab; PrepareTutorial matches names exactly
		/// with string.Equals.
		/// </summary>
		[System.Serializable]
		public class BoosterTutorial
		{
			public string boosterName;
			public GameObject prefab;
		}

		[NotEmptyReference]
		public UIButton purchaseButton;
		
		[NotEmptyReference]
		public UIButton closeButton;
		
		[NotEmptyReference]
		public UILabel titleLabel;
		
		[NotEmptyReference]
		public UILabel descriptionLabel;
		
		[NotEmptyReference]
		public UILabel purchaseButtonLabel;

		[NotEmptyReference]
		public Transform tutorialContainer;

		public BoosterTutorial[] boosterInfos;
		
		public Popup.PopupAction onPurchased;
		public Popup.PopupAction onNotEnoughHardCurrency;
		public Popup.PopupAction onCanceled;
		
		private DataLibrary dataLibrary;
		/// <summary>
		/// Set when UpdateTranslations ran before a booster name was known, so assigning the name
		/// later redoes the labels.
		/// </summary>
		private bool updateTRanslationsRequest;
		private BoosterData boosterData;
		private GameObject tutorialAnimationPrefab;
		/// <summary>
		/// The live tutorial instance; while it is set, PlayTutorial does not spawn another one.
		/// </summary>
		private GameObject tutorialAnimation;
		private Quaravel.Connect quaravelConnect;
		
		#region properties
		
		private string _boosterName = string.Empty;
		
		private string boosterName 
		{
			get 
			{
				return _boosterName;
			}
			set
			{
				_boosterName = value;
				if (updateTRanslationsRequest)
				{
					UpdateTranslations();
				}
			}
		}
		
		#endregion
		
		#region Popup Delegate Methods
		
		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();
			
			//show gold counter
			Evt.Dispatch("showGoldCounter");
			
			// When a booster was already set up before showing, its tutorial is prepared again
			// here.
			if (!string.IsNullOrEmpty(this.boosterName))
			{
				this.PrepareTutorial();				
			}
		}
		
		public override void OnShowed()
		{
			base.OnShowed();
			this.PlayTutorial();
		}
		
		public override void OnHiden()
		{
			base.OnHiden();
			this.StopTutorial();
			
			//hide gold counter
			Evt.Dispatch("hideGoldCounter");
		}
		
		#endregion

		#region View events 
		
		protected override void Awake()
		{
			base.Awake();
			// SetupForBoostType also calls CacheReferences, and its null check turns the second
			// call into a no-op.
			this.CacheReferences();
		}
		
		public void SetupForBoostType( string boosterName )
		{
			this.CacheReferences();
			// An unknown name yields null data, which disables the purchase button and makes the
			// labels show price 0 and amount 1.
			this.boosterData = this.dataLibrary.gameData.GetBooster(boosterName);
			// The name is assigned after boosterData so a deferred label refresh in the setter
			// already sees the data.
			this.boosterName = boosterName;
			this.purchaseButton.isEnabled = ( null != this.boosterData);
			this.UpdateTranslations();
			this.PrepareTutorial();
		}
		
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
			if(ignoreInput)
			{
				return;
			}
			this.OnCloseClick();
		}
		
		
		
		#endregion

		#region Controlling events

		/// <summary>
		/// Raises the purchase click event. Here we will verify if we can buy the extra boost wit hard currency. 
		/// </summary>
		private void OnPurchaseClick()
		{
			if( this.ignoreInput )
				return;
			
			UserData userData = dataLibrary.userData;
			Scalar gold = userData.gold;
			// The absolute value is charged, and the cast truncates, e.g. a configured price of
			// 29.9 or -29.9 charges 29.
			int price = System.Math.Abs( ( int )this.boosterData.price );
			
			if ( gold.CanSubstract( price ) )
			{
				Scalar userBooster = userData.GetBoostByName( this.boosterName );
				// If the user has no boost entry under this name, nothing is charged and
				// onCanceled is raised instead.
				if( null != userBooster )
				{
					gold.Substract( price );
					userBooster.Add( ( int )this.boosterData.amount );
					// Saved only after both the gold and booster changes have been applied.
					this.dataLibrary.Synchronize(false);
					if(null!=this.onPurchased)
					{
						this.onPurchased( this );
					}
					
					//Log transaction
					MetricsBroker.Transaction( 
					                          this.boosterName, 
					                          this.quaravelConnect.ClientId, 
					                          ( int )this.boosterData.amount, 
					                          ( int )this.boosterData.price, 
					                          this.dataLibrary.userData.unlockedLevel.GetValue(), 
					                          Querry<int>.Ask( "getRemainingMoves" ));
				}
				else
				{
					if(null!=this.onCanceled)
					{
						this.onCanceled( this );
					}
				}
			}
			else
			{
				//send transaction failed metric
				MetricsBroker.TransactionFailed( "booster_" + this.boosterName, 
				                                 price, 
				                                 gold.GetValue(), 
				                                 MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency );
				
				if(null!=this.onNotEnoughHardCurrency)
				{
					this.onNotEnoughHardCurrency( this );
				}
			}
		}
		
		private void OnCloseClick()
		{
			if( this.ignoreInput )
				return;
			
			if(null!=this.onCanceled)
			{
				this.onCanceled( this );
			}
		}
		
		#endregion
		
		#region Internal Methods
		
		private void UpdateTranslations()
		{
			if (!string.IsNullOrEmpty(this.boosterName))
			{
				this.updateTRanslationsRequest = false;
				int price = 0;
				// Defaults used when no booster data was found.
				int amount = 1;
				if(null!=this.boosterData)
				{
					price = ( int )this.boosterData.price;
					amount = ( int )this.boosterData.amount;
				}
				// Keys are built from the booster name, e.g. "bomb" gives
				// "purchase_booster.booster_bomb.title".
				UILabelExtensions.SetLocalizationKey( titleLabel, "purchase_booster.booster_" + this.boosterName + ".title" ); 
				UILabelExtensions.SetLocalizationKey( purchaseButtonLabel, "purchase_booster.purchase_button", price, amount );
				UILabelExtensions.SetLocalizationKey( descriptionLabel, "purchase_booster.booster_" + this.boosterName + ".description" ); 
			}
			else
			{
				this.updateTRanslationsRequest = true;
			}
		}
		
		private void CacheReferences()
		{
			if (null != this.dataLibrary)
			{
				return;
			}
			
			this.dataLibrary = ApplicationManager.instance.dataLibrary;
			this.quaravelConnect = ApplicationManager.instance.quaravelConnect;
		}
		
		private void PrepareTutorial()
		{
			BoosterTutorial result = null;
			foreach( BoosterTutorial bt in this.boosterInfos )
			{
				if(string.Equals( bt.boosterName, this.boosterName))
				{
					result = bt;
					break;
				}
			}
			
			// A booster with no matching tutorial entry closes the popup.
			if(null==result)
			{
				Close();
				return;
			}
			
			this.tutorialAnimationPrefab = result.prefab;
			
			// Plays immediately if the popup is already showed or the prefab has no
			// TutorialAnimation; otherwise OnShowed plays it later.
			if (this.popupState == PopupState.Showed || this.tutorialAnimationPrefab.GetComponent<TutorialAnimation>() == null)
			{
				//if there is no animation associated, play now
				this.PlayTutorial();
			}
		}
		
		private void PlayTutorial()
		{
			if(this.tutorialAnimation)
			{
				return;
			}

			if(null != this.tutorialAnimationPrefab)
			{
				GameObject obj = GameObject.Instantiate(this.tutorialAnimationPrefab) as GameObject;
				Transform transform = obj.transform;
				// The container is emptied first so only the new tutorial instance sits in it.
				tutorialContainer.DestroyAllChilds();
				transform.SetParentWithoutLoosingLocalTransforms(tutorialContainer);
				this.tutorialAnimation = obj;
			}
			
			if (null == this.tutorialAnimation)
			{
				return;
			}
			
			TutorialAnimation ta = tutorialAnimation.GetComponent< TutorialAnimation >();
			if(null != ta )
			{
				// OnSwitchAnimation lets the animation hand over a next object, which replaces the
				// current one.
				ta.Play( OnSwitchAnimation, null );
			}
		}
		
		private void StopTutorial()
		{
			if (null != tutorialAnimation)
			{
				tutorialAnimation.SetActive(false);
				// Deactivated first because Destroy only takes effect after the current frame's
				// update, so the object disappears at once.
				Destroy(tutorialAnimation);
			}
			tutorialAnimation = null;
		}
		
		private void OnSwitchAnimation(GameObject nextAnimation)
		{
			StopTutorial();
			// The handed-over object is only stored; Play is not called on it here.
			tutorialAnimation = nextAnimation;
		}

		#endregion
	}
}
