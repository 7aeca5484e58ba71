/*
 * Animates the destruction of a line-clearing gem. The gem grows and darkens for
 * growingUpDuration, then bursts into particles and shockwaves that slide out along its row, its
 * column or both. onDestroy runs shockwaveDuration later. Play works out the directions and, from
 * the match, which neighbouring node views block each side; a wave reaching a blocker is clipped
 * there and sprays collider particles. Splash and shockwave objects come from facade pools unless
 * custom pools are set, and all tweens and delayed calls are kept in animActions so OnDestroy can
 * cancel them together.
 */
namespace Bubble
{
	using Extensions;
	using Extensions.Fish;
	using Extensions.SpecialGems;
	using Garravel;
	using System.Collections.Generic;
	using UnityEngine;

	public class GemLineDestroyerExplosion : GemDestroyAnimation
	{
		/// <summary>
		/// Reported as delay: the explosion fires this long after Play, and shockwaveDuration later
		/// onDestroy runs.
		/// </summary>
		private const float growingUpDuration = 0.4f;
		private const float shockwaveDuration = 1f;
		private const float flexWaveDelay = 0.2f;

		[Header("Shared components")]
		public GameObject target;
		public GameObject splashPrefab;

		[Header("Shockwave")]
		public GameObject shockWavePrefab;
		public SoundType soundOnStart;
		public SoundType soundOnExplode;
		public float intensity = 1;
		public float shockwavesIntensity = 1;

		public GameObject[] gameObjectsToDisable;

		public bool onlyExplodeActions;
		public bool forceHorizontal;
		public bool forceVertical;

		public GameObject colliderParticlesPrefab;

		private ParticleSystem particle;

		private GemView gemView;
		private Animation myAnimation;
		private UIWidget sprite;
		private StageView stage;

		private GameObject splash;
		/// <summary>
		/// Indexed by side: 0 left, 1 right, 2 top, 3 bottom, matching the switch in
		/// EmitShockwaves.
		/// </summary>
		private GameObject[] shockwaves = new GameObject[4];
		private UISprite[] shockwaveSprites = new UISprite[4];
		/// <summary>
		/// Node views that stop the wave on each side; null lets that side travel its full
		/// distance.
		/// </summary>
		private Transform blockWaveLeft;
		private Transform blockWaveRight;
		private Transform blockkWaveBottom;
		private Transform blockWaveTop;
		
		private List<ActionHolder> animActions = new List<ActionHolder>();

		public override float duration
		{
			get { return shockwaveDuration; }
		}

		public override float delay
		{
			get { return growingUpDuration; }
		}

		public void Play(Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage, bool horizontal, bool vertical)
		{
			base.Play(onDestroy, gemView, gem, match, stage);

			this.stage = stage;
			
			SetTransmissionLockedNodes(gem, match);
			
			bool linePlusBomb = false;
			// The first two destroyed gems are checked; if one is a bomb and the other a line
			// destroyer, in either order, a second crossed wave follows later.
			if (match != null && match.source == Match.DestroySource.swapSpecial)
			{
				Gem g1 = match.destroyedGems[0];
				Gem g2 = match.destroyedGems[1];
				linePlusBomb = (g1.GetIsBomb() && g2.GetIsLineDestroyer()) || (g2.GetIsBomb() && g1.GetIsLineDestroyer());
			}
			
			StartAnimation(horizontal, vertical, linePlusBomb);
		}
		
		public override void Play(Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage, Call.Delegate onAnimDestroyFlash = null)
		{
			var dir = gem.TryGetLineDirection();
			// lineC sets both axes. A force flag overrides the gem's direction and clears the
			// other axis, so forceHorizontal on a lineV gem gives horizontal only, and both flags
			// give neither.
			bool horizontal = (dir == Match.DestroyType.lineH || dir == Match.DestroyType.lineC || forceHorizontal) && !forceVertical;
			bool vertical = (dir == Match.DestroyType.lineV || dir == Match.DestroyType.lineC || forceVertical) && !forceHorizontal;
			Play(onDestroy, gemView, gem, match, stage, horizontal, vertical);
		}

