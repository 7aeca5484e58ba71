/*
 * Runs the level-select map screen as a state. OnEnter subscribes to global flow events and to
 * events from the data library, challenges, remote content, authorization and the map. It places
 * the player pile and plays map music. It then runs a series of checks, and each check may perform
 * one of the public transitions. OnExit removes the same subscriptions. CheckSomeDataUpdate is a
 * priority chain that fires at most one transition per call, and several event handlers re-run it.
 * The review prompt goes through the Android review dialog, whose callbacks store the user's
 * answer in the data library.
 */
using System;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using GameMap;
using GameUtils = Garravel.GameUtils;
using UnityEngine;

namespace ApplicationFlowStates
{
	public class StateLevelSelect : State
	{
		/// <summary>
		/// Exits from this state; each one is performed by exactly one check or handler below.
		/// </summary>
		public Transition onLevelSelected;
		public Transition newLevelUnlocked;
		public Transition onChallengeRequireConfirmation;
		public Transition onGameDataRequireUpdate;
		public Transition onUserNameChange;
		public Transition onContinueUnfinishedHCPurchases;
		public Transition onContinueUnfinishedItemPurchases;
		public Transition onProgressRequireSynchronize;
		public Transition onLastLevelCompleted;
		public Transition onBoosterUnlocked;
		public Transition onAskForDownloadingFilesOver3G;
		public Transition onPurchaseItemsTutorial;
		public Transition onUserShouldClaimFreeHc;
		public Transition onUserHasExtraGoldForDailyVideo;
		public Transition onSpinnerUnlocked;
		public Transition onSpinnerUnclaimedReward;

		/// <summary>
		/// Resolved with Get() at each use rather than held strongly; OnEnter and OnExit skip the
		/// map subscription when Get() returns null.
		/// </summary>
		private readonly TypedWeakReference<MapManager> weakMapManager;
		private readonly TypedWeakReference<GameObject> weakPlayerPile;

		private ChallengesController challengeController;
		private DataLibrary dataLibrary;
		private Garravel.GameShop.ShopController shopController;
		private QuaravelHelpers quaravelHelpers;
		private RemoteContentManager remoteContentManager;

		private string lastKnownUserName;

		/// <summary>
		/// Set the first time the unfinished-purchase prompt fires, so CheckSomeDataUpdate offers
		/// it at most once per instance; nothing in this class resets it.
		/// </summary>
		private bool userWasAskedForUnfinishedHCPurchases;
		private bool userWasAskedForUnfinishedItemPurchases;

		public StateLevelSelect(StateMachine machine, DataLibrary dataLibrary,
			TypedWeakReference<MapManager> mapManager, TypedWeakReference<GameObject> playerPile,
			ChallengesController challengeController, QuaravelHelpers quaravelHelpers,
			RemoteContentManager remoteContentManager, Garravel.GameShop.ShopController shopController)
				: base(machine, "level_select")
		{
			this.challengeController = challengeController;
			this.dataLibrary = dataLibrary;
			this.weakMapManager = mapManager;
			this.weakPlayerPile = playerPile;
			this.quaravelHelpers = quaravelHelpers;
			this.remoteContentManager = remoteContentManager;
			this.shopController = shopController;
		}


		#region State cycle

		/// <summary>
		/// Static, so it is shared by every instance: UpdatePlayerPilePosition clears it on its
		/// first run, and the pile is placed again only if something sets it back to true.
		/// </summary>
		public static bool updatePlayerFacePilePositionOnOnEnableEnabled = true;

