/*
 * Plays a bomb-style gem destruction in two phases. First the target grows and darkens for 0.4 s.
 * Then it bursts with sound, particles, a background and shadow tint and a spreading shockwave,
 * and the onDestroy callback follows 1 s later. StartAnimation builds the main sequence on the
 * target and starts a pooled splash sprite growing alongside it; ExplodeActions carries out the
 * burst and returns the splash to its pool. Pooled objects come from custom pools when set,
 * otherwise from GemExplosionsFacade's shared pools, and go back to the same pool. Scheduled work
 * lives in animActions so OnDestroy can cancel it, and Reuse restores the gem's look.
 */
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

namespace Bubble
{
    public class GemBombExplosion : GemDestroyAnimation
    {
        /// <summary>
        /// Length of the growth phase, reported as delay: the burst comes this long after Play.
        /// </summary>
        private const float growingUpDuration = 0.4f;
        /// <summary>
        /// Time from the burst to OnFinish, reported as duration. It is also the length of the
        /// shockwave's scale tween.
        /// </summary>
        private const float shockwaveDuration = 1;

        /// <summary>
        /// Seconds after the start at which GemView.EmitWave is triggered, halfway through the
        /// growth.
        /// </summary>
        private const float flexWaveDelay = 0.2f;

        public GameObject target;

        public GameObject splashPrefab;
        public GameObject shockwavePrefab;

        public SoundType soundOnStart;
        public SoundType soundOnExplode;

        public GameObject[] gameObjectsToDisable;
        /// <summary>
        /// When set, Play jumps straight to the burst, with no growth, splash, flex wave or
        /// OnFinish sequence.
        /// </summary>
        public bool onlyExplodeActions;

        /// <summary>
        /// Multiplies both the growth scale and the shockwave's final scale.
        /// </summary>
        public float intensity = 1;

        private GameObject splash;
        private GameObject shockwave;
        /// <summary>
        /// Found in Start by looking up this object's name in the facade's casualParticles table;
        /// stays null when there is no entry.
        /// </summary>
        private ParticleSystem particle;

        private GemView gemView;
        private Animation myAnimation;

        private UIWidget sprite;


        private List<ActionHolder> animActions = new List<ActionHolder> ();

        public override float duration {
            get { return shockwaveDuration; }
        }

        public override float delay {
            get { return growingUpDuration; }
        }


        public override void Play(

            Call.Delegate onDestroy,
            GemView gemView,
            Gem gem,
            Match match,
            StageView stage,
            Call.Delegate onAnimDestroyFlash = null)
        {

            base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);

            this.StartAnimation();
        }

        void Awake()
        {
            myAnimation = GetComponent<Animation> ();
            gemView = GetComponent<GemView> ();
            gemView.reuseActions.Add(Reuse);

            if(target)
            {
                sprite = target.GetComponent<UIWidget>();
            }
        }

        void Start()
        {

            GameObject go = null;
            var f = GemExplosionsFacade.instance;

            if(f != null && f.casualParticles.dict.TryGetValue(this.name, out go))
            {
              particle = go.GetComponent<ParticleSystem>();
            }
        }

        protected override void Reuse()
        {
            base.Reuse();

            if(this.sprite)
            {

                this.sprite.alpha = 1;
                this.sprite.color = Color.white;

                this.sprite.transform.localScale = Vector3.one;
            }

            if(target && !target.activeSelf)
            {
                target.SetActive(true);
            }

            // Restarts an automatically playing Animation that StartAnimation stopped, and
            // re-enables the objects it switched off.
            if(myAnimation && myAnimation.playAutomatically)
            {
                myAnimation.Play();
            }

            if(gameObjectsToDisable != null)
            {
                for(int i = 0, l = gameObjectsToDisable.Length; i < l; i++)
                {
                    gameObjectsToDisable[i].SetActive(true);
                }
            }
        }

