/*
 * Runs the spinner flow. If the spinner is locked, an info popup appears. The first time it is
 * unlocked, an announcement popup appears and sets the shown flag. After that, the wheel or the
 * claim-reward popup opens. The pending reward is stored in dataLibrary by pack id, so leaving and
 * coming back resumes it instead of rolling again. The wheel asks
 * ProvideRewardIndexForSpinnerWheel where to land, and a random pack is drawn only when none is
 * stored. Claiming awards the pack, marks the daily free spin used and completes. A respin, paid
 * with gold or a rewarded video, clears the stored reward and reopens the wheel. Every popup is
 * tracked in openedPopups and closed on exit.
 */
using System.Collections.Generic;
using Garravel;
using CaldaDex.Popups;
using UnityEngine;

namespace ApplicationFlowStates
{
	public class StateSpinner : State
	{
		public Transition onCompleted;
		
		/// <summary>
		/// Popups this state opened, closed in bulk by CloseAllOpenedPopups; OnPopupClosed drops
		/// entries that close on their own.
		/// </summary>
		readonly List<Popup> openedPopups = new List<Popup>();
		/// <summary>
		/// Current claim popup, used as parent for the video error popups; nulled when it closes.
		/// </summary>
		Popup claimRewardPopup;

		DataLibrary dataLibrary;
		PopupFactory popupFactory;
		SpinnerController spinnerController;
		GiftsController giftsController;
		PackData unclaimedReward;
		/// <summary>
		/// Wheel slot of unclaimedReward, filled through the out parameter of the spinner
		/// controller lookups.
		/// </summary>
		int unclaimedRewardIndex;
		
		public StateSpinner(StateMachine stateMachine, string stateName, DataLibrary dataLibrary, PopupFactory popupFactory, SpinnerController spinnerController, GiftsController giftsController) : base(stateMachine, stateName)
		{
			this.dataLibrary = dataLibrary;
			this.popupFactory = popupFactory;
			this.spinnerController = spinnerController;
			this.giftsController = giftsController;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			if (IsActive == false)
			{
				return;
			}
			
			if (dataLibrary.IsSpinnerUnlocked())
			{
				if (dataLibrary.WasSpinnerUnlockPopupShowed())
				{
					TryOpenSpinnerPopup();
				}
				else
				{
					OpenSpinnerUnlockedPopup();
				}
			}
			else
			{
				OpenSpinnerLockedPopup();
			}
		}

		protected override void OnExit()
		{
			CloseAllOpenedPopups();
			
			base.OnExit();
		}

		void OnPopupClosed(Popup popup)
		{
			openedPopups.Remove(popup);
			
			if (claimRewardPopup == popup)
			{
				claimRewardPopup = null;
			}
		}

		void OnClaimClick(Popup popup)
		{
			// Ignores clicks when no pending reward is stored.
			if (unclaimedReward == null)
			{
				return;
			}

			// The pack is awarded before the stored id is cleared, so a reopened spinner cannot
			// offer the same reward again.
			giftsController.Award(unclaimedReward);
			MarkRewardAsClaimed();
			
			CloseAllOpenedPopups();
			popup.Close();
			NotifyCompleted();
		}

		void OnRespinForHCClick(Popup popup)
		{
			if (unclaimedReward == null)
			{
				return;
			}

			var respinCost = dataLibrary.gameData.SpinnerRespinCost;
			// On a successful deduction of the respin cost the respin proceeds; otherwise the shop
			// opens on its hard-currency tab over the claim popup.
			if (dataLibrary.userData.gold.TrySubstract(respinCost))
			{
				popup.Close();
				PerformRespin();
				dataLibrary.Synchronize(false);
			}
			else
			{
				ShowHardCurrencyShop(popup);
			}
		}

		void OnRespinForVideoClick(Popup popup)
		{
			HeyzapController.ShowRewardedVideo(OnVideoComplete, OnVideoError, OnVideoCanceled, true, true, "spinner");
		}

