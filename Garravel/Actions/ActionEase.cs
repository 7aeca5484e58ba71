/*
 * Base for pooled easing wrappers. Each wrapper holds one ActionInterval and takes its duration
 * from it. It passes enter, exit and cleanup on to that action, while each subclass reshapes the
 * time rate before handing it to the inner action. GetEase picks the subclass for an EaseEnum and
 * calls that class's static Give. Clean calls GiveBack on the wrapped action and then drops the
 * reference.
 */
using UnityEngine;

namespace Garravel
{
	public enum EaseEnum
	{
		Linear,
		BackInOut,
		BackOut,
		BounceIn,
		ElasticIn,
		ElasticOut,
		ElasticInOut,
		ExponentialIn,
		ExponentialOut,
		Sine01Concave,
		Sine01Convex,
		Sine10Concave,
		Sine10Convex,
		SineInOut,
		SineInOutSqrt,
		SineIn,
		SineOut
	}
	/*
	Usage:

	ActionInterval actionMoveEased = ActionEase.GetEase(action, EaseEnum.ExponentialOut);
	actionMoveEased.GiveBack();

	Easings are pooled, do not destroy them.
	Easings wrap around an inner action and give it back when cleaned.

	- Don't forget to give back the Action!
	*/
	public abstract class ActionEase : ActionInterval
	{
		/// <summary>
		/// A null action gives a zero duration here instead of a dereference. The Init overload
		/// below reads action.duration unguarded, so pooled reuse needs a non-null action.
		/// </summary>
		protected ActionEase(ActionInterval action) : base(action != null ? action.duration : 0)
		{
			innerAction = action;
		}

		public ActionInterval innerAction { get; private set; }

		public static ActionInterval GetEase(ActionInterval action, EaseEnum type)
		{
			switch(type)
			{
			// Linear adds no wrapper and returns the same action. Giving back the result then
			// gives back that action directly.
			case EaseEnum.Linear:
				return action;
			case EaseEnum.BackInOut:
				return EaseBackInOut.Give(action);
			case EaseEnum.BackOut:
				return EaseBackOut.Give(action);
			case EaseEnum.BounceIn:
				return EaseBounceIn.Give(action);
			case EaseEnum.ElasticIn:
				return EaseElasticIn.Give(action);
			case EaseEnum.ElasticInOut:
				return EaseElasticInOut.Give(action);
			case EaseEnum.ElasticOut:
				return EaseElasticOut.Give(action);
			case EaseEnum.ExponentialIn:
				return EaseExponentialIn.Give(action);
			case EaseEnum.ExponentialOut:
				return EaseExponentialOut.Give(action);
			case EaseEnum.Sine01Concave:
				return EaseSine01Concave.Give(action);
			case EaseEnum.Sine01Convex:
				return EaseSine01Convex.Give(action);
			case EaseEnum.Sine10Concave:
				return EaseSine10Concave.Give(action);
			case EaseEnum.Sine10Convex:
				return EaseSine10Convex.Give(action);
			case EaseEnum.SineIn:
				return EaseSinIn.Give(action);
			case EaseEnum.SineInOut:
				return EaseSineInOut.Give(action);
			case EaseEnum.SineInOutSqrt:
				return EaseSineInOutSqrt.Give(action);
			case EaseEnum.SineOut:
				return EaseSinOut.Give(action);
			// Any value without a case, such as an integer cast to EaseEnum, falls back to the
			// exponential-out wrapper.
			default:
				return EaseExponentialOut.Give(action);
			}
		}

		public override void Clean()
		{
			base.Clean();
			if(innerAction != null) innerAction.GiveBack();
			innerAction = null;
		}

		/// <summary>
		/// Used when a pooled wrapper is reused. It resets the base duration from the new action
		/// before storing it, so both stay in step.
		/// </summary>
		protected virtual void Init(ActionInterval action)
		{
			base.Init(action.duration);

			innerAction = action;
		}

		/// <summary>
		/// Runs the base enter first and then the inner action's enter, so both act on the same
		/// target.
		/// </summary>
		public override void OnEnter(GameObject newTarget)
		{
			base.OnEnter(newTarget);

			if(innerAction == null)
			{		
				Debug.LogError(GetType().Name);
			}

			innerAction.OnEnter(newTarget);
		}

		public override void OnExit()
		{
			base.OnExit();

			innerAction.OnExit();
		}
	}
}
