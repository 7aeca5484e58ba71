/*
 * Shows the remaining move count from a MovesCounter on a label, polling it every frame and
 * animating each change. A change cancels any running animation, stores the new count and starts a
 * scale-and-colour pulse whose midpoint writes the text. A change that arrives mid-pulse is either
 * written at once or replayed when the pulse ends. After the StartGameplayAfterTutorial event,
 * pending extra moves are applied once, with a conversion effect on the label.
 */
using UnityEngine;

using CodeStage.AntiCheat.ObscuredTypes;

using Garravel;

namespace Bubble.Extensions {
	public class UIMovesCounter : MonoBehaviour {
		private const int MOVES_TO_WARN_BEGIN = 6;

		private static readonly Color COLOR_NEUTRAL = Colors.white;
		private static readonly Color COLOR_WARN = Colors.orange;

		public UILabel label;
		public SpecialGemConvertAnimation convertAnimation;

		private GameObject labelGO;
		private Vector3 orgScale;
		private MovesCounter movesCounter;
		private ActionInterval action = null;
		private ulong actionToken;
		/// <summary>
		/// Last count read from the counter, clamped to zero or more; the label shows it only once
		/// UpdateLabel runs.
		/// </summary>
		private ObscuredInt prevRemainingMoves;
		/// <summary>
		/// True while prevRemainingMoves holds a value the label has not shown yet; UpdateLabel
		/// clears it and OnActionComplete uses it to replay the pulse.
		/// </summary>
		private bool prevRemainingMovesChanged;
		private bool considerAdditionalMovesUnlocked = false;

		/// <summary>
		/// Must be called before Start for the initial count to be shown; without a counter Update
		/// does nothing.
		/// </summary>
		public void SetComponent(MovesCounter movesCounter) {
			this.movesCounter = movesCounter;
		}

		protected void Start() {
			if (movesCounter != null) {
				prevRemainingMoves = Mathf.Max(0, (int)movesCounter.remainingMoves);
				UpdateLabel();
			}
			EvtBase<EvtDelegate>.Register("StartGameplayAfterTutorial", OnStartGameplayAfterTutorial);
		}

		protected void Update() {
			if (movesCounter != null) {
				int remainingMoves = Mathf.Max(0, (int)movesCounter.remainingMoves);
				if (remainingMoves != (int)prevRemainingMoves) {
					CancelAction();
					// An earlier change still waiting for its pulse midpoint is written now, so
					// the label shows it before moving on to the new value.
					if (prevRemainingMovesChanged) {
						UpdateLabel();
					}
					prevRemainingMoves = remainingMoves;
					prevRemainingMovesChanged = true;
					StartAction();
				} else if (!movesCounter.additionalMaxMovesConsidered && (int)movesCounter.additionalMaxMoves > 0 && considerAdditionalMovesUnlocked) {
					movesCounter.ConsiderAdditionalMaxMoves();
					convertAnimation.Play(label.transform);
					Update();
				}
			}
		}

		protected void OnDestroy() {
			EvtBase<EvtDelegate>.Unregister("StartGameplayAfterTutorial", OnStartGameplayAfterTutorial);
			CancelAction();
		}

		private void OnStartGameplayAfterTutorial() {
			considerAdditionalMovesUnlocked = true;
		}

		private void StartAction() {
			// Only one pulse runs at a time; later changes are picked up through OnActionComplete.
			if (action != null || label == null) return;
			
			if (labelGO == null) {
				labelGO = label.gameObject;
				// The scale is captured once, before any pulse has altered it, so every pulse
				// starts from the original size.
				orgScale = label.transform.localScale;
			}

			float t;
			// Warning strength t is 0 above six moves and grows linearly to 1 at zero. At 3 moves
			// t is 0.5, giving a main scale of 1.15, an intro overshoot of 1.725 and a colour
			// halfway from white to orange.
			if ((int)prevRemainingMoves > MOVES_TO_WARN_BEGIN) {
				t = 0.0f;
			} else {
				t = (1.0f / MOVES_TO_WARN_BEGIN) * (MOVES_TO_WARN_BEGIN - (int)prevRemainingMoves);
			}

			Color startColor = COLOR_NEUTRAL;

			float mainScaleMul = 1.0f + t * 0.3f;
			float introScaleMul = mainScaleMul * 1.5f;
			Vector3 endScale = orgScale * mainScaleMul;

			Color endColor = Color.Lerp(startColor, COLOR_WARN, t);

			EaseSinIn scaleIntro = EaseSinIn.Give(ScaleTo.Give(orgScale * introScaleMul, 0.20f, false, true, true, true));
			EaseElasticOut scaleMain = EaseElasticOut.Give(ScaleTo.Give(endScale, 0.60f, false, true, true, true));
			Call changeLabel = Call.Give(UpdateLabel);
			Call cleanup = Call.Give(OnActionComplete);

			// The text changes between the 0.2 s grow and the 0.6 s elastic settle, while the
			// colour tween spans the whole sequence.
			Sequence scale = Sequence.Give(scaleIntro, changeLabel, scaleMain, cleanup);
			Color32ToColor32 colorize = Color32ToColor32.Give(endColor, scale.duration);
			action = Sequence.Give(Simultaneity.Give(scale, colorize));
			action.onAbort = () => OnActionComplete();

			actionToken = action.token;
			action.Start(labelGO);
		}

		private void CancelAction() {
			if (action != null) {
				action.Abort(actionToken);
				action = null;
			}
		}

		private void UpdateLabel() {
			prevRemainingMovesChanged = false;
			if (label != null) {
				label.text = prevRemainingMoves.ToString();
			}
		}

		/// <summary>
		/// Runs on both completion and abort; if another count arrived after the label was written,
		/// a new pulse shows it.
		/// </summary>
		private void OnActionComplete() {
			action = null;

			if (prevRemainingMovesChanged) {
				StartAction();
			}
		}
	}
}
