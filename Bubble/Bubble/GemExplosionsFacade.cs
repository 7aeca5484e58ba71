/*
 * Holds the scene's shared explosion resources (pools, top panels and global effects) and exposes
 * itself through a static instance so gem explosions can reach them. The screen splash, background
 * tint and shadow tint are reference-counted, so overlapping explosions can each request and
 * release them. Each tint change aborts any running tween and starts a new one from the current
 * value. Shadow alpha is not applied here; it is broadcast as an event on every tween step.
 */
namespace Bubble
{
	using Extensions.SpecialGems;
	using Garravel;
	using UnityEngine;

	public class GemExplosionsFacade : MonoBehaviour
	{
		public const float tintInDuration = 0.05f;
		public const float tintOutDuration = 0.35f;
		public const float shadowsTint = 0.5f;

		/// <summary>
		/// Set in Awake and cleared in OnDestroy, so callers reaching it after the facade is
		/// destroyed get null.
		/// </summary>
		public static GemExplosionsFacade instance;

		[Header("Prefabs")]
		public SpecialGemConvertAnimation specialGemConvertPrefab;

		[Header("Spawned Objects")]
		public GameObject gemsContainer;
		public Transform gemsTopPanel;
		public Transform gemsTopPanel2;
		public Transform gemsTopPanel3;
		public Transform gemsTopPanel4;
		public Pool gems_0_pool;
		public Pool gems_1_pool;
		public Pool gems_2_pool;
		public Pool gems_3_pool;

		[Header("Global Effects")]
		public GameObject fullScreenSplash;
		public UIWidget background;
		public ParticleSystem cottonEatParticles;
		public SpecialGemConvertAnimation specialGemConvert;
		public GameObjectDictionary casualParticles;
		public DartAnimation dartAnimation;

		/// <summary>
		/// Each Show or Tint call adds one and each matching Hide or Untint removes one, and an
		/// effect reverts only at zero. For example, two explosions tint the background, the first
		/// untint leaves the counter at 1, and the tint stays.
		/// </summary>
		private int fullScreenSplashCounter;
		private int backgroundTintCounter;
		private Color originalBackgroundColor;
		private BaseAction backgroundTintAction;
		private ulong backgroundTintActionId;
		
		private int shadowsTintCounter;
		private BaseAction shadowsTintAction;
		private ulong shadowsTintActionId;
		/// <summary>
		/// Kept so a new tween starts from wherever an interrupted one stopped; 0.15 is the resting
		/// alpha and shadowsTint the darkened one.
		/// </summary>
		private float currentShadowAlpha;

		private void Awake()
		{
			instance = this;
		}

		private void Start()
		{
			if (background)
				originalBackgroundColor = background.color;
			currentShadowAlpha = 0.15f;
			// The conversion animation is created under the third top panel only when no instance
			// was assigned in the scene.
			if (specialGemConvertPrefab && !specialGemConvert)
				specialGemConvert = specialGemConvertPrefab.gameObject.InstantiateWithParent(gemsTopPanel3.gameObject).GetComponent<SpecialGemConvertAnimation>();
		}

		private void OnDestroy()
		{
			instance = null;
			// Running tweens are aborted so their callbacks do not run against a destroyed facade.
			this.CancelBackgroundCurrentAction();
			this.CancelShadowsCurrentAction();
		}

		public void ShowSplash()
		{
			fullScreenSplashCounter++;
			if (fullScreenSplashCounter > 0)
			{
				fullScreenSplash.SetActive(true);
				// Each call schedules its own hide after 0.04 seconds, so overlapping flashes keep
				// the splash on until the last hide brings the counter to zero.
				Garravel.Delayed.Call(0.04f, HideSplash);
			}
		}

		private void HideSplash()
		{
			if (this == null)
				return;

			fullScreenSplashCounter--;
			if (fullScreenSplashCounter <= 0)
				fullScreenSplash.SetActive(false);
		}

		public void TintBackground()
		{
			backgroundTintCounter++;
			if (backgroundTintCounter > 0)
			{
				// Any tween in progress, in either direction, is aborted first, so the new one
				// starts from the widget's current colour.
				this.CancelBackgroundCurrentAction();
				this.backgroundTintAction = Sequence.Give(
					TintTo.Give(new Color(0.5f, 0.5f, 0.5f, 1), tintInDuration),
					Call.Give(() =>
					{
						if (this != null)
						{
							this.backgroundTintAction = null;
						}
					})).Start(background.gameObject);
				this.backgroundTintActionId = this.backgroundTintAction.token;
			}
		}

		public void UntintBackground()
		{
			if (this == null)
				return;

			backgroundTintCounter--;
			if (backgroundTintCounter <= 0)
			{
				this.CancelBackgroundCurrentAction();
				this.backgroundTintAction = Sequence.Give(
					TintTo.Give(originalBackgroundColor, tintOutDuration),
					Call.Give(() =>
					{
						if (this != null)
						{
							this.backgroundTintAction = null;
						}
					})).Start(background.gameObject);
				this.backgroundTintActionId = this.backgroundTintAction.token;
			}
		}

		public void TintShadows()
		{
			shadowsTintCounter++;
			if (shadowsTintCounter > 0)
			{
				this.CancelShadowsCurrentAction();
				this.shadowsTintAction = Sequence.Give(
					UpdateValue.Give(currentShadowAlpha, shadowsTint, tintInDuration, value =>
					{
						currentShadowAlpha = value;
						Evt<float>.Dispatch("sgs", currentShadowAlpha);
					}),
					Call.Give(() =>
					{
						this.shadowsTintAction = null;
					})).Start(null);
				this.shadowsTintActionId = this.shadowsTintAction.token;
			}
		}

		public void UntintShadows()
		{
			if (this == null)
				return;

			shadowsTintCounter--;
			if (shadowsTintCounter <= 0)
			{
				this.CancelShadowsCurrentAction();

				this.shadowsTintAction = Sequence.Give(
					UpdateValue.Give(currentShadowAlpha, 0.15f, tintOutDuration, value =>
					{
						currentShadowAlpha = value;
						Evt<float>.Dispatch("sgs", currentShadowAlpha);
					}),
					Call.Give(() =>
					{
						this.shadowsTintAction = null;
					})).Start(null);
				this.shadowsTintActionId = this.shadowsTintAction.token;
			}
		}

		public void ShakeCamera()
		{
			Evt.Dispatch("shakeCamera");
		}

		public void ShowCottonEatParticles(Transform cottonTransform)
		{
			this.cottonEatParticles.transform.position = cottonTransform.position;
			this.cottonEatParticles.Play();
		}

		private void CancelBackgroundCurrentAction()
		{
			if (this.backgroundTintAction != null)
			{
				this.backgroundTintAction.Abort(this.backgroundTintActionId);
				this.backgroundTintAction = null;
			}
		}

		private void CancelShadowsCurrentAction()
		{
			if (this.shadowsTintAction != null)
			{
				this.shadowsTintAction.Abort(this.shadowsTintActionId);
				this.shadowsTintAction = null;
			}
		}
	}
}
