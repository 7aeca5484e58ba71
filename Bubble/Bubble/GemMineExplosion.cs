/*
 * Plays a mine's destruction. Particles trickle from the gem for particlesDuration seconds while
 * the target grows to 1.3 and greys out over 0.4 s. Explode then hides the target, the mine's
 * shadow and its ongoing particle actions, and sends out a flex wave and a pooled shockwave ring.
 * Every timed action except the particle trickle goes into the actions list, which OnDestroy
 * cancels. The shockwave comes from customPoolShockwave when set, otherwise from the facade's
 * gems_2 pool, and ReturnShockWave pushes it back to the same choice.
 */
using Bubble.Extensions.Mine;
using Garravel;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble {
  public class GemMineExplosion : GemDestroyAnimation {
    public GameObject target;
    public UILabel timer;
    public GameObject flexWavePrefab;
    public GameObject shockwavePrefab;
    private GameObject shockwave;
    private UIWidget sprite;
    private ParticleSystem particles;
    public float particlesDuration = 3f;
    public float intensity = 1f;
    private List<ActionHolder> actions = new List<ActionHolder>();
    private const float growingUpDuration = 0.4f;
    private const float shockwaveDuration = 1f;


    /// <summary>
    /// Both values report the 1 s shockwave time, not the 0.4 s growth.
    /// </summary>
    public override float duration { get { return shockwaveDuration; } }
    public override float delay { get { return shockwaveDuration; } }

    void Awake() {
      if (target) {
        sprite = target.GetComponent<UIWidget>();
      }
    }

    void Start() {
      var instance = GemExplosionsFacade.instance;
      if (instance != null) {
        GameObject particlesGO;
        // The particle system is shared and found by a fixed key; if the facade or the key is
        // missing, particles stays null.
        if (instance.casualParticles.dict.TryGetValue("mineExplosionFail", out particlesGO)) {
          particles = particlesGO.GetComponent<ParticleSystem>();
        }
      }
    }

    public override void Play(Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage,
        Call.Delegate onAnimDestroyFlash = null) {
      base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);

      StartAnimation(gemView);
    }

    private void StartAnimation(GemView gemView) {
      Color colorGrey = new Color(0.5f, 0.5f, 0.5f, 1f);
      timer.text = 0.ToString();
      
      float prevTimeRate = 0f;
      float particlesToEmit = 0f;
      // Particles are emitted at 10 per unit of timeRate, only in whole numbers, and the fraction
      // carries over. Example: a step of 0.15 adds 1.5, so 1 particle is emitted and 0.5 is kept;
      // the next 0.15 brings the total to 2.0 and emits 2. The system is moved onto this gem
      // before each burst because it is shared.
      UpdateValue.Give(0, particlesDuration, particlesDuration, delegate(float timeRate) {
        var step = timeRate - prevTimeRate;
        prevTimeRate = timeRate;
        particlesToEmit += step * 10;
        var n = (int)particlesToEmit;
        if (n > 0) {
          particlesToEmit -= n;
          particles.transform.position = transform.position;
          particles.Emit(n);
        }
      }).Start(gameObject);

      var seq = Sequence.Give();
      ActionInterval TScale = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * 1.3f, growingUpDuration));
      TintTo TColour = sprite ? TintTo.Give(colorGrey, growingUpDuration) : null;

      ActionInterval TGroup = TColour == null ? TScale : Simultaneity.Give(TScale, TColour);
      Call CExplode = Call.Give(delegate() { Explode(gemView); });
      // With no target the sequence holds only the explode call, so Explode runs without the
      // growth.
      if (target) {
        seq.AddAction(TGroup);
      }
      seq.AddAction(CExplode);

      actions.StartAction(seq, target);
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
    }

    private void Explode(GemView gemView) {
      gemView.EmitWave(flexWavePrefab);

      if (target) {
        target.SetActive(false);
        var mine = GetComponent<MineView>();
        if (mine.continuesParticlesActions != null) {
          mine.continuesParticlesActions.CancelAllActions();
        }
        var shadow = GetComponent<GemShadow>();
        if (shadow && shadow.shadowSprite) {
          shadow.shadowSprite.gameObject.SetActive(false);
        }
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

          ActionInterval TFade = FadeUIWidgetTo.Give(0f, 0.5f);
          // The ring starts at 0.8 and eases out to 1.8 × intensity over 1 s, while fading to 0 in
          // half that time.
          ActionInterval TScale = EaseExponentialOut.Give(ScaleTo.Give(Vector3.one * 1.8f * intensity, shockwaveDuration));

          FiniteTimeAction TGroup = Simultaneity.Give(TScale, TFade);
          actions.StartAction(TGroup, shockwave);

          // The ring is returned 0.5 s after its scale ends. The same method is hooked to onAbort
          // so that a cancelled delay still returns it.
          var d = actions.AddAction(Delayed.Call(1.5f, ReturnShockWave));
          d.onAbort = ReturnShockWave;
        }
      }
    }
      
    private void ReturnShockWave() {
      // Unity's overloaded equality makes this true once the component is destroyed, so a late
      // callback does nothing.
      if (this == null) {
        return;
      }
      if (shockwave && GemExplosionsFacade.instance) {
        var pool = customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;
        pool.PushInstance(shockwavePrefab, shockwave);
        // Clearing the field turns any second call into a no-op instead of a second push.
        shockwave = null;
      }
    }

    private void OnDestroy() {
      // This stops the explode sequence, the shockwave tween and the delayed return registered in
      // actions.
      actions.CancelAllActions();
    }
  }
}