		void OnVideoComplete()
		{
			CloseAllOpenedPopups();
			PerformRespin();
		}

		void OnVideoError()
		{
			ShowErrorPopup("spinner_respin_video.error.title".Localize(), "spinner_respin_video.error.message".Localize(), "spinner_respin_video.error.button".Localize(), claimRewardPopup);
		}
		
		void OnVideoCanceled()
		{
			ShowErrorPopup("spinner_respin_video.canceled.title".Localize(), "spinner_respin_video.canceled.message".Localize(), "spinner_respin_video.canceled.button".Localize(), claimRewardPopup);
		}

		void PerformRespin()
		{
			// Clearing the stored reward first makes TryOpenSpinnerPopup open the wheel and makes
			// the wheel draw a new pack.
			ResetUnclaimedReward();
			TryOpenSpinnerPopup();
		}
		
		void TryOpenSpinnerPopup()
		{
			CacheUnclaimedReward();

			// The wheel opens when nothing is pending, or when the spinner animation-break flag is
			// set. In that second case ProvideRewardIndexForSpinnerWheel returns the stored index,
			// so the wheel lands on the same reward. Otherwise the claim popup opens directly.
			if (unclaimedReward == null || dataLibrary.SpinnerAnimationWasBreaked())
			{
				OpenSpinnerPopup();
			}
			else
			{
				OpenClaimRewardPopup();
			}
		}

		void OpenSpinnerPopup()
		{
			var popup = (SpinnerPopup) popupFactory.Show("SpinnerWheel");
			popup.onRequestRewardIndex = ProvideRewardIndexForSpinnerWheel;
			// The stored id is read again after the wheel closes. If none exists, the wheel never
			// requested an index, so the flow ends; otherwise the claim step follows.
			popup.onClosed += a =>
			{
				CacheUnclaimedReward();

				if (unclaimedReward == null)
				{
					// Called by hand because the wheel's onClosed is bound to this lambda rather
					// than to OnPopupClosed.
					OnPopupClosed(popup);
					NotifyCompleted();
				}
				else
				{
					OpenClaimRewardPopup();
				}
			};
			openedPopups.Add(popup);
		}

		void OpenClaimRewardPopup()
		{
			// Cleared here, so a later entry with a stored reward goes straight to the claim
			// popup.
			dataLibrary.SetSpinnerAnimationWasBreaked(false);

			var popup = (SpinnerClaimReward) popupFactory.Show("SpinnerClaimReward");
			popup.Initialize(unclaimedReward, dataLibrary, spinnerController);
			popup.onSelectedClaim += OnClaimClick;
			popup.onSelectedRespinForHC += OnRespinForHCClick;
			popup.onSelectedRespinForVideo += OnRespinForVideoClick;
			popup.onClosed += OnPopupClosed;
			openedPopups.Add(popup);
			
			claimRewardPopup = popup;
		}

		void OpenSpinnerUnlockedPopup()
		{
			var popup = (GenericPopupWithOneButton) popupFactory.Show("SpinnerUnlocked");
			popup.onClosed += OnPopupClosed;
			popup.SetTitleLocalizationKey("spinner_unlocked.title");
			popup.SetMessageLocalizationKey("spinner_unlocked.message");
			popup.SetButton1LabelLocalizationKey("spinner_unlocked.button");
			popup.autoCloseOnAnyButtonClick = true;
			popup.onAnyButtonClick += a =>
			{
				// Marks the announcement as seen, so later entries go to the wheel.
				dataLibrary.SetSpinnerUnlockPopupSowed(true);
				NotifyCompleted();
			};
			openedPopups.Add(popup);
		}

