/*
 * Shows the end-of-level result popup after a win or a loss and turns the player's choices on it
 * into flow transitions: next level, retry, rewarded-video retry, back to the map, or the
 * not-enough-lives path. OnEnter reads session and user data, records the failed level, may
 * persist the special retry unlock, then shows the popup and wires its click events to the
 * handlers below. The mine-failure flag that StateGamePlay stores in the parent is read and
 * cleared here. OnExit detaches handlers and closes whichever of the result, share and
 * no-more-levels popups are still held.
 */
using UnityEngine;
using GameUtils = Garravel.GameUtils;
using CodeStage.AntiCheat.ObscuredTypes;

namespace ApplicationFlowStates {

	public class StateGameCompleted : State 
	{
		/// <summary>
		/// Key of the persisted user flag that stays true once the special retry has been unlocked;
		/// OnEnter reads it and may set it.
		/// </summary>
		public const string specialRetryUnlockedKey = "specialRetryUnlocked";
		/// <summary>
		/// Stored as an int on each loss, overwriting the value from the previous failed level.
		/// </summary>
		public const string lastFailedLevelKey = "lastFailedLevel";

		public Transition onBackToMap;
		public Transition onBackToMainMenu;
		public Transition onPlayNext;
		public Transition onRetryCurrentLevel;
		public Transition onNotEnoughLives;
		public Transition onAutoPlayNextLevel;

		private DataLibrary						dataLibrary;
		private Garravel.PopupFactory		popupFactory;
		private Garravel.Social.FacebookService facebookService;

		/// <summary>
		/// Set only in the constructor, so one state instance always shows the same outcome;
		/// surrender comes separately through SetSurrender.
		/// </summary>
		private bool						success;
		private bool						surrender;
		private CaldaDex.Popups.GameResultPopup 		popup;
		private GenericPopupWithOneButton	sharePopup;
		private CaldaDex.Popups.NoMoreLevelsPopup					noMoreLevels;

		public StateGameCompleted(StateMachine machine, string name, 
			bool success, DataLibrary dataLibrary, Garravel.PopupFactory popupFactory,
			Garravel.Social.FacebookService facebookService) : base(machine, name)
		{
			this.dataLibrary 		= dataLibrary;
			this.popupFactory		= popupFactory;
			this.facebookService	= facebookService;
			this.success 			= success;
		}

		public void SetSurrender(bool value)
		{
			surrender = value;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			GameData gameData		= dataLibrary.gameData;
			SessionData sessionData	= dataLibrary.sessionData;
			UserData userData		= dataLibrary.userData;

			// StateGamePlay stores failBecauseMine in the parent when a mine ends the level; it is
			// only read on a loss and then cleaned, so it cannot carry into a later result.
			bool failBecauseMine = false;
			if((!success) && parent.GetStruct<ObscuredBool>("failBecauseMine"))
			{
				failBecauseMine = true;
				parent.CleanValue("failBecauseMine");
			}

			//Special retry unlocked!
			bool specialRetryUnlockedState 	= false;
			// specialRetryUnlocked says whether the option is available now;
			// specialRetryUnlockedState is true only on the visit where it first becomes unlocked,
			// so the popup can tell a fresh unlock from an old one.
			bool specialRetryUnlocked 		= false;

			//Last level!
			bool lastLevel =(int)sessionData.selectedLevel >= dataLibrary.AvailableLevelsCount;

			//If the player lost the game (or surrendered) then check for the 'special retry'
			if(!success)
			{
				specialRetryUnlocked = userData.GetCustomScalar<bool>(specialRetryUnlockedKey);

				if(!specialRetryUnlocked)
				{
					//Check if 'special retry' can be unlocked in this session...
					if(HeyzapController.IsVideoProbablyAvailable())
					{
						// The unlock needs a likely video and a high enough level: with
						// SpecialRetryUnlockLevel 10, losing level 12 unlocks and persists the
						// flag, while losing level 8 leaves it locked.
						specialRetryUnlocked = (int)sessionData.lastPlayedLevel >= gameData.SpecialRetryUnlockLevel;

						if(specialRetryUnlocked)
						{
							specialRetryUnlockedState = true;
							userData.SetCustomData(specialRetryUnlockedKey, true);
						}
					}
				}
			}
			
			//We need to remember what was the last level failed, so then we know what level we have to play with 
			//the special retry
			if(!success)
			{
				userData.SetCustomData(lastFailedLevelKey, (int)sessionData.lastPlayedLevel);
			}

			int remainingMoves = Querry<int>.Ask("getRemainingMoves");
			int maximumMoves = Querry<int>.Ask("getMaxMoves");
			// True when the player made no move, e.g. 20 of 20 moves remaining; passed to the
			// popup.
			bool noUsedMoves = remainingMoves == maximumMoves;

			//Show popup
			popup 		= (CaldaDex.Popups.GameResultPopup)popupFactory.Show("game_result", null);
			// The result popup's clicks drive every outcome of this state; each handler below
			// picks a transition.
			popup.onNextClick 		+= OnNextClick;
			popup.onRetryClick 		+= OnRetryClick;
			popup.onRetrySpecialClick += OnRetrySpecialClick;
			popup.onCloseClick 		+= OnCloseClick;
			popup.onShareClick 		+= OnShareClick;
			// lastLevel is true once selectedLevel reaches AvailableLevelsCount, e.g. level 50
			// with 50 available levels.
			popup.SetResult(success, surrender, noUsedMoves,
				(int)sessionData.currentCompletedLevelResult.score,
				(int)sessionData.currentCompletedLevelResult.stars,
				(int)sessionData.currentCompletedLevelResult.notFulfilledObjectives,
				(int)sessionData.selectedLevel,
                sessionData.selectedLevelData,
				failBecauseMine,
				specialRetryUnlocked, specialRetryUnlockedState,
				lastLevel
			);

			// Initial estimate; OnRewardedVideoAvailable raises it to true if a video becomes
			// available while the popup is up.
			popup.rewardedVideoAvailable = HeyzapController.IsVideoProbablyAvailable();

			if(ApplicationFlow.autoWin)
			{
				// In autoWin mode the next level starts as soon as the popup has been shown, with
				// no input.
				popup.onShowed +=
					(p) => onPlayNext.Perform();
			}

			// Subscribing before the fetch lets an availability notice raised by the fetch reach
			// this state.
			HeyzapController.onRewardedVideoAvailable += OnRewardedVideoAvailable;
			HeyzapController.FetchRewardedVideo();

			//Fade in menu music
			Garravel.MonoSingleton<ThemeMusic>.instance.FadeMusic(0.4f, 1.0f);
		}
		
