/*
 * Drives the in-game score HUD: a numeric value, a fill bar measured against the fourth star
 * threshold, and four star markers placed along the bar by their thresholds. Scores arrive as
 * increments through updateScoreCounterEvent, which SetComponent subscribes to after resetting all
 * state for a new level. Each increment raises the displayed value and tweens the bar, queuing at
 * most one follow-up tween while one is running. When the star count from LevelData changes, star
 * sprites are swapped, with fade, pulse and sound effects for newly earned stars if the object is
 * active. Diamond star mode events make the bar's blink animations replay during tweens.
 */
using System;
using UnityEngine;

using Garravel;

using GameMap;

namespace Bubble.Extensions {
	public class UIScoreCounter : GameMap.Hud {
		private const float COUNTER_MAX_VALUE_PERCENT_OF_LAST_STAR_TRESHOLD = 1f;
		private const float PROGRESS_UPDATE_DURATION = 0.3f;
		private const float STARS_UPDATE_DURATION = 0f;
		private const float STAR_FADE_DURATION = 0.2f;
		private const float STAR_NOTIFICATION_DURATION = 0.5f;
		private const float STAR_PULSE_DURATION = 0.5f;

		/// <summary>
		/// Base scale the effect sprites are reset to before each earn animation; the pulse grows
		/// to twice this.
		/// </summary>
		static readonly Vector3 DEFAULT_STAR_SCALE = Vector3.one * 0.45f;

		public const string updateScoreCounterEvent = "updateScoreCounterEvent";

		private ScoreCounter debug_scoreCounter;
		private UILabel debug_label;

		public UILabel label;
		public UISprite starsProgress, starsInvertedProgress;
		public StarData star1, star2, star3, star4;
		private StarData[] stars;
		public Transform starPointMin, starPointMax;
		public Animation[] blinkAnimations;

		/// <summary>
		/// Multiplier that turns a score into bar fill, 1 divided by the fourth threshold. It stays
		/// float.MaxValue when there is no level data or the threshold is not positive, so any
		/// positive score then fills the bar completely.
		/// </summary>
		private float scoreToStarProgress;

		/// <summary>
		/// Star count currently shown; UpdateStars compares against it so that only stars that
		/// changed are touched.
		/// </summary>
		private int previousStars;

		private LevelData levelData;

		/// <summary>
		/// Holds the running bar tween; startNewProgressUpdateAction records that a newer score
		/// arrived while it ran.
		/// </summary>
		private ActionHolder starProgressUpdateAction;
		private bool startNewProgressUpdateAction;

		private int valueToDisplay;

		private bool started = false;
		/// <summary>
		/// Set by OnEnable so the next Update redraws the bar without animation.
		/// </summary>
		private bool dirty = false;
		private bool blinkMode = false;

		/// <summary>
		/// Reports the score accumulated here rather than reading the ScoreCounter; UpdateScores
		/// and OnEnable build on it.
		/// </summary>
		protected override int GetValue() {
			return valueToDisplay;
		}

		/// <summary>
		/// Resets for a new level. started is cleared first so Start runs its one-time reset again.
		/// Level data is assigned only after that reset, and star positions, stars and bar are then
		/// recomputed against it.
		/// </summary>
		public void SetComponent(ScoreCounter scoreCounter, LevelData levelData) {
			started = false;
			valueToDisplay = 0;
			this.dirty = false;
			this.blinkMode = false;
			this.startNewProgressUpdateAction = false;
			this.scoreToStarProgress = 0;
			this.previousStars = 0;
			this.valueLabel.text = "0";
			OnChange(0,0,0);
			Start();

			debug_scoreCounter = scoreCounter;
			if (debug_label)
				debug_label.text = debug_scoreCounter.score+"";
			this.levelData = levelData;

			UpdateStarPositions();
			UpdateStars(valueToDisplay, false);
			ImmediateUpdateProgressBar();

			// Have to unregister to prevent double invokes.
			EvtBase<EvtDelegate<int>>.Unregister(updateScoreCounterEvent, UpdateScores);
			EvtBase<EvtDelegate<int>>.Register(updateScoreCounterEvent, UpdateScores);
		}


		protected override void Awake() {
			base.Awake();

			// Array order matters: index i stands for the star earned once the count reaches i +
			// 1.
			stars = new StarData[4];
			stars[0] = star1;
			stars[1] = star2;
			stars[2] = star3;
			stars[3] = star4;

			debug_label = GameObjectExtensions.FindGameObjectWithNameInChilds(gameObject, "debug_counter").GetComponent<UILabel>();
			if (debug_label)
				debug_label.gameObject.SetActive(false);
		}

