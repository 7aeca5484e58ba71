/*
 * Offers the player extra moves in two ways: asking friends, which opens a friends message popup
 * and closes this one, or watching a rewarded video, which adds one to the "moves" boost and saves
 * user data. Button handlers are attached in Awake and removed in OnDestroy, so they stay attached
 * while the object is hidden. Each OnPrepareToShow refreshes the labels and chooses whether the
 * watch button or one of two unavailable notices is shown.
 */
using System;
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
	public class PurchaseBoostMovesPopup : Match3Popup
	{
		[NotEmptyReference]
		public UIButton askButton;

		[NotEmptyReference]
		public UIButton watchButton;

		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public GameObject videoLimitReached;

		[NotEmptyReference]
		public GameObject videoNotAvailable;

		[NotEmptyReference]
		public UILabel askButtonLabel;

		[NotEmptyReference]
		public UILabel watchButtonLabel;

		[NotEmptyReference]
		public UILabel title;

		[NotEmptyReference]
		public UILabel description;

		[NotEmptyReference]
		public UILabel amountLabel;

		public PurchaseBoostMovesPopup()
		{
		}
		
		/* Popup Delegate */

		public override void OnPrepareToShow()
		{
			base.OnPrepareToShow();
			UpdateView();
		}

		protected override void Awake()
		{
			if (askButton) {
				EventDelegate.Add(askButton.onClick, new EventDelegate.Callback(OnAskClick));
			}

			if (watchButton) {
				EventDelegate.Add(watchButton.onClick, new EventDelegate.Callback(OnWatchClick));
			}

			if (closeButton) {
				EventDelegate.Add(closeButton.onClick, new EventDelegate.Callback(OnCloseClick));
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (askButton) {
				EventDelegate.Remove(askButton.onClick, new EventDelegate.Callback(OnAskClick));
			}

			if (watchButton) {
				EventDelegate.Remove(watchButton.onClick, new EventDelegate.Callback(OnWatchClick));
			}

			if (closeButton) {
				EventDelegate.Remove(closeButton.onClick, new EventDelegate.Callback(OnCloseClick));
			}
		}
		
		/* Internal methods */

		private void UpdateView()
		{
			UILabelExtensions.SetLocalizationKey(askButtonLabel, "popup_purchase_boost_moves.button.ask");
			UILabelExtensions.SetLocalizationKey(watchButtonLabel, "popup_purchase_boost_moves.button.watch");
			UILabelExtensions.SetLocalizationKey(title, "popup_purchase_boost_moves.title");
			UILabelExtensions.SetLocalizationKey(description, "popup_purchase_boost_moves.description");
			// Shows a plus sign before the configured value, e.g. BoostMovesInitialValue 5 gives
			// "+5".
			UILabelExtensions.SetText(amountLabel, "+" + ApplicationManager.instance.dataLibrary.gameData.BoostMovesInitialValue);
			UpdateWatchVideoButtonState();
		}
		
		/* Events */

		private void OnAskClick()
		{
			// The friends popup is parented to this popup's parent, since this popup closes right
			// after.
			ApplicationManager.instance.popupFactory.Show("message_center_friends", ParentPopup);
			Close();
		}
		
		private void OnWatchClick()
		{
			DataLibrary dataLibrary = ApplicationManager.instance.dataLibrary;
			Scalar boost = dataLibrary.userData.GetBoostByName("moves");
			
			// Of the three callbacks, only the success one grants a reward; failure and
			// cancellation each log their own result and then show the same not-available message.
			HeyzapController.ShowRewardedVideo(delegate {
				// The reward adds exactly one, e.g. a stored boost of 2 becomes 3, and user data
				// is synchronized at once.
				boost.SetValue(boost.GetValue() + 1);
				dataLibrary.userData.Synchronize();
				MetricsBroker.AdUse("OneMove", MetricsBroker.AdUseResult.Success);
				Close();
			}, delegate {
				MetricsBroker.AdUse("OneMove", MetricsBroker.AdUseResult.Failure);
				OnRewardedVideoFailed();
			}, delegate {
				MetricsBroker.AdUse("OneMove", MetricsBroker.AdUseResult.Cancelled);
				OnRewardedVideoFailed();
			}, true, true, "moves");
		}

		private void OnCloseClick()
		{
			Close();
		}
		
		private void OnRewardedVideoFailed()
		{
			GenericPopupWithOneButton popup = ApplicationManager.instance.popupFactory.Show("generic_1_button_without_hint", this) as GenericPopupWithOneButton;
			popup.SetTitleLocalizationKey("watch_video.not_available.title");
			popup.SetMessageLocalizationKey("watch_video.not_available.message");
			UILabelExtensions.SetLocalizationKey(popup.button1Label, "common.ok_button");
			// The message popup closes itself when its button is pressed.
			popup.autoCloseOnAnyButtonClick = true;
		}

		private void UpdateWatchVideoButtonState()
		{
			bool valid = HeyzapController.IsVideoProbablyAvailable();
			bool limitReached = HeyzapController.DailyRewardedVideoLimitReached("moves");
			// The watch button is offered only when a video is probably available and the daily
			// limit for "moves" is not reached.
			bool enabled = valid && !limitReached;

			// All three elements are hidden first, so at most one of them is shown after the
			// checks below.
			if (watchButton) {
				watchButton.gameObject.SetActive(false);
			}

			if (videoLimitReached) {
				videoLimitReached.SetActive(false);
			}

			if (videoNotAvailable) {
				videoNotAvailable.SetActive(false);
			}

			if (enabled) {
				if (watchButton) {
					watchButton.gameObject.SetActive(true);
				}
			}
			else if (!valid) {
				if (videoNotAvailable) {
					videoNotAvailable.SetActive(true);
				}
			}
			else if (limitReached) {
				if (videoLimitReached) {
					videoLimitReached.SetActive(true);
				}
			}
		}
	}
}
