/*
 * Plays a rocket-launch effect on a gem and then one explosion chosen from the match. Play builds
 * closures for the assigned explosion components, starts the Animation, sets exactly one explosion
 * flag, schedules FireExplosionAnimation after explosionTime with this game object as the tween
 * target, and spawns a starting animation from the stage pool or with Instantiate. While enabled,
 * Update emits cloud particles along the path the gem anchor travels and raises
 * onAnimationCompleted once no flag is left. Disabling runs Clean, which resets state and returns
 * or destroys the starting animation, waiting for its controller to finish if it is still running.
 */
using System;
using Garravel;
using Pool = Garravel.Pool;

namespace Bubble
{
    using Bubble.Extensions.SpecialGems;

    [UnityEngine.RequireComponent(typeof(UnityEngine.Animation))]
	public class RocketTriggerAnimation : UnityEngine.MonoBehaviour
	{
		/// <summary>
		/// Update raises this at most once per subscription, when IsAnimationCompleted becomes
		/// true, and then sets it to null; Clean also drops all subscribers when the component is
		/// disabled.
		/// </summary>
		public event System.Action onAnimationCompleted;

		public UnityEngine.GameObject startingAnimationPrefab;
		public UnityEngine.GameObject sprite;
		/// <summary>
		/// Local-space distance between cloud particles laid along the anchor path; Update also
		/// divides by it to count how many particles to emit.
		/// </summary>
		public float distanceBetweenNextParticle;
		/// <summary>
		/// Seconds after which Update emits one particle even if the anchor has moved less than
		/// distanceBetweenNextParticle.
		/// </summary>
		public float maxTimeBwtweenNextParticle;
		public UnityEngine.ParticleSystem engineParticles;
		public GemBombExplosion bombExplosion;
		public GemLineDestroyerExplosion lineExplosion;
		public GemRocketExplosion casualExplosion;
		public UnityEngine.GameObject flexWaveCasual;

		[System.NonSerialized]
		[UnityEngine.HideInInspector]
		public bool force_animateLineExplosion = false;

		[System.NonSerialized]
		[UnityEngine.HideInInspector]
		public UnityEngine.Transform rocketTarget;

		UnityEngine.ParticleSystem cloudParticles;
		UnityEngine.Animation myAnimation;

		/// <summary>
		/// The gem view's anchor; Update follows its local position to lay the particle trail.
		/// </summary>
		UnityEngine.Transform particlesTarget;

		UnityEngine.Vector3 prevPosition;

		/// <summary>
		/// Both accumulators restart at zero each time Update emits particles.
		/// </summary>
		float distanceFromPrevParticle;
		float timeFromPrevParticle;

		UnityEngine.GameObject startingAnimation;
		RocketStartAnimationController startingAnimController;
		Pool pool;

		/// <summary>
		/// After Play exactly one of these flags is true; FireExplosionAnimation and Clean set all
		/// three to false.
		/// </summary>
		bool animateBombExplosion;
		bool animateLineExplosion;
		bool animateCasualExplision;

		StageView stage;

		UnityEngine.Transform blockWaveLeft;
		UnityEngine.Transform blockWaveRight;
		UnityEngine.Transform blockkWaveBottom;
		UnityEngine.Transform blockWaveTop;

		System.Action bombExplosionDelegate;
		System.Action lineExplosionDelegate;
		System.Action casualExplosionDelegate;

		/// <summary>
		/// True once no explosion is pending, that is after FireExplosionAnimation has run or after
		/// Clean.
		/// </summary>
		public bool IsAnimationCompleted()
		{
			return !(animateBombExplosion || animateLineExplosion || animateCasualExplision);
		}

		void Awake()
		{
			myAnimation = GetComponent<UnityEngine.Animation>();
			// Starts disabled so Update does no work until Play enables it.
			enabled = false;
			this.GetComponent<GemView>().reuseActions.Add(Reuse);
		}

		/// <summary>
		/// Registered with the GemView in Awake; disabling here also triggers OnDisable and so
		/// Clean.
		/// </summary>
		void Reuse()
		{
			sprite.transform.localScale = UnityEngine.Vector3.one;
			sprite.transform.localPosition = UnityEngine.Vector3.zero;
			sprite.transform.localRotation = UnityEngine.Quaternion.identity;

			enabled = false;
		}

		void OnDisable()
		{
			Clean();
		}

		/// <summary>
		/// Clean reactivates the sprite and sets its alpha back to 1.
		/// </summary>
		void OnHideSprite()
		{
			sprite.SetActive(false);
		}

