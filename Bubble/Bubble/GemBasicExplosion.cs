/*
 * Plays a one-shot gem destruction effect. The main sprite swells and fades while a glow and two
 * flash sprites pulse, with optional particles and a sound. Create builds seven tween actions and
 * wraps their launch in the onPlay closure. Play consumes that closure, so each build plays once
 * until Reuse resets the sprites, returns the actions and calls Create again. A delayed call
 * scheduled at the end of the longest tween hides the extra sprites and invokes the onDestroy
 * callback. Awake does the first build and registers Reuse with the sibling GemView.
 */
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Mathf = UnityEngine.Mathf;

namespace Bubble
{
    public class GemBasicExplosion : GemDestroyAnimation
    {
        public UISprite sprite;
        public UISprite glow;
        public UISprite flash1;
        public UISprite flash2;
        public ParticleSystem particles;
        public SoundType soundOnExplode;

        /// <summary>
        /// Set by Create to the longest tween, which is also when the delayed cleanup fires.
        /// </summary>
        override public float duration {get {return this.totalDuration;}}
        override public float delay {get {return 0;}}

        private float totalDuration;
        /// <summary>
        /// Set by Create and cleared by Play. Null means the current build has already been played,
        /// so further Play calls do nothing until Reuse runs.
        /// </summary>
        private EvtDelegate onPlay;
        /// <summary>
        /// Actions built by Create are kept here so ClearActions can give them back. firedActions
        /// holds the running holders so they can be cancelled or cleaned up.
        /// </summary>
        private List<BaseAction> actions = new List<BaseAction> ();
        private List<ActionHolder> firedActions = new List<ActionHolder> (8);

        override public void Play(

            Call.Delegate onDestroy, 
            GemView gemView, 
            Gem gem, 
            Match match, 
            StageView stage,
            Call.Delegate onAnimDestroyFlash = null)
        {

            // Only the first Play after a Create does anything; later calls fall through silently.
            if(this.onPlay != null)
            {

                base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);

                // Once launched, the actions are no longer tracked in this list, and ClearActions
                // reaches them only by cancelling firedActions.
                this.actions.Clear ();

                this.onPlay();

                // Cleared after the call so the same closure cannot launch the tweens twice.
                this.onPlay = null;

                if(this.particles)
                {
                    this.particles.Play();
                }
            }

        }
        
        void Awake()
        {

            Create();

            // Requires a GemView on the same object. Reuse is added to its reuseActions list so
            // the effect can be rebuilt when the view is recycled.
            this.GetComponent<GemView>().reuseActions.Add(Reuse);
        }

        void OnDestroy()
        {
            this.ClearActions();
        }

        void ClearActions()
        {

            // Running holders are cancelled before the built actions are given back, so nothing
            // keeps driving a returned action.
            this.firedActions.CancelAllActions();

            for(var i = 0; i < actions.Count; i++)
            {
                actions[i].GiveBack ();
            }

            this.actions.Clear ();
        }

        protected override void Reuse()
        {
            base.Reuse();

            this.sprite.alpha = 1;
            this.sprite.transform.localScale = Vector3.one;
            
            // These stay hidden until onPlay activates them. The particle system is toggled
            // through its parent object.
            this.glow.gameObject.SetActive(false);
            this.flash1.gameObject.SetActive(false);
            this.flash2.gameObject.SetActive(false);
            if(this.particles)
            {
                this.particles.transform.parent.gameObject.SetActive(false);
            }

            // The previous build is returned before Create makes fresh actions and a new onPlay,
            // which re-arms Play.
            ClearActions ();
            this.Create();
        }

        void Setup()
        {
            if(this.particles)
            {
                // A fresh random seed per build keeps consecutive explosions from emitting
                // identical particle patterns.
                this.particles.randomSeed = (uint)UnityEngine.Random.Range(0, int.MaxValue);
            }
            
            this.sprite.alpha = 1;
            this.glow.alpha = 0;
            this.sprite.transform.localScale = Vector3.one;
            this.glow.transform.localScale = Vector3.one;
            // The flashes start at zero scale (Vector2 converts to a Vector3 with zero z) so their
            // ScaleTo tweens grow them to full size. The glow starts invisible because glowAction2
            // sets its alpha later.
            this.flash1.transform.localScale = Vector2.zero;
            this.flash2.transform.localScale = Vector2.zero;
        }

