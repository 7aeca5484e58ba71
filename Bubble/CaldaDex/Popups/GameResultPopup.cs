/*
 * Shows the end-of-level result popup. SetResult stores the outcome and switches the win, lose,
 * autoplay, share and retry element groups on or off. It also fills in the score, level number,
 * objective icon and texts, and moves the containers for the leaderboard, which appears only on a
 * win. OnPrepareToShow resets every star set, and OnShowed schedules PlayStarsAnimation 0.2
 * seconds later, which fades in one star per earned star and adds a perfect flourish when all are
 * earned. Each sequence it starts is stored with its token so that CancelStarAnimations can abort
 * it on reshow, hide or destroy. Button clicks are wired in OnEnable and forward to the public
 * PopupAction delegates unless input is ignored.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using JsonFx.Json;
using Garravel;

namespace CaldaDex.Popups
{
	/// <summary>
	/// SetResult must run before the popup is shown: the stars, success and level data it stores
	/// drive the later animation, sounds and texts.
	/// </summary>
	public class GameResultPopup : Match3Popup 
	{
		/// <summary>
		/// One star slot. The off graphic stays visible underneath, on fades in when the star is
		/// earned, particles play as it lands, and perfect flashes when every star is earned.
		/// </summary>
		[Serializable]
		public class StarSet
		{
			public GameObject on;
			public GameObject off;
			public GameObject particles;
			public GameObject perfect;
			public GameObject perfectParticles;

			private UIRect _onRect;
			internal UIRect onRect {
				get 
				{
					// Looked up on first use and reused, since OnPrepareToShow and the perfect
					// flourish set its alpha repeatedly.
					if (_onRect == null) {
						_onRect = on.GetUI();
					}
					
					return _onRect;
				}
			}

			private UIRect _perfectRect;
			internal UIRect perfectRect {
				get 
				{
					if (_perfectRect == null) {
						_perfectRect = perfect.GetUI();
					}
					
					return _perfectRect;
				}
			}
		}
		
		[NotEmptyReference] public UIButton closeButton;
		[NotEmptyReference] public UIButton[] retryButton;

		[NotEmptyReference] public UIButton[] retrySpecialButton;
		[NotEmptyReference] public UIQuaravelLocalizedLabel[] retrySpecialButtonLabels;

		[NotEmptyReference] public UIButton[] nextButton;
		[NotEmptyReference] public UIButton[] exitButton;
		[NotEmptyReference] public UIButton[] shareButton;
		[NotEmptyReference] public UILabel[] nextButtonLabel;
		[NotEmptyReference] public UIQuaravelLocalizedLabel[] nextButtonLabels;

		[NotEmptyReference] public GameObject[] elementsForLoseLife;
		[NotEmptyReference] public GameObject[] elementsForWin;
		[NotEmptyReference] public GameObject[] elementsForLose;
		[NotEmptyReference] public GameObject[] elementsForSurrenderFalse;
		[NotEmptyReference] public GameObject[] elementsForSurrenderFalseButRetryLocked;
		[NotEmptyReference] public GameObject[] elementsForCaseWithAutoplay;
		[NotEmptyReference] public GameObject[] elementsForCaseWithoutAutoplay;

		[NotEmptyReference] public GameObject[] elementsForEnabledShare;
		[NotEmptyReference] public GameObject[] elementsForDisabledShare;

		[NotEmptyReference] public UISprite objectiveIcon;
		[NotEmptyReference] public UIGrid[] buttonsGrid;
		
		[NotEmptyReference] public GameObject starsRegular;
		[NotEmptyReference] public GameObject starsDiamonds;

		[NotEmptyReference] public UISpecialRetryTutorial specialRetryTutorial;
		
		[NotEmptyReference] public GameObject connectButtonsPrefab;
		[NotEmptyReference] public GameObject connectButtonsContainer; 

		[NotEmptyReference] public GameObject watchVideoButtonStateActive;
		[NotEmptyReference] public GameObject watchVideoButtonStateInactive;
		
		[NotEmptyReference] public GameResultLeaderboard leaderboard;
		public StarSet[] starsSet;
		[NotEmptyReference] public UILabel score;
		[NotEmptyReference] public UILabel mapLevel;
		[NotEmptyReference] public ParticleSystem starsParticles; 
		
		[NotEmptyReference] public UILabel objectiveDescriptionUpper;
		[NotEmptyReference] public UILabel objectiveDescriptionLower;

		[NotEmptyReference] public GameObject[] mineDecorations; 
		
		public UnityEditorSpacer containers;

		[NotEmptyReference] public Transform popupContainer;

		[NotEmptyReference] public Transform hintsContainer; 
		
		[NotEmptyReference] public GameObject leaderboardContainer;

		public Vector3 popupContainerPositionWithLeaderboard;
		public Vector3 popupContainerPositionWithoutLeaderboard;

		public Vector3 hintsContainerPositionWithLeaderboard; 
		public Vector3 hintsContainerPositionWithoutLeaderboard;
			
		public TextAsset objectiveIcons;


		private Dictionary<string, string> _objectiveToSpriteName;

		/// <summary>
		/// Parses the objectiveIcons JSON text into a map from objective to sprite name on first
		/// access and keeps it. SetResult looks keys up lowercased, so the JSON keys must be
		/// lowercase to match.
		/// </summary>
		private Dictionary<string, string> objectiveToSpriteName
		{
			get
			{
				if (_objectiveToSpriteName == null)
				{
					_objectiveToSpriteName = JsonReader.Deserialize<Dictionary<string, string>>(objectiveIcons.text);
				}
				return _objectiveToSpriteName;
			}
		}
		
		/// <summary>
		/// Running star sequences and the tokens returned when they started, kept at matching
		/// indices so that CancelStarAnimations can abort each one with its own token.
		/// </summary>
		private readonly List<BaseAction> starActions = new List<BaseAction>(4);
		private readonly List<ulong> starActionTokens = new List<ulong>(4); 

		private bool _rewardedVideoAvailable;
		/// <summary>
		/// Assigning a different value refreshes the video button state; assigning the same value
		/// does nothing. The refresh queries the ad controller rather than reading this flag.
		/// </summary>
		public bool rewardedVideoAvailable
		{
			get 
			{ 
				return _rewardedVideoAvailable;
			}
			set 
			{
				if (_rewardedVideoAvailable != value)
				{
					_rewardedVideoAvailable = value;
					UpdateWatchVideoButtonState();
				}
			}
		}	

		/// <summary>
		/// No opening sound here, because OnEnable plays a win or fail sound instead.
		/// </summary>
		public override SoundType GetInSound()
		{
			return SoundType.no_sound;
		}
		/// <summary>
		/// Forces the disabled share look. A later SetResult recomputes both groups and may turn
		/// sharing back on.
		/// </summary>
		public void DisableShareButton() {
			SetActive( elementsForEnabledShare, false );
			SetActive( elementsForDisabledShare, true );
		}

		public PopupAction onCloseClick;
		public PopupAction onRetryClick;
		public PopupAction onRetrySpecialClick;
		public PopupAction onNextClick;
		public PopupAction onShareClick;

		private Popup sharePopup;
		
		private GameObject connectButtons;
		
		/// <summary>
		/// Creates the connect buttons once and links the leaderboard back to this popup; OnDestroy
		/// removes that link.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			
			InstantiateConnectButtons();
			
			leaderboard.parentPopup = this;
		}	
	
		/// <summary>
		/// Aborts star sequences first so that none keeps animating objects during teardown. The
		/// leaderboard goes through Unity's null test before it is unlinked.
		/// </summary>
		protected override void OnDestroy() 
		{
			CancelStarAnimations();
			
			if (leaderboard != null) {
				leaderboard.parentPopup = null;
			}

			base.OnDestroy();
		}
		
		void InstantiateConnectButtons()
		{
			// Creates nothing if the buttons already exist or the prefab or container is missing.
			// The new instance receives SetParentPopup through SendMessage, which calls a method
			// of that name on its components.
			if (!connectButtons && connectButtonsPrefab && connectButtonsContainer) {
				connectButtons = connectButtonsPrefab
					.InstantiateWithParent(connectButtonsContainer);
				
				connectButtons.SendMessage("SetParentPopup", this);
			}
		}
		
		/// <summary>
		/// Copied in by SetResult and read later by UpdateTranslations, OnShowed,
		/// PlayStarsAnimation and the delayed enable sound.
		/// </summary>
		private bool success;
		private LevelData levelData;
		private int notFulfilledObjectives;
		private int stars;
		private bool failBecauseMine;
		private bool isRegisteredForLivesChange;
		
		private bool showSpecialRetryTutorial;

		/// <summary>
		/// Configures every visible part of the popup for one finished level; the animation itself
		/// starts only in OnShowed.
		/// </summary>
		public void SetResult(bool success,
							  bool surrender,
		                      bool playerDidntMakeMoves,
		                      int score,
		                      int stars,
		                      int notFulfilledObjectives,
		                      int levelNumber,
		                      LevelData levelData, 
			                  bool failBecauseMine,
			                  bool specialRetryUnlocked,
			                  bool specialRetryUnlockedFirstTime,
							  bool isLastLevel)
		{
			this.success = success;
			this.levelData = levelData;
			this.notFulfilledObjectives = notFulfilledObjectives;
			this.failBecauseMine = failBecauseMine;

			// Four or more stars switch to the diamond set. For example, stars = 3 shows
			// starsRegular and stars = 4 shows starsDiamonds.
			bool useDiamondsSet = stars >= 4;
			starsRegular.SetActive(!useDiamondsSet);
			starsDiamonds.SetActive(useDiamondsSet);

			bool fail = !success;

			bool autoplayLevel = GameUtils.ShouldAutoPlayLevel();
			bool noAutoplayLevel = !autoplayLevel;

			showSpecialRetryTutorial = specialRetryUnlockedFirstTime;
			// Share is offered only after winning a hard level, and not while the first-time
			// special retry tutorial is pending. A won hard level with the tutorial pending still
			// shows the disabled share elements.
			bool shareButtonEnabled = !showSpecialRetryTutorial && success && levelData.isHard;
			SetActive(mineDecorations, fail && failBecauseMine);
			SetActive(elementsForWin, success);
			SetActive(elementsForLose, fail);
			// These two groups are mutually exclusive and are chosen by specialRetryUnlocked.
			SetActive(elementsForSurrenderFalse, specialRetryUnlocked);
			SetActive(elementsForSurrenderFalseButRetryLocked, !specialRetryUnlocked);
			SetActive(elementsForCaseWithAutoplay, autoplayLevel);
			SetActive(elementsForCaseWithoutAutoplay, noAutoplayLevel);
			// The life-loss elements show unless the player made no moves.
			SetActive(elementsForLoseLife, !playerDidntMakeMoves);
			SetActive(elementsForEnabledShare, shareButtonEnabled);
			SetActive(elementsForDisabledShare, !shareButtonEnabled);
			
			setMapLevel(levelNumber);
			setScoreOnSuccess(score);
			
			this.stars = stars;
			
			// The objective is lowercased for the icon lookup. An objective with no entry leaves
			// the icon's existing sprite unchanged.
			var objective = levelData.objective.ToLower();
			if (objectiveToSpriteName != null && objectiveToSpriteName.ContainsKey(objective)) {
				objectiveIcon.SetSprite(objectiveToSpriteName[objective]);
			}

			UpdateTranslations();

			if (success) {
				leaderboard.UpdateLeaderboard(levelNumber);
			}
			
			// Grids are repositioned after the elements are toggled so that only the active
			// buttons are laid out; they are also flagged for another reposition pass.
			if (buttonsGrid != null) {
				for(int i = 0; i < buttonsGrid.Length; i++) {
					UIGrid grid = buttonsGrid[i];
					if (grid) {
						grid.Reposition();
						grid.repositionNow = true;
					}
				}
			}
			
			if (nextButtonLabel != null) {
				// Every non-null next label gets the last-level key when this is the final level.
				string nextKey = isLastLevel ? "result_popup.next.last_level" : "result_popup.next";
				for(int i = 0; i < nextButtonLabel.Length; i++) {
					UILabel label = nextButtonLabel[i];
					if (label) {
						label.SetLocalizationKey(nextKey);
					}
				}
			}
			
			// Only a win shows the leaderboard, so both containers take the positions authored for
			// the layout with it.
			popupContainer.localPosition =
			    success ? popupContainerPositionWithLeaderboard : popupContainerPositionWithoutLeaderboard;
			
			hintsContainer.localPosition =
			    success ? hintsContainerPositionWithLeaderboard : hintsContainerPositionWithoutLeaderboard;
			
			leaderboardContainer.SetActive(success);

			// Prepared only when special retry unlocks for the first time; OnShowed checks the
			// same flag before showing the tutorial.
			if (showSpecialRetryTutorial) {
				specialRetryTutorial.OnPrepareToShow();
			}
		}
		
		/// <summary>
		/// Resets every set to a starting state. Off is fully visible, while on and perfect are
		/// active but transparent so they can be faded in, and star particles are stopped and
		/// cleared. Leftover sequences from an earlier showing are aborted first.
		/// </summary>
		public override void OnPrepareToShow () 
		{
			base.OnPrepareToShow();
			
			starsParticles.Clear();
			CancelStarAnimations();
			for (var i = 0; i < starsSet.Length; i++)
			{
				var set = starsSet[i];
			
				set.off.SetActive(true);
				set.off.SetUIAlpha(1);
				set.on.SetActive(true);
				set.onRect.alpha = 0f;
				set.perfect.SetActive(true);
				set.perfectRect.alpha = 0f;
				
				ResetStarParticles(set.particles);
			}
		}
		
		/// <summary>
		/// Starts the particle systems of both star groups and the shared burst, then queues the
		/// star animation. With zero stars nothing is queued and every set keeps its off look.
		/// </summary>
		public override void OnShowed() 
		{
			base.OnShowed();
			
			ParticleSystem ps;
			if ((ps = starsDiamonds.GetComponentOnSelfOrInChilds<ParticleSystem>()) != null) {
				ps.Play();
			}

			if ((ps = starsRegular.GetComponentOnSelfOrInChilds<ParticleSystem>()) != null) {
				ps.Play();
			}			
			
			EmitParticles();
			
			if (stars > 0) 
			{
				var scheduler = Scheduler.Instance;
				
				if (scheduler)
				{
					// If there is no scheduler instance, this is skipped and no star fades in.
					scheduler.Schedule(PlayStarsAnimation, 0.2f);
				}
			}

			if (showSpecialRetryTutorial) {
				specialRetryTutorial.OnShowed();
			}
			
			if (connectButtons) {
				connectButtons.SendMessage("OnShowed");
			}
		}
		
		/// <summary>
		/// Removes a pending star animation so that it cannot start once hiding begins. Sequences
		/// that are already running are aborted in OnHiden.
		/// </summary>
		public override void OnPrepareToHide () 
		{
			base.OnPrepareToHide();
			
			Scheduler scheduler = Scheduler.Instance;
			
			if (scheduler)
			{
				scheduler.Unschedule(PlayStarsAnimation);
			}
		}
		
		public override void OnHiden()
		{
			CancelStarAnimations();
			
			starsParticles.Stop();
			
			base.OnHiden();
		}
			
		/// <summary>
		/// Each handler added here has a matching removal in OnDisable.
		/// </summary>
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if (closeButton)
			{
				EventDelegate.Add(closeButton.onClick, OnCloseClick);
			}

			if (retryButton != null) {
				foreach(var button in retryButton)
				{
					if (button) {
						EventDelegate.Add(button.onClick, OnRetryClick);
					}
				}
			}

			if (retrySpecialButton != null) {
				foreach(var button in retrySpecialButton)
				{
					if (button) {
						EventDelegate.Add(button.onClick, OnRetrySpecialClick);
					}
				}
			}
			
			if (nextButton != null) {
				foreach(var button in nextButton)
				{
					if (button) {
						EventDelegate.Add(button.onClick, OnNextClick);
					}
				}
			}
			
			// Exit buttons use the close handler, so they also raise onCloseClick.
			if (exitButton != null) {
				foreach(var button in exitButton)
				{
					if (button) {
						EventDelegate.Add(button.onClick, OnCloseClick);
					}
				}
			}
			
			if (shareButton != null) {
				foreach(var button in shareButton)
				{
					if (button) {
						EventDelegate.Add(button.onClick, OnShareClick);
					}
				}
			}
			
			// The result sound runs on a zero-second delay and reads success when it fires. The
			// this == null test, Unity's destroyed-object check, skips it if the popup was
			// destroyed in the meantime.
			Delayed.Call(0f, () => {
				if (this == null) {
					return;
				}
				
				if (success) {
					MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup, 0.75f);
				} else {
					MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup_fail);
				}
			});
			
			// Re-evaluated on each enable, because video availability and the daily limit can
			// change between showings.
			UpdateWatchVideoButtonState();
		}

		protected override void OnDisable()
		{
			if (closeButton)
			{
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			}
			
			if (retryButton != null) {
				foreach(var button in retryButton)
				{
					if (button) {
						EventDelegate.Remove(button.onClick, OnRetryClick);
					}
				}
			}
			
			if (retrySpecialButton != null) {
				foreach(var button in retrySpecialButton)
				{
					if (button) {
						EventDelegate.Remove(button.onClick, OnRetrySpecialClick);
					}
				}
			}

			if (nextButton != null) {
				foreach(var button in nextButton)
				{
					if (button) {
						EventDelegate.Remove(button.onClick, OnNextClick);
					}
				}
			}
				
			if (exitButton != null) {
				foreach(var button in exitButton)
				{
					if (button) {
						EventDelegate.Remove(button.onClick, OnCloseClick);
					}
				}
			}

			if (shareButton != null) {
				foreach(var button in shareButton)
				{
					if (button) {
						EventDelegate.Remove(button.onClick, OnShareClick);
					}
				}
			}
			
			var scheduler = Scheduler.Instance;
			if (scheduler != null) {
				scheduler.Unschedule(EmitParticles);
			}
			
			base.OnDisable();
		}	

		/// <summary>
		/// Any change in lives refreshes the video button; the values passed in are not used.
		/// </summary>
		private void OnLivesChange(int previousValue, int newValue, int diff)
		{
			UpdateWatchVideoButtonState();
		}
		
		/// <summary>
		/// Checks the daily rewarded-video limit under the specialRetry placement key.
		/// </summary>
		private bool DailyAdLimitReached() 
		{
			return HeyzapController.DailyRewardedVideoLimitReached("specialRetry");
		}
		
		/// <summary>
		/// A video is offered only when one is probably loaded and the daily limit has not been
		/// reached. If no video is offered, the limit key takes precedence over the not-available
		/// key: a loaded video with the limit reached still shows the limit text. Both arrays are
		/// looped over without null checks, so they must be assigned.
		/// </summary>
		public void UpdateWatchVideoButtonState()
		{
			bool limitReached = DailyAdLimitReached();
			bool hasVideo = HeyzapController.IsVideoProbablyAvailable() && !limitReached;
			
			foreach(var button in retrySpecialButton) {
				button.isEnabled = hasVideo;
			}
			
			string retryKey = hasVideo ? "result_popup.retry_special" 
				: (limitReached ? "result_popup.retry_special.limit_reached" : "result_popup.retry_special.not_available");
			
			foreach(var label in retrySpecialButtonLabels) {
				label.SetLocalizationKey(retryKey);
			}
			
			watchVideoButtonStateActive.SetActive(hasVideo);
			watchVideoButtonStateInactive.SetActive(!hasVideo);
		}

		/// <summary>
		/// Back or escape behaves exactly like the close button, including the ignoreInput check.
		/// </summary>
		protected override void OnEscapeButton()
		{
			OnCloseClick();
		}
		
		private void OnCloseClick()
		{
			if (ignoreInput) {
				return;
			}

			SafeCall(onCloseClick, this);
		}

		private void OnRetryClick()
		{
			if (ignoreInput) {
				return;
			}

			SafeCall(onRetryClick, this);
		}
		
		/// <summary>
		/// A stricter gate used only for special retry. It also blocks clicks until the popup
		/// reaches the Showed state, for example during its show or hide transition.
		/// </summary>
		private bool ShouldIgnoreInput 
		{
			get { return ignoreInput || popupState != PopupState.Showed; }	
		}
		
		private void OnRetrySpecialClick()
		{
			if (ShouldIgnoreInput) {
				return;
			}

			SafeCall(onRetrySpecialClick, this);
		}
		
		private void OnNextClick()
		{
			if (ignoreInput) {
				return;
			}

			SafeCall(onNextClick, this);
		}
		
		private void OnShareClick()
		{
			if (ignoreInput) {
				return;
			}

			SafeCall(onShareClick, this);
		}
		
		private void setScoreOnSuccess(int pScore)
		{
			score.text = pScore.ToString();
		}
	
		private void setMapLevel(int pMapLevel)
		{
			mapLevel.text = pMapLevel.ToString();
		}
		
		/// <summary>
		/// Only a loss sets the objective texts. The lower label uses a key built from the
		/// objective name, with the count of unmet objectives as its argument, and the upper label
		/// picks the mine or the regular failure key. On a win both labels keep their existing
		/// text.
		/// </summary>
		private void UpdateTranslations()
		{
			if (!success)
			{
				objectiveDescriptionLower.SetLocalizationKey("result_popup.objective." + levelData.objective, notFulfilledObjectives);
				
				if (failBecauseMine)
				{
					objectiveDescriptionUpper.SetLocalizationKey("result_popup.objective_failed_mine");
				}
				else
				{
					objectiveDescriptionUpper.SetLocalizationKey("result_popup.objective_failed");
				} 
			}
		}
		
		/// <summary>
		/// Bursts 100 particles on the shared system and turns on looping, so it keeps playing
		/// until OnHiden stops it.
		/// </summary>
		private void EmitParticles()
		{
			starsParticles.Emit(100);
			starsParticles.Play();
			starsParticles.loop = true;
		}
		
		/// <summary>
		/// Each earned star gets its own sequence: wait, fade in over 0.2 s, scale to 1.5 in 0.1 s,
		/// play its sound, start its particles, then scale back in 0.1 s. Starts are staggered 0.3
		/// s apart, so three stars begin at 0, 0.3 and 0.6 s.
		/// </summary>
		private void PlayStarsAnimation () 
		{
			CancelStarAnimations();

			float delay = 0f;

			for (var i = 0; i < starsSet.Length; i++)
			{
				var set = starsSet[i];
				
				// Sets with an index below stars are earned. With stars = 2, sets 0 and 1 light up
				// and the other sets have their on graphic deactivated.
				var starShouldBeOn = i < stars;
				var star = set.on;
				var starOnParticles = set.particles;
				var ui = star.GetUI();
				
				// A set whose on object has no UI widget is skipped and adds nothing to the delay.
				if (ui == null) {
					continue;
				}

				star.SetActive(starShouldBeOn);
				
				if (starShouldBeOn)
				{
					ui.alpha = 0f;
					var delayTime = DelayTime.Give(delay);

					Call starSound = null;
					// The sound depends on position; a fifth or later set gets none, and its
					// sequence leaves that step out.
					switch (i)
					{
						case 0:
							starSound = Call.Give(PlayStarSound1);
							break;
						case 1:
							starSound = Call.Give(PlayStarSound2);
							break;
						case 2:
							starSound = Call.Give(PlayStarSound3);
							break;
						case 3:
							starSound = Call.Give(PlayStarSound4);
							break;
					}

					var fadeIn = UpdateValue.Give(0, 1f, 0.2f, delegate(float val)
					{
							ui.alpha = val; 
					});

					var scaleUp = EaseSineInOut.Give(
						ScaleTo.Give(Vector3.one * 1.5f, 0.1f, true, true, true, true)
					);

					var scaleDown = EaseSineInOut.Give(
						ScaleTo.Give(Vector3.one, 0.1f, true, true, true, true)
					);
					
					// This means the final set in the array, not the last earned star. The tint
					// and the Animation therefore happen only when every set is earned.
					var lastStar = i == starsSet.Length - 1;
					
					var schedulPS = Call.Give(delegate
					{
							PlayParticles(starOnParticles);
							if(lastStar){
								// Tints particles emitted afterwards by the shared burst mostly
								// yellow, 85% of the way from white.
								starsParticles.startColor = Color.Lerp(Color.white, Color.yellow, 0.85f);
							}
					});

					var starSequence = Sequence.Give ();
					
					var checkOnApp = Call.Give(delegate
					{
							// Stops here if the popup was destroyed while the sequence was
							// running.
							if (this == null) {
								return;
							}
						
							if(lastStar){
								Animation ac = star.GetComponent<Animation>();						
								if(ac){
								ac.Play();
								}
							}
							
					});

					starSequence.AddAction(delayTime);
					starSequence.AddAction(fadeIn);
					starSequence.AddAction(scaleUp);
					if (starSound != null) starSequence.AddAction(starSound);
					starSequence.AddAction(schedulPS);
					starSequence.AddAction(scaleDown);

					starSequence.AddAction(checkOnApp);
					
					// Stored together with its token so that a reshow, hide or destroy can abort
					// it.
					starActions.Add(starSequence);
					starActionTokens.Add(starSequence.token);
					starSequence.Start(star);
					
					delay += 0.3f;
				}
			}
			
			// When all stars are earned, every set also gets a perfect flourish starting 0.7 s
			// after the final value of delay. With four sets, delay ends at 1.2, so all four
			// flourishes and their sounds start together at 1.9 s.
			if (stars >= starsSet.Length)
			{
				for(int i = 0, l = starsSet.Length; i < l; i++)
				{
					var set = starsSet[i];
					var delayTime = DelayTime.Give(delay + 0.7f);
					
					var starSound = Call.Give(PlayPerfectStarsSound);
					
					var fadeIn = UpdateValue.Give(0, 1f, 0.05f, delegate(float val)
					{
							set.perfectRect.alpha = val; 
					});
					var fadeOut = UpdateValue.Give(1f, 0, 0.25f, delegate(float val)
					{
							set.perfectRect.alpha = val; 
					});

					var scaleUp = ScaleTo.Give(Vector3.one * 2, 0.3f, true, true, true, true);
					
					var emitParticles = Sequence.Give();
					emitParticles.AddAction(Call.Give(
						delegate
						{
						EmitParticles(set.particles);
					}
					));
					emitParticles.AddAction(DelayTime.Give(0.1f));
					emitParticles.AddAction(Call.Give(
						delegate
						{
						EmitParticles(set.particles);
					}
					));
					emitParticles.AddAction(DelayTime.Give(0.1f));
					emitParticles.AddAction(
						Call.Give(
							delegate
							{
						EmitParticles(set.particles);
							}
						)
					);
					
					// After the wait and the sound, the perfect layer scales to 2 over 0.3 s.
					// Meanwhile it fades in over 0.05 s, then fades out over 0.25 s while three
					// small bursts fire 0.1 s apart.
					var starSequence = Sequence.Give(
						delayTime,
						starSound,
						Simultaneity.Give(
							Sequence.Give (
								fadeIn,
								Simultaneity.Give(
									emitParticles,
									fadeOut
								)
							),
							scaleUp
						)
					);
					
					var checkOnApp = Call.Give(delegate
					{
							if (this == null) {
					         	return;
					      }
							
					        // Hides off and perfect once the flourish ends, leaving only the lit
					        // on star.
					        set.off.SetActive(false);
							set.perfect.SetActive(false);
					});
							

					starSequence.AddAction(checkOnApp);
					starActions.Add(starSequence);
					starActionTokens.Add(starSequence.token);
					starSequence.Start(set.perfect);
				}
			}
		}
		
		private void PlayStarSound1()
		{
			MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup_star_1);
		}
		
		private void PlayStarSound2() 
		{
			MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup_star_2);
		}
		
		private void PlayStarSound3()
		{
			MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup_star_3);
		} 

		private void PlayStarSound4()
		{
			MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup_star_4);
		} 
		
		private void PlayPerfectStarsSound()
		{
			MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_result_popup_stars);
		}
		
		/// <summary>
		/// Deactivates the object and stops and clears every ParticleSystem under it, so a reshow
		/// starts with no leftover particles.
		/// </summary>
		private void ResetStarParticles(GameObject go)
		{
			go.SetActive(false);
			go.transform.VisitComponentInHierarchy<ParticleSystem>(ResetStarParticles);
		}
		
		private void ResetStarParticles(ParticleSystem ps) 
		{
			ps.Stop();
			ps.Clear();
		}

		private void PlayParticles(GameObject go)
		{
			go.SetActive(true);
			go.transform.VisitComponentInHierarchy<ParticleSystem>(PlayStarParticles);
		}
		
		

		/// <summary>
		/// Stopping and clearing before Play restarts the system from empty, even if it was already
		/// playing.
		/// </summary>
		private void PlayStarParticles(ParticleSystem ps)
		{
	
			ps.Stop();
			ps.Clear();
			ps.Play();
		}
		
		private void EmitParticles(GameObject go)
		{
			go.transform.VisitComponentInHierarchy<ParticleSystem>(EmitParticles);
		}
		
		/// <summary>
		/// Five particles per system in each burst; the perfect flourish triggers this three times
		/// per set.
		/// </summary>
		private void EmitParticles(ParticleSystem ps)
		{
			ps.Emit(5);
		}
		
		

		/// <summary>
		/// Aborts only the sequences that are still active, each with the token captured at its
		/// start, then empties both lists. Calling it again with nothing running just clears empty
		/// lists.
		/// </summary>
		private void CancelStarAnimations()
		{
			for(int i = 0, l = starActions.Count; i < l; i++)
			{
				var actionInProgress = starActions[i];
				if (actionInProgress != null && actionInProgress.active)
				{
					actionInProgress.Abort(starActionTokens[i]);
				}
			}
			
			starActions.Clear();
			starActionTokens.Clear();
		}
		
		/// <summary>
		/// Invokes the assigned delegate with this popup; does nothing if none is assigned.
		/// </summary>
		private static void SafeCall(PopupAction action, Popup popup) 
		{
			if (action != null) {
				action(popup);
			}
		}
		
		private void EnableMineDecorations(bool enable)
		{
			foreach(var go in mineDecorations) {
				go.SetActive(enable);
			}
		}
		
		/// <summary>
		/// Skips null or destroyed entries; the array itself must not be null.
		/// </summary>
		private static void SetActive(GameObject[] array, bool value)
		{
			for(int i = 0, l = array.Length; i < l; i++) {
				GameObject go = array[i];
				if (go) {
					go.SetActive(value);
				}
			}
		}
	}
}
