/*
 * Drives a tutorial score display made of a running score, a filled progress bar and four stars
 * placed along it at score thresholds of 200, 500, 900 and 1440. UpdateScores adds points.
 * UpdateStars then either tweens the bar or sets it directly, and lights or dims each star whose
 * state flipped. The bar tween chains through CheckAndStartProgressBarUpdate, so score changes
 * that arrive mid-tween queue at most one follow-up tween toward the newest value. Reset needs the
 * star array that Awake builds; it positions the stars and seeds the score at the third threshold.
 */
namespace Bubble.Extensions
{
    using Garravel;
    using System;
    using UnityEngine;

    public class UIScoreTutorialCounter : GameMap.Hud
    {
        /// <summary>
        /// The four star slots, lowest threshold first; Awake copies them into the stars array,
        /// where index i stands for reaching i + 1 stars.
        /// </summary>
        public StarData star1;
        public StarData star2;
        public StarData star3;
        public StarData star4;
        /// <summary>
        /// Multiplier on the last threshold that sets the score filling the bar; at 1 the bar is
        /// full exactly at starThreshold4.
        /// </summary>
        private const float COUNTER_MAX_VALUE_PERCENT_OF_LAST_STAR_TRESHOLD = 1f;
        /// <summary>
        /// Running score, exposed through GetValue and only ever raised by UpdateScores.
        /// </summary>
        private int valueToDisplay;
        private bool blinkMode;
        private StarData[] stars;
        private float scoreToStarProgress;
        /// <summary>
        /// Number of stars currently shown; UpdateStars compares against it to find which stars
        /// flipped.
        /// </summary>
        private int previousStars;
        /// <summary>
        /// Running bar tween, or null when idle; its token is what Abort is given.
        /// </summary>
        private BaseAction starProgressUpdateAction;
        private ulong starProgressUpdateActionToken;
        /// <summary>
        /// Set when a score change arrives while the bar tween runs, so the tween's final callback
        /// starts another one.
        /// </summary>
        private bool startNewProgressUpdateAction;
        private bool dirty;
        private const float PROGRESS_UPDATE_DURATION = 0.3f;
        private const float STARS_UPDATE_DURATION = 0f;
        public const string updateScoreCounterEvent = "tutorialUpdateScoreCounterEvent";
        /// <summary>
        /// Score thresholds for stars one to four; GetStarsForScore and the star positions both
        /// read them, so they must stay ascending.
        /// </summary>
        private float starThreshold1 = 200f;
        private float starThreshold2 = 500f;
        private float starThreshold3 = 900f;
        private float starThreshold4 = 1440f;
        private const float STAR_FADE_DURATION = 0.2f;
        private const float STAR_NOTIFICATION_DURATION = 0.5f;
        private const float STAR_PULSE_DURATION = 0.5f;
        /// <summary>
        /// Base scale of the achieved and pulse overlays, restored before each gain animation.
        /// </summary>
        private static readonly Vector3 DEFAULT_STAR_SCALE = (UnityEngine.Vector3.one * 0.45f);
        public UILabel label;
        public UISprite starsProgress;
        public UISprite starsInvertedProgress;
        public Transform starPointMin;
        public Transform starPointMax;
        public Animation[] blinkAnimations;

        protected override int GetValue()
        {
            return valueToDisplay;
        }

        protected override void Awake()
        {
            base.Awake();
            // UpdateStars returns early while this array is null, so Reset and any score update
            // must come after Awake.
            this.stars = new StarData[4] { this.star1, this.star2, this.star3, this.star4 };
        }

        private void Start()
        {
            Reset();
        }

        public void Reset()
        {
            this.label.text = "0";
            // Pretending all four stars were shown makes the next UpdateStars treat every star
            // above the seeded count as flipped. Example: seeding 900 gives 3 stars, so star 4
            // goes from shown to off while stars one to three keep their scene state.
            this.previousStars = 4;
            this.valueToDisplay = 0;

            this.UpdateStarPositions();
            // The score was just zeroed, so this sets it to 900 through the normal update path,
            // animated if the object is active.
            UpdateScores(Mathf.RoundToInt(starThreshold3));
            // Turns blink mode on, so each new bar tween replays idle blink animations; the
            // argument is not read.
            EnableDiamondStarMode(false);
        }