		protected override void OnExit()
		{
			if (popup)
			{
				// The static event would otherwise keep calling this state after it has been left.
				HeyzapController.onRewardedVideoAvailable -= OnRewardedVideoAvailable;
				
				popup.onRetryClick -= OnRetryClick;
				popup.onRetrySpecialClick -= OnRetrySpecialClick;
				popup.onCloseClick -= OnCloseClick;
				popup.Close();
			}
			
			popup = null;
			
			if(sharePopup) sharePopup.Close();
			sharePopup = null;

			if(noMoreLevels)
			{
				noMoreLevels.onRetryClick 		-= OnRetryClick;
				noMoreLevels.onCloseClick 		-= OnCloseClick;
				noMoreLevels.Close();
			}
			noMoreLevels = null;
			
			base.OnExit();
		}

		//Events...

		void OnNextClick (Garravel.Popup popup)
		{
			// On a win at the newest unlocked level, once that level is at or past the last level
			// number, Next shows the no-more-levels popup instead of moving on; e.g. with a last
			// level of 300, unlocked 300 and current 300 shows it, while current 250 proceeds.
			if(success)
			{
				int currentlLevelId = (int)dataLibrary.sessionData.selectedLevel;
				int unlockedLevelId = dataLibrary.userData.unlockedLevel.GetValue();
				bool shouldShowNoMoreLevelsPopup = unlockedLevelId >= QuaravelConstants.LAST_LEVEL_NUMBER &&
					currentlLevelId == unlockedLevelId;
				
				if(shouldShowNoMoreLevelsPopup)
				{
					// This closes the popup that raised the click, since the parameter hides the
					// field; the replacement popup reuses the retry and close handlers.
					popup.Close();
					noMoreLevels = (CaldaDex.Popups.NoMoreLevelsPopup)popupFactory.Show("no_more_levels", null);
					noMoreLevels.onRetryClick 		+= OnRetryClick;
					noMoreLevels.onCloseClick 		+= OnCloseClick;
					return;
				}
			}

			// Both the normal and the autoplay next-level start need at least one life; zero lives
			// goes to the not-enough-lives flow.
			if(dataLibrary.userData.lives.GetValue() > 0)
			{
				if(GameUtils.ShouldAutoPlayLevel())
				{
					// Autoplay sets up its next level through GameUtils before the autoplay
					// transition is performed.
					GameUtils.SetupNextAutoPlayLevel();
					onAutoPlayNextLevel.Perform();
				}
				else
				{
					onPlayNext.Perform();
				}
			}
			else
			{
				onNotEnoughLives.Perform();
			}
		}
		
