/*
 * Shows a localized combo caption with particles when the score counter finishes. Initialize
 * stores the game state and subscribes OnScoreCounted, and Cleanup unsubscribes. Each count hands
 * a callback to PlayAnimation. Combos below 3, or those lacking a localized string, go straight to
 * PopAndPlayNext. Others pick a tier index capped at 7 that selects color, material, burst size
 * and emission rate. The label then slides up through the view, and stageView.anim stays raised
 * until the slide ends or aborts.
 */
using Garravel;
using System;
using UnityEngine;

namespace Bubble.Extensions
{
  public class ComboTextAnimator : ForegroundAnimation
  {
    private const string prefix = "combo_text.";
    public UILabel comboLabel;
    public UIComboText comboText;
    public ParticleSystem particles;
    public ParticleSystem continuesParticles;
    public Transform topAnchor;
    public Transform bottomAnchor;
    /// <summary>
    /// Per-tier tables indexed by the capped combo value 0 to 7. Entries 0 to 2 are never read,
    /// because combos below 3 return early.
    /// </summary>
    public Color[] colors = new Color[8]
    {
      Color.black,
      Color.black,
      Color.black,
      Color.blue,
      Color.yellow,
      Color.magenta,
      Color.green,
      Color.green * 0.5f + Color.red
    };
    public float[] emmisionRates = new float[8]
    {
      0,
      0.0f,
      0.0f,
      60,
      150,
      300,
      600,
      900
    };
    public int[] emitCount = new int[8]
    {
      0,
      0,
      0,
      20,
      40,
      80,
      110,
      140
    };
    public UIFont[] fonts = new UIFont[8];
    public Material[] materialProperties = new Material[8];
    /// <summary>
    /// The running slide and its token, kept so it can be aborted when replaced or when this object
    /// is destroyed.
    /// </summary>
    private BaseAction action;
    private ulong actionToken;
    private GameStateInfo gameStateInfo;

    public void Initialize(GameStateInfo gameStateInfo)
    {
      this.gameStateInfo = gameStateInfo;
      EvtBase<EvtDelegate<int>>.Register(ScoreCounter.onFinishEvent, new EvtDelegate<int>(this.OnScoreCounted));
    }

    public void Cleanup()
    {
      // A new delegate for the same method and instance compares equal to the registered one, so
      // this removes the earlier subscription.
      EvtBase<EvtDelegate<int>>.Unregister(ScoreCounter.onFinishEvent, new EvtDelegate<int>(this.OnScoreCounted));
      this.gameStateInfo = null;
    }

    private void Start()
    {
      this.comboLabel.bitmapFont = this.fonts[0];
      this.comboLabel.text = "Combo!";
      this.comboLabel.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
      // Aborting runs the slide's onAbort, which releases its stageView.anim count.
      if (this.action == null)
        return;
      this.action.Abort(this.actionToken);
      this.action = null;
    }