		void OpenSpinnerLockedPopup()
		{
			var popup = (GenericPopupWithOneButton) popupFactory.Show("SpinnerLocked");
			popup.onClosed += OnPopupClosed;
			var battlesLimitFrom = dataLibrary.gameData.SpinnerUnlockLevel;
			// Both bounds go to the localized texts; for example, unlock level 5 passes 5 and 6.
			var battlesLimitTo = battlesLimitFrom + 1;
			popup.SetTitleLocalizationKey("spinner_locked.title", battlesLimitFrom, battlesLimitTo);
			popup.SetMessageLocalizationKey("spinner_locked.message", battlesLimitFrom, battlesLimitTo);
			popup.SetButton1LabelLocalizationKey("spinner_locked.button");
			popup.autoCloseOnAnyButtonClick = true;
			popup.onAnyButtonClick += a =>
			{
				NotifyCompleted();
			};
			openedPopups.Add(popup);
		}

		void CloseAllOpenedPopups()
		{
			claimRewardPopup = null;

			// Pops from the end and removes each entry before Close. OnPopupClosed is unhooked
			// first, so closing cannot change the list mid-loop.
			while(openedPopups.Count > 0)
			{
				int lastPopupIndex = openedPopups.Count - 1;
				var popup = openedPopups[lastPopupIndex];
				openedPopups.RemoveAt(lastPopupIndex);

				// Skips entries whose implicit bool check is false.
				if (popup)
				{
					popup.onClosed -= OnPopupClosed;
					popup.Close();
				}
			}
		}

		int ProvideRewardIndexForSpinnerWheel()
		{
			// Reuses a stored reward, so repeated calls return the same index. A random pack is
			// drawn and its id persisted only when nothing is stored.
			CacheUnclaimedReward();
			
			if (unclaimedReward == null)
			{
				unclaimedReward = spinnerController.GetRandomPack(out unclaimedRewardIndex);
				dataLibrary.SetUnclaimedSpinRewardId(unclaimedReward.packId);
			}

			return unclaimedRewardIndex;
		}

		void CacheUnclaimedReward()
		{
			var id = dataLibrary.GetUnclaimedSpinRewardId();
			// The stored id is looked up on every call, and a null result is treated as no pending
			// reward.
			unclaimedReward = spinnerController.GetPackById(id, out unclaimedRewardIndex);
		}

		void MarkRewardAsClaimed()
		{
			dataLibrary.MarkDailyFreeSpinAsUsed();
			ResetUnclaimedReward();
		}

		void ResetUnclaimedReward()
		{
			// Clears both the persisted id and the cached pack, keeping them in step.
			dataLibrary.SetUnclaimedSpinRewardId(null);
			unclaimedReward = null;
		}
		
		void NotifyCompleted()
		{
			onCompleted.Perform();
		}

		void ShowHardCurrencyShop(Popup parent)
		{
			var popup = (ShopPopup)popupFactory.Show("Shop", parent);
			popup.SetActiveTab("hc");
			popup.onClosed += OnPopupClosed;
			popup.onPurchaseFail += ClosePopupOnPopupAction;
			popup.onPurchaseSuccess += ClosePopupOnPopupAction;
			openedPopups.Add(popup);
		}

		/// <summary>
		/// Purchase success and failure both just close the shop, which leaves the claim popup
		/// beneath it open.
		/// </summary>
		void ClosePopupOnPopupAction(Popup popup)
		{
			popup.Close();
		}

		void ShowErrorPopup(LocalisedValueData title, LocalisedValueData message, LocalisedValueData button, Popup parent)
		{
			var popup = (GenericPopupWithOneButton)popupFactory.Show("generic_1_button_without_hint", parent);

			popup.SetTitle(title);
			popup.SetMessage(message);
			popup.SetButton1Label(button);
			popup.autoCloseOnAnyButtonClick = true;

			popup.SetButton1Enabled(true);
			popup.SetCloseButtonEnable(true);

			popup.onClosed += OnPopupClosed;
			openedPopups.Add(popup);
		}
	}
}