        /// <summary>
        /// Checks from the highest threshold down. Example: 499 gives 1, 500 gives 2, and 1440 or
        /// more gives 4.
        /// </summary>
        private int GetStarsForScore(int score)
        {
            if (score >= starThreshold4)
            {
                return 4;
            }
            if (score >= starThreshold3)
            {
                return 3;
            }
            if (score >= starThreshold2)
            {
                return 2;
            }
            if (score >= starThreshold1)
            {
                return 1;
            }
            return 0;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Each tween is aborted with the token saved when it started, so none is left running
            // for this destroyed object.
            if (this.starProgressUpdateAction != null)
            {
                this.starProgressUpdateAction.Abort(this.starProgressUpdateActionToken);
                this.starProgressUpdateAction = null;
            }
            if (this.stars != null)
            {
                for (int i = 0, length = this.stars.Length; i < length; ++i)
                {
                    StarData starData = this.stars[i];
                    if (starData != null)
                    {
                        if (starData.onAction != null)
                        {
                            starData.onAction.Abort(starData.onActionToken);
                        }
                        if (starData.achivedStarAction != null)
                        {
                            starData.achivedStarAction.Abort(starData.achivedStarActionToken);
                        }
                        if (starData.pulseAction != null)
                        {
                            starData.pulseAction.Abort(starData.pulseActionToken);
                        }
                    }
                }
            }
        }

        public void UpdateScores(int toAdd)
        {
            // Zero or negative amounts are ignored, so the score never goes down.
            if (toAdd > 0)
            {
                int oldScore = this.GetValue();
                int newScore = oldScore + toAdd;

                this.valueToDisplay = newScore;

                OnChange(oldScore, newScore, toAdd);

                // Animation is used only while the object is active in the hierarchy; otherwise
                // the bar and stars are set directly.
                UpdateStars(newScore, this.gameObject.activeInHierarchy);
            }
        }

        private void EnableDiamondStarMode(bool collectedBefore)
        {
            blinkMode = true;
        }

        private void DisableDiamondStarMode(bool collectedBefore)
        {
            blinkMode = false;
        }

        private void Update()
        {
            if (this.dirty)
            {
                this.dirty = false;
                this.ImmediateUpdateProgressBar();
            }
        }

        private void UpdateStarPositions()
        {
            // Score-to-fraction factor; with threshold4 at 1440 it is 1/1440, and it stays
            // float.MaxValue if that product is not positive.
            this.scoreToStarProgress = float.MaxValue;
            float scorePerStar = this.starThreshold4 * COUNTER_MAX_VALUE_PERCENT_OF_LAST_STAR_TRESHOLD;
            if (scorePerStar > 0f)
            {
                this.scoreToStarProgress = 1f / scorePerStar;
            }

            Vector3 pointMin = this.starPointMin.localPosition;
            Vector3 pointMax = this.starPointMax.localPosition;
            Vector3 deltaPoint = pointMax - pointMin;

            // Each star sits at its threshold's fraction of the way from starPointMin to
            // starPointMax; with the default thresholds those fractions are about 0.139, 0.347,
            // 0.625 and 1.0.
            star1.container.localPosition = pointMin + deltaPoint * Mathf.Clamp01(this.starThreshold1 * this.scoreToStarProgress);
            star2.container.localPosition = pointMin + deltaPoint * Mathf.Clamp01(this.starThreshold2 * this.scoreToStarProgress);
            star3.container.localPosition = pointMin + deltaPoint * Mathf.Clamp01(this.starThreshold3 * this.scoreToStarProgress);
            star4.container.localPosition = pointMin + deltaPoint * Mathf.Clamp01(this.starThreshold4 * this.scoreToStarProgress);
        }