		private void Awake()
		{
			this.myAnimation = GetComponent<Animation>();
			gemView = GetComponent<GemView>();
			gemView.reuseActions.Add(Reuse);

			if (target)
				sprite = target.GetComponent<UIWidget>();
		}

		private void Start()
		{
			GemExplosionsFacade f = GemExplosionsFacade.instance;
			GameObject particleObject = null;
			// Burst particles are shared and looked up by this object's name in the facade's
			// casualParticles; with no facade or entry, none are emitted.
			if (f != null && f.casualParticles.dict.TryGetValue(name, out particleObject))
				particle = particleObject.GetComponent<ParticleSystem>();
		}

		/// <summary>
		/// Undoes what StartAnimation and ExplodeActions changed, so a pooled gem view looks
		/// untouched when reused.
		/// </summary>
		protected override void Reuse()
		{
			base.Reuse();

			if (sprite)
			{
				sprite.alpha = 1;
				sprite.color = Color.white;
				sprite.transform.localScale = Vector3.one;
			}

			if (target && !target.activeSelf)
				target.SetActive(true);

			if (myAnimation && myAnimation.playAutomatically)
				myAnimation.Play();

			if (gameObjectsToDisable != null)
			{
				for (int i = 0, l = gameObjectsToDisable.Length; i < l; i++)
					gameObjectsToDisable[i].SetActive(true);
			}
		}

		private void StartAnimation(bool horizontal, bool vertical, bool linePlusBomb)
		{
			// This path skips the grow-up phase, the splash and OnFinish, so onDestroy is not
			// invoked from here.
			if (this.onlyExplodeActions)
			{
				this.ExplodeActions(horizontal, vertical, linePlusBomb);
				return;
			}

			float lineScale = 2.1f * intensity;
			float bombScale = 1.6f * intensity;
			Color color = new Color(0.5f, 0.5f, 0.5f, 1);

			if (soundOnStart != SoundType.INVALID)
				SoundManager.instance.PlaySound(soundOnStart);

			if (sprite)
				sprite.color = Color.white;

			if (myAnimation && myAnimation.isPlaying)
				myAnimation.Stop();

			if (gameObjectsToDisable != null)
			{
				for (int i = 0, l = gameObjectsToDisable.Length; i < l; i++)
					gameObjectsToDisable[i].SetActive(false);
			}

			Sequence seq = Sequence.Give();
			// The stretched axis gets lineScale and the other bombScale: with intensity 1 a
			// horizontal gem scales to (2.1, 1.6, 1) and a cross gem to (2.1, 2.1, 1).
			ActionInterval scaleLine = EaseSine01Convex.Give(ScaleTo.Give(new Vector3(horizontal ? lineScale : bombScale, vertical ? lineScale : bombScale, 1), growingUpDuration));
			TintTo colorLine = sprite ? TintTo.Give(color, growingUpDuration) : null;
			ActionInterval lineDestroyAction = colorLine == null ? scaleLine : Simultaneity.Give(scaleLine, colorLine);

			Call dispatchDestroy = Call.Give(() => { this.ExplodeActions(horizontal, vertical, linePlusBomb); });
			Call onFinish = Call.Give(OnFinish);

			// Without a target the sequence starts at the explosion, so it fires at once instead
			// of after growingUpDuration.
			if (target)
				seq.AddAction(lineDestroyAction);

			seq.AddAction(dispatchDestroy);

			seq.AddAction(DelayTime.Give(shockwaveDuration));
			seq.AddAction(onFinish);

			this.animActions.StartAction(seq, target);

			// The splash grows to lineScale while fading in from 0.1 alpha, alongside the gem;
			// ExplodeActions pushes it back to the pool.
			if (splashPrefab)
			{
				Pool pool = this.customPoolSplash ? this.customPoolSplash : GemExplosionsFacade.instance.gems_1_pool;
				splash = pool.PopInstance(splashPrefab, pool.gameObject);
				splash.transform.position = (target ? target.transform : transform).position;
				splash.transform.localScale = Vector3.one;

				if (!splash.activeSelf)
					splash.SetActive(true);
				
				UIBasicSprite widget = splash.GetComponent<UIBasicSprite>();
				if (widget)
				{
					widget.alpha = 0.1f;
					ActionInterval scale = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one * lineScale, growingUpDuration));
					ActionInterval fade = FadeUIWidgetTo.Give(1, growingUpDuration);
					BaseAction holder = Simultaneity.Give(scale, fade);

					this.animActions.StartAction(holder, splash);
				}
			}

