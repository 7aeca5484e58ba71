using UnityEngine;
using Garravel;
using System.Collections.Generic;

namespace Bubble.Animations {
	/// <summary>
	/// Changes star scale and rotation. By default the star will be a 
	/// "sinusoidal pulse" with scale running from 1 to 1.2f at a duration
	/// of 1 second. This script can also add offset to the star, and make
	/// the transformations last longer or shorter.
	/// </summary>
	public class StarPulse : MonoBehaviour {

		/// <summary>
		/// The duration of the scale.
		/// </summary>
		public float duration = 1f;
		/// <summary>
		/// The duration variance. The resulting duration will be between
		/// <c>duration - durationVariance</c> and <c>duration + durationVariance</c>.
		/// </summary>
		public float durationVariance;

		/// <summary>
		/// The minimum scale.
		/// </summary>
		public float minScale = 1f;
		/// <summary>
		/// Variation of the minimum scale. The resulting minScale will be
		/// between the <c>minScale - minScaleVariance</c> and <c>minScale + minScaleVariance</c>.
		/// </summary>
		public float minScaleVariance;

		/// <summary>
		/// The maximum scale.
		/// </summary>
		public float maxScale = 1f;
		/// <summary>
		/// Variation of the maximum scale.
		/// </summary>
		public float maxScaleVariance;

		/// <summary>
		/// The original zRotation.
		/// </summary>
		public float minRotation;
		/// <summary>
		/// The variation of the original zRotation.
		/// </summary>
		public float minRotationVariance;
		
		/// <summary>
		/// The final zRotation of the animation.
		/// </summary>
		public float maxRotation;
		/// <summary>
		/// The variation of the final zRotation.
		/// </summary>
		public float maxRotationVariance;

		/// <summary>
		/// The minimum offset.
		/// </summary>
		public Vector3 minOffset;
		/// <summary>
		/// The minimum offset variance.
		/// </summary>
		public Vector3 minOffsetVariance;
		/// <summary>
		/// The maximum offset.
		/// </summary>
		public Vector3 maxOffset;
		/// <summary>
		/// The maximum offset variance.
		/// </summary>
		public Vector3 maxOffsetVariance;
		
		// action
		private BaseAction action;
		private ulong actionToken;

		// optimization
		private GameObject myGameObject;
		private Transform myTransform;
		
		#region Mono
		private void Awake() {
			myGameObject = gameObject;
			myTransform = transform;
		}

		/// <summary>
		/// Any previous pulse is aborted first because scale, rotation and position are reapplied
		/// relative to the current transform each time the object is enabled.
		/// </summary>
		private void OnEnable() {
			AbortOldAction();

			// calculate pulse
			float fullDuration = UnityEngine.Random.Range(duration - durationVariance, duration + durationVariance);
			// Half the sampled duration per direction, so one up-and-down pulse lasts the full
			// duration, e.g. 1s gives two 0.5s eases.
			float singlePulseDuration = fullDuration / 2f;
			var pulseActions = new List<FiniteTimeAction>(3);

			// scale
			{
				float scaleChange = this.maxScale - this.minScale;
				// A channel is skipped when its max and min are effectively equal, so an unset
				// channel never overrides the transform.
				if (Mathf.Abs(scaleChange) > 1.435e-42f) {
					float resultingMinScale = this.minScale + Random.Range(-minScaleVariance, minScaleVariance);
					float resultingMaxScale = this.maxScale + Random.Range(-maxScaleVariance, maxScaleVariance);
					// Scales multiply the current local scale, so re-enabling without resetting
					// compounds the scale each time.
					Vector3 v = myTransform.localScale;
					Vector3 minScale = v * resultingMinScale;
					Vector3 maxScale = v * resultingMaxScale;
					myTransform.localScale = minScale;
					ActionInterval scaleMaxAction = ScaleTo.Give(maxScale, singlePulseDuration, false);
					ActionInterval scaleMinAction = ScaleTo.Give(minScale, singlePulseDuration, false);
					pulseActions.Add(Sequence.Give(
						EaseSineInOut.Give(scaleMaxAction),
						EaseSineInOut.Give(scaleMinAction)
					));
				}
			}

			// rotation
			{
				float rotationChange = maxRotation - minRotation;
				if (Mathf.Abs(rotationChange) > 1.435e-42f) {
					Quaternion minRotation = Quaternion.Euler(new Vector3(0f, 0f,
						this.minRotation + Random.Range(-minRotationVariance, minRotationVariance)));
					Quaternion maxRotation = Quaternion.Euler(new Vector3(0f, 0f,
						this.maxRotation + Random.Range(-maxRotationVariance, maxRotationVariance)));
					myTransform.localRotation = minRotation;
					ActionInterval rotationMaxAction = RotateQuaternionSpherically.Give(maxRotation, singlePulseDuration, true);
					ActionInterval rotationMinAction = RotateQuaternionSpherically.Give(minRotation, singlePulseDuration, true);
					pulseActions.Add(Sequence.Give(
						EaseSineInOut.Give(rotationMaxAction),
						EaseSineInOut.Give(rotationMinAction)
					));
				}
			}

			// offset
			{
				Vector3 distanceToMove = maxOffset - minOffset;
				if (distanceToMove.sqrMagnitude > 1.435e-42f) {
					// Offsets are added to the current local position, so the drift is relative to
					// wherever the object sits when enabled.
					Vector3 v = myTransform.localPosition;
					Vector3 minOffset = v + this.minOffset + new Vector3(
						Random.Range(-minOffsetVariance.x, minOffsetVariance.x),
						Random.Range(-minOffsetVariance.y, minOffsetVariance.y),
						Random.Range(-minOffsetVariance.z, minOffsetVariance.z)
					);
					Vector3 maxOffset = v + this.maxOffset + new Vector3(
						Random.Range(-maxOffsetVariance.x, maxOffsetVariance.x),
						Random.Range(-maxOffsetVariance.y, maxOffsetVariance.y),
						Random.Range(-maxOffsetVariance.z, maxOffsetVariance.z)
					);
					myTransform.localPosition = minOffset;
					ActionInterval moveToMaxOffset = MoveLocalTo.Give(maxOffset, singlePulseDuration, false);
					ActionInterval moveToMinOffset = MoveLocalTo.Give(minOffset, singlePulseDuration, false);
					pulseActions.Add(Sequence.Give(
						EaseSineInOut.Give(moveToMaxOffset),
						EaseSineInOut.Give(moveToMinOffset)
					));
				}
			}

			// create pulse
			if (pulseActions.Count > 0) {
				// Channels run side by side and the whole group repeats; channel loops share the
				// same half duration, so they stay in step.
				action = RepeatForever.Give(Simultaneity.Give(pulseActions));
				actionToken = action.token;
				action.Start(myGameObject);
			}
		}

		private void OnDisable() {
			AbortOldAction();
		}

		private void OnDestroy() {
			AbortOldAction();
		}
		#endregion
		
		#region Helper methods
		/// <summary>
		/// Nulling the field makes repeated calls from disable and destroy harmless.
		/// </summary>
		private void AbortOldAction() {
			if (action != null) {
				action.Abort(actionToken);
				action = null;
			}
		}
		#endregion
	}
}