    private void OnScoreCounted(int combo)
    {
      if (this.gameStateInfo == null)
        return;
      // Captions only play while the game is in its normal state.
      if (this.gameStateInfo.GetState() != GameStateInfo.State.Normal)
        return;
      this.PlayAnimation(delegate
        {
          if (combo < 3)
          {
            this.PopAndPlayNext();
            return;
          }
          // Example: combo 5 gives tier 5, and combo 12 gives min(12, 7) = 7.
          int index = UnityEngine.Mathf.Min(combo, this.emitCount.Length - 1);
          LocalisedValueData localizedString = LocalisationStringExtensions.Localize(prefix + index.ToString());
          string text = localizedString;
          // Empty text, or text that still contains the key prefix, is treated as having no
          // caption, and the animation slot is passed on.
          if (string.IsNullOrEmpty(text) || text.Contains(prefix))
          {
            this.PopAndPlayNext();
            return;
          }
          ++this.stageView.anim;
          // A caption still sliding is aborted; its onAbort undoes its own anim increment, so only
          // the new one stays counted.
          if (this.action != null)
          {
            this.action.Abort(this.actionToken);
            this.action = null;
          }
          this.comboLabel.bitmapFont = this.fonts[0];
          this.comboLabel.text = UILabelExtensions.WordWrap(localizedString, this.comboLabel);
          this.comboLabel.gameObject.SetActive(true);
          // Starts 500 units below, eases up to -2 in 0.5 s, drifts to +2 in 0.2 s, then eases out
          // to +500 in 0.5 s, for 1.2 s in all.
          this.comboLabel.transform.localPosition = Vector3.up * -500f;
          string languageCode = null;
          Quaravel.Localisation.LocalisationManager localisationManager = Quaravel.Localisation.LocalisationManager.Instance;
          if (localisationManager != null && localisationManager.CurrentlyLoadedCulture != null)
            languageCode = localisationManager.CurrentlyLoadedCulture.LanguageCode;
          if (string.IsNullOrEmpty(languageCode))
            languageCode = "en";
          this.comboLabel.applyGradient = false;
          // For Arabic, the label's color is left unchanged.
          if (languageCode != "ar")
            this.comboLabel.color = this.colors[index];
          this.comboText.propertiesValues = this.materialProperties[index];
          MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_combo_in, 1f, 1f);
          ActionInterval easing1 = EaseExponentialOut.Give(MoveLocalTo.Give(Vector3.up * -2f, 0.5f));
          ActionInterval moveLocalTo = MoveLocalTo.Give(Vector3.up * 2f, 0.2f);
          Call call = Call.Give(() => {
              MonoSingleton<SoundManager>.instance.PlaySoundAfterDelay(0.2f, SoundType.effect_combo_out, 1f, 1f);
          });
          ActionInterval easing2 = EaseExponentialIn.Give(MoveLocalTo.Give(Vector3.up * 500f, 0.5f));
          this.action = Sequence.Give(easing1, moveLocalTo, call, easing2, Call.Give(() =>
          {
            // Unity reports a destroyed component as equal to null; the check skips work after
            // teardown.
            if (this == null)
              return;
            this.action = null;
            this.PopAndPlayNext();
            --this.stageView.anim;
          }));
          // The token is read right after creation and handed back to Abort later.
          this.actionToken = this.action.token;
          this.action.Start(this.comboLabel.gameObject);
          // Assigned after Start; the abort path releases anim but does not call PopAndPlayNext.
          this.action.onAbort = () =>
          {
            if (this == null)
              return;
            this.action = null;
            --this.stageView.anim;
          };
          // The burst fires 0.15 s into the slide, sized by the tier's emitCount.
          Delayed.Call(0.15f, () =>
          {
            if (this == null)
              return;
            this.particles.time = 0.0f;
            this.particles.Emit(this.emitCount[index]);
          });
          this.StartContinuesParticles(index);
        });
    }

    /// <summary>
    /// Continuous particles start at the bottom anchor at the tier's rate and follow the label for
    /// 0.4 s. Their emission rate is then set to zero, so already emitted particles finish on their
    /// own.
    /// </summary>
    private void StartContinuesParticles(int index)
    {
      this.continuesParticles.transform.localPosition = this.bottomAnchor.transform.localPosition;
      ActionInterval sequence = Sequence.Give(Call.Give(() =>
      {
        this.continuesParticles.time = 0.0f;
        ParticleSystem.EmissionModule emission = this.continuesParticles.emission;
        emission.enabled = true;
        emission.rate = new ParticleSystem.MinMaxCurve(this.emmisionRates[index]);
        this.continuesParticles.Play();
      }), UpdateValue.Give(0.0f, 1f, 0.4f, timeRate =>
      {
        if (this == null)
          return;
        this.continuesParticles.transform.localPosition = this.comboLabel.transform.localPosition;
      }), Call.Give(() =>
      {
        ParticleSystem.EmissionModule emission = this.continuesParticles.emission;
        emission.rate = new ParticleSystem.MinMaxCurve(0.0f);
      }));
      sequence.Start(this.continuesParticles.gameObject);
    }
  }
}