        private void UpdateStars(int newScore, bool animated)
        {
            if (this.stars == null)
            {
                return;
            }
            if (animated)
            {
                // Only one bar tween runs at a time; a later score just flags a rerun, which then
                // starts from the bar's current fill toward the latest value.
                if (this.starProgressUpdateAction == null)
                {
                    this.PlayUpdateProgressBarAction();
                }
                else
                {
                    this.startNewProgressUpdateAction = true;
                }
            }
            else
            {
                // The immediate path drops any running tween so it cannot overwrite the fill set
                // directly.
                if (this.starProgressUpdateAction != null)
                {
                    this.starProgressUpdateAction.Abort(this.starProgressUpdateActionToken);
                    this.starProgressUpdateAction = null;
                }
                this.ImmediateUpdateProgressBar();
            }

            int newStars = this.GetStarsForScore(newScore);
            // Stars whose shown state did not change are left untouched, so a running gain
            // animation is not restarted.
            if (newStars != this.previousStars)
            {
                float delayCounter = 0f;
                for (int i = 0, length = this.stars.Length; i < length; ++i)
                {
                    StarData data = this.stars[i];
                    int starCount = i + 1;
                    bool newBeingVisible = newStars >= starCount;
                    bool previouslyBeingVisible = this.previousStars >= starCount;
                    if (previouslyBeingVisible != newBeingVisible)
                    {
                        // Any earlier animation on this star is aborted first so it cannot finish
                        // after the new state is applied.
                        if (data.onAction != null)
                        {
                            data.onAction.Abort(data.onActionToken);
                            data.onAction = null;
                        }
                        if (data.achivedStarAction != null)
                        {
                            data.achivedStarAction.Abort(data.achivedStarActionToken);
                            data.achivedStarAction = null;
                        }
                        if (data.pulseAction != null)
                        {
                            data.pulseAction.Abort(data.pulseActionToken);
                            data.pulseAction = null;
                        }
                        // Effects play only when a star is gained while animated; losing a star,
                        // or any change made without animation, jumps straight to the final state.
                        if (animated && newBeingVisible)
                        {
                            // Each effect object is activated at zero alpha and default scale so
                            // an interrupted earlier run leaves nothing behind.
                            data.on.SetUIAlpha(0f);
                            data.on.SetActive(true);
                            data.achivedStar.SetUIAlpha(0f);
                            data.achivedStar.SetActive(true);
                            data.achivedStar.transform.localScale = DEFAULT_STAR_SCALE;
                            data.pulseStar.SetUIAlpha(0f);
                            data.pulseStar.SetActive(true);
                            data.pulseStar.transform.localScale = DEFAULT_STAR_SCALE;

                            // The lit graphic fades in over 0.2 s, then the unlit one is hidden.
                            var delayAction = DelayTime.Give(delayCounter);
                            var fadeInAction = FadeUISpriteTo.Give(1f, STAR_FADE_DURATION);
                            var disableOffAction = Call.Give(() =>
                            {
                                if (data != null && data.off != null)
                                {
                                    data.off.SetActive(false);
                                }
                            });
                            var sequence = Sequence.Give(delayAction, fadeInAction, disableOffAction);
                            data.onActionToken = sequence.token;
                            data.onAction = sequence;
                            sequence.Start(data.on);

                            // The pulse overlay fades in over 0.05 s while scaling to twice the
                            // default (0.9) over 0.25 s, then shrinks back over 0.25 s and fades
                            // out.
                            delayAction = DelayTime.Give(delayCounter);
                            var fadeInAction1 = FadeUISpriteTo.Give(1f, 0.05f);
                            var scaleUpAction1 = EaseSinOut.Give(ScaleTo.Give(DEFAULT_STAR_SCALE * 2f, 0.25f));
                            var simulataneity1 = Simultaneity.Give(fadeInAction1, scaleUpAction1);
                            var scaleDownAction1 = EaseSineInOut.Give(ScaleTo.Give(DEFAULT_STAR_SCALE, 0.25f));
                            var fadeOutAction1 = FadeUISpriteTo.Give(0f, 0.05f);
                            var disablePulseStarAction = Call.Give(() =>
                            {
                                if (this == null)
                                {
                                    return;
                                }
                                if (data != null && data.pulseStar != null)
                                {
                                    data.pulseStar.SetActive(false);
                                }
                            });
                            var sequence1 = Sequence.Give(delayAction, simulataneity1, scaleDownAction1, fadeOutAction1, disablePulseStarAction);
                            data.pulseActionToken = sequence1.token;
                            data.pulseAction = sequence1;
                            sequence1.Start(data.pulseStar);

                            // Starts 0.375 s in, halfway through the pulse's shrink, and plays the
                            // star sound.
                            delayAction = DelayTime.Give(delayCounter + 0.25f + 0.125f);
                            var playSoundAction = Call.Give(() =>
                            {
                                SoundManager.instance.PlaySound(SoundType.ui_gameplay_star, 1, 1);
                            });
                            // Over the 0.5 s notification the overlay fades in for 0.165 s and out
                            // for the remaining 0.335 s while scaling to 1.5.
                            float fadeInDuration = 0.165f;
                            float fadeOutDuration = STAR_NOTIFICATION_DURATION - fadeInDuration;
                            var fadeInAction2 = FadeUISpriteTo.Give(1f, fadeInDuration);
                            var scaleUpAction2 = ScaleTo.Give(UnityEngine.Vector3.one * 1.5f, STAR_NOTIFICATION_DURATION);
                            var fadeOutAction2 = FadeUISpriteTo.Give(0f, fadeOutDuration);
                            var simulataneity2 = Simultaneity.Give(Sequence.Give(playSoundAction, fadeInAction2, fadeOutAction2), scaleUpAction2);
                            var disableAchievedStarAction = Call.Give(() =>
                            {
                                if (this == null || data == null || data.pulseStar == null)
                                {
                                    return;
                                }
                                data.pulseStar.SetActive(false);
                            });
                            var sequence2 = Sequence.Give(delayAction, simulataneity2, disableAchievedStarAction);
                            data.achivedStarActionToken = sequence2.token;
                            data.achivedStarAction = sequence2;
                            sequence2.Start(data.achivedStar);
                        }
                        else
                        {
                            // Alphas are forced back to 1 because an aborted fade may have left
                            // them partly transparent.
                            data.on.SetActive(newBeingVisible);
                            data.on.SetUIAlpha(1f);
                            data.off.SetActive(!newBeingVisible);
                            data.off.SetUIAlpha(1f);
                            data.achivedStar.SetActive(false);
                            data.pulseStar.SetActive(false);
                        }
                    }
                }
                // Stored only after the loop, since every star is compared against the old count.
                this.previousStars = newStars;
            }
        }

