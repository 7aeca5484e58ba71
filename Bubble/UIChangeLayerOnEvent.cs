/*
 * Moves a target transform between a normal and an upper parent layer in response to two named
 * events, either instantly or with an animation. OnEnable registers handlers for the event names
 * and remembers them, so OnDisable unregisters the same names even if the public fields change. A
 * counter makes upper requests nest: the target rises on the first request and returns only when
 * every request has been matched by a normal one. Reparent applies the KeepPosition mode, using
 * eased Garravel actions held in one ActionHolder and cancelling any running animation first.
 */
using UnityEngine;


public sealed class UIChangeLayerOnEvent : MonoBehaviour {
	public enum KeepPosition {
		PreserveWorld,
		PreserveLocal,
		UseWorldTarget,
		UseLocalTarget,
	}

	public enum Ease {
		None,
		In,
		Out,
		InOut
	}

	public Transform target;
	public Transform normalLayer;
	public Transform upperLayer;
	public string eventMoveNormal;
	public string eventMoveUpper;
	public KeepPosition keepPosition;
	public Vector3 targetPositionInNormalLayer;
	public Vector3 targetPositionInUpperLayer;
	public float animationDuration;
	public Ease ease = Ease.InOut;
	Garravel.ActionHolder action;
	string registeredEventMoveNormal;
	string registeredEventMoveUpper;

	/// <summary>
	/// Nesting count of upper requests. For example, two upper events followed by one normal event
	/// leave 1, so the target stays up until the second normal event brings the count to 0.
	/// </summary>
	int upperRequestsCount;

	void Awake() {
		if ( target == null ) {
			target = transform;
		}
	}

	void OnEnable() {
		var nm = eventMoveNormal;
		var um = eventMoveUpper;
		// The names are stored so that unregistration uses exactly what was registered.
		registeredEventMoveNormal = nm;
		registeredEventMoveUpper = um;
		EvtBase<EvtDelegate>.Register(nm, OnMoveNormal);
		EvtBase<EvtDelegate>.Register(um, OnMoveUpper);
	}

	void OnDisable() {
		EvtBase<EvtDelegate>.Unregister(registeredEventMoveNormal, OnMoveNormal);
		EvtBase<EvtDelegate>.Unregister(registeredEventMoveUpper, OnMoveUpper);
	}

	void OnDestroy() {
		action.CancelAction();
	}

	void OnMoveNormal() {
		if ( --upperRequestsCount == 0 ) {
			Reparent(target, normalLayer, targetPositionInNormalLayer);
		}
	}

	void OnMoveUpper() {
		if ( upperRequestsCount++ == 0 ) {
			Reparent(target, upperLayer, targetPositionInUpperLayer);
		}
	}

	/// <summary>
	/// With a positive duration, PreserveWorld reparents at once and does not animate.
	/// PreserveLocal reparents keeping the world pose, then tweens local position, rotation and
	/// scale to the local values the target had under its old parent. The target modes reparent
	/// keeping the world pose, then tween to targetPosition in world or local space.
	/// </summary>
	void Reparent(Transform target, Transform targetLayer, Vector3 targetPosition) {
		var duration = animationDuration;
		var ease = this.ease;
		var keepPosition = this.keepPosition;

		// Stops any move still running so two animations never drive the target at once.
		action.CancelAction();

		if ( duration > 0 ) {

			if ( keepPosition == KeepPosition.PreserveWorld ) {
				SetParent(target, targetLayer, true);
				return;
			}

			Garravel.BaseAction action = null;

			if ( keepPosition == KeepPosition.PreserveLocal ) {
				var localPosition = target.localPosition;
				var localRotation = target.localRotation;
				var localScale = target.localScale;

				// Reparenting keeps the world pose, so the tween below starts from where the
				// target was on screen.
				SetParent(target, targetLayer, true);

				var movement = EncapsulateWithEase( Garravel.MoveLocalTo.Give(localPosition, duration), ease );
				var rotation = EncapsulateWithEase( Garravel.RotateQuaternionSpherically.Give(localRotation, duration), ease );
				var scale = EncapsulateWithEase( Garravel.ScaleTo.Give(localScale, duration), ease );

				action = Garravel.Simultaneity.Give(movement, rotation, scale);
			} else {
				SetParent(target, targetLayer, true);

				if ( keepPosition == KeepPosition.UseWorldTarget ) {
					action = EncapsulateWithEase( Garravel.MoveTo.Give(targetPosition, duration), ease );
				} else {
					action = EncapsulateWithEase( Garravel.MoveLocalTo.Give(targetPosition, duration), ease );
				}
			}

			// The local variable named action shadows the field, so the holder is reached through
			// this.
			this.action.StartAction(action, target.gameObject);
		} else {
			// With a zero or negative duration the move is instant; only PreserveLocal passes
			// false, which keeps local rather than world values.
			switch ( keepPosition ) {
				case KeepPosition.PreserveWorld: {
					SetParent(target, targetLayer, true);
				}	break;
				case KeepPosition.PreserveLocal: {
					SetParent(target, targetLayer, false);
				}	break;
				case KeepPosition.UseWorldTarget: {
					SetParent(target, targetLayer, true);
					target.position = targetPosition;
				}	break;
				case KeepPosition.UseLocalTarget: {
					SetParent(target, targetLayer, true);
					target.localPosition = targetPosition;
				}	break;
			}
		}
	}

	/// <summary>
	/// After reparenting, the object's layer is updated and NGUI is told its parent changed.
	/// </summary>
	static void SetParent(Transform target, Transform newParent, bool keepWorldPosition) {
		var go = target.gameObject;
		target.SetParent(newParent, keepWorldPosition);
		UITools.UpdateLayer(go);
		NGUITools.MarkParentAsChanged(go);
	}

	/// <summary>
	/// Wraps the interval in a sine ease of the chosen kind; Ease.None returns it unchanged.
	/// </summary>
	static Garravel.ActionInterval EncapsulateWithEase(Garravel.ActionInterval inner, Ease ease) {
		switch ( ease ) {
			case Ease.In: {
				return Garravel.EaseSinIn.Give(inner);
			}
			case Ease.Out: {
				return Garravel.EaseSinOut.Give(inner);
			}
			case Ease.InOut: {
				return Garravel.EaseSineInOut.Give(inner);
			}
			default: return inner;
		}
	}
}
