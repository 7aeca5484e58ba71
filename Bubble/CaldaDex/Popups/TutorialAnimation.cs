/*
 * Base class for self-playing tutorial board animations. Subclasses implement Play, start chains
 * of timed actions on tile objects through the shared helpers, and report each finished loop
 * through NotifyLoopEnd. HelperRefill and HelperMoveGems register their actions with StoreActions,
 * together with their tokens, and any tracked action still running is aborted when the component
 * is disabled or destroyed. The static helpers start their own actions and return them without
 * tracking them. The position, alpha and Reuse helpers let a subclass reset its tile objects
 * between loops.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;

namespace CaldaDex.Popups
{
    public abstract class TutorialAnimation : MonoBehaviour
    {
        /// <summary>
        /// Grid pitch in local units. Each of the four offsets below is one tile step, so moving by
        /// UPPER_TILE_OFFSET shifts a tile up by 34.
        /// </summary>
        protected const float TILE_SIZE = 34;
        protected const float SINGLE_TILE_MOVE_DURATION = 0.2f;
        protected const float DELAY_BETWEEN_EXPLOSIONS = 0.05f;
        protected const float SWAP_DURATION = 0.2f;

        protected static readonly Vector3 UPPER_TILE_OFFSET = Vector3.up * TILE_SIZE;
        protected static readonly Vector3 LOWER_TILE_OFFSET = Vector3.down * TILE_SIZE;
        protected static readonly Vector3 LEFT_TILE_OFFSET = Vector3.left * TILE_SIZE;
        protected static readonly Vector3 RIGHT_TILE_OFFSET = Vector3.right * TILE_SIZE;

        /// <summary>
        /// NotifyLoopEnd forwards to onLoopEnd only while this is true, so a chain of prefabs
        /// reports only from the one marked last.
        /// </summary>
        public bool isLastTutorialPrefab = true;
        /// <summary>
        /// NotifyLoopEnd invokes this callback, so it fires only if the subclass stores the
        /// callback it gets in Play here; TutorialPopup passes its OnLoopEnd.
        /// </summary>
        protected System.Action onLoopEnd;
        /// <summary>
        /// Parallel lists: tutorialActionTokens[i] is the token read from tutorialActions[i] when
        /// it was stored, and the two lists are added to and removed from at the same index.
        /// </summary>
        List<BaseAction> tutorialActions = new List<BaseAction>();
        List<ulong> tutorialActionTokens = new List<ulong>();

        /// <summary>
        /// Drops finished or null entries first, then appends the new actions. Still-running
        /// actions from earlier calls stay tracked, so several batches can be aborted together. A
        /// null action is kept with token 0.
        /// </summary>
        protected void StoreActions(params BaseAction[] _actions)
        {
            CleanActions();
            tutorialActions.AddRange(_actions);
            for (int i = 0; i < _actions.Length; i++)
            {
                BaseAction action = _actions[i];
                // The token is read at store time and handed back to Abort later.
                tutorialActionTokens.Add(action != null ? action.token : 0);
            }
        }

        protected void NotifyLoopEnd()
        {
            // Unity's overloaded equality makes this true once the component is destroyed, so a
            // late callback from a running action does nothing.
            if (this == null)
                return;

            if (isLastTutorialPrefab)
                if (onLoopEnd != null)
                    onLoopEnd();
        }

        void CleanActions()
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = tutorialActions.Count - 1; i >= 0; i--)
            {
                if (tutorialActions[i] == null || tutorialActions[i].isDone)
                {
                    tutorialActions.RemoveAt(i);
                    tutorialActionTokens.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Aborts each tracked action that is still running, using its stored token, then empties
        /// both lists. Finished or null entries are only dropped.
        /// </summary>
        void AbortAllActions()
        {
            if (tutorialActions != null)
            {
                for (int i = 0; i < tutorialActions.Count; i++)
                {
                    BaseAction action = tutorialActions[i];
                    if (action != null && action.isDone == false)
                        action.Abort(tutorialActionTokens[i]);
                }
                tutorialActions.Clear();
                tutorialActionTokens.Clear();
            }
        }

        //----------------------------------------------------------------------

        protected virtual void OnDisable()
        {
            // Stops tracked actions while the object is hidden so they do not keep moving tiles;
            // OnDestroy does the same for objects destroyed while still active.
            AbortAllActions();
        }

        protected virtual void OnDestroy()
        {
            AbortAllActions();
        }

        //----------------------------------------------------------------------

        public abstract void Play(System.Action<GameObject> onStop, System.Action onLoopEnd);

        //----------------------------------------------------------------------
        // Helpers
        //----------------------------------------------------------------------

        protected ActionInterval GetBounceAction(Transform tr)
        {
            // Bounce lasting 0.3 s in total: the object rises 10 units in 0.1 s and drops back in
            // 0.2 s, while its scale goes to (1.1, 0.9, 1) and back to one over the same two
            // phases. Both sequences run at once through Simultaneity.
            float moveUpDuration = 0.1f;
            float moveDownDuration = 0.2f;
            Vector3 offset = Vector3.up * 10;
            Vector3 scaleUp = new Vector3(1.1f, 0.9f, 1.0f);
            FiniteTimeAction moveUpAction = EaseSine01Convex.Give(MoveLocalBy.Give(offset, moveUpDuration));
            FiniteTimeAction moveDownAction = EaseSine01Convex.Give(MoveLocalBy.Give(-offset, moveDownDuration));
            FiniteTimeAction scaleUpAction = EaseSine01Convex.Give(ScaleTo.Give(scaleUp, moveUpDuration));
            FiniteTimeAction scaleDownAction = EaseSine01Convex.Give(ScaleTo.Give(Vector3.one, moveDownDuration));
            Sequence upSeq = Sequence.Give(moveUpAction, moveDownAction);
            Sequence downSeq = Sequence.Give(scaleUpAction, scaleDownAction);
            // The net movement is zero, so the bounce can follow a move without changing where the
            // object ends up.
            return Simultaneity.Give(upSeq, downSeq);
        }

        /// <summary>
        /// Activates each non-destroyed object and sends it a "Reuse" message. DontRequireReceiver
        /// means objects without a Reuse method raise no error. A null or empty array does nothing.
        /// </summary>
        protected static void HelperReuseObjects(GameObject[] gos, bool setActive = true, bool sendMessageReuse = true)
        {
            if (gos != null && gos.Length > 0)
            {
                for (int i = 0, count = gos.Length; i < count; i++)
                {
                    GameObject go = gos[i];
                    if (go)
                    {
                        go.SetActive(true);
                        go.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the GameObject overload, applied to the GameObject of each component.
        /// </summary>
        protected static void HelperReuseObjects<T>(T[] gos, bool setActive = true, bool sendMessageReuse = true)
            where T : Component
        {
            if (gos != null && gos.Length > 0)
            {
                for (int i = 0, count = gos.Length; i < count; i++)
                {
                    T dummy = gos[i];
                    if (dummy)
                    {
                        GameObject go = dummy.gameObject;
                        go.SetActive(true);
                        go.SendMessage("Reuse", SendMessageOptions.DontRequireReceiver);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the NGUI alpha of each non-destroyed object through nGUIGameObjectHelpers and skips
        /// null entries.
        /// </summary>
        protected static void HelperSetAlpha(GameObject[] gos, float alpha)
        {
            if (gos != null && gos.Length > 0)
            {
                for (int i = 0, count = gos.Length; i < count; i++)
                {
                    GameObject go = gos[i];
                    if (go)
                    {
                        nGUIGameObjectHelpers.SetUIAlpha(go, alpha);
                    }
                }
            }
        }

        protected static void HelperSetAlpha<T>(T[] components, float alpha)
            where T : Component
        {
            if (components != null && components.Length > 0)
            {
                for (int i = 0, count = components.Length; i < count; i++)
                {
                    T go = components[i];
                    if (go)
                    {
                        nGUIGameObjectHelpers.SetUIAlpha(go.gameObject, alpha);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the widget fully transparent before starting, then fades it to 1 over 0.5 s, holds
        /// for 0.5 s and calls onComplete, so onComplete fires 1.0 s after the call. Because the
        /// method is static, it cannot register the action for abort on disable; the caller owns
        /// the returned action.
        /// </summary>
        protected static FiniteTimeAction HelperFadeInWidget(UIWidget widget, Garravel.Call.Delegate onComplete, BaseAction.OnAbortDelegate onAbort = null)
        {
            widget.alpha = 0;

            FiniteTimeAction fadeToAction = FadeUIWidgetTo.Give(1.0f, 0.5f);
            FiniteTimeAction delayAction = DelayTime.Give(0.5f);
            FiniteTimeAction callAction = Call.Give(onComplete);

            ActionInterval fullAction = Sequence.Give(
                fadeToAction,
                delayAction,
                callAction
            );

            if (onAbort != null)
                fullAction.onAbort += onAbort;

            fullAction.Start(widget.gameObject);
            return fullAction;
        }

        /// <summary>
        /// Keeps the current alpha for 0.4 s, fades to 0 over 0.4 s, then calls onComplete, 0.8 s
        /// in total. As with the fade-in, the returned action is not tracked.
        /// </summary>
        protected static FiniteTimeAction HelperFadeOutWidget(UIWidget widget, Garravel.Call.Delegate onComplete, BaseAction.OnAbortDelegate onAbort = null)
        {
            FiniteTimeAction delayAction = DelayTime.Give(0.4f);
            FiniteTimeAction fadeToAction = FadeUIWidgetTo.Give(0f, 0.4f);
            FiniteTimeAction callAction = Call.Give(onComplete);

            ActionInterval fullAction = Sequence.Give(
                delayAction,
                fadeToAction,
                callAction
            );

            if (onAbort != null)
                fullAction.onAbort += onAbort;

            fullAction.Start(widget.gameObject);
            return fullAction;
        }

        /// <summary>
        /// Copies each object's localPosition into a new array of the same length so
        /// HelperRestorePositions can put the objects back after a loop. No entry may be null.
        /// </summary>
        protected static void HelperStorePositions(GameObject[] gos, out Vector3[] positions)
        {
            positions = new Vector3[gos.Length];
            for (int i = 0; i < gos.Length; i++)
            {
                positions[i] = gos[i].transform.localPosition;
            }
        }

        /// <summary>
        /// Writes the positions back by index, so positions needs at least as many entries as gos,
        /// as produced by HelperStorePositions for the same array.
        /// </summary>
        protected static void HelperRestorePositions(GameObject[] gos, Vector3[] positions)
        {
            for (int i = 0; i < gos.Length; i++)
            {
                gos[i].transform.localPosition = positions[i];
            }
        }

        protected static void HelperStorePositions<T>(T[] components, out Vector3[] positions)
            where T : Component
        {
            int length = components.Length;
            positions = new Vector3[length];
            for (int i = 0; i < length; i++)
            {
                positions[i] = components[i].transform.localPosition;
            }
        }

        protected static void HelperRestorePositions<T>(T[] components, Vector3[] positions)
            where T : Component
        {
            for (int i = 0, length = components.Length; i < length; i++)
            {
                components[i].transform.localPosition = positions[i];
            }
        }

        /// <summary>
        /// Starts one sequence per component: a random delay of 0 to 0.03 s, a move by offset over
        /// duration, then the bounce. Only the first component's sequence carries onComplete and
        /// onAbort, so each fires once per refill rather than once per tile. Because the delays are
        /// random, other tiles may still be moving when onComplete runs.
        /// </summary>
        protected void HelperRefill<T>(
            T[] components,
            Vector3 offset,
            float duration,
            Garravel.Call.Delegate onComplete = null,
            BaseAction.OnAbortDelegate onAbort = null)
            where T : Component
        {
            int count = components.Length;
            BaseAction[] mActions = new BaseAction[count];

            for (int i = 0; i < count; i++)
            {
                bool isFirstAction = i == 0;
                Transform tr = components[i].transform;

                Sequence seq = Sequence.Give(
                    DelayTime.Give(Random.value * 0.03f),
                    MoveLocalBy.Give(offset, duration),
                    GetBounceAction(tr)
                );

                if (isFirstAction)
                {
                    if (onComplete != null)
                        seq.AddAction(Call.Give(onComplete));

                    if (onAbort != null)
                        seq.onAbort += onAbort;
                }

                mActions[i] = seq;

                seq.Start(tr.gameObject);
            }

            // Registered so that OnDisable and OnDestroy can abort these moves.
            StoreActions(mActions);
        }

        /// <summary>
        /// Works like HelperRefill but uses an eased move with no bounce and no callbacks. Each gem
        /// gets its own random delay of up to 0.03 s.
        /// </summary>
        protected void HelperMoveGems<T>(
            T[] gems,
            Vector3 offset,
            float duration)
            where T : Component
        {
            int count = gems.Length;
            BaseAction[] mActions = new BaseAction[count];

            for (int i = 0; i < count; i++)
            {
                var gem = gems[i];

                Sequence seq = Sequence.Give(
                    DelayTime.Give(Random.value * 0.03f),
                    EaseSineInOut.Give(MoveLocalBy.Give(offset, duration)));

                mActions[i] = seq;

                seq.Start(gem.gameObject);
            }

            StoreActions(mActions);
        }

        /// <summary>
        /// Blinks the target's alpha to 0.5 and back to 0 in 0.3 s, three times, for 0.9 s in
        /// total, then runs onComplete if one was given. The returned action is not tracked.
        /// </summary>
        protected static FiniteTimeAction HelperPlayBlinkAction(GameObject target, Garravel.Call.Delegate onComplete = null)
        {
            Sequence blinkSeq = Sequence.Give(
                FadenGUIObject.Give(0.5f, 0.15f),
                FadenGUIObject.Give(0, 0.15f));
            FiniteTimeAction blinkTimes = Repeat.Give(blinkSeq, 3);

            // The repeat is wrapped in a sequence only when there is a callback to append.
            if (onComplete != null)
                blinkTimes = Sequence.Give(blinkTimes, Call.Give(onComplete));

            blinkTimes.Start(target);
            return blinkTimes;
        }

        //----------------------------------------------------------------------
    }
}