		protected override void OnEnter()
		{
			base.OnEnter();

			// If the base entry leaves the state inactive, nothing is registered and none of the
			// checks below run.
			if (!IsActive)
			{
				return;
			}

			EvtBase<EvtDelegate>.Register("flowEventLevelOnMapSelected", OnLevelSelected);
			EvtBase<EvtDelegate>.Register("flowEventGateOnMapSelected", OnGateSelected);
			EvtBase<EvtDelegate>.Register("lastLevelCompletedShouldBeShowed", OnLastLevelCompletedShouldBeShowed);

			if (dataLibrary != null)
			{
				dataLibrary.onGameDataRequireUpdate += CheckSomeDataUpdate;
				dataLibrary.onUserWasSwitched += HandleUserNameChange;
			}
			if (challengeController != null)
			{
				challengeController.onChallengeAwaitsConfirmation += OnChallengeAwaitsConfirmation;
			}
			if (remoteContentManager != null)
			{
				remoteContentManager.onDownloadingEnd += OnDownloadingEnd;
			}
			if (quaravelHelpers != null)
			{
				quaravelHelpers.onAuthorizationChange += OnAuthorizedUserLevelChange;
			}
			MapManager mapManager = weakMapManager.Get();
			if (mapManager != null)
			{
				mapManager.onLastVisibleLevelChange += OnLastVisibleLevelChange;
			}

			UpdatePlayerPilePosition();

			// Picks the pool session from the level set entry of the current unlocked level, which
			// is 1-based while the set is 0-based; e.g. unlocked level 12 with 10 available levels
			// gives index 11, which is clamped to 9.
			if (!SmartPool.adaptiveMeasure)
			{
				var lvlSet = dataLibrary.gameData.GetLevelsSet();
				var lvlCount = dataLibrary.AvailableLevelsCount;
				var lvlNum = dataLibrary.userData.unlockedLevel.GetValue() - 1;
				if (lvlNum >= lvlCount)
				{
					lvlNum = lvlCount - 1;
				}
				var assetsSession = lvlSet[lvlNum];
				SmartPool.instance.sessionName = assetsSession;
			}

			//remove possible done when game will close after game play
			parent.CleanValue("gameWillComplete");

			Garravel.MonoSingleton<ThemeMusic>.instance.PlayMusic(MusicType.MAP_MUSIC);
			
			// Most checks below begin by testing IsActive, so once a transition performed by an
			// earlier check has made this state inactive, the later checks do nothing.
			AskForReview();
			CheckBoosterUnlocked();
			CheckSpinner();
			CheckLevelUnlock();
			CheckSomeDataUpdate();
			CheckPurchaseTutorial();
			CheckClaimFreeHc();
			CheckInviteFriends();
			CheckRemainingExtraGoldForDailyVideo();
		}

		/// <summary>
		/// Removes every subscription made in OnEnter so no handler fires after leaving; the
		/// review-dialog handlers are not touched here and remove themselves only when a response
		/// arrives.
		/// </summary>
		protected override void OnExit()
		{
			EvtBase<EvtDelegate>.Unregister("flowEventLevelOnMapSelected", OnLevelSelected);
			EvtBase<EvtDelegate>.Unregister("flowEventGateOnMapSelected", OnGateSelected);
			EvtBase<EvtDelegate>.Unregister("lastLevelCompletedShouldBeShowed", OnLastLevelCompletedShouldBeShowed);

			if (dataLibrary != null)
			{
				dataLibrary.onGameDataRequireUpdate -= CheckSomeDataUpdate;
				dataLibrary.onUserWasSwitched -= HandleUserNameChange;
			}
			if (challengeController != null)
			{
				challengeController.onChallengeAwaitsConfirmation -= OnChallengeAwaitsConfirmation;
			}
			if (remoteContentManager != null)
			{
				remoteContentManager.onDownloadingEnd -= OnDownloadingEnd;
			}
			if (quaravelHelpers != null)
			{
				quaravelHelpers.onAuthorizationChange -= OnAuthorizedUserLevelChange;
			}
			MapManager mapManager = weakMapManager.Get();
			if (mapManager != null)
			{
				mapManager.onLastVisibleLevelChange -= OnLastVisibleLevelChange;
			}
			
			base.OnExit();
		}

		#endregion


		/// <summary>
		/// A change in the last visible level can reveal a pending unlock, so the unlock check runs
		/// first and the pending-data chain after it.
		/// </summary>
		void OnLastVisibleLevelChange()
		{
			CheckLevelUnlock();
			CheckSomeDataUpdate();
		}

		#region Data checkers and event handlers

		void OnLevelSelected()
		{
			onLevelSelected.Perform();
		}

