/*
 * Runs a pooled gem's light destroy effect. Play calls base.Play and then StartAnimation.
 * StartAnimation starts a sequence on the sprite: a 0.2 s grow and grey tint, then ExplodeActions,
 * a 1 s wait, and finally OnFinish, which invokes onDestroy once. At the same moment it plays the
 * sound, pops a fading-in splash and starts the extra particle system. ExplodeActions hides the
 * gem, emits particles found in Start, runs a pooled shockwave, returns the splash and fires the
 * flash callback. Reuse, registered in Awake, and OnDisable undo this state so the gem can be
 * handed out again.
 */
using Garravel;
using UnityEngine;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

namespace Bubble
{
    /// <summary>
    /// Light clear: gem grows 1.5 times and greys in 0.2 s, then bursts with optional particles,
    /// splash and shockwave.
    /// </summary>
    public class GemCasualExplosion : GemDestroyAnimation
    {

        /// <summary>
        /// All tint, fade and scale work goes through _sprite, which Awake builds from this object.
        /// </summary>
        public GameObject sprite;

        public GameObject splashPrefab;
        public GameObject shockwavePrefab;

        public SoundType soundOnExplode;
        public GameObjectDictionary customCasualPartilesDictionary;
        public ParticleSystem additionalParticleSystemOnDestroy;

        public GameObject[] disableOnExplode;

        /// <summary>
        /// Stays 0 until the first StartAnimation, so duration reads 0 before Play.
        /// </summary>
        private float totalDuration;

        /// <summary>
        /// Hold pooled instances between pop and push; they are nulled on push so a repeated return
        /// does nothing.
        /// </summary>
        private GameObject splash;
        private GameObject shockwave;
        private ParticleSystem particle;

        private ISprite _sprite;

        public override float duration {get {return this.totalDuration;}}
        public override float delay {get {return 0;}}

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

        /// <summary>
        /// Reuse reads _sprite, so this must run before the gem is first reused.
        /// </summary>
        void Awake()
        {
            GetComponent<GemView> ().reuseActions.Add(Reuse);
            this._sprite = this.sprite.GetISprite();
        }

        void Start()
        {

            GameObject go = null;
            // A custom dictionary replaces the shared one; it must hold an entry named like this
            // object for particles to show.
            GameObjectDictionary dict = (customCasualPartilesDictionary ? customCasualPartilesDictionary : GemExplosionsFacade.instance.casualParticles);

            // With no entry of that name, particle stays null and ExplodeActions emits nothing.
            if(dict.dict.TryGetValue(this.name, out go))
            {
                particle = go.GetComponent<ParticleSystem>();
            }
        }