		private void Start() {
			if (!started) {
				started = true;
				if(debug_label)
					debug_label.text = "0";
				label.text = "0";
				// Treating all four stars as shown makes the following UpdateStars see every star
				// as changed, putting each star not earned at score 0 into its plain off state.
				previousStars = 4;
				UpdateStars(0, false);

				
			}
		}

		protected override void OnEnable() {
			Start();

			base.OnEnable();

			// The value is read back from this HUD, so re-enabling keeps the accumulated score and
			// only redraws stars without animation; the bar is redrawn on the next Update through
			// dirty.
			int value = GetValue();
			valueToDisplay = value;
			OnChange(value,value,0);
			UpdateStars(value, false);
			dirty = true;

			EvtBase<EvtDelegate<bool>>.Register("enableDiamondStarMode", EnableDiamondStarMode);
			EvtBase<EvtDelegate<bool>>.Register("disableDiamondStarMode", DisableDiamondStarMode);
		}

		protected override void OnDisable() {
			base.OnDisable();
			EvtBase<EvtDelegate<bool>>.Unregister("enableDiamondStarMode", EnableDiamondStarMode);
			EvtBase<EvtDelegate<bool>>.Unregister("disableDiamondStarMode", DisableDiamondStarMode);
		}

		protected override void OnDestroy() {
			base.OnDestroy();

			// Stops the bar tween and every active star action, aborting each star action with the
			// token stored when it started, then drops the score subscription.
			starProgressUpdateAction.CancelAction();
			if (stars != null) {
				for (int i = 0, end = stars.Length; i < end; ++i) {
					StarData star = stars[i];
					if (star != null) {
						if (star.onAction != null && star.onAction.active) {
							star.onAction.Abort(star.onActionToken);
						}
						if (star.achivedStarAction != null && star.achivedStarAction.active) {
							star.achivedStarAction.Abort(star.achivedStarActionToken);
						}
						if (star.pulseAction != null && star.pulseAction.active) {
							star.pulseAction.Abort(star.pulseActionToken);
						}
					}
				}
			}
			EvtBase<EvtDelegate<int>>.Unregister(updateScoreCounterEvent, UpdateScores);
		}

		private void UpdateScores(int toAdd) {
			// Zero or negative increments are ignored. Animation runs only when the HUD is active
			// in the hierarchy; otherwise stars and bar snap to the new state.
			if (toAdd > 0) {
				int prevValue = GetValue();
				int value = prevValue + toAdd;
				valueToDisplay = value;
				OnChange(prevValue,value,toAdd);
				UpdateStars(value, this.gameObject.activeInHierarchy);
			}
		}

		private void EnableDiamondStarMode(bool collectedBefore) {
			// The flag only decides whether PlayUpdateProgressBarAction replays the blink
			// animations; the argument is not used.
			blinkMode = true;
		}

		private void DisableDiamondStarMode(bool collectedBefore) {
			blinkMode = false;
		}

		private void Update() {
			if (dirty) {
				dirty = false;
				ImmediateUpdateProgressBar();
			}
		}

		private void UpdateStarPositions() {
			scoreToStarProgress = float.MaxValue;
			// Without level data the star markers keep their previous positions.
			if (levelData == null) {
				return;
			}

			float threshold1 = (int)levelData.starThreshold1;
			float threshold2 = (int)levelData.starThreshold2;
			float threshold3 = (int)levelData.starThreshold3;
			float threshold4 = (int)levelData.starThreshold4;
			// With thresholds 1000, 2000, 3000 and 4000, scoreToStarProgress is 0.00025, so star 2
			// sits halfway between starPointMin and starPointMax and star 4 sits at starPointMax.
			float max = threshold4 * COUNTER_MAX_VALUE_PERCENT_OF_LAST_STAR_TRESHOLD;
			if (max > 0) {
				scoreToStarProgress = 1f / max;
			}

			Vector3 p0 = starPointMin.localPosition;
			Vector3 p1 = starPointMax.localPosition;
			Vector3 delta = p1 - p0;

			star1.container.localPosition = p0 + delta * Mathf.Clamp01(threshold1 * scoreToStarProgress);
			star2.container.localPosition = p0 + delta * Mathf.Clamp01(threshold2 * scoreToStarProgress);
			star3.container.localPosition = p0 + delta * Mathf.Clamp01(threshold3 * scoreToStarProgress);
			star4.container.localPosition = p0 + delta * Mathf.Clamp01(threshold4 * scoreToStarProgress);
		}