		/// <summary>
		/// Acts only when UserData.ShouldLockOnCurrentGate(0) is true, and then selects the first
		/// level of the next world; e.g. unlockedGate 2 gives world number 3, which is clamped to
		/// 1..WORLDS.Length and read at index 2. Otherwise a gate tap does nothing here.
		/// </summary>
		void OnGateSelected()
		{
			if (UserData.ShouldLockOnCurrentGate(0))
			{
				var currentWorldNumber = dataLibrary.userData.unlockedGate.GetValue() + 1;
				currentWorldNumber = Mathf.Clamp(currentWorldNumber, 1, QuaravelConstants.WORLDS.Length);
				var currentWorld = QuaravelConstants.WORLDS[currentWorldNumber - 1];

				dataLibrary.SetSelectedLevel(currentWorld.firstLevel);
				onLevelSelected.Perform();
			}
		}

		void OnLastLevelCompletedShouldBeShowed()
		{
			// Synchronize level / gate not required, need to check popups
			CheckSomeDataUpdate();
		}

		/// <summary>
		/// Places the pile at the gate position when locked on the current gate. Otherwise it goes
		/// to the unlocked level, or to the one before it while the unlock animation is behind, so
		/// the animation can move it forward. E.g. animated 4 and unlocked 5 give level 4, while 5
		/// and 5 give level 5; both values are clamped to 1..last level first.
		/// </summary>
		void UpdatePlayerPilePosition()
		{
			if (!updatePlayerFacePilePositionOnOnEnableEnabled)
			{
				return;
			}

			var mapManager = weakMapManager.Get();
			var playerPile = weakPlayerPile.Get();
			var pileTransform = playerPile.transform;

			//for next overloads, we would update it
			updatePlayerFacePilePositionOnOnEnableEnabled = false;

			var animatedUnlockedLevel = dataLibrary.userData.animatedUnlockedLevel.GetValue();
			var unlockedLevel = dataLibrary.userData.unlockedLevel.GetValue();
			var allLevelCount = mapManager.GetLastLevelNumber();

			animatedUnlockedLevel = animatedUnlockedLevel.Clamp(1, allLevelCount);
			unlockedLevel = unlockedLevel.Clamp(1, allLevelCount);

			var leveltoSet = unlockedLevel;
			if (animatedUnlockedLevel < unlockedLevel)
			{
				--leveltoSet;
			}

			if (UserData.ShouldLockOnCurrentGate(0))
			{
				pileTransform.position = mapManager.GetPlayerGatePileWorldPosition();
			}
			else
			{
				pileTransform.position = mapManager.GetPlayerPileWorldPosition(leveltoSet);
			}
		}

		/// <summary>
		/// Fires newLevelUnlocked only when the animation is behind and the new level is already
		/// visible; e.g. animated 7, unlocked 8 and last visible 10 fire it, but last visible 7
		/// does not. Otherwise it may auto-open the next level's info.
		/// </summary>
		void CheckLevelUnlock()
		{
			if (!IsActive)
			{
				return;
			}

			var mapManager = weakMapManager.Get();
			var animatedUnlockedLevel = dataLibrary.userData.animatedUnlockedLevel.GetValue();
			var unlockedLevel = dataLibrary.userData.unlockedLevel.GetValue();
			var allLevelCount = mapManager.GetLastLevelNumber();
			var lastVisibleLevelNumber = mapManager.LastVisibleLevelNumber();

			unlockedLevel = unlockedLevel.Clamp(1, allLevelCount);
			animatedUnlockedLevel = animatedUnlockedLevel.Clamp(1, allLevelCount);

			if (animatedUnlockedLevel < unlockedLevel && unlockedLevel <= lastVisibleLevelNumber)
			{
				newLevelUnlocked.Perform();
			}
			else
			{
				if (dataLibrary.sessionData.autoOpenLevelInfoOnMapViewShow)
				{
					TryOpenNextLevelInfoPopup();
				}
			}
		}