		void Clean()
		{
			onAnimationCompleted = null;
			if (sprite)
			{
				sprite.SetActive(true);
				sprite.SetUIAlpha(1);
			}
			// Play sets the delayed explosion call's target to this game object, so it is aborted
			// here along with any other action targeted at it.
			ActionManager.AbortTarget(gameObject);

			animateBombExplosion = false;
			animateLineExplosion = false;
			animateCasualExplision = false;

			if (myAnimation)
			{
				myAnimation.Stop();
				myAnimation.Rewind();
			}
			// A starting animation that is still running is only released from its own onComplete,
			// so it is not cut short.
			if (startingAnimController)
			{
				if (startingAnimController.IsCompleted())
					CleanStartingAnimation();
				else
					startingAnimController.onComplete += CleanStartingAnimation;
			}
			// With these null, Update stops emitting cloud particles.
			cloudParticles = null;
			particlesTarget = null;
		}

		/// <summary>
		/// explosionTime is the delay in seconds before FireExplosionAnimation runs.
		/// </summary>
		public void Play(StageView stage, GemView gemView, Gem gem, Match match, UnityEngine.Vector3 targetPosition, float explosionTime = 0f)
		{
			this.stage = stage;

			// Each closure captures this call's arguments and is built only when its component is
			// assigned; FireExplosionAnimation runs one of them and then sets it to null.
			if (casualExplosion)
				casualExplosionDelegate = () =>
				{
					casualExplosion.target = rocketTarget.gameObject;
					casualExplosion.Play(null, gemView, gem, match, stage);
				};

			if (bombExplosion)
				bombExplosionDelegate = () => bombExplosion.Play(null, gemView, gem, match, stage);

			if (lineExplosion)
				lineExplosionDelegate = () =>
				{
					if (force_animateLineExplosion)
					{
						lineExplosion.Play(null, gemView, null, null, null, true, false);
					}
					else
					{
						// Orientation comes from the first two destroyed gems: at (0,0) and
						// (1,0.2), |dx| = 1 > |dy| = 0.2 gives horizontal; equal magnitudes give
						// vertical.
						var gem1 = match.destroyedGems[0];
						var gem2 = match.destroyedGems[1];
						var pos1 = gem1.parent.position;
						var pos2 = gem2.parent.position;
						var dif = pos2 - pos1;
						var horizontal = System.Math.Abs(dif.x) > System.Math.Abs(dif.y);
						var vertical = !horizontal;
						lineExplosion.Play(null, gemView, gem, match, stage, horizontal, vertical);
					}
				};

			myAnimation.Rewind();
			myAnimation.Play();

			// Only a special swap with both swap gems set chooses between bomb and line, and a
			// bomb on either side wins.
			if (match != null && match.source == Match.DestroySource.swapSpecial && match.swap1 != null && match.swap2 != null)
			{
				var gem1 = match.destroyedGems[0];
				var gem2 = match.destroyedGems[1];
				var isBomb1 = SpecialProperties.GetIsBomb(gem1);
				var isRocket1 = SpecialProperties.GetIsLineDestroyer(gem1);
				var isBomb2 = SpecialProperties.GetIsBomb(gem2);
				var isRocket2 = SpecialProperties.GetIsLineDestroyer(gem2);

				animateBombExplosion = isBomb1 || isBomb2;
				// For example bomb plus rocket gives only the bomb flag, while rocket plus rocket
				// gives the line flag.
				animateLineExplosion = !animateBombExplosion && (isRocket1 || isRocket2);
			}
			animateLineExplosion = animateLineExplosion | force_animateLineExplosion;
			// Casual is the fallback, so one flag is always true after this line and the delay
			// below is always scheduled.
			animateCasualExplision = !(animateBombExplosion || animateLineExplosion);

			if (animateBombExplosion || animateLineExplosion || animateCasualExplision)
			{
				var waitTween = Delayed.Call(explosionTime, FireExplosionAnimation);
				// Targeting this game object lets Clean cancel the pending explosion.
				waitTween.target = gameObject;
			}

			particlesTarget = gemView.anchor.transform;

			if (stage)
				pool = this.stage.pool;

			// With a stage the instance is popped from its pool under gemsTopPanel; without one it
			// is instantiated under the gem view's parent.
			if (stage)
				startingAnimation = pool.PopInstance(startingAnimationPrefab, stage.gemsTopPanel.gameObject, inParent: true, reset: false, count: false);
			else {
				startingAnimation = Instantiate(startingAnimationPrefab);
				startingAnimation.transform.parent = gemView.transform.parent;
			}
			startingAnimation.UpdateLayer();
			startingAnimation.transform.position = gemView.transform.position;

			startingAnimController = startingAnimation.GetComponent<RocketStartAnimationController>();
			startingAnimation.SetActive(true);
			startingAnimController.Play();
			cloudParticles = startingAnimController.cloudParticles;
			distanceFromPrevParticle = 0;
			// Infinity makes the first Update exceed maxTimeBwtweenNextParticle, so at least one
			// particle is emitted right away.
			timeFromPrevParticle = UnityEngine.Mathf.Infinity;
			// Starting from the current anchor position keeps the first frame's movement at zero.
			prevPosition = particlesTarget.localPosition;
			enabled = true;
		}

