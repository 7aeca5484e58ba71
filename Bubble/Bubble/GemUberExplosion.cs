/*
 * Flies an uber gem from its board position to the objective transform, then fades it out and
 * passes control back through the destroy callback. Create builds one action sequence lazily:
 * start particles, move with scale kicks, a dock call, a short wait, then a destroy call. Play
 * reparents the gem under the stage UI, retargets the move step and starts the sequence. While the
 * gem flies, player moves are locked through lockMovesEvent, and the movesLocked flag keeps lock
 * and unlock events dispatched in pairs.
 */
using System;
using UnityEngine;

namespace Bubble
{
    public class GemUberExplosion : GemDestroyAnimation
    {
        private Garravel.MoveTo moveSubAction;

        private Garravel.ActionInterval action;
        private float waitTime = 0.01f;
        private UberGemView uberGemView;

        /// <summary>
        /// Completion callback taken from the gem's ext dictionary in Play; it is called and
        /// cleared when the gem docks.
        /// </summary>
        private EvtDelegate onUberGemAnimCompleted;

        private bool movesLocked;

        public GemUberExplosion() : base()
        {
        }

        public override float duration
        {
            get { return this.action.duration; }
        }

        public override float delay
        {
            get
            {
                // Create builds the sequence if needed, so callers can query the delay before Play
                // and get the full sequence duration.
                this.Create();
                return this.action != null ? this.action.duration : 0.3f;
            }
        }

        private void Awake()
        {
            this.movesLocked = false;
            this.uberGemView = base.GetComponent<UberGemView>();
        }

        public override void Play(Garravel.Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage, Garravel.Call.Delegate onAnimDestroyFlash = null)
        {
            this.Create();
            base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);
            // The key is removed after it is read, so a later Play on the same gem does not pick
            // up the callback again.
            if (gem != null && gem.ext.ContainsKey("onUberGemAnimCompleted"))
            {
                this.onUberGemAnimCompleted = (EvtDelegate) gem.ext["onUberGemAnimCompleted"];
                gem.ext.Remove("onUberGemAnimCompleted");
                Evt.Dispatch("uberAnimExplosion");
            }
            var mainWidget = gemView.anchor.GetComponent<UIWidget>();
            var shadow = gemView.GetComponent<GemShadow>();
            if (shadow)
            {
                var shadowObject = shadow.shadow;
                if (shadowObject)
                {
                    GameObject.Destroy(shadow);
                    Garravel.FadeUIWidgetTo.Give(0, 0.3f).Start(shadowObject);
                }
            }
            if (mainWidget)
            {
                mainWidget.depth = 1000;
            }
            // Resets the three anchors' offsets and scales so the flight starts from the view's
            // own origin at unit scale.
            gemView.anchor.transform.localPosition = Vector3.zero;
            gemView.anchor2.transform.localPosition = Vector3.zero;
            gemView.anchor3.transform.localPosition = Vector3.zero;
            gemView.anchor.transform.localScale = Vector3.one;
            gemView.anchor2.transform.localScale = Vector3.one;
            gemView.anchor3.transform.localScale = Vector3.one;
            var gemsCamera = GameplayHelpers.gemsCamera;
            var stageUI = GameplayHelpers.stageUI;
            // After reparenting, the position is shifted by the gems camera's local position, and
            // both position and scale are divided by its orthographic size. For example, position
            // (3,0,0), camera at (1,0,0) and size 2 give (1,0,0).
            this.transform.parent = stageUI.transform;
            this.transform.localPosition -= gemsCamera.transform.localPosition;
            this.transform.localScale /= gemsCamera.orthographicSize;
            this.transform.localPosition /= gemsCamera.orthographicSize;
            UITools.UpdateLayer(gameObject);
            NGUITools.MarkParentAsChanged(gameObject);
            // The move step was built in Create with a zero target, so its real target is set on
            // every Play.
            this.moveSubAction.SetTargetPosition(Extensions.UIGameModes.objectiveTransform);
            // Stops any actions already running on the widget and the gem before the flight
            // sequence starts on them.
            Garravel.ActionManager.AbortTarget(mainWidget.gameObject);
            Garravel.ActionManager.AbortTarget(gameObject);
            this.action.Start(gameObject);
            this.SendLockEvent();
            SoundManager.instance.PlaySound(SoundType.effect_uber_fly);
            // Unlock is also scheduled after the sequence duration. Because SendUnlockEvent checks
            // movesLocked, whichever of this call and the dock call runs first dispatches the
            // unlock, and the other does nothing.
            Garravel.Delayed.Call(this.duration, new Garravel.Call.Delegate(this.SendUnlockEvent), null);
        }