		void OnRetryClick (Garravel.Popup popup)
		{
			if(dataLibrary.userData.lives.GetValue() > 0)
			{
				onRetryCurrentLevel.Perform();
			}
			else
			{
				onNotEnoughLives.Perform();
			}
		}
		
		void OnRetrySpecialClick (Garravel.Popup popup)
		{
			if(dataLibrary.userData.lives.GetValue() > 0)
			{
				// Lives are checked before the video is shown, and the retry only happens in the
				// success callback; failure and cancel show a not-available notice instead.
				HeyzapController.ShowRewardedVideo(
					() => //Success
					{
						UserData userData = dataLibrary.userData;

						// The retrySpecial flag is written and the data synchronized before the
						// retry transition is performed.
						userData.SetCustomData("retrySpecial", true);
						dataLibrary.Synchronize(false);
						MetricsBroker.AdUse("RetryWithSpecial", MetricsBroker.AdUseResult.Success);
						
						onRetryCurrentLevel.Perform();
					},
					() => //Failure
					{
						MetricsBroker.AdUse("RetryWithSpecial", MetricsBroker.AdUseResult.Failure);
						OnRewardedVideoFailed();
					},
					() => //Cancelled
					{
						MetricsBroker.AdUse("RetryWithSpecial", MetricsBroker.AdUseResult.Cancelled);
						OnRewardedVideoFailed();
					},
					true, true, "specialRetry");
			}
			else
			{
				onNotEnoughLives.Perform();
			}
		}

		private void OnRewardedVideoFailed()
		{
			// The local popup hides the field; the notice is opened with the result popup as its
			// second argument and closes itself on any button.
			GenericPopupWithOneButton popup = (GenericPopupWithOneButton)popupFactory.Show("generic_1_button_without_hint", this.popup);
			popup.SetTitleLocalizationKey("watch_video.not_available.title");
			popup.SetMessageLocalizationKey("watch_video.not_available.message");
			popup.button1Label.SetLocalizationKey("common.ok_button");
			popup.autoCloseOnAnyButtonClick = true;
		}

		private void OnRewardedVideoAvailable()
		{
			// The field is null after OnExit, so a late availability notice changes nothing.
			if(popup != null)
			{
				popup.rewardedVideoAvailable = true;
			}
		}

		void OnCloseClick (Garravel.Popup popup)
		{
			onBackToMap.Perform();
		}

		void OnShareClick(Garravel.Popup popup)
		{
			// While a share popup is held, further share clicks are ignored.
			if(sharePopup != null) return;

			SessionData sessionData = dataLibrary.sessionData;
			SessionData.LevelResult levelResult = sessionData.currentCompletedLevelResult;

			sharePopup = (GenericPopupWithOneButton)popupFactory.Show("HardestLevelShare", popup);
			// Title and message get the same level, score and stars arguments for their localized
			// text.
			sharePopup.SetTitleLocalizationKey(
				"share_popup.top_label",
				sessionData.selectedLevel,
				levelResult.score,
				levelResult.stars);
			sharePopup.SetMessageLocalizationKey(
				"share_popup.bottom_label",
				sessionData.selectedLevel,
				levelResult.score,
				levelResult.stars);

			sharePopup.autoCloseOnAnyButtonClick = true;

			sharePopup.onButton1Click += OnSharePopupShareClick;
		}

		void OnSharePopupShareClick(Garravel.Popup popup)
		{
            // A user who is not authorized is asked to authorize first, with
            // TryShareAfterAuthorize as the callback.
            if(!facebookService.isUserAuthorized)
            {
                facebookService.Authorize(TryShareAfterAuthorize);
            }
            else
            {
                TryShareAfterAuthorize();
            }
		}

        private void TryShareAfterAuthorize()
        {
            // Rechecked because this also runs as the authorize callback, where access may still
            // be missing.
            if (!facebookService.isUserAuthorized) return;

            SessionData sessionData = dataLibrary.sessionData;
            SessionData.LevelResult levelResult = sessionData.currentCompletedLevelResult;

            // The last argument is the share popup when one is held, otherwise the result popup.
            facebookService.ShareLevelCompleted(
                (int)sessionData.selectedLevel,
                sessionData.selectedLevelData,
                (int)levelResult.score,
                (int)levelResult.stars,
                OnShareSuccess,
                OnShareFail,
				(Garravel.Popup)sharePopup ?? popup
			);
        }

		private void OnShareSuccess()
		{
			// After a successful share, the share button on the result popup is disabled.
			popup.DisableShareButton();
		}

		void OnShareFail ()
		{
		}
	}
}