		private void UpdateStars(int newScore, bool animated) {
			if (this.stars == null) return;

			if (animated) {
				// A running tween is not restarted. The flag makes CheckAndStartProgressBarUpdate
				// start one more tween to the latest value when it ends, so several quick
				// increments collapse into one follow-up.
				if (starProgressUpdateAction.IsActive) {
					startNewProgressUpdateAction = true;
				} else {
					PlayUpdateProgressBarAction();
				}
			} else {
				ImmediateUpdateProgressBar();
			}

			// Without level data every score counts as zero stars.
			int stars = (levelData != null) ? levelData.GetStarsForScore(newScore) : 0;
			if (stars != previousStars) {
				float delay = 0;
				
				for (int i = 0, end = this.stars.Length; i < end; ++i) {
					StarData data = this.stars[i];

					int threshold = i + 1;
					bool prevAchived = (previousStars >= threshold);
					bool newAchived = (stars >= threshold);
					// Only stars whose earned state flips are touched. Their running effects are
					// aborted first so an old callback cannot hide or fade a sprite partway into
					// the new state.
					if (prevAchived != newAchived) {
						if (data.onAction != null) {
							data.onAction.Abort(data.onActionToken);
							data.onAction = null;
						}
						if (data.achivedStarAction != null) {
							data.achivedStarAction.Abort(data.achivedStarActionToken);
							data.achivedStarAction = null;
						}
						if (data.pulseAction != null) {
							data.pulseAction.Abort(data.pulseActionToken);
							data.pulseAction = null;
						}

						// A newly earned star animates in three parts on separate objects. The on
						// sprite fades in over 0.2 s, then hides the off sprite. The pulse sprite
						// fades in while doubling in size, shrinks back and fades out over about
						// 0.6 s. After 0.375 s (three quarters of STAR_PULSE_DURATION), the
						// achieved sprite plays the star sound, fades in for 0.165 s and out for
						// 0.335 s while scaling to 1.5.
						if (animated && newAchived) {
							data.on.SetUIAlpha(0.0f);
							data.on.SetActive(true);
							data.achivedStar.SetUIAlpha(0.0f);
							data.achivedStar.SetActive(true);
							data.achivedStar.transform.localScale = DEFAULT_STAR_SCALE;
							data.pulseStar.SetUIAlpha(0.0f);
							data.pulseStar.SetActive(true);
							data.pulseStar.transform.localScale = DEFAULT_STAR_SCALE;

							DelayTime delayAction = DelayTime.Give(delay);
							FadeUISpriteTo fadeIn = FadeUISpriteTo.Give(1.0f, STAR_FADE_DURATION);
							Call hideOff = Call.Give(() => {
								if (data != null && data.off != null) {
									data.off.SetActive(false);
								}
							});
							Sequence changeSprites = Sequence.Give(delayAction, fadeIn, hideOff);
							data.onAction = changeSprites;
							data.onActionToken = changeSprites.token;
							changeSprites.Start(data.on);

							DelayTime delayPulseAction = DelayTime.Give(delay);
							FadeUISpriteTo pulseFadeIn = FadeUISpriteTo.Give(1.0f, 0.05f);
							EaseSinOut pulseIn = EaseSinOut.Give(ScaleTo.Give(DEFAULT_STAR_SCALE * 2.0f, 0.25f, false, true, true, true));
							Simultaneity pulseInFull = Simultaneity.Give(pulseFadeIn, pulseIn);
							EaseSineInOut pulseOut = EaseSineInOut.Give(ScaleTo.Give(DEFAULT_STAR_SCALE, 0.25f, false, true, true, true));
							FadeUISpriteTo pulseFadeOut = FadeUISpriteTo.Give(0.0f, 0.05f);
							Call pulseHideObject = Call.Give(() => {
								// Unity's overloaded equality reports a destroyed component as
								// null, so callbacks that outlive the HUD stop here.
								if (this == null) {
									return;
								}
								if (data != null && data.pulseStar != null) {
									data.pulseStar.SetActive(false);
								}
							});
							Sequence pulse = Sequence.Give(delayPulseAction, pulseInFull, pulseOut, pulseFadeOut, pulseHideObject);
							data.pulseAction = pulse;
							data.pulseActionToken = pulse.token;
							pulse.Start(data.pulseStar);

							DelayTime achivedDelayAction = DelayTime.Give(delay + STAR_PULSE_DURATION * 0.75f);
							
							Call playSound = Call.Give(() => MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_gameplay_star, 1.0f, 1.0f));

							const float FIRST_PART = 0.165f;
							const float LATER_PART = STAR_NOTIFICATION_DURATION - FIRST_PART;
							FadeUISpriteTo achivedPulseFadeIn = FadeUISpriteTo.Give(1.0f, FIRST_PART);
							ScaleTo achivedPulseScale = ScaleTo.Give(Vector3.one * 1.5f, STAR_NOTIFICATION_DURATION, false, true, true, true);
							FadeUISpriteTo achivedPulseFadeOut = FadeUISpriteTo.Give(0.0f, LATER_PART);
							Sequence achivedPulseFade = Sequence.Give(playSound, achivedPulseFadeIn, achivedPulseFadeOut);
							Simultaneity achivedPulse = Simultaneity.Give(achivedPulseFade, achivedPulseScale);
							Call achivedHideObject = Call.Give(() => {
								if (this == null || data == null || data.pulseStar == null) {
									return;
								}
								data.pulseStar.SetActive(false);
							});

							Sequence achivedAnimate = Sequence.Give(achivedDelayAction, achivedPulse, achivedHideObject);
							data.achivedStarAction = achivedAnimate;
							data.achivedStarActionToken = achivedAnimate.token;
							achivedAnimate.Start(data.achivedStar);

							// With a zero step, every star earned by one increment starts
							// animating at the same time.
							const float NEXT_STAR_DELAY = 0.0f;
							delay += NEXT_STAR_DELAY;
						} else {
							// Lost stars, and stars gained without animation, switch sprites at
							// once at full alpha, with the effect sprites hidden.
							data.on.SetActive(newAchived);
							data.on.SetUIAlpha(1.0f);
							data.off.SetActive(!newAchived);
							data.off.SetUIAlpha(1.0f);
						
							data.achivedStar.SetActive(false);
							data.pulseStar.SetActive(false);
						}
					}				
				}

				previousStars = stars;
			}
		}