			if (this.globalEffects)
			{
				this.animActions.AddAction(Delayed.Call(flexWaveDelay, () => { this.gemView.EmitWave(null); }));
			}
		}
		
		private void ExplodeActions(bool horizontal, bool vertical, bool linePlusBomb)
		{
			if (soundOnExplode != SoundType.INVALID)
				SoundManager.instance.PlaySound(soundOnExplode);

			if (sprite)
				sprite.alpha = 0;

			if (particle)
			{
				var go = particle.gameObject;
				if (!go.activeSelf)
					go.SetActive(true);

				// A fresh seed per burst keeps explosions from looking identical; Emit adds 8 to
				// 11 particles, since the int overload of Random.Range excludes its maximum.
				particle.randomSeed = (uint)UnityEngine.Random.Range(0, int.MaxValue);

				particle.transform.position = (target ? target.transform : transform).position;
				particle.Emit(UnityEngine.Random.Range(8, 12));
			}

			this.ReturnSplash();
			// Clearing blockers here leaves both the first pass and the delayed crossed pass
			// unclipped.
			if (linePlusBomb)
			{
				this.blockWaveLeft = null;
				this.blockWaveRight = null;
				this.blockkWaveBottom = null;
				this.blockWaveTop = null;
			}

			this.EmitShockwaves(horizontal, vertical, linePlusBomb);
		}
		
		private void EmitShockwaves(bool horizontal, bool vertical, bool linePlusBomb)
		{
			// Falls back to a 36-unit tile without a stage. With tile 36 and intensity 1 each wave
			// moves 252 units; shockwavePerSeconds, 0.5 seconds here, serves as the travel time.
			float tileSize = this.stage == null ? 36f : stage.tileSize;

			float shockwavePerSeconds = 0.5f * shockwavesIntensity;
			
			float distanceTravelling = tileSize * 7f * shockwavesIntensity;

			if (this.globalEffects)
			{
				GemExplosionsFacade.instance.TintBackground();
				GemExplosionsFacade.instance.TintShadows();
			}

			// we need 4 shockwaves, horizontalLeft, horizontalRight, verticalTop, verticalBottom
			Pool f = this.customPoolShockwave ? this.customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;

			// Sides form an index range: horizontal only gives 0 and 1, vertical only 2 and 3,
			// both 0 to 3, and neither an empty range.
			int first = horizontal ? 0 : 2;
			int last = vertical ? 4 : 2;
			for (int side = first; side < last; side++)
			{
				GameObject shockwave = f.PopInstance(shockWavePrefab, f.gameObject);
				UISprite shockwaveSprite = shockwave.GetComponentOnSelfOrInChilds<UISprite>();

				this.shockwaves[side] = shockwave;
				this.shockwaveSprites[side] = shockwaveSprite;

				shockwave.transform.localScale = Vector3.one * shockwavesIntensity;
				shockwave.transform.position = (target ? target.transform : transform).position;
				
				if (!shockwave.activeSelf)
					shockwave.SetActive(true);

				shockwaveSprite.alpha = 1f;
				
				Vector3 shockwaveLocalPosition = shockwaveSprite.transform.localPosition;
				float posY = shockwaveLocalPosition.y;
				float height = shockwaveSprite.height;

				Transform blockShockwave = null;
				System.Func<float> getPosDif = null;
				float rotateZ = 0f;
				Vector3 dir = Vector3.zero;

				// Each getPosDif is how far the wave's leading end has passed the near edge of the
				// blocking tile, positive once crossed; for the left wave that is the block's
				// right edge minus the wave's leftmost point.
				switch (side)
				{
					case 0: //LEFT
						rotateZ = 90f;
						dir = -Vector3.right;
						blockShockwave = blockWaveLeft;
						getPosDif = () => { return blockShockwave.localPosition.x + tileSize * 0.5f - (shockwave.transform.localPosition.x - (height * 0.5f + posY) * shockwave.transform.localScale.y); };
						break;
					case 1: //RIGHT
						rotateZ = 270f;
						dir = Vector3.right;
						blockShockwave = blockWaveRight;
						getPosDif = () => { return -(blockShockwave.localPosition.x - tileSize * 0.5f) + (shockwave.transform.localPosition.x + (height * 0.5f + posY) * shockwave.transform.localScale.y); };
						break;
					case 2: //TOP
						rotateZ = 0f;
						dir = Vector3.up;
						blockShockwave = blockWaveTop;
						getPosDif = () => { return -(blockShockwave.localPosition.y - tileSize * 0.5f) + (shockwave.transform.localPosition.y + (height * 0.5f + posY) * shockwave.transform.localScale.y); };
						break;
					case 3: //BOTTOM
						rotateZ = 180f;
						dir = -Vector3.up;
						blockShockwave = blockkWaveBottom;
						getPosDif = () => { return blockShockwave.localPosition.y + tileSize * 0.5f - (shockwave.transform.localPosition.y - (height * 0.5f + posY) * shockwave.transform.localScale.y); };
						break;
				}

				shockwave.transform.localRotation = Quaternion.Euler(0f, 0f, rotateZ);
				
				ParticleSystem ps = null;

				if (blockShockwave && this.colliderParticlesPrefab)
					ps = GemExplosionsFacade.instance.gems_2_pool.PopInstance(this.colliderParticlesPrefab, null, true, false, false, true).GetComponent<ParticleSystem>();

				// Fill starts at the sprite's pivot: with posY 0, start is 0.5 and the remaining
				// scaled half is revealed at travel speed. Height 100, scale 1 and 252 units per
				// 0.5 seconds give 50 / 504, about 0.1 seconds.
				float start = 1f - (height * 0.5f - posY) / height;
				float distance = height * (1 - start);
				float scaledDistance = distance * shockwave.transform.localScale.y;
				
				float duration = scaledDistance / (distanceTravelling / shockwavePerSeconds);

				float scaledHeight = height * shockwave.transform.localScale.y;
				
				shockwaveSprite.fillAmount = start;
				
				UISpriteFilledTwice shockwaveSpriteTwice = shockwaveSprite as UISpriteFilledTwice;
				if (shockwaveSpriteTwice)
					shockwaveSpriteTwice.fillAmount2 = 1f;

				this.animActions.StartAction(UpdateValue.Give(start, 1, duration, fillRate => { shockwaveSprite.fillAmount = fillRate; }), shockwaveSprite.gameObject);

				// Alpha eases to 0.3 over the travel time while the wave moves outward; on arrival
				// the wave returns to its pool.
				this.animActions.StartAction(Garravel.EaseSine01Concave.Give(FadeUIWidgetTo.Give(0.3f, shockwavePerSeconds)), shockwaveSprite.gameObject);
				this.animActions.StartAction(Sequence.Give(MoveLocalBy.Give(dir * distanceTravelling, shockwavePerSeconds), Call.Give(() => { ReturnShockwave(shockwave); })), shockwave);

				// Collider particles go back to gems_2_pool after 2 seconds; the guard skips this
				// if the explosion, facade or particles are gone.
				this.animActions.AddAction(Delayed.Call(2f, () => { if (this && GemExplosionsFacade.instance && this.colliderParticlesPrefab && ps) GemExplosionsFacade.instance.gems_2_pool.PushInstance(this.colliderParticlesPrefab, ps.gameObject); }));

				// to emit the particles cover full transition
				if (blockShockwave && shockwaveSpriteTwice)
				{
					// The second fill trims the part beyond the blocker: an overshoot of a quarter
					// of the scaled height leaves fillAmount2 at 0.75. Particles start once, on
					// the first crossing, at the blocker, 0.65 tiles back toward the explosion.
					bool psStarted = false;
					this.animActions.StartAction(UpdateValue.Give(0f, 1f, shockwavePerSeconds, delegate (float fillRate) {
						float dc = getPosDif != null ? getPosDif() : 0f;
						if (dc <= 0f)
							shockwaveSpriteTwice.fillAmount2 = 1f;
						else
						{
							shockwaveSpriteTwice.fillAmount2 = 1f - dc / scaledHeight;

							if (!psStarted)
							{
								psStarted = true;
								if (ps)
								{
									ps.transform.localScale = Vector3.one;
									ps.transform.position = blockShockwave.position;
									ps.transform.localPosition -= dir * tileSize * 0.65f;

									ps.transform.localRotation = Quaternion.Euler(0f, 0f, rotateZ);
									ps.Play();
								}
							}
						}
					}), shockwaveSprite.gameObject);
				}
			}
			if (this.globalEffects)
			{
				// Both untints fall 0.75 seconds after the explosion and are also hooked to abort,
				// so cancelling still releases the counters taken above.
				BaseAction untintBackground = Delayed.Call(0.75f, GemExplosionsFacade.instance.UntintBackground);
				BaseAction untintShadows = Delayed.Call(0.75f, GemExplosionsFacade.instance.UntintShadows);
				untintBackground.onAbort += GemExplosionsFacade.instance.UntintBackground;
				untintShadows.onAbort = GemExplosionsFacade.instance.UntintShadows;

				this.animActions.AddAction(untintBackground);
				this.animActions.AddAction(untintShadows);
			}

			if (linePlusBomb)
			{
				// The crossed pass runs 0.5 seconds later with axes swapped, and false keeps it
				// from scheduling another.
				this.animActions.AddAction(Delayed.Call(0.5f, () => { if (this) this.EmitShockwaves(vertical, horizontal, false); }));
			}
		}

		private void ReturnSplash()
		{
			if (!this.onlyExplodeActions && splashPrefab && GemExplosionsFacade.instance)
			{
				Pool pool = this.customPoolSplash ? this.customPoolSplash : GemExplosionsFacade.instance.gems_1_pool;
				pool.PushInstance(splashPrefab, splash);
				splash = null;
			}
		}

		private void ReturnShockwave(GameObject shockwave)
		{
			if (shockwave)
			{
				Pool pool = this.customPoolShockwave ? this.customPoolShockwave : GemExplosionsFacade.instance.gems_2_pool;
				pool.PushInstance(shockWavePrefab, shockwave);
			}
		}

		private void SetTransmissionLockedNodes(Gem gem, Match match)
		{
			this.blockWaveLeft = null;
			this.blockWaveRight = null;
			this.blockkWaveBottom = null;
			this.blockWaveTop = null;

			if (match == null || match.nextMatches.IsNullOrEmpty())
				return;

			List<Match> nextMatches = match.nextMatches;
			// Prefers the follow-up match started by this gem, falling back to the first one.
			Match relatedMatch = nextMatches[0];
			for (int i = 0, l = nextMatches.Count; i < l; i++)
			{
				if (nextMatches[i].sourceGem == gem)
				{
					relatedMatch = nextMatches[i];
					break;
				}
			}

			List<Node> transitionLocked = relatedMatch.GetTransmitionLockedNodes();

			if (!transitionLocked.IsNullOrEmpty())
			{
				// Fish matches measure sides from the fish's target node instead of the gem's own
				// node.
				Node gemParent = relatedMatch.GetIsFish() ? gem.GetFishTarget() : gem.parent;
				Vector2i gemParentPosition = gemParent.position;

				foreach (Node n in transitionLocked)
				{
					Transform parentView = stage.GetNodeView(n).transform;
					Vector2i nodePosition = n.position;

					// Only locked nodes in the gem's column or row count, and a later node on one
					// side replaces an earlier one. With the gem at (3,3), a locked node at (3,5)
					// blocks top and one at (1,3) blocks left.
					if (nodePosition.x == gemParentPosition.x)
					{
						if (nodePosition.y > gemParentPosition.y)
							blockWaveTop = parentView;
						else
							blockkWaveBottom = parentView;
					}
					else if (nodePosition.y == gemParentPosition.y)
					{
						if (nodePosition.x > gemParentPosition.x)
							blockWaveRight = parentView;
						else
							blockWaveLeft = parentView;
					}
				}
			}
		}

		/// <summary>
		/// onDestroy is cleared after the call so it fires at most once.
		/// </summary>
		private void OnFinish()
		{
			if (onDestroy != null)
			{
				onDestroy();
				onDestroy = null;
			}
		}

		private void OnDestroy()
		{
			this.animActions.CancelAllActions();
		}
	}
}