		/// <summary>
		/// The watched flag is written before the transition, so the tutorial is offered once even
		/// if it is left early; it is skipped under autoWin.
		/// </summary>
		void CheckPurchaseTutorial()
		{
			if (IsActive)
			{
				var dataLibrary = this.dataLibrary;
				var gameData = dataLibrary.gameData;
				var userData = dataLibrary.userData;

				if (!ApplicationFlow.autoWin
						&& userData.unlockedLevel.GetValue() >= gameData.ShopTutorialEnabledOnLevel
						&& !userData.GetCustomScalar<bool>("purchaseTutorialWatched"))
				{
					dataLibrary.userData.SetCustomData("purchaseTutorialWatched", true);
					onPurchaseItemsTutorial.Perform();
				}
			}
		}

		/// <summary>
		/// No flag is stored here, so this fires on every entry until WasFreeHardCurrencyGived
		/// reports true.
		/// </summary>
		void CheckClaimFreeHc()
		{
			if (IsActive)
			{
				var dataLibrary = this.dataLibrary;
				var gameData = dataLibrary.gameData;
				var userData = dataLibrary.userData;

				if (!ApplicationFlow.autoWin
					&& !userData.WasFreeHardCurrencyGived()
					&& userData.unlockedLevel.GetValue() >= gameData.ClaimFreeHcLevel)
				{
					onUserShouldClaimFreeHc.Perform();
				}
			}
		}

		/// <summary>
		/// Runs a three-phase reminder for authorized users. After enough played sessions it shows
		/// once and marks the first phase done. It then shows at most once per second-period
		/// duration while the second-period counter is within its limit, and after that at most
		/// once per third-period duration. Zero config values fall back to defaults.
		/// </summary>
		private void CheckInviteFriends()
		{
			if (IsActive && ApplicationManager.instance.facebookService.isUserAuthorized)
			{
				var dataLibrary = this.dataLibrary;
				var gameData = dataLibrary.gameData;
				var userData = dataLibrary.userData;

				int inviteReminderFirstPeriodSessionsCount = gameData.InviteReminderFirstPeriodSessionsCount;
				int inviteReminderSecondPeriodCount = gameData.InviteReminderSecondPeriodCount;
				int inviteReminderSecondPeriodDurationInSeconds = gameData.InviteReminderSecondPeriodDurationInSeconds;
				int inviteReminderThirdPeriodDurationInSeconds = gameData.InviteReminderThirdPeriodDurationInSeconds;

				// Backward compatibility support, if GD isn't defined.
				inviteReminderFirstPeriodSessionsCount = inviteReminderFirstPeriodSessionsCount == 0 ? 2 : inviteReminderFirstPeriodSessionsCount;
				inviteReminderSecondPeriodCount = inviteReminderSecondPeriodCount == 0 ? 7 : inviteReminderSecondPeriodCount;
				inviteReminderSecondPeriodDurationInSeconds = inviteReminderSecondPeriodDurationInSeconds == 0 ? TimeUtils.SECONDS_IN_DAY : inviteReminderSecondPeriodDurationInSeconds;
				inviteReminderThirdPeriodDurationInSeconds = inviteReminderThirdPeriodDurationInSeconds == 0 ? 7 * TimeUtils.SECONDS_IN_DAY : inviteReminderThirdPeriodDurationInSeconds;

				long currentTimestamp = (long)TimeUtils.GetTimestampInSeconds();
				// Stores the shown time, using now when passed 0, then opens the reminder popup,
				// whose button starts a friend invite.
				Action<long> showInvitePopup = (timestamp) =>
				{
					userData.SetCustomData("inviteReminderLastShowedTimestamp", timestamp == 0 ? currentTimestamp : timestamp);
					var popupInviteReminder = ApplicationManager.instance.popupFactory.Show("FacebookInviteReminder") as GenericPopupWithOneButton;
					popupInviteReminder.SetTitleLocalizationKey("facebook_invite_reminder.title");
					popupInviteReminder.SetMessageLocalizationKey("facebook_invite_reminder.message");
					popupInviteReminder.SetButton1LabelLocalizationKey("facebook_invite_reminder.button");
					popupInviteReminder.onButton1Click += (p) =>
					{
						ApplicationManager.instance.facebookService.InviteFriends(DeltaDNAMetricsParameters.InviteSource.Reminder, p);
					};
				};

				bool inviteReminderShowedAfterFirstPeriod = userData.GetCustomScalar<bool>("inviteReminderShowedAfterFirstPeriod");
				if (inviteReminderShowedAfterFirstPeriod)
				{
					// Reminder sessions calculation from the last invite reminder.
					long inviteReminderLastShowedTimestamp = userData.GetCustomScalar<long>("inviteReminderLastShowedTimestamp");
					// Measured from the stored time, which advances only by whole periods.
					long timePassedFromLastReminder = currentTimestamp - inviteReminderLastShowedTimestamp;
					int inviteReminderShowedDuringSecondPeriod = userData.GetCustomScalar<int>("inviteReminderShowedDuringSecondPeriod");
					if (inviteReminderShowedDuringSecondPeriod <= inviteReminderSecondPeriodCount)
					{
						// 1 reminder per 24h limitation.
						long showedRemindersCountSinceLastReminderTimestamp = timePassedFromLastReminder / inviteReminderSecondPeriodDurationInSeconds;
						if (showedRemindersCountSinceLastReminderTimestamp > 0)
						{
							// Advances by whole periods to keep the schedule aligned. E.g. with a
							// duration of 86400 and 200000 seconds passed, the count is 2 and the
							// stored time moves forward 172800; the counter grows by 2 while one
							// popup is shown.
							inviteReminderLastShowedTimestamp += showedRemindersCountSinceLastReminderTimestamp * inviteReminderSecondPeriodDurationInSeconds;
							userData.SetCustomData("inviteReminderShowedDuringSecondPeriod", inviteReminderShowedDuringSecondPeriod + showedRemindersCountSinceLastReminderTimestamp);
							showInvitePopup(inviteReminderLastShowedTimestamp);
						}
					}
					else
					{
						// 1 reminder per week limitation.
						long showedRemindersCountSinceLastReminderTimestamp = timePassedFromLastReminder / inviteReminderThirdPeriodDurationInSeconds;
						if (showedRemindersCountSinceLastReminderTimestamp > 0)
						{
							// Same whole-period step as the second phase, but no counter is kept,
							// so this phase never ends.
							inviteReminderLastShowedTimestamp += showedRemindersCountSinceLastReminderTimestamp * inviteReminderThirdPeriodDurationInSeconds;
							showInvitePopup(inviteReminderLastShowedTimestamp);
						}
					}
				}
				else if (dataLibrary.GetTotalPlayedSessionsCount() >= inviteReminderFirstPeriodSessionsCount)
				{
					userData.SetCustomData("inviteReminderShowedAfterFirstPeriod", true);
					showInvitePopup(0);
				}
			}
		}