		private void ImmediateUpdateProgressBar() {
			// Any running tween is cancelled first so it cannot overwrite the snapped value
			// afterwards.
			starProgressUpdateAction.CancelAction();
			// Example: a shown score of 2500 with a fourth threshold of 4000 gives 0.625 fill, and
			// 0.375 on the inverted bar.
			float progress = Mathf.Clamp01(valueToDisplay * scoreToStarProgress);
			if (starsProgress) {
				starsProgress.fillAmount = progress;
			}
			if (starsInvertedProgress) {
				float invertedProgress = 1f - progress;
				starsInvertedProgress.fillAmount = invertedProgress;
			}
		}

		private void PlayUpdateProgressBarAction() {
			starProgressUpdateAction.CancelAction();

			startNewProgressUpdateAction = false;

			// The tween starts from the bar's current fill, read back from the inverted bar when
			// only that exists, so an interrupted tween continues from where it stopped.
			float endProgress = Mathf.Clamp01(valueToDisplay * scoreToStarProgress);
			float startProgress = 0f;
			if (starsProgress) {
				startProgress = starsProgress.fillAmount;
			} else if (starsInvertedProgress) {
				startProgress = 1f - starsInvertedProgress.fillAmount;
			}

			ActionInterval progressUpdate = UpdateValue.Give(startProgress, endProgress, PROGRESS_UPDATE_DURATION, (float value) => {
				if (this == null) {
					return;
				}
				if (starsProgress) {
					starsProgress.fillAmount = value;
				}
				if (starsInvertedProgress) {
					starsInvertedProgress.fillAmount = 1f - value;
				}
			}, false);
			progressUpdate = EaseExponentialOut.Give(progressUpdate);
			Call callCallback = Call.Give(CheckAndStartProgressBarUpdate);
			Sequence seq = Sequence.Give(progressUpdate, callCallback);
			starProgressUpdateAction.StartAction(seq, gameObject);
			
			// In diamond star mode, blink animations that have stopped are rewound and replayed;
			// ones still playing are left alone.
			if (blinkMode && blinkAnimations != null) {
				foreach (Animation anim in blinkAnimations) {
					if (!anim.isPlaying) {
						anim.Stop();
						anim.Rewind();
						anim.Play();
					}
				}
			}
		}

		private void CheckAndStartProgressBarUpdate() {
			if (this == null) {
				return;
			}

			// The finished tween is released from the holder before checking for a queued update.
			starProgressUpdateAction.Cleanup();

			if (startNewProgressUpdateAction) {
				PlayUpdateProgressBarAction();	
			}
		}

		[Serializable]
		public class StarData {
			public GameObject on;
			public GameObject off;
			public GameObject achivedStar;
			public GameObject pulseStar;
			public Transform container;

			/// <summary>
			/// Action references and their tokens exist only at runtime; the stored token is what
			/// Abort receives to name the run that was started.
			/// </summary>
			[NonSerialized, HideInInspector]
			public BaseAction onAction;
			[NonSerialized, HideInInspector]
			public BaseAction achivedStarAction;
			[NonSerialized, HideInInspector]
			public BaseAction pulseAction;
			[NonSerialized, HideInInspector]
			public ulong onActionToken;
			[NonSerialized, HideInInspector]
			public ulong achivedStarActionToken;
			[NonSerialized, HideInInspector]
			public ulong pulseActionToken;
		}
	}
}