        void Create()
        {
            // Timings are in seconds. Each numbered name pairs a delay or duration with the tween
            // that uses it.
            var delay1 = 0.2f;
            var scale1 = 1.2f;

            var delay2 = 0.1f;
            var duration2 = 0.05f;
            
            var delay3 = 0.1f;
            var duration3 = 0.1f;

            var delay4 = 0.15f;

            var duration5 = 0.06f;

            var delay6 = 0.05f;
            var duration6 = 0.1f;


            this.Setup();

            // The main sprite grows to 1.2 over 0.2 s. glowAction1 repeats the same growth on the
            // glow so both stay aligned.
            var scaleAction = EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * scale1, delay1, false, true, true, true));

            // The sprite vanishes between 0.1 s and 0.15 s, while it is still growing.
            var fadeAction = Sequence.Give(
                DelayTime.Give(delay2),
                FadeUISpriteTo.Give(0, duration2)
            );

            var glowAction1 = EaseSine01Concave.Give(ScaleTo.Give(Vector3.one * scale1, delay1, false, true, true, true));
            // After 0.1 s the glow jumps to 0.75 alpha and is marked dirty so the UI redraws it.
            // It then fades to zero over 0.1 s.
            var glowAction2 = Sequence.Give(
                DelayTime.Give(delay3),
                Call.Give(() => {
                    this.glow.alpha = 0.75f; 
                    this.glow.SetDirty();
                }),
                FadeUISpriteTo.Give(0, duration3)
            );

            // Starting at 0.15 s, flash1 scales up over 0.24 s while its alpha rises to 0.9 and
            // drops back, taking 0.12 s in total.
            var flash1Action = Sequence.Give(
                DelayTime.Give(delay4),
                Simultaneity.Give(
                    EaseExponentialOut.Give(ScaleTo.Give(Vector3.one, duration5 * 4, false, true, true, true)),
                    Sequence.Give(
                        FadeUISpriteTo.Give(0.9f, duration5),
                        FadeUISpriteTo.Give(0, duration5)
                    )
                )
            );


            // flash2 runs two sequences with the same 0.05 s delay: one scales over 0.4 s, the
            // other fades in to 0.8 and back out over 0.2 s.
            var flash2Action1 = Sequence.Give(
                DelayTime.Give(delay6),
                EaseExponentialOut.Give(ScaleTo.Give(Vector3.one, duration6 * 4, false, true, true, true))
            );
            var flash2Action2 = Sequence.Give(
                DelayTime.Give(delay6),
                Sequence.Give(
                    FadeUISpriteTo.Give(0.8f, duration6),
                    FadeUISpriteTo.Give(0, duration6)
                )
            );

            // If a sequence lasts as long as its parts combined, the flash2 scale path is the
            // longest at 0.05 + 0.4 = 0.45 s, so cleanup runs after about 0.45 s. glowAction1
            // matches scaleAction and is not listed.
            this.totalDuration = Mathf.Max(
                scaleAction.duration, 
                fadeAction.duration, 
                glowAction2.duration, 
                flash1Action.duration, 
                flash2Action1.duration,
                flash2Action2.duration
            );

            this.actions.Add(scaleAction);
            this.actions.Add(fadeAction);
            this.actions.Add(glowAction1);
            this.actions.Add(glowAction2);
            this.actions.Add(flash1Action);
            this.actions.Add(flash2Action1);
            this.actions.Add(flash2Action2);

            this.onPlay = () => {
                // The closure can outlive the component, so it checks that the Unity object is not
                // destroyed before touching it.
                if(this)
                {
                    // Stops anything still running from a previous play before restarting on the
                    // same objects.
                    this.firedActions.CancelAllActions ();

                    if(this.soundOnExplode != SoundType.NONE)
                    {
                        SoundManager.instance.PlaySound(this.soundOnExplode, 1, 1);
                    }

                    this.glow.gameObject.SetActive(true);
                    this.flash1.gameObject.SetActive(true);
                    this.flash2.gameObject.SetActive(true);
                    if(this.particles)
                    {
                        this.particles.transform.parent.gameObject.SetActive(true);
                    }

                    var spriteGameObject = this.sprite.gameObject;
                    var glowGameObject = this.glow.gameObject;
                    var flash1GameObject = this.flash1.gameObject;
                    var flash2GameObject = this.flash2.gameObject;

                    this.firedActions.StartAction(scaleAction, spriteGameObject);
                    this.firedActions.StartAction(fadeAction, spriteGameObject);
                    this.firedActions.StartAction(glowAction1, glowGameObject);
                    this.firedActions.StartAction(glowAction2, glowGameObject);
                    this.firedActions.StartAction(flash1Action, flash1GameObject);
                    this.firedActions.StartAction(flash2Action1, flash2GameObject);
                    this.firedActions.StartAction(flash2Action2, flash2GameObject);

                    // Cleanup is timed to totalDuration and tracked in firedActions, so destroying
                    // the component cancels it too.
                    var delay = Delayed.Call(
                        this.totalDuration,
                        () => {

                            if(this)
                            {
                                this.firedActions.CleanupAllActions ();

                                this.glow.gameObject.SetActive(false);
                                this.flash1.gameObject.SetActive(false);
                                this.flash2.gameObject.SetActive(false);
                                if(this.particles)
                                {
                                    this.particles.transform.parent.gameObject.SetActive(false);
                                }

                                // The inherited onDestroy callback is invoked at most once and
                                // then cleared.
                                if(onDestroy != null)
                                {
                                    onDestroy();
                                    onDestroy = null;
                                }
                            }
                        }
                    );

                    this.firedActions.AddAction (delay);
                }
            };
        }


    }
}
