/*
 * Plays a rocket's destruction as an instant burst with no growth. Play goes straight to
 * ExplodeActions. That method hides the target sprite, shows the facade splash and emits shared
 * particles at the gem. It also launches a pooled shockwave ring, which is returned 1.1 s later.
 * Reuse restores the sprite, target, idle animation and disabled objects when the gem view
 * recycles this component. The timed actions sit in animActions, which OnDestroy cancels.
 */
using Garravel;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble {
  public class GemRocketExplosion : GemDestroyAnimation {
    public GameObject target;
    public GameObject shockwavePrefab;
    public SoundType soundOnStart;
    public SoundType soundOnExplode;
    public GameObject[] gameObjectsToDisable;
    public float intensity = 1f;
    private GameObject shockwave;
    private ParticleSystem particle;
    private GemView gemView;
    private Animation myAnimation;
    private UIWidget sprite;
    private List<ActionHolder> animActions = new List<ActionHolder>();
    /// <summary>
    /// With zero growth, delay reports 0 and the burst starts at once.
    /// </summary>
    private const float growingUpDuration = 0f;
    private const float shockwaveDuration = 1f;
    private const float flexWaveDelay = 1f;

    public override float duration { get { return shockwaveDuration; } }
    public override float delay { get { return growingUpDuration; } }

    public override void Play(Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage,
        Call.Delegate onAnimDestroyFlash = null) {
      base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);

      ExplodeActions();
    }

    void Awake() {
      myAnimation = GetComponent<Animation>();
      gemView = GetComponent<GemView>();
      // Registering Reuse with the view's reuseActions lets the view reset this animation when the
      // gem is recycled.
      gemView.reuseActions.Add(Reuse);
      if (target) {
        sprite = target.GetComponent<UIWidget>();
      }
    }

    void Start() {
      GameObject particles = null;
      var instance = GemExplosionsFacade.instance;
      // The shared particle system is keyed by this GameObject's name, so the name must match a
      // key in casualParticles.
      if (instance != null && instance.casualParticles.dict.TryGetValue(name, out particles)) {
        this.particle = particles.GetComponent<ParticleSystem>();
      }
    }

    protected override void Reuse() {
      base.Reuse();

      if (sprite) {
        sprite.alpha = 1;
        sprite.color = Color.white;
        sprite.transform.localScale = Vector3.one;
      }
      if (target && !target.activeSelf) {
        target.SetActive(true);
      }
      if (myAnimation && myAnimation.playAutomatically) {
        myAnimation.Play();
      }

      if (gameObjectsToDisable != null) {
        for (int i = 0, iMax = gameObjectsToDisable.Length; i < iMax; i++) {
          gameObjectsToDisable[i].SetActive(true);
        }
      }
    }

    private void ExplodeActions() {
      if (soundOnExplode != SoundType.None) {
        SoundManager.instance.PlaySound(soundOnExplode, 1f, 1f);
      }

      if (sprite) {
        sprite.alpha = 0;
      }

      GemExplosionsFacade.instance.ShowSplash();
      if (particle) {
        var particleGO = particle.gameObject;
        if (!particleGO.activeSelf) {
          particleGO.SetActive(true);
        }
        // A fresh seed varies each burst, and the integer Random.Range emits 8 to 11 particles.
        particle.randomSeed = (uint)Random.Range(0, int.MaxValue);
        particle.transform.position = (target ? target.transform : transform).position;
        particle.Emit(Random.Range(8, 12));
      }

      if (shockwavePrefab) {
        // ReturnShockWave makes the same pool choice, so the ring goes back where it came from.
        var pool = customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;
        shockwave = pool.PopInstance(shockwavePrefab, pool.gameObject);
        shockwave.transform.position = (target ? target.transform : transform).position;
        if (!shockwave.activeSelf) {
          shockwave.SetActive(true);
        }

        var sprite = shockwave.GetComponent<UIBasicSprite>();
        if (sprite) {
          sprite.alpha = 1;
          shockwave.transform.localScale = Vector3.one * 0.8f;

          // The ring fades out in 0.5 s while easing from 0.8 to 1.8 × intensity over 1 s.
          ActionInterval TFade = FadeUIWidgetTo.Give(0f, 0.5f);
          ActionInterval TScale = EaseExponentialOut.Give(ScaleTo.Give(Vector3.one * 1.8f * intensity, shockwaveDuration));

          FiniteTimeAction TGroup = Simultaneity.Give(TScale, TFade);
          animActions.StartAction(TGroup, shockwave);

          // The ring is returned 0.1 s after its scale ends, and onAbort returns it if the delay
          // is cancelled.
          var d = animActions.AddAction(Delayed.Call(1.1f, ReturnShockWave));
          d.onAbort = ReturnShockWave;
        }
      }
    }

    private void ReturnShockWave() {
      // Unity's overloaded equality makes this true once the component is destroyed.
      if (this == null) {
        return;
      }
      if (shockwave && GemExplosionsFacade.instance) {
        var pool = customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;
        pool.PushInstance(shockwavePrefab, shockwave);
        // Clearing the field keeps the timer and the abort hook from pushing it twice.
        shockwave = null;
      }
    }

    /// <summary>
    /// Calls onDestroy at most once and clears it afterwards.
    /// </summary>
    private void OnFinish() {
      if (onDestroy != null) {
        onDestroy();
        onDestroy = null;
      }
    }

    private void OnDestroy() {
      // This cancels the shockwave tween and its delayed return.
      animActions.CancelAllActions();
    }
  }
}