        private void ImmediateUpdateProgressBar()
        {
            // Example: a score of 900 fills 900/1440 = 0.625 and the inverted bar 0.375; scores of
            // 1440 or more clamp to full.
            float progress = Mathf.Clamp01(this.valueToDisplay * this.scoreToStarProgress);
            if (this.starsProgress)
            {
                this.starsProgress.fillAmount = progress;
                // The same value is written again through Delayed.Call with zero delay; the
                // callback checks that the components still exist, as it may run after this object
                // is gone.
                Delayed.Call(0f, () =>
                {
                    if (this && this.starsProgress)
                    {
                        this.starsProgress.fillAmount = progress;
                    }
                });
                
            }
            if (this.starsInvertedProgress)
            {
                float invertedProgress = 1f - progress;
                this.starsInvertedProgress.fillAmount = invertedProgress;
                
                Delayed.Call(0f, () =>
                {
                    if (this.starsInvertedProgress)
                    {
                        this.starsInvertedProgress.fillAmount = invertedProgress;
                    }
                });
                
            }
        }

        private void PlayUpdateProgressBarAction()
        {
            // Cleared before starting so only score changes made during this tween request another
            // one.
            this.startNewProgressUpdateAction = false;
            float to = Mathf.Clamp01(this.valueToDisplay * this.scoreToStarProgress);
            float from = 0f;
            // The tween starts from the visible fill so a restarted tween continues smoothly
            // instead of jumping to zero.
            if (this.starsProgress)
            {
                from = this.starsProgress.fillAmount;
            }
            else if (this.starsInvertedProgress)
            {
                from = 1f - this.starsInvertedProgress.fillAmount;
            }
            
            ActionInterval updateAction = UpdateValue.Give(from, to, PROGRESS_UPDATE_DURATION, (float value) =>
            {
                if (this == null)
                {
                    return;
                }

                if (this.starsProgress)
                {
                    this.starsProgress.fillAmount = value;
                }
        
                if (this.starsInvertedProgress)
                {
                    this.starsInvertedProgress.fillAmount = 1f - value;
                }

                
            });

            updateAction = EaseExponentialOut.Give(updateAction);

            // The callback either chains the next tween or marks the bar idle.
            var callbackAction = Call.Give(CheckAndStartProgressBarUpdate);
            this.starProgressUpdateAction = Sequence.Give(updateAction, callbackAction);
            this.starProgressUpdateActionToken = this.starProgressUpdateAction.token;
            this.starProgressUpdateAction.Start(this.gameObject);

            // In blink mode only animations not already playing are restarted, so rapid scoring
            // does not cut a blink short.
            if(blinkMode && this.blinkAnimations != null)
            {
                foreach(var blinkAnimation in this.blinkAnimations)
                {
                    if(!blinkAnimation.isPlaying)
                    {
                        blinkAnimation.Stop();
                        blinkAnimation.Rewind();
                        blinkAnimation.Play();
                    }
                }
            }
        }

        private void CheckAndStartProgressBarUpdate()
        {
            // Unity's overloaded null check catches a destroyed component whose callback still
            // fires.
            if (this == null)
            {
                return;
            }
            if (this.startNewProgressUpdateAction)
            {
                this.PlayUpdateProgressBarAction();
            }
            else
            {
                // Clearing the reference lets the next UpdateStars start a fresh tween.
                this.starProgressUpdateAction = null;
            }
        }

        [Serializable]
		public class StarData
		{
			/// <summary>
			/// Lit and unlit star graphics, swapped when the star is gained or lost.
			/// </summary>
			public GameObject on;
			public GameObject off;
			/// <summary>
			/// Overlays activated only for the gain effect.
			/// </summary>
			public GameObject achivedStar;
			public GameObject pulseStar;
			/// <summary>
			/// Positioned along the bar by UpdateStarPositions.
			/// </summary>
			public Transform container;
			/// <summary>
			/// Runtime tween handles and their tokens, not serialized, set while an animation is
			/// pending.
			/// </summary>
			[HideInInspector]
			[NonSerialized]
			public BaseAction onAction;
			[HideInInspector]
			[NonSerialized]
			public BaseAction achivedStarAction;
			[HideInInspector]
			[NonSerialized]
			public BaseAction pulseAction;
			[HideInInspector]
			[NonSerialized]
			public ulong onActionToken;
			[HideInInspector]
			[NonSerialized]
			public ulong achivedStarActionToken;
			[HideInInspector]
			[NonSerialized]
			public ulong pulseActionToken;
		}
	}
}