        void Start()
        {
            Create();
            var gemView = GetComponent<GemView>();
            // Adding Reuse to the gem view's reuse list lets each reuse clear the lock flag and
            // stop the looping particles.
            gemView.reuseActions.Add(Reuse);
        }

        protected override void Reuse()
        {
            base.Reuse();
            movesLocked = false;
            uberGemView.loopParticles.Stop();
        }

        private void Create()
        {
            if (this.action != null)
            {
                return;
            }
            // Timings: the move takes 1 second. Alongside it, the scale rises to 4 over 0.5 s and
            // then falls to 1.5 over 0.4 s.
            var initialKick = 1.5f;
            var finalKick = 4;
            var smallDuration = 1;
            var kickCall =
                Garravel.Call.Give(
                    () => { this.uberGemView.loopParticles.Play(); });
            moveSubAction = Garravel.MoveTo.Give(
                UnityEngine.Vector3.zero,
                smallDuration,
                false);
            var move = Garravel.EaseSineInOut.Give(moveSubAction);
            var scaleTo = Garravel.Sequence.Give(
                Garravel.ScaleTo.Give(
                    UnityEngine.Vector3.one * finalKick, smallDuration * 0.5f),
                Garravel.ScaleTo.Give(
                    UnityEngine.Vector3.one * initialKick, smallDuration * 0.4f));
            var changes = Garravel.Simultaneity.Give(move, scaleTo);
            var completeCall = Garravel.Call.Give(
                () =>
                {
                    // Unity's destroyed-object check makes the dock step do nothing if the gem was
                    // destroyed before the move finished.
                    if (this)
                    {
                        SoundManager.instance.PlaySound(SoundType.effect_uber_dock);
                        uberGemView.loopParticles.Stop();
                        SendUnlockEvent();
                        if (onUberGemAnimCompleted != null)
                        {
                            onUberGemAnimCompleted();
                            onUberGemAnimCompleted = null;
                        }
                        Evt.Dispatch("uberAnimCompleted");
                        var gemView = this.GetComponent<GemView>();
                        if (gemView)
                        {
                            var mainWidget = gemView.anchor.GetComponent<UIWidget>();
                            if (mainWidget)
                            {
                                Garravel.FadeUIWidgetTo.Give(0f, 0.2f).Start(gemView.anchor);
                            }
                        }
                    }
                });
            var wait = Garravel.DelayTime.Give(waitTime);
            var destroy = Garravel.Call.Give(
                () =>
                {
                    if (this)
                    {
                        if (onDestroy != null)
                        {
                            onDestroy();
                        }
                        // Clearing action and moveSubAction makes the next Create build a fresh
                        // sequence.
                        action = null;
                        moveSubAction = null;
                    }
                });
            this.action = Garravel.Sequence.Give(
                Garravel.Call.Give(uberGemView.particles.Play),
                kickCall,
                changes,
                completeCall,
                wait,
                destroy);
        }

        /// <summary>
        /// The flag allows only one lockMovesEvent per flight.
        /// </summary>
        private void SendLockEvent()
        {
            if (!movesLocked)
            {
                movesLocked = true;
                Evt.Dispatch("lockMovesEvent");
            }
        }

        /// <summary>
        /// If the component is already destroyed, the unlock is dispatched without checking the
        /// flag. Otherwise it is dispatched only when a lock is pending.
        /// </summary>
        private void SendUnlockEvent()
        {
            if (this)
            {
                if (movesLocked)
                {
                    movesLocked = false;
                    Evt.Dispatch("unlockMovesEvent");
                }
            }
            else
            {
                Evt.Dispatch("unlockMovesEvent");
            }
        }
    }
}
