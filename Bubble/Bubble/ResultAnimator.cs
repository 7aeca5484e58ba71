/*
 * Registers with the sibling StageView as the animator for actions of type T. When animating, it
 * removes a run of actions from the front of the shared list and passes that run to Play.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Bubble.Result;

namespace Bubble {
	[RequireComponent (typeof (StageView))]
	public abstract class ResultAnimator<T> : MonoBehaviour, IAnimator where T:ResultAction {
		protected StageView stage;

		protected abstract HashSet<Type> usedResultTypes {
			get;
		}

		protected virtual void Awake() {
			stage = GetComponent< StageView >();
			stage.RegisterAnimator( this, typeof(T) );
		}

		protected abstract void Play(List<ResultAction> actions, EvtDelegate<int> onFinish);

		public void Animate (List<ResultAction> actions, EvtDelegate<int> onFinish) {
			List<ResultAction > actionsToDo = new List<ResultAction>();

			// Found idx (after Initial action)
			List<int> removedIdx = new List<int>();
			int i = 0;
			// Every index up to and including the first T is marked for removal, so actions before
			// it are dropped without being played.
			foreach(ResultAction action in actions) {
				removedIdx.Add(i);
				
				if (action is T) {
					actionsToDo.Add (action);
					break;
				} else {
					i+=1;
				}
			}

			// Find other actions
			HashSet<Type> actionTypeCache = usedResultTypes;
			// Starts just after the first T and takes actions until the first one not matched. For
			// example, [A, T, U, B] with U in usedResultTypes gives [T, U] and leaves [B].
			for(i = removedIdx.Count; i < actions.Count; i ++){
				ResultAction action = actions[i];
				
				if (action is T || (actionTypeCache != null && actionTypeCache.Contains(action.GetType()))) {
					actionsToDo.Add (action);
					removedIdx.Add (i);
				} else {
					break;
				}
			}

			// Removing from the highest index down keeps the lower stored indices valid.
			for (i = removedIdx.Count - 1; i >= 0; i --) {
				actions.RemoveAt(removedIdx[i]);
			}

			if (actionsToDo.Count > 0) {
				Play (actionsToDo, onFinish);
			} else {
				onFinish ( 0 );
			}
		}
	}
}