		/// <summary>
		/// Takes the first booster, in enumeration order, that requires a pass level, is unlocked
		/// at the current level and is not yet marked unlocked for the user. It stores that
		/// booster's name in sessionData.unlockedBoostName and stops, so at most one booster is
		/// reported per call.
		/// </summary>
		void CheckBoosterUnlocked()
		{
			if (IsActive)
			{
				var dataLibrary = this.dataLibrary;
				var gameData = dataLibrary.gameData;
				var userData = dataLibrary.userData;

				int currentLevel = userData.unlockedLevel.GetValue();
				var boosters = gameData.EnumerateBoosters();
				foreach (var boosterSingle in boosters)
				{
					if (boosterSingle.requiredPassLevel > 0 && 
						boosterSingle.IsUnlocked(currentLevel) && 
						!userData.IsBoosterUnlocked(boosterSingle.name))
					{
						var sessionData = dataLibrary.sessionData;
						sessionData.unlockedBoostName = boosterSingle.name;

						this.onBoosterUnlocked.Perform();
						break;
					}
				}
			}
		}

		/// <summary>
		/// The unlock popup takes precedence; the unclaimed-reward transition is considered only
		/// after that popup was shown.
		/// </summary>
		void CheckSpinner()
		{
			if (IsActive)
			{
				var dataLibrary = this.dataLibrary;

				if (dataLibrary.IsSpinnerUnlocked())
				{
					if (!dataLibrary.WasSpinnerUnlockPopupShowed())
					{
						this.onSpinnerUnlocked.Perform();
					}
					else if (dataLibrary.UnclaimedSpinRewardExists())
					{
						this.onSpinnerUnclaimedReward.Perform();
					}
				}
			}
		}