        void StartAnimation()
        {

            if(this.onlyExplodeActions)
            {
                this.ExplodeActions();
                return;
            }

            if (this.IsDelegateOnAnimDestroyFlashNotNull)
            {
                this.PerformOnAnimDestroyFlash();
            }


            // With intensity 1 the gem and splash grow to 1.8 times size. The grey tint darkens
            // the sprite while it grows.
            var scale = 1.8f * this.intensity;
            var color = new Color(0.5f, 0.5f, 0.5f, 1);

            if(this.soundOnStart != SoundType.NONE)
            {
                SoundManager.instance.PlaySound(this.soundOnStart, 1, 1);
            }

            if (sprite)
            {
                sprite.color = Color.white;
            }

            // Any playing legacy Animation is stopped before the tweens start; Reuse restarts it.
            if(myAnimation && myAnimation.isPlaying)
            {
                myAnimation.Stop();
            }

            if(gameObjectsToDisable != null)
            {
                for(int i = 0, l = gameObjectsToDisable.Length; i < l; i++)
                {
                    gameObjectsToDisable[i].SetActive(false);
                }
            }


            var seq = Sequence.Give();

            var scaleAction = EaseSine01Convex.Give(
                ScaleTo.Give(
                    Vector3.one * scale,
                    GemBombExplosion.growingUpDuration,
                    false,
                    true,
                    true
                )
            );

            // Tinting needs a UIWidget on the target. Without one, spawn falls back to the scale
            // tween alone.
            var tint = sprite ? TintTo.Give(color, GemBombExplosion.growingUpDuration) : null;

            var spawn = tint == null ? (FiniteTimeAction)scaleAction : Simultaneity.Give(
                scaleAction,
                tint
            );



            var explode = Call.Give(ExplodeActions);
            var destroy = Call.Give(OnFinish);

            // Without a target the spawn step is skipped, so the burst happens at once and
            // OnFinish 1 s later, instead of at 0.4 s and 1.4 s.
            if(target)
            {
                seq.AddAction(spawn);
            }

            seq.AddAction(explode);
            seq.AddAction(DelayTime.Give(shockwaveDuration));
            seq.AddAction(destroy);

            this.animActions.StartAction(seq, target);

            if(this.splashPrefab)
            {

                // ReturnSplash uses the same pool expression, so the instance goes back to the
                // pool it came from.
                var pool = (customPoolSplash ? customPoolSplash : GemExplosionsFacade.instance.gems_1_pool);
                this.splash = pool.PopInstance(this.splashPrefab, pool.gameObject);

                // Placed at the target when there is one, otherwise at this object. The particles
                // and the shockwave use the same rule.
                this.splash.transform.position = (this.target ? this.target.transform : this.transform).position;
                this.splash.transform.localScale = Vector3.one;

                if(this.splash.activeSelf == false)
                {
                    this.splash.SetActive(true);
                }

                var splashSprite = this.splash.GetComponent<UIBasicSprite>();

                if(splashSprite)
                {

                    // The splash starts at 0.1 alpha and over the same 0.4 s grows to the gem's
                    // scale and fades in fully, just as ExplodeActions returns it.
                    splashSprite.alpha = 0.1f;

                    var scaleAction2 = EaseSine01Convex.Give(ScaleTo.Give(
                        Vector3.one * scale,
                        GemBombExplosion.growingUpDuration,
                        false,
                        true,
                        true
                    ));

                    var fadeAction2 = FadeUIWidgetTo.Give(1, GemBombExplosion.growingUpDuration);

                    var spawnSplash = Simultaneity.Give(
                        scaleAction2,
                        fadeAction2
                    );

                    this.animActions.StartAction(spawnSplash, this.splash);
                }
                
            }

            // The flex wave fires at 0.2 s. The destroyed-object check covers the callback running
            // after this component is gone.
            this.animActions.AddAction(
                    Delayed.Call(
                        flexWaveDelay,
                        () => {
                            if(this)
                            {
                                this.gemView.EmitWave(null);
                            }
                        }
                    )
                );
        }

