/*
 * Popup that previews one tutorial step at a time. It loads the step's animation prefab from
 * Resources, instantiates it under boardContainer, starts it with Play, and localizes the title,
 * descriptions and counter from the step name. The prev and next buttons walk a wrapping index
 * over the tutorial names collected from LevelData in Awake. Without those switches, the play
 * button stays hidden until the animation has reported two loop ends and then slides into view;
 * only then does a click close the popup and fire onClose once. Setup chooses the step that
 * OnShowed then animates.
 */
using System.Collections.Generic;
using Bubble;
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
    public class TutorialPopup : Match3Popup
    {
        /// <summary>
        /// Number of OnLoopEnd calls needed before the play button appears and a click can close
        /// the popup.
        /// </summary>
        const int MINIMAL_FULL_ANIMATION_LOOP_TO_ENABLE_CLOSE_BUTTON = 2;

        [NotEmptyReference]
        public UIButton playButton;

        [NotEmptyReference]
        public UIButton prevButton;

        [NotEmptyReference]
        public UIButton nextButton;

        [NotEmptyReference]
        public UIButton debugCloseButton;

        [NotEmptyReference]
        public GameObject debugCloseButtonContainer;

        [NotEmptyReference]
        public UILabel titleLabel;

        [NotEmptyReference]
        public UILabel[] descriptionLabel;

        [NotEmptyReference]
        public UILabel playButtonLabel;

        [NotEmptyReference]
        public UILabel counterLabel;

        /// <summary>
        /// Resources folder prefix. ProvidePrefab appends the prefab name found for the step
        /// directly to it, so any separator must already be part of this string.
        /// </summary>
        public string animationPrefabsPath;

        /// <summary>
        /// Maps a step name to the name of its animation prefab.
        /// </summary>
        public DictionaryStringString animationList;

        [NotEmptyReference]
        public Transform boardContainer;

        [NotEmptyReference]
        public GameObject setupWithPrevNextSwitches;

        [NotEmptyReference]
        public GameObject setupWithoutPrevNextSwitches;

        [NotEmptyReference]
        public Transform frameTransform;

        /// <summary>
        /// Empty means no step has been chosen. UpdateTranslations then does nothing, and prev/next
        /// first step off it in enum order.
        /// </summary>
        private GameplayConstants.TutorialStep step = GameplayConstants.TutorialStep.Empty;

        /// <summary>
        /// Position of step within tutorialsList, or -1 when the step is not in the list.
        /// </summary>
        int currentTutIndex;

        /// <summary>
        /// Non-empty tutorial names from LevelData, in their given order. Enum.Parse turns them
        /// back into steps.
        /// </summary>
        List<string> tutorialsList = new List<string>();

        /// <summary>
        /// Local positions of the play button when shown and when hidden.
        /// </summary>
        public Vector3 playButtonVisible;
        public Vector3 playButtonHiden;

        /// <summary>
        /// _prefab is the loaded asset and _step is the step it was loaded for; anim is the live
        /// instance.
        /// </summary>
        GameObject _prefab;
        string _step;

        public EvtDelegate onClose;

        /// <summary>
        /// Adding support to tutotial, where the player should wait to play/ Close
        /// So we control here if the animation is ready. 
        /// </summary>        
        int playedLoops;
        /// <summary>
        /// Set once the play button is shown. It gates OnPlayClick and stops EnableCloseButton from
        /// running twice.
        /// </summary>
        bool closeButtonEnabled;

        GameObject anim;
        /// <summary>
        /// Holds the play button slide so it can be cancelled when the popup is set up again or
        /// disabled.
        /// </summary>
        ActionHolder playButtonAnimation;

        public void Setup(GameplayConstants.TutorialStep step, bool withEnabledPrevNextSwitches)
        {
            this.step = step;
            // For a step not in the list, IndexOf gives -1, and a following next click then lands
            // on index 0.
            currentTutIndex = tutorialsList.IndexOf(step.ToString());

            if (prevButton)
                prevButton.gameObject.SetActive(withEnabledPrevNextSwitches);

            if (nextButton)
                nextButton.gameObject.SetActive(withEnabledPrevNextSwitches);

            if (setupWithPrevNextSwitches)
                setupWithPrevNextSwitches.SetActive(withEnabledPrevNextSwitches);

            if (setupWithoutPrevNextSwitches)
                setupWithoutPrevNextSwitches.SetActive(!withEnabledPrevNextSwitches);

            // Adding support to tutotial, where the player should wait to play/Close
            playedLoops = 0;
            // Resets the gate for a reused popup: any slide still running is stopped and the loop
            // count starts over.
            playButtonAnimation.CancelAction();
            closeButtonEnabled = false;

            if (withEnabledPrevNextSwitches)
            {
                // if prev/next are enabled, the user should be able to see at any time
                EnableCloseButton(animated: false);
            }
            else
            {
                // otherwise the user should wait the anim loop to be complete
                playButton.transform.localPosition = playButtonHiden;
            }

            UpdateTranslations();
            // Loads the prefab for the new step and copies its scale onto the frame.
            AdjustFrameSize();
        }

        protected override void Awake()
        {
            base.Awake();
            foreach (string item in LevelData.tutorialListInLevels)
            {
                // Empty entries are skipped so that both the index and the counter count only real
                // steps.
                if (!string.IsNullOrEmpty(item))
                {
                    tutorialsList.Add(item);
                }
            }
            currentTutIndex = 0;
        }

        public override void OnPrepareToShow()
        {
            base.OnPrepareToShow();
            AdjustFrameSize();
        }

        public override void OnShowed()
        {
            base.OnShowed();
            StartAnimation();
        }

        protected override void OnDestroy()
        {
            if (_prefab)
            {
                GameObject.Destroy(anim);
                anim = null;
                _prefab = null;
            }
            base.OnDestroy();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Handlers added here are removed in OnDisable, so each enable leaves exactly one
            // subscription per button.
            if (playButton)
                EventDelegate.Add(playButton.onClick, OnPlayClick);
            if (prevButton)
                EventDelegate.Add(prevButton.onClick, OnPrevClick);
            if (nextButton)
                EventDelegate.Add(nextButton.onClick, OnNextClick);
            if (debugCloseButton)
                EventDelegate.Add(debugCloseButton.onClick, OnDebugCloseClick);

            UpdateTranslations();
        }

        protected override void OnDisable()
        {
            if (playButton)
                EventDelegate.Remove(playButton.onClick, OnPlayClick);
            if (prevButton)
                EventDelegate.Remove(prevButton.onClick, OnPrevClick);
            if (nextButton)
                EventDelegate.Remove(nextButton.onClick, OnNextClick);
            if (debugCloseButton)
                EventDelegate.Remove(debugCloseButton.onClick, OnDebugCloseClick);

            // The instance is destroyed rather than paused; OnShowed or a prev/next click builds a
            // new one.
            StopAnimation();

            // see to not have animation when it's not being displayed
            playButtonAnimation.CancelAction();
            
            base.OnDisable();
        }

        void OnPlayClick()
        {
            // Clicks do nothing until EnableCloseButton has run.
            if (closeButtonEnabled)
            {
                Close();
                if(onClose != null)
                {
                    onClose();

                    // just execute once
                    onClose = null;
                }
            }
        }

        void OnPrevClick()
        {
            // From Empty, first takes the previous enum value and looks it up in the list; the
            // decrement below then moves one step further. Example: with 5 tutorials at index 0,
            // the decrement gives -1, which wraps to 4.
            if (step == GameplayConstants.TutorialStep.Empty)
            {
                step = step.GetPrevEnumValue();
                currentTutIndex = tutorialsList.IndexOf(step.ToString());
            }

            currentTutIndex--;

            if (currentTutIndex < 0)
            {
                currentTutIndex = tutorialsList.Count - 1;
            }

            // Enum.Parse throws if a list name is not a TutorialStep name.
            step = (GameplayConstants.TutorialStep)System.Enum.Parse(typeof(GameplayConstants.TutorialStep), tutorialsList[currentTutIndex]);

            StartAnimation();
            UpdateTranslations();
        }

        void OnNextClick()
        {
            // Mirror of OnPrevClick: with 5 tutorials, index 4 steps to 5 and wraps to 0.
            if (step == GameplayConstants.TutorialStep.Empty)
            {
                step = step.GetNextEnumValue();
                currentTutIndex = tutorialsList.IndexOf(step.ToString());
            }

            currentTutIndex++;

            if (currentTutIndex >= tutorialsList.Count)
            {
                currentTutIndex = 0;
            }

            step = (GameplayConstants.TutorialStep)System.Enum.Parse(typeof(GameplayConstants.TutorialStep), tutorialsList[currentTutIndex]);

            StartAnimation();
            UpdateTranslations();
        }

        void OnDebugCloseClick()
        {
            // Closes without checking closeButtonEnabled.
            Close();
            if(onClose != null)
            {
                onClose();
                onClose = null;
            }
        }

        void AdjustFrameSize()
        {
            ProvidePrefab();

            if (_prefab && frameTransform)
            {
                frameTransform.localScale = _prefab.transform.localScale;
            }
        }

        /// <summary>
        /// Reloads only when the step name has changed since the last load. If a prefab had been
        /// loaded, the old instance is destroyed first. _prefab becomes null when Resources.Load
        /// finds no GameObject at the path.
        /// </summary>
        void ProvidePrefab()
        {
            string _currentStep = step.ToString();
            if (_step != _currentStep)
            {
                if (_prefab)
                {
                    GameObject.Destroy(anim);
                    anim = null;
                }

                _step = _currentStep;
                string animationPrefabName = animationList.GetSpecialKeyValue(_currentStep);
                string path = animationPrefabsPath + animationPrefabName;
                _prefab = Resources.Load(path) as GameObject;
            }
        }

        /// <summary>
        /// Clears the old instance, makes sure the prefab matches step, then instantiates it under
        /// boardContainer and starts it with SwitchAnimation as the stop callback and OnLoopEnd as
        /// the loop callback.
        /// </summary>
        void StartAnimation()
        {
            StopAnimation();
            ProvidePrefab();

            if (_prefab)
            {
                frameTransform.localScale = _prefab.transform.localScale;

                // Add Steph Animation in Board for Preview
                anim = _prefab.InstantiateWithParent(boardContainer.gameObject);
                var animationComponent = anim.GetComponent<TutorialAnimation>();
                if (animationComponent)
                {
                    animationComponent.Play(SwitchAnimation, OnLoopEnd);
                }

                AdjustDepth();
            }
        }

        /// <summary>
        /// Called by the running animation with its replacement: destroys the current instance and
        /// adopts newAnim, so a later StopAnimation destroys the replacement.
        /// </summary>
        void SwitchAnimation(GameObject newAnim)
        {
            StopAnimation();

            anim = newAnim;

            AdjustDepth();
        }

        void StopAnimation()
        {
            if (anim)
            {
                // Deactivating stops the instance at once and triggers
                // TutorialAnimation.OnDisable, which aborts its tracked actions; Destroy only
                // takes effect at the end of the frame.
                anim.SetActive(false);
                GameObject.Destroy(anim);
                anim = null;
            }
        }

        public void UpdateTranslations()
        {
            if (step == GameplayConstants.TutorialStep.Empty)
                return;

            // Both keys are built from the enum name, as in "TutorialStepTitle.<step>" and
            // "TutorialStep.<step>".
            string keyTitle = "TutorialStepTitle." + step.ToString();
            string keyDescription = "TutorialStep." + step.ToString();

            titleLabel.SetLocalizationKey(keyTitle);

            if(descriptionLabel != null)
                foreach (var label in descriptionLabel)
                    label.SetLocalizationKey(keyDescription);

            UpdateCounterLabel();
        }

        void UpdateCounterLabel()
        {
            if (counterLabel)
            {
                // Shows a one-based position: index 2 of 5 tutorials is passed as 3 and 5.
                counterLabel.SetLocalizationKey("TutorialStepCounter", currentTutIndex + 1, tutorialsList.Count);
            }
        }

        //-----------------------------------------------------------------------------------------------
        // Callbacks
        //-----------------------------------------------------------------------------------------------

        void OnLoopEnd()
        {
            // Each loop end reported by the animation counts; on the second one the button slides
            // in.
            playedLoops += 1;

            if (playedLoops >= MINIMAL_FULL_ANIMATION_LOOP_TO_ENABLE_CLOSE_BUTTON)
                EnableCloseButton(animated: true);
        }

        void EnableCloseButton(bool animated)
        {            
            // This guard makes repeated loop ends, or a call from Setup followed by loop ends,
            // harmless.
            if (closeButtonEnabled)
                return;

            closeButtonEnabled = true;
            
            if (playButton != null)
            {
                if (animated)
                {
                    // Eases out into playButtonVisible over 0.3 s. Starting it through
                    // playButtonAnimation lets CancelAction stop it.
                    var mAction = EaseSinOut.Give(MoveLocalTo.Give(playButtonVisible, 0.3f));
                    playButtonAnimation.StartAction(mAction, playButton.gameObject);
                }
                else
                {
                    // Cancels first so that a running slide cannot move the button after it has
                    // been placed.
                    playButtonAnimation.CancelAction();
                    playButton.transform.localPosition = playButtonVisible;
                }
            }
        }
    }
}