		/// <summary>
		/// Clears the auto-open flag first, so the request is used up even on the early returns.
		/// The target is the last played level plus one, and it must be within the visible levels,
		/// the map and the unlocked level; e.g. last played 5, unlocked 6 and visible 10 select 6.
		/// Under a gate lock it selects the unlocked level instead.
		/// </summary>
		void TryOpenNextLevelInfoPopup()
		{
			var mapManager = weakMapManager.Get();
			dataLibrary.sessionData.autoOpenLevelInfoOnMapViewShow = false;
			int lastPlayedLevel = (int)dataLibrary.sessionData.lastPlayedLevel;
			int lastPlayableLevel = lastPlayedLevel + 1;
			int unlockedLevel = dataLibrary.userData.unlockedLevel.GetValue();
			int lastMapLevel = mapManager.GetLastLevelNumber();
			int lastVisibleLevelNumber = mapManager.LastVisibleLevelNumber();
		
			bool isMaximumVisibleLevel = lastPlayableLevel > lastVisibleLevelNumber;
			bool isMaximumMapLevel = lastPlayableLevel > lastMapLevel;
			if (isMaximumVisibleLevel || isMaximumMapLevel)
			{
				return;
			}
		
			if (lastPlayableLevel > unlockedLevel)
			{
				return;
			}
		
			var shouldLockOnCurrentGate = UserData.ShouldLockOnCurrentGate(lastPlayableLevel);
			if (shouldLockOnCurrentGate)
			{
				lastPlayableLevel = dataLibrary.userData.unlockedLevel.GetValue();
			}
		
			dataLibrary.SetSelectedLevel(lastPlayableLevel);
			OnLevelSelected();
		}

		/// <summary>
		/// Checks conditions in priority order, and the first one that matches performs its
		/// transition and returns. The order is a game data update, the last-level popup, completed
		/// challenges, unfinished currency purchases, and the over-3G download question. Only when
		/// none match does it fall through to the progress sync check.
		/// </summary>
		void CheckSomeDataUpdate()
		{
			if (!IsActive)
			{
				return;
			}

			if (dataLibrary == null)
			{
				return;
			}

			if (dataLibrary.gameDataRequireUpdate)
			{
				onGameDataRequireUpdate.Perform();
				return;
			}

			var sessionData = dataLibrary.sessionData;
			var gameData = dataLibrary.gameData;
			if (sessionData == null || gameData == null)
			{
				return;
			}

			// check this first - it requires not synchronization
			if (GameUtils.LastLevelCompletedPopupShouldBeShowed()
				&& sessionData.allMapFragmentsWasAvailableOnMapSetup)
			{
				// Cleared before the transition so the last-level popup fires once per map setup.
				sessionData.allMapFragmentsWasAvailableOnMapSetup = false;
				onLastLevelCompleted.Perform();
				return;
			}

			if (challengeController.AnyChallengeIsCompleted)
			{
				onChallengeRequireConfirmation.Perform();
				return;
			}
			if (!userWasAskedForUnfinishedHCPurchases && shopController.AnyItemWaitForConfirmation)
			{
				userWasAskedForUnfinishedHCPurchases = true;
				onContinueUnfinishedHCPurchases.Perform();
				return;
			}

			// Asks only while the user has not yet answered and the last download error was the
			// over-3G block; OnDownloadingEnd re-runs this chain, so a download ending with that
			// error can raise the question.
			if (!dataLibrary.WasUserAskedForUse3GForDownloadingHeavyFiles && remoteContentManager.GetLastErrorCode() == RemoteContentManager.ErrorCode.NotAllowedDownloadingOver3G)
			{
				onAskForDownloadingFilesOver3G.Perform();
				return;
			}

			CheckUserLevelChange();
		}

		void HandleUserNameChange()
		{
			onUserNameChange.Perform();
		}

		void OnChallengeAwaitsConfirmation(ChallengeControllerInternals.ReadOnlyChallenge challenge)
		{
			CheckSomeDataUpdate();
		}

