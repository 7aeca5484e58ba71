/*
 * Runs a prize-wheel popup. On a spin click it asks the onRequestRewardIndex callback for a slot
 * index and runs a coroutine that accelerates the wheel, holds it at top speed, slows it down and
 * settles it on that slot. It then highlights the icon with rays and particles and closes itself.
 * Awake caches the application services and lays out one slot per entry of
 * SpinnerController.requiredPacks, and OnEnable and OnDisable pair every event subscription.
 * spinCoroutine together with drawAnimation marks an animation as running, which locks both
 * buttons, and each sound type is throttled through soundPlayTime.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Garravel;

namespace CaldaDex.Popups
{
	public class SpinnerPopup : Popup
	{
		[NotEmptyReference]public UIButton closeButton;
		[NotEmptyReference]public UIButton spinButton;
		[NotEmptyReference]public UIRect spinButtonHighlight;
		[NotEmptyReference]public UILabel spinButtonLabel;
		[NotEmptyReference]public Transform wheel;
		[NotEmptyReference]public Transform rays;
		[NotEmptyReference]public ParticleSystem particles;

		[NotEmptyReference]public GameObjectDictionary rewardIconsDictionary;
		[NotEmptyReference]public ParticleSystem[] toActivateOnSpinBegin;

		/// <summary>
		/// Depth offset given to the selected icon container while it is highlighted; it is reset
		/// to 0 afterwards and again in ResetIconSlots.
		/// </summary>
		public int highlightedItemDepthOffset;
		/// <summary>
		/// Flips the sign of the wheel rotation in UpdateWheel and of the slot layout in
		/// PrepareSlots, so a wheel angle of i * slotAngle still brings slot i to where slot 0 sits
		/// at rest.
		/// </summary>
		public bool spinClockwise;
		/// <summary>
		/// Degrees per second; the acceleration and deceleration phases each cover duration *
		/// maxSpeed * 0.5 degrees, so with the defaults the slowdown covers 8 * 1080 * 0.5 = 4320
		/// degrees.
		/// </summary>
		public float maxSpeed = 1080f;
		public float spinAccelerationDuration = 0.3f;
		public float spinDurationWithMaxSpeed = 1f;
		public float spinDeacelerationDuration = 8f;
		public float lastTickDuration = 0.3f;
		public Slot[] slots;

		public UnityEditorSpacer animationSetup;

		/// <summary>
		/// Must be assigned before a spin. Spin multiplies the returned index by slotAngle to get
		/// the target, and the same index is used to look up slots for the highlight.
		/// </summary>
		public Func<int> onRequestRewardIndex;

		/// <summary>
		/// Non-null from Spin until OnSpinCompleted. It is kept when the popup is disabled, so
		/// OnEnable can restart the same enumerator and resume the spin where it paused.
		/// </summary>
		private IEnumerator spinCoroutine;
		private readonly List<ActionHolder> drawAnimation = new List<ActionHolder>();
		private ActionHolder spinButtonAnimation;
		private BackendController backendController;
		private DataLibrary dataLibrary;
		private PopupFactory popupFactory;
		private SpinnerController spinnerController;
		private SoundManager soundManager;
		private AudioSource audioSource;
		private readonly Dictionary<SoundType, double> soundPlayTime = new Dictionary<SoundType, double>();
		private float currentAngle;
		/// <summary>
		/// Wheel angle at the last step sound; UpdateWheel compares against it to tick once per
		/// slot passed.
		/// </summary>
		private float prviousTickAngle;
		private float slotAngle;
		private int selectedItemIndex;
		private int activeSlots;
		/// <summary>
		/// Guards against registering RefreshSpinButton with the Scheduler twice.
		/// </summary>
		private bool timerUpdateScheduled;

		protected override void Awake()
		{
			base.Awake();

            // Reuses an AudioSource already on the object, or adds one so PlaySound always has a
            // source.
            audioSource = GetComponent<AudioSource>();
			if (audioSource == null)
			{
				audioSource = gameObject.AddComponent<AudioSource>();
            }

			var applicationContext = ApplicationManager.instance;
            backendController = applicationContext.backendController;
			dataLibrary = applicationContext.dataLibrary;
			popupFactory = applicationContext.popupFactory;
			spinnerController = applicationContext.spinner;
			spinButtonHighlight.gameObject.SetActive(false);

			// PrepareSlots throws if there are fewer slots than required packs, so Awake fails
			// before any slot is shown.
			PrepareSlots();
			DisableRays();
			ResetIconSlots();
		}

		protected override void OnEnable()
		{
			base.OnEnable();

			if (closeButton)
			{
				EventDelegate.Add(closeButton.onClick, OnCloseClick);
			}

			if (spinButton)
			{
				EventDelegate.Add(spinButton.onClick, OnSpinClick);
			}

			if (dataLibrary != null)
			{
				if (dataLibrary.serverTime != null)
				{
					dataLibrary.serverTime.RegisterForLastKnownServerTimeChange(OnServerTimeUpdate);
				}
				dataLibrary.onUserWasSwitched += OnUserSwitched;
				dataLibrary.onGameDataWasChanged += OnGameDataChanged;
			}

			// A spin interrupted by disabling resumes here, with the button highlight restored.
			if (spinCoroutine != null)
			{
				StartCoroutine(spinCoroutine);
				EnableSpinButtonAnimation();
			}

			RefreshSpinButton();
		}

		protected override void OnDisable()
		{
			// Cancels the draw animation and restores icon scale and depth, so the next opening
			// starts from a clean wheel.
			drawAnimation.CancelAllActions();
			DisableSpinButtonAnimation(true);
			ResetIconSlots();

			if (closeButton)
			{
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			}
            
			if (spinButton)
			{
				EventDelegate.Remove(spinButton.onClick, OnSpinClick);
			}

			if (dataLibrary != null)
			{
				if (dataLibrary.serverTime != null)
				{
					dataLibrary.serverTime.UnregisterForLastKnownServerTimeChange(OnServerTimeUpdate);
				}
				dataLibrary.onUserWasSwitched -= OnUserSwitched;
				dataLibrary.onGameDataWasChanged -= OnGameDataChanged;
			}

			UnscheduleTimerUpdate();

			base.OnDisable();
		}

		private void OnCloseClick()
		{
			if (ButtonsActive == false)
			{
				return;
			}

			Close();
		}

		private void OnSpinClick()
		{
			if (ButtonsActive == false)
			{
				return;
			}

			var spin = dataLibrary.dailySpin;

			// While the server time is unconfirmed no spin happens; the label is refreshed, and if
			// the last check failed with none running, an OK/retry dialog is shown.
			if (spin.requireTimeSynchronization)
			{
				RefreshSpinButton();

				if (backendController.LastTimeCheckFail && !backendController.IsTimeCheckInProgress)
				{
					var popup = ShowGenericPopup
                    (
						"spinner_wheel.checking_error_popup.title".Localize(),
						"spinner_wheel.checking_error_popup.message".Localize(),
						"spinner_wheel.checking_error_popup.button_ok".Localize(),
						"spinner_wheel.checking_error_popup.button_retry".Localize(),
						this
                    );
					// Only the second (retry) button forces a new server time check; both buttons
					// close the dialog.
					popup.onButton2Click += ForceRetryServerTimeCheck;
				}
			}
			else
			{
				Spin();
			}
		}
        
		private void ForceRetryServerTimeCheck(Popup popup)
		{
			backendController.CheckServerTime(true);
		}

		private void Spin()
		{
			if (IsSpinAnimationInProgress)
			{
				return;
			}

            // With 8 active slots this is 45 degrees, and a returned index of 3 gives a target of
            // 135 degrees.
            slotAngle = 360f / activeSlots;
			selectedItemIndex = onRequestRewardIndex.Invoke();

			spinCoroutine = GetSpinCoroutine(selectedItemIndex * slotAngle);
			StartCoroutine(spinCoroutine);

			EnableSpinButtonAnimation();

			RefreshSpinButton();
			RefreshCloseButton();

			PlaySound(SoundType.effect_spinner_start, intervalBetweenThisSameSound: 0.03f);
        }

		private IEnumerator GetSpinCoroutine(float targetAngle)
		{
			// Local copy, so this run keeps the slot size it started with.
			float slotAngle = this.slotAngle;

			//Prepare values
			targetAngle = Mathf.Repeat(targetAngle, 360f);
			currentAngle = Mathf.Repeat(wheel.localRotation.eulerAngles.z, 360f);
			prviousTickAngle = currentAngle;

            float startAngle = currentAngle;
            
			float rotationOnSlowDownEnd = targetAngle;
			// The path is planned backwards from the target. With the defaults and a target of
			// 135: slowdown begins at -4185, full speed begins at -5265 (1080 degrees earlier),
			// and acceleration begins at -5427 (162 degrees earlier).
			float rotationOnSlowDownBegin = targetAngle - spinDeacelerationDuration * maxSpeed * 0.5f;
			float rotationOnMaxSpeedBegin = rotationOnSlowDownBegin - maxSpeed * spinDurationWithMaxSpeed;
			float rotationOnAccelerationBegin = rotationOnMaxSpeedBegin - spinAccelerationDuration * maxSpeed * 0.5f;


			float minMaxSpeedRotation = 360f * 2f;

			// If the full-speed stretch would be shorter than two turns, the slowdown start and
			// end are both pushed 720 degrees further. This lengthens that stretch without
			// changing the slowdown distance; with the defaults 1080 >= 720, so nothing changes.
			if (rotationOnSlowDownBegin - rotationOnMaxSpeedBegin < minMaxSpeedRotation)
			{
				rotationOnSlowDownEnd += minMaxSpeedRotation;
				rotationOnSlowDownBegin += minMaxSpeedRotation;
            }

			// Raises the acceleration and full-speed starts by 0 to 360 degrees so the first frame
			// matches the wheel's current angle. From a start of 0, Repeat(5427, 360) = 27, which
			// moves -5427 to -5400; the full-speed time is later derived from the shortened gap.
			float align = Mathf.Repeat(startAngle - rotationOnAccelerationBegin, 360f);

			rotationOnAccelerationBegin += align;
			rotationOnMaxSpeedBegin += align;

			// The slowdown ends half a slot past the target on a random side, and the last tick
			// then swings back by tickValue onto the target.
			float tickValue = slotAngle * 0.5f;

			if (UnityEngine.Random.value > 0.5f)
			{
				tickValue *= -1f;
			}

			rotationOnSlowDownEnd += tickValue;
			rotationOnSlowDownBegin += tickValue;

			float time;

			//Acceleration
			time = 0f;
			float acceleration = maxSpeed / spinAccelerationDuration;

			while (time < spinAccelerationDuration)
			{
				// Clamping makes the final frame of each phase land exactly on the phase end.
				time = Mathf.Min(spinAccelerationDuration, time + Time.smoothDeltaTime);

                currentAngle = rotationOnAccelerationBegin + acceleration * time * time * 0.5f;

                UpdateWheel();

                yield return null;
			}

			//Max Speed
			time = 0f;
			float duration = Mathf.Abs(rotationOnSlowDownBegin - rotationOnMaxSpeedBegin) / maxSpeed;

			while (time < duration)
			{
				time = Mathf.Min(duration, time + Time.smoothDeltaTime);

				currentAngle = rotationOnMaxSpeedBegin + maxSpeed * time;
                
				UpdateWheel();

                yield return null;
			}

			//Deceleration
			time = 0f;
			// Negative acceleration brings the physical speed from maxSpeed to zero at
			// spinDeacelerationDuration. That covers 0.5 * maxSpeed * duration degrees, the same
			// distance as from rotationOnSlowDownBegin to rotationOnSlowDownEnd.
			acceleration = -maxSpeed / spinDeacelerationDuration;

			while (time < spinDeacelerationDuration)
			{
				time = Mathf.Min(spinDeacelerationDuration, time + Time.smoothDeltaTime);

				float t = time / spinDeacelerationDuration;
				float tEase = 1f - Mathf.Pow(Mathf.Abs(t - 1), 3f);

                // Decelaration physics
			    float deaccelerationPhisic = rotationOnSlowDownBegin + (maxSpeed + 0.5f * acceleration * time) * time;

				// Easing
                float deaccelerationWithEasing = rotationOnSlowDownBegin * (1f - tEase) + rotationOnSlowDownEnd * tEase;

				//Combine phisic and easing
				float combineT = 1f - Mathf.Pow(Mathf.Abs(t - 1), 2f);

				// Blends the physical curve into a cubic ease-out. At t = 0 the weight is 0, so
				// the wheel leaves at full speed; at t = 1 both curves equal
				// rotationOnSlowDownEnd. At t = 0.5 the ease is at 0.875 of the way and the blend
				// weight is 0.75.
				currentAngle = deaccelerationPhisic * (1f - combineT) + deaccelerationWithEasing * combineT;
                
                UpdateWheel();

                yield return null;
			}

			//Last tick
			time = 0f;
			float rotationOnTickBegin = currentAngle;

			PlaySound(SoundType.effect_spinner_select, intervalBetweenThisSameSound: 1f);
			PlaySound(SoundType.effect_spinner_step, intervalBetweenThisSameSound: 0.5f);

			while (time < lastTickDuration)
			{
				// Only t is clamped, so the final frame still reaches rotationOnTickBegin -
				// tickValue, which is the target plus whole turns.
				time += Time.smoothDeltaTime;
				float t = MathUtils.EaseInOut(Mathf.Clamp01(time / lastTickDuration));

				currentAngle = rotationOnTickBegin - tickValue * t;

				// A wider sound interval here keeps the slow settle from producing repeated step
				// clicks.
				UpdateWheel(tickSoundInterval: 0.5f);

				yield return null;
			}

			OnSpinCompleted();
		}

		private void OnSpinCompleted()
		{
			// Clearing this before the draw animation starts lets drawAnimation alone keep
			// IsSpinAnimationInProgress true. The button label stays hidden, because enableLabel
			// is false.
			spinCoroutine = null;
			DisableSpinButtonAnimation(false);
			
            PlayDrawnAnimation();
        }

        private void PlayDrawnAnimation()
		{
			// Prevents a second draw sequence while one is queued or running.
			if (drawAnimation.Count > 0)
			{
				return;
			}

            var sequence = Sequence.Give
            (
                DelayTime.Give(0.3f),
				Call.Give(StartMainDrawAnimation)
            );

			drawAnimation.StartAction(sequence, null);
        }

		private void StartMainDrawAnimation()
		{
			var slotTransform = slots[selectedItemIndex].iconContainer;
			var slotGameObject = slotTransform.gameObject;

			EnableParticleForSpin();

			var highlightSlot = Call.Give(EnableHighlightForSelectedItem);
			var scaleUp = EaseSineInOut.Give(ScaleTo.Give(Vector3.one * 2f, 0.3f));
			var delay = DelayTime.Give(2f);
			var scaleDown = EaseSineInOut.Give(ScaleTo.Give(Vector3.one, 0.3f));
			var unhighlightSlot = Call.Give(DisableHighlightForSelectedItem);
			var completed = Call.Give(OnDrawAnimationCompleted);

			// Runs on the icon container: highlight, grow to double size, hold 2s, shrink,
			// unhighlight, then close. That is 2.6s after the 0.3s delay.
			var sequence1 = Sequence.Give
            (
				highlightSlot,
                scaleUp,
                delay,
                scaleDown,
				unhighlightSlot,
                completed
            );

			// Rays start transparent so the fade-in, timed to match the icon scale-up, is visible.
			rays.gameObject.SetUIAlpha(0f);

			var enableRays = Call.Give(EnableRays);
			var fadeInRays = FadenGUIObject.Give(1, scaleUp.duration);
			var fireParticles = Call.Give(FireParticles);
			var delayRays = DelayTime.Give(delay.duration);
			var fadeOutRays = FadenGUIObject.Give(0, scaleDown.duration);
			var disableRays = Call.Give(DisableRays);

			var sequence2 = Sequence.Give
            (
				enableRays,
				fireParticles,
                fadeInRays,
                delayRays,
                fadeOutRays,
                disableRays
            );

			// Spins the rays once every 2 seconds with no end; it stops only when
			// OnDrawAnimationCompleted cancels all draw actions.
			var rrot = RepeatForever.Give(RotateBy.Give(new Vector3(0f, 0f, 360f), 2f));

			PlaySound(SoundType.effect_spinner_reward);

            drawAnimation.StartAction(sequence1, slotGameObject);
			drawAnimation.StartAction(sequence2, rays.gameObject);
			drawAnimation.StartAction(rrot, rays.gameObject);
		}

		private void EnableHighlightForSelectedItem()
		{
			var slotTransform = slots[selectedItemIndex].iconContainer;

			if (slotTransform)
			{
                slotTransform.SetDepthOffset(highlightedItemDepthOffset);
			}
        }

		private void DisableHighlightForSelectedItem()
		{
			var slotTransform = slots[selectedItemIndex].iconContainer;

			if (slotTransform)
			{
				slotTransform.SetDepthOffset(0);
			}
		}

		private void EnableRays()
		{
			if (rays)
			{
				rays.gameObject.SetActive(true);
			}
		}

		private void DisableRays()
		{
			if (rays)
			{
				rays.gameObject.SetActive(false);
			}
		}

		private void FireParticles()
		{
			if (particles)
			{
				particles.Emit(10);
			}
		}

		private void EnableParticleForSpin()
		{
			foreach (var item in toActivateOnSpinBegin)
			{
				if (item)
				{
					item.gameObject.SetActive(true);

					// The emission module is a struct view, so setting enabled through the copy
					// still changes the particle system.
					var em = item.emission;
					em.enabled = true;

					item.Play();
				}
			}
		}

		/// <summary>
		/// Only emission is switched off; the objects stay active, so particles already emitted are
		/// not removed.
		/// </summary>
		private void DisableParticleForSpin()
		{
			foreach (var item in toActivateOnSpinBegin)
			{
				if (item)
				{
                    var em = item.emission;
					em.enabled = false;
                }
			}
		}

        private void EnableSpinButtonAnimation()
		{
			if (spinButtonLabel)
			{
				spinButtonLabel.gameObject.SetActive(false);
			}

			if (spinButtonHighlight)
			{
				var go = spinButtonHighlight.gameObject;
				go.gameObject.SetActive(true);

				var fadeIn = FadenGUIObject.Give(1f, 0.25f);
                var fadeOut = FadenGUIObject.Give(0f, 0.25f);

				var sequence = Sequence.Give(fadeIn, fadeOut);
				var repeatAnimation = RepeatForever.Give(sequence);

                // Pulses the highlight with a 0.25s fade in and a 0.25s fade out, repeating until
                // DisableSpinButtonAnimation cancels it.
                spinButtonAnimation.StartAction(repeatAnimation, go);
            }
		}

		/// <summary>
		/// Passing false keeps the label hidden after a spin; OnDisable passes true to show it
		/// again.
		/// </summary>
		private void DisableSpinButtonAnimation(bool enableLabel)
		{
			if (enableLabel && spinButtonLabel)
			{
				spinButtonLabel.gameObject.SetActive(true);
			}

			if (spinButtonHighlight)
			{
				spinButtonHighlight.gameObject.SetActive(false);
			}

			spinButtonAnimation.CancelAction();
		}

        private void OnDrawAnimationCompleted()
		{
			// Stops the endless ray rotation and the other draw actions before the buttons are
			// refreshed and the popup closes.
			drawAnimation.CancelAllActions();

			RefreshSpinButton();
			RefreshCloseButton();
			DisableParticleForSpin();

			Close();
		}

		private void UpdateWheel(float tickSoundInterval = 0.03f)
		{
			// Plays a step sound each time the wheel has moved more than one slot since the last
			// one, for example every 45 degrees or more with 8 slots.
			if (Mathf.Abs(currentAngle - prviousTickAngle) > slotAngle)
			{
				prviousTickAngle = currentAngle;
				PlaySound(SoundType.effect_spinner_step, intervalBetweenThisSameSound: tickSoundInterval);
			}

			wheel.localRotation = Quaternion.Euler(0, 0, spinClockwise ? -currentAngle : currentAngle);
		}

		private void PrepareSlots()
		{
			// Each required pack name claims one slot in order; slots beyond this count are
			// hidden.
			var requiredPacks = SpinnerController.requiredPacks;
            var requiredPacksCount = requiredPacks.Count;
            
			if (slots.Length < requiredPacks.Count)
			{
				throw new InvalidOperationException("Can't prepare spinner wheel - slots count is smaller than amout of defined rewards.");
			}

			activeSlots = requiredPacksCount;

			// With 6 packs each slot is 60 degrees apart, negated when spinning counterclockwise
			// to match the sign UpdateWheel uses.
			float angle = 360f / activeSlots;

			if (!spinClockwise)
			{
				angle = -angle;
			}

			float rot = 0f;
			for (int i = 0, count = slots.Length; i < count; i++)
			{
				var slot = slots[i];
				var active = i < requiredPacksCount;

				slot.slotContainer.SetActive(active);
                slot.slotContainer.transform.localRotation = Quaternion.Euler(0f, 0f, rot);

				rot += angle;

				if (active)
				{
					var packName = requiredPacks[i];
					GameObject packIconObject;

					// A pack with no icon in the dictionary leaves its slot visible but empty.
					rewardIconsDictionary.dict.TryGetValue(packName, out packIconObject);

					if (packIconObject != null)
					{
                        var packIcon = GameObject.Instantiate(packIconObject);
						var iconTransform = packIcon.transform;
						iconTransform.SetParent(slot.iconContainer, false);

                        var multiplier = spinnerController.GetBuffMultiplier(packName);

						// Every UILabel under the icon shows the buff multiplier as "x" followed
						// by the value.
						iconTransform.VisitComponentInHierarchy<UILabel>(obj =>
						{
							obj.text = string.Format("x{0}", multiplier);
						});
					}
				}
			}
		}

		private void ResetIconSlots()
		{
			for (int i = 0, count = slots.Length; i < count; i++)
			{
				var slot = slots[i];
				var iconTransform = slot.iconContainer;

				if (iconTransform)
				{
					iconTransform.localScale = Vector3.one;
					iconTransform.SetDepthOffset(0);
				}
			}
		}

		private void OnServerTimeUpdate(DateTime lastKnownServerTime)
		{
			RefreshSpinButton();
		}

		private void OnUserSwitched()
		{
			RefreshSpinButton();
		}
        
		private void OnGameDataChanged()
		{
			RefreshSpinButton();
		}

		/// <summary>
		/// Sets the label to one of four states: ready to spin, checking the time, last check
		/// failed, or a countdown. The button is enabled to match, and the label data is set even
		/// while the label is hidden.
		/// </summary>
		private void RefreshSpinButton()
		{
			var spin = dataLibrary.dailySpin;
			var isEnabled = spin.isAvailable;
			var wasTimeCheckFailed = false;
			LocalisedValueData spinButtonLabelData;

			if (isEnabled)
			{
				UnscheduleTimerUpdate();
				
				spinButtonLabelData = "spinner_wheel.spin_button".Localize();
			}
			else
			{
				// While a spin is unavailable, the Scheduler keeps calling this method so the
				// countdown and check state stay current.
				ScheduleTimerUpdate();

				if (spin.requireTimeSynchronization)
				{
					if (backendController.LastTimeCheckFail && !backendController.IsTimeCheckInProgress)
					{
						spinButtonLabelData = "spinner_wheel.spin_button.last_check_fail".Localize();
						wasTimeCheckFailed = true;
					}
					else
					{
                        spinButtonLabelData = "spinner_wheel.spin_button.checking".Localize();
                    }
				}
				else
				{
					var seconds = spin.estimatedSecondsToRestock;

					long hours;
					long minutes;
					long smallSeconds;

					TimeUtils.SplitTotalSecondsToHoursMinutesAndSeconds(seconds, out hours, out minutes, out smallSeconds);
					// Minutes and seconds are padded with "d2", so 7 is shown as 07; hours are not
					// padded.
					spinButtonLabelData = "spinner_wheel.spin_button_time_to_next_free_spin".Localize(hours.ToString(), minutes.ToString("d2"), smallSeconds.ToString("d2"));
				}
			}

			if (spinButton)
			{
				// A failed time check keeps the button clickable so OnSpinClick can offer the
				// retry dialog. Any running animation disables it.
				spinButton.isEnabled = (isEnabled || wasTimeCheckFailed) && !IsSpinAnimationInProgress;
			}

			if (spinButtonLabel)
			{
                spinButtonLabel.SetLocalizationData(spinButtonLabelData);
            }
		}

		private void RefreshCloseButton()
		{
			if (closeButton)
			{
				closeButton.isEnabled = !IsSpinAnimationInProgress;
			}
		}

		private void ScheduleTimerUpdate()
		{
			// Scheduling is skipped while the popup is inactive, so OnDisable's unschedule is not
			// undone by a late refresh.
			if (timerUpdateScheduled || !isActiveAndEnabled)
			{
				return;
			}

			timerUpdateScheduled = true;

			var scheduler = Scheduler.Instance;

			scheduler.Schedule(RefreshSpinButton, 0f, 1u, -1, null);
		}

		private void UnscheduleTimerUpdate()
		{
			if (!timerUpdateScheduled)
			{
				return;
			}

			timerUpdateScheduled = false;

			var scheduler = Scheduler.Instance;

			if (scheduler)
			{
                scheduler.Unschedule(RefreshSpinButton);
            }
        }

		private bool ButtonsActive
		{
			get
			{
				// Buttons respond only once the popup is fully shown and no spin or draw animation
				// is running.
				return popupState == PopupState.Showed && !IsSpinAnimationInProgress;
			}
		}
        
		private bool IsSpinAnimationInProgress
		{
			get
			{
				return spinCoroutine != null || drawAnimation.Count > 0;
			}
		}
        
		private void PlaySound(SoundType type, float intervalBetweenThisSameSound = 0.03f)
		{
			double lastPlayedTime;
			double timestamp = TimeUtils.CurrentFrameTimestampInSeconds;

			if (soundPlayTime.TryGetValue(type, out lastPlayedTime))
			{
				// The first play of a type always passes. Later plays are dropped while within the
				// interval, so a 0.03s step interval allows at most one step sound per 0.03
				// seconds.
				if (Math.Abs(timestamp - lastPlayedTime) < intervalBetweenThisSameSound)
				{
					return;
				}
			}

			// The timestamp is stored even when no clip is found, so throttling still applies.
			soundPlayTime[type] = timestamp;

			var clip = MonoSingleton<SoundManager>.instance.GetSound(type);

            if (clip != null)
			{
                audioSource.PlayOneShot(clip, NGUITools.soundVolume);
            }
        }

		private GenericPopupWithOneButton ShowGenericPopup(LocalisedValueData title, LocalisedValueData message, LocalisedValueData button1, Popup parent)
		{
			var popup = (GenericPopupWithOneButton)popupFactory.Show("generic_1_button_without_hint", parent);

			popup.autoCloseOnAnyButtonClick = true;
			popup.SetTitle(title);
			popup.SetMessage(message);
			popup.SetButton1Label(button1);

			return popup;
		}
        
		private GenericPopupWithTwoButtons ShowGenericPopup(LocalisedValueData title, LocalisedValueData message, LocalisedValueData button1, LocalisedValueData button2, Popup parent)
		{
			// The factory result is cast to the two-button type; autoCloseOnAnyButtonClick makes
			// either button dismiss the dialog.
			var popup = (GenericPopupWithTwoButtons)popupFactory.Show("generic_2_buttons_without_hint", parent);

			popup.autoCloseOnAnyButtonClick = true;
			popup.SetTitle(title);
			popup.SetMessage(message);
			popup.SetButton1Label(button1);
			popup.SetButton2Label(button2);

			return popup;
		}
        
		[Serializable] 
		public class Slot
		{
			/// <summary>
			/// Rotated and toggled as a whole by PrepareSlots; iconContainer receives the pack icon
			/// and is scaled and depth-shifted during the highlight.
			/// </summary>
			[NotEmptyReference] public GameObject slotContainer;
			[NotEmptyReference] public Transform iconContainer;
		}
	}
}
