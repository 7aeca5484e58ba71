/*
 * Drives looping there-and-back tweens of a GameObject's local position, rotation, scale and UI
 * alpha, with each setting drawn at random inside a configured range. When the component is
 * enabled, StartAction samples a delay, a duration, a pause and the two endpoints for each active
 * channel. It then builds a sequence that goes to the end value and back, repeats that sequence
 * forever, and starts it through MyStartAction. Every running action is kept in actionToToken with
 * its token, so OnDisable and OnDestroy can abort all of them through CancelAction.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;

namespace Bubble.Animations {
	public class RandomAnimator : MonoBehaviour {

		public AnimationSet position;
		public AnimationSet rotation;
		public AnimationSet scale;
		public AnimationSingle alpha;

		private GameObject myGameObject;
		private Transform myTransform;
		private UIRect myRect;

		/// <summary>
		/// Maps each running action to the token read when it was started, because Abort needs that
		/// token. An entry is removed when its action aborts, or when a delay wrapper hands off to
		/// the real action.
		/// </summary>
		private Dictionary<BaseAction, ulong> actionToToken = new Dictionary<BaseAction, ulong>();

		#region Runtime settings
		public class ValueWithVariation<T> {
			public T value;
			public T variation;
		}

		[System.Serializable]
		public class ValueWithVariationFloat : ValueWithVariation<float> {}

		[System.Serializable]
		public class ValueWithVariationVector3 : ValueWithVariation<Vector3> {}

		[System.Serializable]
		public class AnimationSet {
			public bool isActive;

			// (value - variation) <= result <= (value + variation)
			public ValueWithVariationFloat startDelay;
			public ValueWithVariationFloat duration;
			public ValueWithVariationFloat pause;
			public ValueWithVariationVector3 from;
			public ValueWithVariationVector3 to;
		}

		[System.Serializable]
		public class AnimationSingle {
			public bool isActive;

			// (value - variation) <= result <= (value + variation)
			public ValueWithVariationFloat initialProgress;
			public ValueWithVariationFloat startDelay;
			public ValueWithVariationFloat duration;
			public ValueWithVariationFloat pause;
			public ValueWithVariationFloat from;
			public ValueWithVariationFloat to;
		}
		#endregion

		#region MonoBehavior
		protected void OnEnable() {
			StartAction();	
		}

		protected void OnDisable() {
			CancelAction();
		}
		protected void OnDestroy() {
			CancelAction();
		}
		#endregion

		#region Lifecycle
		private void CacheReferences() {
			myGameObject = gameObject;
			myTransform = transform;
		}

		private void StartAction() {
			CacheReferences();

			// position
			if (position.isActive) {
				float startDelay = GetRandomValue(position.startDelay);
				// The sampled duration is split across the two legs of the loop. For example, a
				// duration of 2 gives two 1-second legs, so one full cycle takes 2 seconds plus
				// the pause.
				float duration = GetRandomValue(position.duration) / 2f;
				float pause = GetRandomValue (position.pause);
				Vector3 startPos = GetRandomValue(position.from);
				Vector3 endPos = GetRandomValue(position.to);
				// The start value is applied even when no loop is built, so a zero or negative
				// duration still snaps the transform to it.
				myTransform.localPosition = startPos;
				if (duration > 1.435e-42f) {
					var loopAction = Sequence.Give(
						MoveLocalTo.Give(endPos, duration, false),
						MoveLocalTo.Give(startPos, duration, false)
					);
					if (pause > 0f) {
						loopAction.AddAction(Wait.Give(pause));
					}
					var action = RepeatForever.Give(loopAction);
					// start action
					MyStartAction(action, startDelay, 0f);
				}
			}

			// rotation
			if (rotation.isActive) {
				float startDelay = GetRandomValue(rotation.startDelay);
				float duration = GetRandomValue(rotation.duration) / 2f;
				float pause = GetRandomValue (rotation.pause);
				Quaternion startRot = Quaternion.Euler(GetRandomValue(rotation.from));
				Quaternion endRot = Quaternion.Euler(GetRandomValue(rotation.to));
				myTransform.localRotation = startRot;
				if (duration > 1.435e-42f) {
					var loopAction = Sequence.Give(
						RotateQuaternionSpherically.Give(endRot, duration, true),
						RotateQuaternionSpherically.Give(startRot, duration, true)
					);
					if (pause > 0f) {
						loopAction.AddAction(Wait.Give(pause));
					}
					var action = RepeatForever.Give(loopAction);
					// start action
					MyStartAction(action, startDelay, 0f);
				}
			}

			// scale
			if (scale.isActive) {
				float startDelay = GetRandomValue(scale.startDelay);
				float duration = GetRandomValue(scale.duration) / 2f;
				float pause = GetRandomValue (scale.pause);
				Vector3 startScale = GetRandomValue(scale.from);
				Vector3 endScale = GetRandomValue(scale.to);
				myTransform.localScale = startScale;
				if (duration > 1.435e-42f) {
					var loopAction = Sequence.Give(
						ScaleTo.Give(endScale, duration, false),
						ScaleTo.Give(startScale, duration, false)
					);
					if (pause > 0f) {
						loopAction.AddAction(Wait.Give(pause));
					}
					var action = RepeatForever.Give(loopAction);
					// start action
					MyStartAction(action, startDelay, 0f);
				}
			}

			// alpha
			if (alpha.isActive) {
				// initialProgress is clamped to 0..1 because it is used as a fraction of the
				// delay-plus-loop span.
				float initialProgress = Mathf.Clamp01(GetRandomValue(alpha.initialProgress));
				float startDelay = GetRandomValue(alpha.startDelay);
				float duration = GetRandomValue(alpha.duration) / 2f;
				float pause = GetRandomValue (alpha.pause);
				float startAlpha = GetRandomValue(alpha.from);
				float endAlpha = GetRandomValue(alpha.to);
				if (duration > 1.435e-42f) {
					// by default, the alpha is defined by the first action
					myRect = myGameObject.GetComponent<UIRect>();
					if (myRect == null) {
						myRect = gameObject.GetComponentInChildren<UIRect>();
					}
					if (myRect != null) {
						myRect.alpha = startAlpha;
					}

					var loopAction = Sequence.Give(
						UpdateValue.Give(startAlpha, endAlpha, duration, UpdateAlpha, false),
						UpdateValue.Give(endAlpha, startAlpha, duration, UpdateAlpha, false)
					);
					if (pause > 0f) {
						loopAction.AddAction(Wait.Give(pause));
					}

					// The initial step skips ahead by that fraction. With startDelay 1,
					// loopAction.duration 2 and initialProgress 0.5, the action is stepped forward
					// by 1.5.
					var action = RepeatForever.Give(loopAction);

					// start action
					MyStartAction(action, startDelay, (startDelay + loopAction.duration) * initialProgress);
				}
			}
		}

		private void CancelAction() {
			if (actionToToken.Count > 0) {
				// A fresh dictionary is swapped in before aborting. The onAbort handlers call
				// Remove, and they must not change the dictionary that is being enumerated.
				var oldDictionary = actionToToken;
				actionToToken = new Dictionary<BaseAction, ulong>();
				foreach (var actionToTokenPair in oldDictionary) {
					var action = actionToTokenPair.Key;
					var token = actionToTokenPair.Value;
					if (action != null) {
						action.Abort(token);
					}
				}
			}
		}

		/// <summary>
		/// With a positive delay, a Wait-then-Call sequence is started in place of the action. The
		/// Call removes the wrapper from tracking and then starts the real action. Step is applied
		/// to the action right away, whether or not it has started yet.
		/// </summary>
		private void MyStartAction(BaseAction action, float startDelay, float initialStep) {
			// watch for action abortion
			action.onAbort += () => {
				actionToToken.Remove(action);
			};

			if (startDelay > 0f) {
				var delayedAction = Sequence.Give(Wait.Give(startDelay));
				delayedAction.AddAction(Call.Give(() => {
					actionToToken.Remove(delayedAction);
					MyStartAction(action);
				}));
				delayedAction.onAbort += () => {
					actionToToken.Remove(delayedAction);
				};

				MyStartAction(delayedAction);
			} else MyStartAction(action);

			if (initialStep > 0f) {
				action.Step(initialStep);
			}
		}

		private void MyStartAction(BaseAction action) {
			// The token is read and stored before Start, and it is later handed to Abort in
			// CancelAction. Assigning by index overwrites any earlier entry for the same action.
			ulong token = action.token;
			actionToToken[action] = token;

			action.Start(myGameObject);
		}
		
		private void UpdateAlpha(float value) {
			if (myRect != null) {
				myRect.alpha = value;
			}
		}
		#endregion

		#region Helper functions
		/// <summary>
		/// The absolute value of the variation keeps the range ordered. For example, value 2 with
		/// variation -0.5 samples from Random.Range(1.5, 2.5).
		/// </summary>
		private static float GetRandomValue(ValueWithVariation<float> value) {
			float startValue = value.value;
			float variation = Mathf.Abs(value.variation);
			float minValue = startValue - variation;
			float maxValue = startValue + variation;
			return Random.Range(minValue, maxValue);
		}

		/// <summary>
		/// Each axis is sampled on its own, so x, y and z vary independently within their own
		/// ranges.
		/// </summary>
		private static Vector3 GetRandomValue(ValueWithVariation<Vector3> value) {
			Vector3 startValue = value.value;
			Vector3 variation = MathUtils.Abs(value.variation);
			Vector3 minValue = startValue - variation;
			Vector3 maxValue = startValue + variation;
			return new Vector3(Random.Range(minValue.x, maxValue.x),
				Random.Range(minValue.y, maxValue.y),
				Random.Range(minValue.z, maxValue.z));
		}
		#endregion
	}
}
