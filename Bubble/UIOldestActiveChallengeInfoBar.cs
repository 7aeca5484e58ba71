/*
 * Shows a bar for the oldest active challenge reported by ChallengesController. The bar holds
 * progress toward the global threshold, the user's score, the time left, an icon and a title that
 * depends on authorization. OnEnable subscribes to challenge, authorization and reachability
 * events and applies the current challenge without animation. OnDisable undoes those
 * subscriptions, closes an open info popup, aborts the progress animation and stops the timer.
 * HandleChallengeDataUpdate decides whether the bar slides in, slides out, or slides out and back
 * with new content, using the updateAndShowContentAfterHide flag that OnFullyHidden reads. Update
 * opens the info popup for a challenge whose id is not yet recorded in commonData.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Garravel;
using CaldaDex.Popups;


public class UIOldestActiveChallengeInfoBar : MonoBehaviour {
	/// <summary>
	/// Key in commonData under which a dictionary of challenge ids whose info popup was closed is
	/// stored.
	/// </summary>
	const string ALL_SHOWED_INFO_POPUPS_FOR_CHALLENGES = "showed_challenge_info";

	[NotEmptyReference()]
	public GameObject container;
	[NotEmptyReference()]
	public UISprite totalProgressBar;
	[NotEmptyReference()]
	public UILabel totalProgressLabel;
	[NotEmptyReference()]
	public UILabel userProgressLabel;
	[NotEmptyReference()]
	public UILabel challengeNameLabel;
	[NotEmptyReference()]
	public UILabel timeLeftLabel;
	[NotEmptyReference()]
	public UIButton infoButton;
	[NotEmptyReference()]
	public UIButton connectButton;
	[NotEmptyReference()]
	public GameObject withInternetConnection;
	[NotEmptyReference()]
	public GameObject withoutInternetConnection;

	public UnityEditorSpacer iconElements;

	[NotEmptyReference()]
	public UISpriteDictionarySerializableObject challengeIconDictionary;
	[NotEmptyReference()]
	public UISprite icon;

	QuaravelHelpers quaravelHelpers;
	ChallengeControllerInternals.ReadOnlyChallenge lastChallenge;
	/// <summary>
	/// Length in seconds of the slide-in and slide-out tweens.
	/// </summary>
	public float moveInOutDuration = 0.3f;

	public UnityEditorSpacer showHideAnimation;

	public Vector3 visiblePosition;
	public Vector3 hiddenPosition;

	ChallengesController challengeController;
	ChallengeType lastChallengeType;
	long lastChallengeID;
	/// <summary>
	/// Logical visibility, set at the start of Show and Hide before any tween has finished.
	/// </summary>
	bool visible;
	/// <summary>
	/// True only while an animated hide runs; OnFullyHidden and Show clear it.
	/// </summary>
	bool hideAnimationInProgress;
	/// <summary>
	/// Tells OnFullyHidden to load lastChallenge and slide back in, instead of deactivating the
	/// container.
	/// </summary>
	bool updateAndShowContentAfterHide;

	BaseAction updateProgressValueAction;
	/// <summary>
	/// The token taken when the progress action starts is passed to Abort to stop that run.
	/// </summary>
	ulong updateProgressValueActionToken;

	bool timerRegistered;
	/// <summary>
	/// Interval last passed to the scheduler, compared by RegisterTimer to avoid rescheduling at
	/// the same rate.
	/// </summary>
	int registeredTick;

	protected void Awake() {
		// The bar starts inactive at the hidden position, so the first animated Show slides in
		// from there.
		container.transform.localPosition = hiddenPosition;
		container.SetActive(false);
	}

	protected void OnEnable() {
		var applicationManager = ApplicationManager.instance;

		challengeController = applicationManager.challengeController;
		challengeController.onOldestActiveChallengeBegin += OnOldestActiveChallengeBegin;
		challengeController.onOldestActiveChallengeUpdate += OnOldestActiveChallengeUpdate;
		challengeController.onOldestActiveChallengeEnd += OnOldestActiveChallengeEnd;

		quaravelHelpers = applicationManager.quaravelHelpers;
		quaravelHelpers.onQuaravelAuthorizationChange += OnAuthorizationChange;

		// Applies the current state without animation; if a challenge exists, Show registers the
		// timer.
		HandleChallengeDataUpdate(challengeController.OldestActiveChallenge, false);

		if ( infoButton ) {
			EventDelegate.Add(infoButton.onClick, OnInfoClick);
		}

		if ( connectButton ) {
			EventDelegate.Add(connectButton.onClick, OnConnectClick);
		}

		// OnDisable stops the timer but leaves visible set, so a re-enable with a challenge still
		// showing must restart it; RegisterTimer does nothing if it is already scheduled at the
		// same tick.
		if ( visible && lastChallenge != null ) {
			RegisterTimer();
		}

		UpdateAuthDependentElements();

		ApplicationUtils.onInternetReachabilityChange += OnInternetReachabilityChange;
		// Called once with the current status so both connection objects match it right away.
		OnInternetReachabilityChange(ApplicationUtils.NetworkReachability);
	}

	protected void OnDisable() {
		ApplicationUtils.onInternetReachabilityChange -= OnInternetReachabilityChange;

		// The popup reference is cleared here as well as in its onClosed handler.
		if ( openedChallengeInfoPopup != null ) {
			openedChallengeInfoPopup.Close();
		}
		openedChallengeInfoPopup = null;

		if ( challengeController != null ) {
			challengeController.onOldestActiveChallengeBegin -= OnOldestActiveChallengeBegin;
			challengeController.onOldestActiveChallengeUpdate -= OnOldestActiveChallengeUpdate;
			challengeController.onOldestActiveChallengeEnd -= OnOldestActiveChallengeEnd;
		}
		challengeController = null;

		if ( quaravelHelpers != null ) {
			quaravelHelpers.onQuaravelAuthorizationChange -= OnAuthorizationChange;
		}

		if ( infoButton ) {
			EventDelegate.Remove(infoButton.onClick, OnInfoClick);
		}

		if ( connectButton ) {
			EventDelegate.Remove(connectButton.onClick, OnConnectClick);
		}

		if ( updateProgressValueAction != null ) {
			updateProgressValueAction.Abort(updateProgressValueActionToken);
		}
		updateProgressValueAction = null;

		UnregisterTimer();
	}

	void OnInternetReachabilityChange(NetworkReachability status) {
		bool networkReachable = true;

		// Every status other than NotReachable counts as reachable.
		if ( status == NetworkReachability.NotReachable ) {
			networkReachable = false;
		}

		if ( withInternetConnection ) {
			withInternetConnection.SetActive(networkReachable);
		}

		if ( withoutInternetConnection ) {
			withoutInternetConnection.SetActive(!networkReachable);
		}
	}

	protected void Update() {
		// Polled each frame; the flag stays set while a popup is already open, so the attempt
		// repeats until it succeeds or is skipped.
		if ( lastChallengeWasChange ) {
			ShowInfoChallengePopupIfWasNotShowed();
		}
	}

	void OnAuthorizationChange(QuaravelHelpers.AuthorizationChangeType changeType) {
		UpdateAuthDependentElements();
	}

	void OnOldestActiveChallengeBegin(ChallengeControllerInternals.ReadOnlyChallenge challenge) {
		HandleChallengeDataUpdate(challenge, true);
	}

	void OnOldestActiveChallengeUpdate(ChallengeControllerInternals.ReadOnlyChallenge challenge) {
		HandleChallengeDataUpdate(challenge, true);
	}

	void OnOldestActiveChallengeEnd(ChallengeControllerInternals.ReadOnlyChallenge obj) {
		// The end of a challenge is handled as if there were no challenge.
		HandleChallengeDataUpdate(null, true);
	}

	void OnInfoClick() {
		ShowInfoChallengePopup();
	}

	void OnConnectClick() {
		ApplicationManager.instance.quaravelHelpers.Authorize();
	}

	void HandleChallengeDataUpdate(ChallengeControllerInternals.ReadOnlyChallenge challenge, bool animated) {
		bool hasChallenge = challenge != null;

		// This branch runs when the bar must appear or disappear.
		if ( hasChallenge != visible ) {
			lastChallenge = challenge;
			lastChallengeWasChange = true;
			// Clearing the flag drops a re-show queued earlier, so a pending hide ends with the
			// bar hidden.
			updateAndShowContentAfterHide = false;

			if ( hasChallenge ) {
				// Rather than cutting the slide-out short, the content is loaded and the bar is
				// slid back in once the hide finishes.
				if ( animated && hideAnimationInProgress ) {
					updateAndShowContentAfterHide = true;
				} else {
					UpdateContent(challenge, animated);
					Show(animated);
				}
			} else {
				Hide(animated);
			}
		} else if ( hasChallenge ) {
			var data = challenge.data;
			// The id and type are recorded before hiding, so later updates for the same challenge
			// during the hide take the in-place branch.
			if ( lastChallenge == null || data.id != lastChallengeID || data.type != lastChallengeType ) {
				lastChallenge = challenge;
				lastChallengeWasChange = true;
				lastChallengeID = data.id;
				lastChallengeType = data.type;

				if ( animated ) {
					updateAndShowContentAfterHide = true;
					Hide(true);	// update will be made and show will be called on hide finish
				} else {
					UpdateContent(challenge, false);
					Show(false);
				}
			} else {
				lastChallenge = challenge;
				lastChallengeWasChange = true;

				UpdateContent(challenge, animated);
			}
		} else {
			lastChallenge = challenge;
			lastChallengeWasChange = true;
		}
	}

	void Show(bool animated) {
		// Repeated calls return here, so a running slide-in is not restarted.
		if ( visible ) {
			return;
		}

		visible = true;

		RegisterTimer();

		hideAnimationInProgress = false;

		container.SetActive(true);

		if ( animated ) {
			// NGUI's Begin reuses the tween component on the container, so onFinished is cleared
			// to remove a handler added by an earlier hide.
			var positionTween = TweenPosition.Begin(container, moveInOutDuration, visiblePosition);
			positionTween.method = UITweener.Method.EaseOut;
			positionTween.onFinished.Clear();
			EventDelegate.Add(positionTween.onFinished, OnFullyShowed);
		} else {
			// Running tweens are disabled so none can move the bar after it is placed directly.
			nGUIGameObjectHelpers.DisableUITweens(container, true);
			container.transform.localPosition = visiblePosition;
		}
	}

	void Hide(bool animated) {
		if ( !visible ) {
			return;
		}

		visible = false;

		UnregisterTimer();

		hideAnimationInProgress = animated;

		if ( animated ) {
			var positionTween = TweenPosition.Begin(container, moveInOutDuration, hiddenPosition);
			positionTween.method = UITweener.Method.EaseIn;
			positionTween.onFinished.Clear();
			EventDelegate.Add(positionTween.onFinished, OnFullyHidden);
		} else {
			nGUIGameObjectHelpers.DisableUITweens(container, true);
			container.transform.localPosition = hiddenPosition;
		}
	}

	void OnFullyShowed() {
		container.SetActive(false);
		container.SetActive(true); // forcing panel update
	}

	void OnFullyHidden() {
		hideAnimationInProgress = false;
		// The container is filled and shown again only when a re-show was queued and a challenge
		// is still known.
		if ( updateAndShowContentAfterHide && lastChallenge != null ) {
			UpdateContent(lastChallenge, false);
			Show(true);
		} else {
			// The container is deactivated only after the slide-out completes.
			container.SetActive(false);
		}
	}

	void UpdateContent(ChallengeControllerInternals.ReadOnlyChallenge challenge, bool animated) {
		lastChallenge = challenge;
		lastChallengeWasChange = true;

		if ( lastChallenge == null ) {
			lastChallengeID = -1;
			lastChallengeType = ChallengeType.GetScore;
			return;
		} else {
			lastChallengeID = challenge.data.id;
			lastChallengeType = challenge.data.type;
		}


		if ( totalProgressBar ) {
			// Set total progress bar value:
			// if challenge has completion threshold in global score than bar value is global score / min score to complete
			// if no threshold set then fill value to 1 (100%)
			float globalProgressBarValue;
			int minGlobalProgressToComplete = (int)lastChallenge.data.minGlobalProgressToComplete;
			// A threshold above 1 gives the fraction reached: a global progress of 250 against
			// 1000 fills 0.25, and 1500 is clamped to 1. A threshold of 0 or 1 shows a full bar.
			// The cast to int drops any fraction of the threshold.
			if ( minGlobalProgressToComplete > 1 ) {
				globalProgressBarValue = Mathf.Clamp01( (float) lastChallenge.globalProgress / (float) minGlobalProgressToComplete );
			} else {
				globalProgressBarValue = 1f;
			}

			// Any running fill animation is aborted so two never write fillAmount at the same
			// time.
			if ( updateProgressValueAction != null ) {
				updateProgressValueAction.Abort(updateProgressValueActionToken);
			}
			updateProgressValueAction = null;

			if ( animated ) {
				// Tweens fillAmount from its current value to the target over 0.3 seconds, then
				// clears the stored action.
				updateProgressValueAction = Sequence.Give(
					UpdateValue.Give(totalProgressBar.fillAmount, globalProgressBarValue, 0.3f, UpdateTotalProgressBar, false),
					Call.Give(UpdateProgressBarCompleted)
				);
				updateProgressValueActionToken = updateProgressValueAction.token;
				
				updateProgressValueAction.Start(gameObject);
			} else {
				totalProgressBar.fillAmount = globalProgressBarValue;
			}
		}

		if ( totalProgressLabel ) {
			// Set total progress bar status
			if ( lastChallenge.IsMinAchived() ) {
				totalProgressLabel.SetLocalizationKey("challenge_bar.min_progress_exceding"); // text "Min achived"
			} else {
				totalProgressLabel.SetLocalizationKey("challenge_bar.progress_bar_value", lastChallenge.globalProgress, (int)lastChallenge.data.minGlobalProgressToComplete);// text ""X / X""
			}
		}

		if ( userProgressLabel ) {
			// update bottom label: - please spear user-score, not his position in leaderboard. We can;'t compare positions with analogue on leaderbord site
			userProgressLabel.SetLocalizationKey("challenge_bar.user_progress_value",  lastChallenge.totalUserProgress);//  text "e.g. 120,991pts"
		}

		if ( icon ) {
			// The challenge type's name is the lookup key; without a dictionary the icon gets a
			// null atlas and sprite.
			string typeID = challenge.data.type.ToString();

			UIAtlas atlas = null;
			string spriteName = null;

			if ( challengeIconDictionary != null ) {
				challengeIconDictionary.dictionary.GetAtlasAndSpriteName(typeID, out atlas, out spriteName);
			}

			icon.atlas = atlas;
			icon.spriteName = spriteName;
			icon.MakePixelPerfect();
		}

		UpdateTimer();
		UpdateAuthDependentElements();
	}

	void UpdateTotalProgressBar(float value) {
		if ( totalProgressBar ) {
			totalProgressBar.fillAmount = value;
		}
	}

	void UpdateProgressBarCompleted() {
		updateProgressValueAction = null;
	}

	void UpdateTimer() {
		if ( timeLeftLabel != null && lastChallenge != null ) {
			System.DateTime nowLocal = DateTime.UtcNow;
			System.DateTime endTimeLocal = lastChallenge.data.endTime.localTime;

			// Time left is clamped to 0 once the end time has passed.
			int timeLeftSeconds = nowLocal < endTimeLocal ? (int)(endTimeLocal - nowLocal).TotalSeconds : 0;

			// For example, 200000 seconds gives 2 days and the plural key; a value from one to two
			// days gives the singular key.
			int days = timeLeftSeconds / TimeUtils.SECONDS_IN_DAY;
			if ( days > 0 ) {
				if ( days > 1 ) {
					timeLeftLabel.SetLocalizationKey("challenge_bar.time_days", days );		// text "in X days" 
				} else {
					timeLeftLabel.SetLocalizationKey("challenge_bar.time_day", days );		// text "in X day" 
				}

			} else if ( timeLeftSeconds > 0 ) {
				// Under one day, 3725 seconds gives hours 1, minutes 62 % 60 = 2 and seconds 5,
				// shown as 1, 02, 05.
				int hours = timeLeftSeconds / TimeUtils.SECONDS_IN_HOUR;
				int minutes = (timeLeftSeconds / TimeUtils.SECONDS_IN_MINUTE) % TimeUtils.MINUTES_IN_HOUR;
				int seconds = timeLeftSeconds % TimeUtils.SECONDS_IN_MINUTE;

				timeLeftLabel.SetLocalizationKey("challenge_bar.time_hours", hours.ToString(), minutes.ToString("D2"), seconds.ToString("D2"));// text with fotmat ex: 23:49:01
			} else {
				// When no time is left, the "checking" text is shown.
				timeLeftLabel.SetLocalizationKey("challenge_bar.checking");
			}

			// The refresh rate can drop as the end nears, so it is rechecked after each update.
			CheckAndUpdateTick();
		}
	}

	void CheckAndUpdateTick() {
		int newTick = CalculateTick();
		if ( timerRegistered && registeredTick != newTick ) {
			RegisterTimer(newTick);
		}
	}

	/// <summary>
	/// Picks the refresh interval. More than one full day refreshes daily, and one day with more
	/// than one extra hour refreshes hourly. Anything else, such as 1 day 1 hour or 10 hours,
	/// refreshes every second.
	/// </summary>
	int CalculateTick() {
		System.DateTime nowLocal = DateTime.UtcNow;
		System.DateTime endTimeLocal = lastChallenge.data.endTime.localTime;

		int timeLeftSeconds = nowLocal < endTimeLocal ? (int)(endTimeLocal - nowLocal).TotalSeconds : 0;

		int days = timeLeftSeconds / TimeUtils.SECONDS_IN_DAY;
		int hours = (timeLeftSeconds / TimeUtils.SECONDS_IN_HOUR) % TimeUtils.HOURS_IN_DAY;

		if ( days > 1 ) {
			return TimeUtils.SECONDS_IN_DAY;
		} else if ( days > 0 && hours > 1 ) {
			return TimeUtils.SECONDS_IN_HOUR;
		} else {
			return 1;
		}
	}

	void RegisterTimer() {
		RegisterTimer( CalculateTick() );
	}

	void RegisterTimer(int tick) {
		// Nothing happens when UpdateTimer is already scheduled at this tick. Otherwise the old
		// schedule is removed, and UpdateTimer is scheduled again with the new interval and -1 as
		// the last argument.
		if ( !timerRegistered || registeredTick != tick ) {
			bool wasAlreadyRegistered = timerRegistered;
			timerRegistered = true;
			registeredTick = tick;

			var scheduler = Scheduler.Instance;

			if ( wasAlreadyRegistered ) {
				scheduler.Unschedule(UpdateTimer);
			}
			scheduler.Schedule(UpdateTimer, tick, -1);
		}
	}

	void UpdateAuthDependentElements() {
		// A missing quaravelHelpers counts as not authorized.
		bool authorized = quaravelHelpers != null && quaravelHelpers.IsAuthorized;

		if ( userProgressLabel ) {
			userProgressLabel.gameObject.SetActive(authorized);
		}

		if ( connectButton ) {
			connectButton.gameObject.SetActive( !authorized );
		}

		// The title key depends on authorization, and its argument is the localized name built
		// from the challenge type.
		if ( challengeNameLabel && lastChallenge != null ) {
			challengeNameLabel.SetLocalizationKey(
				authorized ? "challenge_bar.title" : "challenge_bar_not_connected.title",
				("challenge_name."
				+ lastChallenge.data.type
				.ToString())
				.Localize());	// text "Total %X" - where %X is name of attribue
		}
	}

	void UnregisterTimer() {
		if ( !timerRegistered ) {
			return;
		}
		timerRegistered = false;

		var scheduler = Scheduler.Instance;
		// The scheduler may already be gone during teardown, so it is checked before use.
		if ( scheduler ) {
			scheduler.Unschedule(UpdateTimer);
		}
	}


	/// <summary>
	/// Set on every challenge change and cleared when the info popup is shown; Update reads it.
	/// </summary>
	bool lastChallengeWasChange;

	/// <summary>
	/// The popup is skipped when the challenge id is already in the stored dictionary.
	/// </summary>
	void ShowInfoChallengePopupIfWasNotShowed() {
		if ( lastChallenge == null ) {
			return;
		}

		var app = ApplicationManager.instance;

		var dataLibrary = app.dataLibrary;
		var commonData = dataLibrary.commonData;

		System.Collections.IDictionary showedPopups = commonData.Get(ALL_SHOWED_INFO_POPUPS_FOR_CHALLENGES) as System.Collections.IDictionary;

		if (showedPopups != null) {
			if (showedPopups.Contains(lastChallenge.data.id.ToString())) {
				return;
			}
		}

		ShowInfoChallengePopup();
	}

	CaldaDex.Popups.ChallengeInfoPopup openedChallengeInfoPopup;

	void ShowInfoChallengePopup() {
		// Only one info popup is open at a time; returning here leaves lastChallengeWasChange set.
		if ( openedChallengeInfoPopup != null ) {
			return;
		}

		lastChallengeWasChange = false;

		if ( lastChallenge == null ) {
			return;
		}

		var app = ApplicationManager.instance;

		var popupFactory = app.popupFactory;
		openedChallengeInfoPopup = popupFactory.Show ("challengeInfo") as CaldaDex.Popups.ChallengeInfoPopup;
		openedChallengeInfoPopup.Setup(app.challengeController, app.dataLibrary, lastChallenge);

		// The id is captured now so the close handler records the challenge that was shown, even
		// if lastChallenge changes meanwhile.
		string challengeID = lastChallenge.data.id.ToString();

		// The id is recorded only when the close button is clicked. The dictionary is created if
		// absent, marked for this id, stored back and synchronized.
		openedChallengeInfoPopup.onCloseClick += delegate(Popup obj) {
			var app2 = ApplicationManager.instance;
			if ( app2 && app2.dataLibrary != null && app2.dataLibrary.userData != null ) {
				var dataLibrary = app2.dataLibrary;
				var commonData = dataLibrary.commonData;

				System.Collections.IDictionary showedPopups = commonData.Get(ALL_SHOWED_INFO_POPUPS_FOR_CHALLENGES) as System.Collections.IDictionary;

				if ( showedPopups == null ) {
					showedPopups = new Dictionary<object, object>();
				}

				showedPopups[ challengeID ] = true;

				commonData.Set(ALL_SHOWED_INFO_POPUPS_FOR_CHALLENGES, showedPopups);
				dataLibrary.Synchronize(false);
			}
		};

		openedChallengeInfoPopup.onClosed += popup => {
			// Unity reports a destroyed component as null, so the handler does nothing after the
			// bar is destroyed.
			if ( this == null ) {
				return;
			}
			openedChallengeInfoPopup = null;
		};
	}
}