        protected override void Reuse()
        {
            base.Reuse();

            // Undoes the alpha 0 set by ExplodeActions and the tint and scale set by
            // StartAnimation.
            this._sprite.alpha = 1;
            this._sprite.color = Color.white;
            this._sprite.transform.localScale = Vector3.one;

            if(!this._sprite.gameObject.activeSelf)
            {
                this._sprite.gameObject.SetActive(true);
            }

            // Null entries are skipped, matching ExplodeActions, which disables the same list.
            if(this.disableOnExplode != null)
            {
                foreach(var go in this.disableOnExplode)
                {
                    if(go)
                    {
                        go.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Pooled splash and shockwave go back when the gem is disabled mid-effect, so the pools
        /// keep them.
        /// </summary>
        void OnDisable()
        {
            this.ReturnSplashToPool ();
            this.ReturnShockWave ();
        }

        void StartAnimation()
        {

            var growingUpDuration = 0.2f;
            var scale = 1.5f;
            var color = new Color(0.5f, 0.5f, 0.5f, 1);

            // Resets to white so the tint always starts from white, even when Reuse did not run
            // first.
            _sprite.color = Color.white;

            var seq = Sequence.Give();

            var scaleAction = EaseSine01Concave.Give(
                ScaleTo.Give(
                    Vector3.one * scale,
                    growingUpDuration,
                    false,
                    true,
                    true
                )
            );

            // A target of 0.5 on each colour channel with alpha 1 halves the gem's brightness by
            // the end of the grow.
            var tint = TintTo.Give(color, growingUpDuration);

            var spawn = Simultaneity.Give(
                scaleAction,
                tint
            );


            var explode = Call.Give(ExplodeActions);

            var destroy = Call.Give(OnFinish);               

            seq.AddAction(spawn);
            seq.AddAction(explode);
            // OnFinish runs about 0.2 + 1 = 1.2 s after Play, long after the duration this object
            // reports.
            seq.AddAction(DelayTime.Give(1));
            seq.AddAction(destroy);



            // Started on its own rather than held in a list, so nothing cancels it when this
            // object is destroyed.
            seq.Start(_sprite.gameObject);

            // Duration covers only the 0.2 s grow; OnFinish runs about 1 s later still.
            this.totalDuration = Mathf.Max(0, scaleAction.duration);

            // The explode sound plays at Play, before the burst; the bomb plays its explode sound
            // inside ExplodeActions.
            if(this.soundOnExplode != SoundType.NONE)
            {
                SoundManager.instance.PlaySound(this.soundOnExplode, 1, 1);
            }

            if(this.splashPrefab)
            {

                var pool = (customPoolSplash ? customPoolSplash : GemExplosionsFacade.instance.gems_1_pool);
                this.splash = pool.PopInstance(this.splashPrefab, pool.gameObject);

                // Placed at this object's position with no scale reset, unlike the bomb's splash.
                this.splash.transform.position = this.transform.position;

                if(this.splash.activeSelf == false)
                {
                    this.splash.SetActive(true);
                }

                var splashSprite = this.splash.GetComponent<UIBasicSprite>();

                if(splashSprite)
                {

                    splashSprite.alpha = 0.1f;

                    // Not held in any list, so this fade is never cancelled.
                    FadeUIWidgetTo.Give(1, growingUpDuration).Start(this.splash);
                }
                
            }

            // Starts at Play, 0.2 s before the burst.
            if(this.additionalParticleSystemOnDestroy)
            {
                this.additionalParticleSystemOnDestroy.Play();
            }
        }

        void ExplodeActions()
        {
            

            // Runs as a callback from the sequence, which may fire after the object is destroyed.
            if(!this)
            {
                return;
            }
            
            if(this.disableOnExplode != null)
            {
                foreach(var go in this.disableOnExplode)
                {
                    if(go)
                    {
                        go.SetActive(false);
                    }
                }
            }
            
            // Hidden by alpha, not deactivated, so Reuse only restores alpha to show it again.
            _sprite.alpha = 0;

            if(particle)
            {
                var go = particle.gameObject;

                if (!go.activeSelf)
                    go.SetActive(true);


                particle.randomSeed = (uint)UnityEngine.Random.Range(0, int.MaxValue);

                particle.transform.position = this.transform.position;
                // The int Range excludes 12, so 8 to 11 particles are emitted.
                particle.Emit (UnityEngine.Random.Range (8, 12));
            }




            if(this.shockwavePrefab)
            {

                // Falls back to gems_1_pool, the same pool as the splash; ReturnShockWave must use
                // the same choice.
                var pool = (customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_1_pool);
                this.shockwave = pool.PopInstance(this.shockwavePrefab, pool.gameObject);
                this.shockwave.transform.position = this.transform.position;

                if(this.shockwave.activeSelf == false)
                {
                    this.shockwave.SetActive(true);
                }

                var shockwaveSprite = this.shockwave.GetComponent<UIBasicSprite>();

                if(shockwaveSprite)
                {
                    shockwaveSprite.alpha = 1;
                    // Grows from 1 to 1.75 over 0.4 s while an eased fade takes alpha to 0 over
                    // the same 0.4 s.
                    this.shockwave.transform.localScale = Vector3.one;

                    var fadeAction2 = EaseSine01Convex.Give(FadeUIWidgetTo.Give(0, 0.4f));
                    var scaleAction2 = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 1.75f, 0.4f, false, true, true));
                    var spawnSplash = Simultaneity.Give(
                        fadeAction2,
                        scaleAction2
                    );

                    spawnSplash.Start(
                        this.shockwave
                    );
                
                    // Shockwave is returned when its 0.4 s animation ends, or at once if the timer
                    // is aborted.
                    Delayed.Call(0.4f, ReturnShockWave).onAbort = ReturnShockWave;
                }

            }

            // By the burst at 0.2 s, the 0.2 s fade-in has finished, so the splash is taken away
            // at full alpha.
            ReturnSplashToPool();


            // Flash callback runs after the burst here, unlike the bomb, where it runs at the
            // start.
            this.PerformOnAnimDestroyFlash();
            
        }


        void ReturnSplashToPool ()
        {
            
            // Splash is nulled after the push, so a second call from OnDisable does nothing.
            if(this.splashPrefab && this.splash && GemExplosionsFacade.instance)
            {
                var pool = (customPoolSplash ? customPoolSplash : GemExplosionsFacade.instance.gems_1_pool);
                pool.PushInstance(this.splashPrefab, this.splash);
                this.splash = null;
            }
        }

        void ReturnShockWave ()
        {

            // Unity null check, because an abort or timer callback can arrive after destruction.
            if(this == null)
                return;

            if(this.shockwave && GemExplosionsFacade.instance)
            {
                // Must match the pool chosen in ExplodeActions, or the instance would go to a
                // different pool than it came from.
                var pool = (customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_1_pool);
                pool.PushInstance(this.shockwavePrefab, this.shockwave);
                this.shockwave = null;
            }
        }

        void OnFinish()
        {

            // Clearing after the call makes sure the board is notified once per Play, even if the
            // sequence or OnDisable paths touch this again.
            if(onDestroy != null)
            {
                onDestroy();
                onDestroy = null;
            }
            
        }
    }
}
