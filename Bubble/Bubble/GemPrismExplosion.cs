/*
 * Plays a prism's destruction. The target spins, grows and greys for 1.4 s while a pooled splash
 * scales and cycles through splashColours, and rainbows are sent to the cells of the linked prism
 * match. The background and shadows are tinted for the whole sequence. At the end of the growth,
 * ExplodeActions fires particles, returns the splash, and launches a coloured shockwave and a flex
 * wave. One second later OnFinish calls onDestroy. Timed actions live in animActions, which
 * OnDestroy cancels. The rainbow timers are kept out of that list and guard themselves with a this
 * check.
 */
using Garravel;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble {
  public class GemPrismExplosion : GemDestroyAnimation {
    public GameObject target;
    public GameObject splashPrefab;
    public GameObject[] splashColours;
    public GameObject shockwavePrefab;
    public SoundType soundOnStart;
    public SoundType soundOnExplode;
    public GameObject[] gameObjectsToDisable;
    public bool onlyExplodeActions;
    public Animation rainbowAnimPrefab;
    public float maxRainbowDelay = 0.3f;
    public float intensity = 1f;
    public GameObject flexWave;
    public Transform idleParticles;
    private GameObject splash;
    private GameObject shockwave;
    private ParticleSystem particle;
    private GemView prismView;
    private Animation myAnimation;
    private UIWidget sprite;
    private StageView stageView;
    private List<ActionHolder> animActions = new List<ActionHolder>();
    private const float growingUpDuration = 1.4f;
    private const float shockwaveDuration = 3f;
    private const float flexWaveDelay = 1.1999999f;

    /// <summary>
    /// The duration covers the 3 s shockwave plus one rainbow clip; the delay is the 1.4 s growth
    /// before the burst.
    /// </summary>
    public override float duration { get { return shockwaveDuration + rainbowAnimPrefab.clip.length; } }
    public override float delay { get { return growingUpDuration; } }

    public override void Play(Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage,
        Call.Delegate onAnimDestroyFlash = null) {
      // The stage is kept for the rainbow lookups, which run later from delayed calls.
      stageView = stage;
      base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);

      // Idle emitters are disabled rather than cleared, so live particles play out;
      // ReuseIdleParticles turns them back on.
      StopEmitIdleParticles();
      StartAnimation(match);
    }

    void Awake() {
      myAnimation = GetComponent<Animation>();
      prismView = GetComponent<GemView>();
      // Registering Reuse with the view's reuseActions lets the view reset this animation when the
      // gem is recycled.
      prismView.reuseActions.Add(Reuse);
      if (target) {
        sprite = target.GetComponent<UIWidget>();
      }
    }

    void Start() {
      GameObject particles = null;
      var instance = GemExplosionsFacade.instance;
      // The shared particle system is keyed by this GameObject's name, so the object's name must
      // match a key in casualParticles.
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

      // Reuse re-activates every object that StartAnimation switched off.
      if (gameObjectsToDisable != null) {
        for (int i = 0, iMax = gameObjectsToDisable.Length; i < iMax; i++) {
          gameObjectsToDisable[i].SetActive(true);
        }
      }
      ReuseIdleParticles();
    }

    private void StopEmitIdleParticles() {
      foreach (Transform child in idleParticles) {
        var p = child.GetComponent<ParticleSystem>();
        if (p) {
          var emitter = p.emission;
          emitter.enabled = false;
        }
      }
    }

    private void ReuseIdleParticles() {
      foreach (Transform child in idleParticles) {
        var p = child.GetComponent<ParticleSystem>();
        if (p) {
          var emitter = p.emission;
          emitter.enabled = true;
        }
      }
    }

    private void StartAnimation(Match match) {
      // In this mode there is no growth, splash, tint, rainbow or OnFinish; only the burst runs.
      // ReturnSplash skips its push in this mode because no splash was taken.
      if (onlyExplodeActions) {
        ExplodeActions(match);
        return;
      }

      float finishScale = 2f * intensity;
      Color colorGrey = new Color(0.5f, 0.5f, 0.5f, 1f);

      // ExplodeActions schedules the untint a quarter of the shockwave time, 0.75 s, after the
      // burst.
      GemExplosionsFacade.instance.TintBackground();
      GemExplosionsFacade.instance.TintShadows();

      if (soundOnStart != SoundType.None) {
        SoundManager.instance.PlaySound(soundOnStart, 1f, 1f);
      }
      if (sprite) {
        sprite.color = Color.white;
      }
      if (myAnimation && myAnimation.isPlaying) {
        myAnimation.Stop();
      }
      if (gameObjectsToDisable != null) {
        for (int i = 0, iMax = gameObjectsToDisable.Length; i < iMax; i++) {
          gameObjectsToDisable[i].SetActive(false);
        }
      }

      var seq = Sequence.Give();
      // The target makes ten full turns in 1.4 s while scaling to 2 × intensity. -Vector3.back
      // points forward, so it spins the opposite way to the splash's 0.3 turn.
      ActionInterval TRotate = RotateBy.Give(-Vector3.back * 360f * 10f, growingUpDuration);
      ActionInterval TScale = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * finishScale, growingUpDuration));
      TintTo TColour = sprite ? TintTo.Give(colorGrey, growingUpDuration) : null;

      ActionInterval TGroup = TColour == null ? Simultaneity.Give(TRotate, TScale) : Simultaneity.Give(TRotate, TScale, TColour);
      Call CExplode = Call.Give(delegate() { ExplodeActions(match); });
      Call COnFinish = Call.Give(OnFinish);
      // With no target the sequence starts straight at the burst.
      if (target) {
        seq.AddAction(TGroup);
      }
      seq.AddAction(CExplode);
      // The sequence waits 1 s (3 − 2) after the burst, so with a target onDestroy fires 2.4 s
      // after the start.
      seq.AddAction(DelayTime.Give(shockwaveDuration - 2f));
      seq.AddAction(COnFinish);

      animActions.StartAction(seq, target);

      if (splashPrefab) {
        var pool = customPoolSplash ? customPoolSplash : GemExplosionsFacade.instance.gems_1_pool;
        splash = pool.PopInstance(splashPrefab, pool.gameObject);
        splash.transform.position = (target ? target.transform : transform).position;
        splash.transform.localScale = Vector3.one;
        if (!splash.activeSelf) {
          splash.SetActive(true);
        }

        var sprite = splash.GetComponent<UIBasicSprite>();
        if (sprite) {
          sprite.alpha = 1;

          // The splash grows from scale 1 to intensity over the same 1.4 s as the target.
          ActionInterval TScale1 = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * intensity, growingUpDuration));
          var TColourSeq = Sequence.Give();
          // Each colour gets an equal share of the growth time; with 4 colours each tint lasts
          // 0.35 s, so the cycle ends as the burst starts.
          for (int i = 0; i < splashColours.Length; i++) {
            TColourSeq.AddAction(TintTo.Give(splashColours[i].GetComponent<UIWidget>().color,
                growingUpDuration / splashColours.Length));
          }

          var TGroup1 = Simultaneity.Give(TScale1, TColourSeq);
          animActions.StartAction(TGroup1, splash);

          ActionInterval TRotate1 = RotateBy.Give(Vector3.back * 360f * 0.3f, growingUpDuration);

          animActions.StartAction(TRotate1, splash);
        }
      }

      // The flex wave fires at about 1.2 s, just before the 1.4 s burst; the this check skips it
      // if the component is already destroyed.
      animActions.AddAction(Delayed.Call(flexWaveDelay, delegate() {
        if (this) {
          prismView.EmitWave(null);
        }
      }));

      // Rainbows are scheduled now, at the start of the growth, not at the burst.
      ProceedRainbows(match);
    }

    /// <summary>
    /// Sends rainbows from this prism to every gem and bare node of one linked prism match. Each
    /// rainbow starts after its own random delay of at most maxRainbowDelay.
    /// </summary>
    private void ProceedRainbows(Match match) {
      if (match.nextMatches.Count > 0) {
        foreach (var nxt in match.nextMatches) {
          // Only the first prism match not yet marked is handled, then the loop breaks. The
          // "taken" mark stops any other prism from firing rainbows at the same match.
          if (nxt.destroyType.ToString().Contains("prism") && !nxt.ext.ContainsKey("taken")) {
            nxt.ext["taken"] = true; // protection from hit again.
            var prevMatch = nxt.ext["orgMatch"] as HashSet<Node>;
            HashSet<Node> nodesOnly = new HashSet<Node>();
            // Nodes hit as destroyed children count as targets only if they were in the original
            // match set stored under "orgMatch".
            foreach (var child in nxt.destroyedChilds) {
              if (child.Value != null) {
                foreach (var cd in child.Value) {
                  if (cd.node != null && prevMatch.Contains(cd.node)) {
                    nodesOnly.Add(cd.node);
                  }
                }
              }
            }
            // Nodes that still hold a destroyed gem are dropped, because that gem already gets its
            // own rainbow.
            foreach (var gemx in nxt.destroyedGems) {
              nodesOnly.Remove(gemx.parent);
            }
            int cnt = (nxt.destroyedGems.Count + nodesOnly.Count);
            if (cnt > 0) {
              // The delays are random in [0, maxRainbowDelay], then one random slot is forced to
              // the maximum, so the last rainbow starts exactly at maxRainbowDelay. With cnt 3,
              // [0.12, 0.04, 0.20] could become [0.12, 0.30, 0.20].
              var delays = new float[cnt];
              for (int i = 0; i < cnt; i++) {
                delays[i] = Random.Range(0f, maxRainbowDelay);
              }
              delays[Random.Range(0, cnt)] = maxRainbowDelay; //but one is guarented :)
              int m = 0;
              // m walks the delays array, first over the gems and then over the nodes, cnt entries
              // in total.
              for (int i = 0; i < nxt.destroyedGems.Count; i++) {
                var gem = nxt.destroyedGems[i];
                MonoBehaviour otherView;
                GemView gemView;
                // A gem with a live view aims at that view; otherwise the rainbow aims at its
                // node's view.
                if (stageView.viewByGem.TryGetValue(gem, out gemView)) {
                  otherView = gemView;
                } else {
                  otherView = stageView.GetNodeView(gem.parent);
                }
                // These delayed calls are not in animActions, so OnDestroy does not cancel them;
                // the this check covers that case.
                Delayed.Call(delays[m++], delegate() { if (this) ProceedRainbow(otherView); });
              }
              foreach (var node in nodesOnly) {
                var otherView = stageView.GetNodeView(node);
                Delayed.Call(delays[m++], delegate() { if (this) ProceedRainbow(otherView); });
              }
            }
            break;
          }
        }
      }
    }

    /// <summary>
    /// Takes a rainbow from the gems_0 pool, places it at the prism under gemsTopPanel and starts
    /// it towards the other view. It returns the rainbow, or null when the view is gone, which
    /// Unity's overloaded null check also catches.
    /// </summary>
    private GameObject ProceedRainbow(MonoBehaviour otherView) {
      if (otherView != null) {
        var rainfoAnimPrefabGo = rainbowAnimPrefab.gameObject;
        var pool = GemExplosionsFacade.instance.gems_0_pool;
        var rainbow = pool.PopInstance(rainfoAnimPrefabGo, stageView.gemsTopPanel.gameObject, true, false, false, true, true, true);
        rainbow.transform.position = this.transform.position;
        var rainbowAnim = rainbow.GetComponent<RainbowAnimation>();
        rainbowAnim.ProceedRainbow(prismView, otherView, stageView.gemsTopPanel);
        // The rainbow goes back to the pool after one clip length, whether or not this component
        // still exists.
        Delayed.Call(rainbowAnim.myAnimation.clip.length, delegate() {
          GemExplosionsFacade.instance.gems_0_pool.PushInstance(rainfoAnimPrefabGo, rainbow);
        });
        return rainbow;
      }
      return null;
    }

    /// <summary>
    /// The burst. It hides the target sprite, emits particles at the gem, returns the splash,
    /// schedules the untint, and launches the shockwave and flex wave.
    /// </summary>
    private void ExplodeActions(Match match) {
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
        // A fresh seed makes each burst look different. The integer overload of Random.Range
        // excludes its maximum, so 8 to 11 particles are emitted.
        particle.randomSeed = (uint)Random.Range(0, int.MaxValue);
        particle.transform.position = (target ? target.transform : transform).position;
        particle.Emit(Random.Range(8, 12));
      }
      // The splash goes back to its pool at the moment of the burst, not when the sequence ends.
      ReturnSplash();

      animActions.AddAction(Delayed.Call(shockwaveDuration / 4, GemExplosionsFacade.instance.UntintBackground));
      animActions.AddAction(Delayed.Call(shockwaveDuration / 4, GemExplosionsFacade.instance.UntintShadows));

      if (shockwavePrefab) {
        var pool = customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;
        shockwave = pool.PopInstance(shockwavePrefab, pool.gameObject);
        shockwave.transform.position = (target ? target.transform : transform).position;
        if (!shockwave.activeSelf) {
          shockwave.SetActive(true);
        }

        var sprite = shockwave.GetComponent<UIBasicSprite>();
        if (sprite) {
          // The shockwave is tinted by the other gem in the match. With two or more destroyed gems
          // it takes the first, unless that gem's key contains "prism", in which case it takes the
          // second. With fewer than two it stays white.
          var gem = match.destroyedGems.Count > 1 ?
              (match.destroyedGems[0].key.Contains("prism") ? match.destroyedGems[1] : match.destroyedGems[0]) : null;

          sprite.alpha = 1;
          sprite.color = gem != null ? GetColorForKey(gem.type) : Color.white;
          shockwave.transform.localScale = Vector3.one * 0.8f;

          ActionInterval TFade = FadeUIWidgetTo.Give(0f, shockwaveDuration);
          // Over 3 s the ring grows from 0.8 to 10 × intensity and fades to 0.
          ActionInterval TScale = EaseExponentialOut.Give(ScaleTo.Give(Vector3.one * 10f * intensity, shockwaveDuration));

          FiniteTimeAction TGroup = Simultaneity.Give(TScale, TFade);
          animActions.StartAction(TGroup, shockwave);

          // The ring is returned 1.5 s after the fade ends; onAbort returns it if the delay is
          // cancelled.
          var d = animActions.AddAction(Delayed.Call(4.5f, ReturnShockWave));
          d.onAbort = ReturnShockWave;
        }
      }
      prismView.EmitWave(flexWave);
    }

    /// <summary>
    /// Finds the first splash colour object whose name contains the key and has a UIWidget, and
    /// falls back to white. It then scales the colour so its brightest channel is 1: (0.4, 0.2,
    /// 0.1) becomes (1, 0.5, 0.25). The alpha is divided as well.
    /// </summary>
    Color GetColorForKey(string key) {
      Color color = Color.white;
      for (int i = 0; i < splashColours.Length; i++) {
        var bgObj = splashColours[i];
        if (bgObj && bgObj.name.Contains(key)) {
          var sprite = bgObj.GetComponent<UIWidget>();
          if (sprite) {
            color = sprite.color;
            break;
          }
        }
      }
      float maxColour = Mathf.Max(new float[] {color.r, color.g,color.b });
      color /= maxColour;
      return color;
    }

    private void ReturnSplash() {
      // With onlyExplodeActions no splash was popped, so there is nothing to push.
      if (!onlyExplodeActions) { //then pool don't initialized
        if (splashPrefab && GemExplosionsFacade.instance) {
          var pool = customPoolSplash ? customPoolSplash : GemExplosionsFacade.instance.gems_1_pool;
          pool.PushInstance(splashPrefab, splash);
          splash = null;
        }
      }
    }
    
    private void ReturnShockWave() {
      if (this == null) {
        return;
      }
      // Clearing shockwave keeps the timer and the abort hook from pushing it twice.
      if (shockwave && GemExplosionsFacade.instance) {
        var pool = customPoolShockwave ? customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;
        pool.PushInstance(shockwavePrefab, shockwave);
        shockwave = null;
      }
    }

    /// <summary>
    /// The callback runs at most once; it is cleared after use.
    /// </summary>
    private void OnFinish() {
      if (onDestroy != null) {
        onDestroy();
        onDestroy = null;
      }
    }

    private void OnDestroy() {
      // This cancels the sequence, tweens and delayed calls held in animActions, but not the
      // rainbow timers.
      animActions.CancelAllActions();
    }
  }
}