        void ExplodeActions()
        {

            if(this.soundOnExplode != SoundType.NONE)
            {
                SoundManager.instance.PlaySound(this.soundOnExplode, 1, 1);
            }

            if (sprite)
            {
                // The gem sprite is made transparent at the burst; Reuse sets its alpha back to 1.
                sprite.alpha = 0;
            }

            GemExplosionsFacade.instance.ShowSplash ();

            if(particle)
            {

                var go = particle.gameObject;

                if (!go.activeSelf)
                    go.SetActive(true);
                

                particle.randomSeed = (uint)UnityEngine.Random.Range(0, int.MaxValue);
                particle.transform.position = (this.target ? this.target.transform : this.transform).position;
                // Random.Range with ints excludes the upper bound, so 8 to 11 particles are
                // emitted.
                particle.Emit (UnityEngine.Random.Range (8, 12));
            }

            // The splash lives only through the growth phase; it is pushed back to its pool at the
            // burst.
            ReturnSplash();

            GemExplosionsFacade.instance.TintBackground();
            GemExplosionsFacade.instance.TintShadows();

            // Background and shadows are tinted at the burst and restored 0.75 s later.
            this.animActions.AddAction(
                    Delayed.Call(
                        0.75f,
                        GemExplosionsFacade.instance.UntintBackground
                    )
                );

            this.animActions.AddAction(
                    Delayed.Call(
                        0.75f,
                        GemExplosionsFacade.instance.UntintShadows
                    )
                );

            if(this.shockwavePrefab)
            {

                var pool = (customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool);
                    this.shockwave = pool.PopInstance(this.shockwavePrefab, pool.gameObject);

                this.shockwave.transform.position = (this.target ? this.target.transform : this.transform).position;

                if(this.shockwave.activeSelf == false)
                {
                    this.shockwave.SetActive(true);
                }

                var shockwaveSprite = this.shockwave.GetComponent<UIBasicSprite>();

                if(shockwaveSprite)
                {
                    shockwaveSprite.alpha = 1;
                    // The shockwave starts at 0.8 scale and full alpha. It expands to 1.8 times
                    // intensity over 1 s while fading out during the first 0.5 s.
                    this.shockwave.transform.localScale = Vector3.one * 0.8f;

                    var fadeAction2 = FadeUIWidgetTo.Give(0, 0.5f);
                    var scaleAction2 = EaseExponentialOut.Give(ScaleTo.Give(Vector3.one * 1.8f * this.intensity, shockwaveDuration, false, true, true));
                    var spawnSplash = Simultaneity.Give(
                        scaleAction2,
                        fadeAction2
                    );

                    this.animActions.StartAction(
                        spawnSplash,
                       this.shockwave
                    );


                    // The shockwave goes back to its pool after 1.5 s, past the end of both
                    // tweens. ReturnShockWave is also assigned to the holder's onAbort.
                    this.animActions.AddAction(Delayed.Call(1.5f, ReturnShockWave))
                                .onAbort = ReturnShockWave;
                }

            }
        }

        void ReturnSplash ()
        {

            // Only the full animation pops a splash, so the onlyExplodeActions path has nothing to
            // return.
            if(onlyExplodeActions == false) if(this.splashPrefab && GemExplosionsFacade.instance)
            {
                var pool = (this.customPoolSplash ? this.customPoolSplash : GemExplosionsFacade.instance.gems_1_pool);
                pool.PushInstance(this.splashPrefab, this.splash);
                this.splash = null;
            }
        }

        void ReturnShockWave ()
        {

            // Can run from a delayed or abort callback after the component is destroyed, when
            // Unity's null comparison is true.
            if(this == null)
                return;

            if(this.shockwave && GemExplosionsFacade.instance)
            {
                var pool = (this.customPoolShockwave ? this.customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool);
                pool.PushInstance(this.shockwavePrefab, this.shockwave);

                // Clearing the reference makes any later call do nothing, so the instance is never
                // pushed twice.
                this.shockwave = null;
            }
        }

        void OnFinish()
        {

            // The inherited onDestroy callback fires at most once and is then cleared.
            if(onDestroy != null)
            {
                onDestroy();
                onDestroy = null;
            }

        }

        void OnDestroy()
        {
            // Cancels every action still pending in animActions.
            this.animActions.CancelAllActions ();
        }
    }
}