		void OnDownloadingEnd()
		{
			CheckSomeDataUpdate();
		}

		void OnAuthorizedUserLevelChange()
		{
			CheckUserLevelChange();
		}

		/// <summary>
		/// Reached at the end of the data chain and directly on authorization change; the session
		/// flag ignoreProgressSynchronization suppresses it.
		/// </summary>
		void CheckUserLevelChange()
		{
			if (!IsActive)
			{
				return;
			}

			if (GameUtils.RequireSynchronization() && !dataLibrary.sessionData.ignoreProgressSynchronization)
			{
				onProgressRequireSynchronize.Perform();
			}
		}

		void CheckRemainingExtraGoldForDailyVideo()
		{
			if (!IsActive)
			{
				return;
			}

			if (dataLibrary.userData.extraGoldForDailyVideo.GetValue() > 0)
			{
				onUserHasExtraGoldForDailyVideo.Perform();
			}
		}

		/// <summary>
		/// A never-ask-again answer stops the prompt. A review-now answer stops it only while the
		/// stored version equals the current one, ignoring case. An ask-later answer waits
		/// NextAskForReviewAfterAskLater seconds from the last ask, and then every usage threshold
		/// must be met.
		/// </summary>
		void AskForReview()
		{
			GameData gameData = this.dataLibrary.gameData;
			UserData userData = this.dataLibrary.userData;
			SessionData sessionData = this.dataLibrary.sessionData;

			DataLibrary.ReviewUserResponse lastReviewUserResponse = this.dataLibrary.GetLastReviewUserResponse();
			if (lastReviewUserResponse == DataLibrary.ReviewUserResponse.NeverAskAgain)
			{
				Debug.Log("AskForReview: user won't ask - selected never ask again.");
				return;
			}
			if (lastReviewUserResponse == DataLibrary.ReviewUserResponse.ReviewNow)
			{
				string currentGameVersion = StateLevelSelect.GetCurrentGameVersion();
				string lastReviewGameVersion = this.dataLibrary.GetLastReviewGameVersion();

				if (string.Equals(currentGameVersion, lastReviewGameVersion, StringComparison.OrdinalIgnoreCase))
				{
					Debug.Log("AskForReview: curent version was reviewd.");
					return;
				}
			}

			DateTime timeUtcNow = DateTime.UtcNow;
			DateTime? lastReviewAskTime = this.dataLibrary.GetLastReviewAskTime();
			if (lastReviewUserResponse == DataLibrary.ReviewUserResponse.AskLater)
			{
				// E.g. an ask at 10:00 UTC with a wait of 3600 leaves 1800 seconds at 10:30, so
				// the method returns.
				double secondsToNextReviewAsk = (lastReviewAskTime.Value
					+ TimeSpan.FromSeconds(gameData.NextAskForReviewAfterAskLater)
					- timeUtcNow).TotalSeconds;
				if (secondsToNextReviewAsk > 0)
				{
					Debug.Log(string.Format("AskForReview: it's not a time for next ask - selected ask later. Seconds to next ask: {0}.",
						secondsToNextReviewAsk));
					return;
				}
			}

			if (this.dataLibrary.SecondsSpendInGame < gameData.AskForReviewAfterSpendingSecondsInGame
				|| this.dataLibrary.GetTotalPlayedSessionsCount() < gameData.TotalGameSessionsToAskForReview
				|| this.dataLibrary.GetTotalPlayedLevels() < gameData.TotalPlayedLevelsToAskForReview
				|| sessionData.playedLevelsForReview < gameData.CurrentSessionPlayedLevelsToAskForReview
				|| userData.unlockedLevel.GetValue() < gameData.RequiredLevelForAskForReview
				|| (gameData.AskForReviewOnlyIfLastPlayedLevelWin && !sessionData.lastLevelWinForReview))
			{
				Debug.Log(string.Format("AskForReview: requirements for ask for review not fulfilled. " +
					"Seconds in game: {0} (required {1}), total game sessions: {2} (required {3}), " +
					"total played levels {4} (required {5}), played levels in current game session: {6} (required {7}), " +
					"last game win: {8} (required: {9}), unlocked level {10} (required {11}).",
					this.dataLibrary.SecondsSpendInGame, gameData.AskForReviewAfterSpendingSecondsInGame,
					this.dataLibrary.GetTotalPlayedSessionsCount(), gameData.TotalGameSessionsToAskForReview,
					this.dataLibrary.GetTotalPlayedLevels(), gameData.TotalPlayedLevelsToAskForReview,
					sessionData.playedLevelsForReview, gameData.CurrentSessionPlayedLevelsToAskForReview,
					sessionData.lastLevelWinForReview, gameData.AskForReviewOnlyIfLastPlayedLevelWin,
					userData.unlockedLevel.GetValue(), gameData.RequiredLevelForAskForReview));
				return;
			}

			Debug.Log("Asking for review!");
			// These session counters are reset before showing, so the current-session thresholds
			// must be met again before the next prompt.
			sessionData.playedLevelsForReview = 0;
			sessionData.lastLevelWinForReview = false;

			// Static events: each handler removes all three, so only the first response is saved
			// and later prompts do not stack duplicate handlers.
			Prime31.EtceteraAndroidManager.askForReviewDontAskAgainEvent += OnReviewDontAskAgain;
			Prime31.EtceteraAndroidManager.askForReviewRemindMeLaterEvent += OnReviewRemindMeLater;
			Prime31.EtceteraAndroidManager.askForReviewWillOpenMarketEvent += OnReviewWillOpenMarket;
			Prime31.EtceteraAndroid.askForReviewSetButtonTitles(
				"review.button_remaind_me_later".LocalizeNotForRendering(),
				"review.button_dont_ask_me_again".LocalizeNotForRendering(),
				"review.button_rate_right_now".LocalizeNotForRendering());
			Prime31.EtceteraAndroid.resetAskForReview();
			Prime31.EtceteraAndroid.askForReviewNow(
				"review.title.android".LocalizeNotForRendering(),
				"review.message.android".LocalizeNotForRendering(),
				false);
		}