		void FireExplosionAnimation()
		{
			// Unity's overloaded equality is true for a destroyed component, and the delayed call
			// can arrive after destruction.
			if (this == null)
			{
				return;
			}
			
			// Only one branch runs, and nulling the delegate keeps a later call from playing the
			// explosion again.
			if (animateBombExplosion)
			{

				if (bombExplosionDelegate != null)
				{
					bombExplosionDelegate();
					bombExplosionDelegate = null;
				}

				CleanupAnimationFlags();
			}
			else if (animateLineExplosion)
			{
				if (lineExplosionDelegate != null)
				{
					lineExplosionDelegate();
					lineExplosionDelegate = null;
				}

				CleanupAnimationFlags();
			}
			else if (animateCasualExplision)
			{
				if (casualExplosionDelegate != null)
				{
					casualExplosionDelegate();
					casualExplosionDelegate = null;
				}
				if (flexWaveCasual)
					StageView.InstantiateWave(flexWaveCasual, particlesTarget.position);

				CleanupAnimationFlags();
			}
		}

		void CleanupAnimationFlags()
		{
			animateBombExplosion = false;
			animateLineExplosion = false;
			animateCasualExplision = false;
		}

		/// <summary>
		/// Returns the instance to the pool it came from, or destroys it when there is no pool.
		/// </summary>
		void CleanStartingAnimation()
		{
			if (startingAnimation)
			{
				if (pool)
					pool.PushInstance(startingAnimationPrefab, startingAnimation);
				else
					Destroy(startingAnimation);
			}
			pool = null;
			startingAnimation = null;
			startingAnimController = null;
		}

		void Update()
		{
			if ((particlesTarget != null) && (cloudParticles != null))
			{
				var targetPosition = particlesTarget.localPosition;
				// newDif points from the current position back toward the previous one.
				var newDif = prevPosition - targetPosition;

				timeFromPrevParticle += UnityEngine.Time.deltaTime;
				distanceFromPrevParticle += newDif.magnitude;

				// For example, with a spacing of 0.5 and 1.3 units accumulated, FloorToInt(2.6)
				// gives 2 particles.
				var particlesToSpawn = UnityEngine.Mathf.FloorToInt(distanceFromPrevParticle / distanceBetweenNextParticle);
				if ((particlesToSpawn > 0) || (timeFromPrevParticle > maxTimeBwtweenNextParticle))
				{
					timeFromPrevParticle = 0;
					distanceFromPrevParticle = 0;

					var curPointWorld = prevPosition;
					// Points start at prevPosition and advance by one spacing along newDif for
					// each particle.
					var step = newDif.AccurateNormalized() * distanceBetweenNextParticle;

					var p = new UnityEngine.ParticleSystem.EmitParams();
					p.velocity = UnityEngine.Vector3.zero;

					// When only the time limit fired, a single particle is emitted.
					if (particlesToSpawn <= 0)
						particlesToSpawn = 1;
					for (int i = 0; i < particlesToSpawn; i++)
					{
						// The point is converted from the anchor parent's local space to world
						// space, then made relative to the cloud system's position.
						var pointWorld = particlesTarget.parent.TransformPoint(curPointWorld);
						p.position = pointWorld - cloudParticles.transform.position;
						curPointWorld += step;
						cloudParticles.Emit(p, 1);
					}

				}

				prevPosition = targetPosition;
			}

			if (onAnimationCompleted != null)
			{
				// Checked every frame while enabled, so the callback fires on the first frame
				// after the explosion has been fired.
				if (IsAnimationCompleted())
				{
					onAnimationCompleted();
					onAnimationCompleted = null;
				}
			}
		}
	}
}