		void OnReviewDontAskAgain()
		{
			UnregisterReviewDelegates();
			SaveReviewDataAfterUserResponse(DataLibrary.ReviewUserResponse.NeverAskAgain);
		}

		void OnReviewRemindMeLater()
		{
			UnregisterReviewDelegates();
			SaveReviewDataAfterUserResponse(DataLibrary.ReviewUserResponse.AskLater);
		}

		void OnReviewWillOpenMarket()
		{
			UnregisterReviewDelegates();
			SaveReviewDataAfterUserResponse(DataLibrary.ReviewUserResponse.ReviewNow);
		}

		/// <summary>
		/// Stores the time, answer and current version that AskForReview reads on later entries,
		/// then synchronizes; it does nothing when dataLibrary is null.
		/// </summary>
		void SaveReviewDataAfterUserResponse(DataLibrary.ReviewUserResponse userResponse)
		{
			if (dataLibrary != null)
			{
				Debug.Log(string.Format("AskForReview: userResponse: {0}", userResponse.ToString()));
				dataLibrary.SetLastReviewAskTime(DateTime.UtcNow);
				dataLibrary.SetLastReviewUserResponse(userResponse);
				dataLibrary.SetLastReviewGameVersion(GetCurrentGameVersion());
				dataLibrary.Synchronize();
			}
		}

		void UnregisterReviewDelegates()
		{
			Prime31.EtceteraAndroidManager.askForReviewDontAskAgainEvent -= OnReviewDontAskAgain;
			Prime31.EtceteraAndroidManager.askForReviewRemindMeLaterEvent -= OnReviewRemindMeLater;
			Prime31.EtceteraAndroidManager.askForReviewWillOpenMarketEvent -= OnReviewWillOpenMarket;
		}

		/// <summary>
		/// Returns an empty string when no version info exists, and that value is what gets stored
		/// and compared.
		/// </summary>
		static string GetCurrentGameVersion()
		{
			var versionInfo = VersionInfo.GetDefaultVersionInfo();
			return versionInfo != null ? versionInfo.version : string.Empty;
		}

		#endregion
	}
}
