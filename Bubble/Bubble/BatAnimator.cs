/*
 * Animates bat obstacles leaving the board for a row of UI waiting slots and flying back to board
 * nodes. A released bat (event "onBatRelease") is moved into the waiting area, rescaled for the UI
 * camera and tweened to one of nine evenly spaced slots. It is recorded in waitingBats, with its
 * running tween kept in currentActions. Play handles BatReturn results. A non-move return takes a
 * random waiting bat, destroys it and spawns a new bat view that flies from the same UI position
 * to the target node. A move return is parked in batsToMove until an "onBatMove" event supplies
 * the view, which then flies on the gems panel along a straight or spline path. Each return flight
 * raises stage.anim and lowers it when the flight ends or aborts.
 */
using Bubble.Extensions.Obstacles;
using Garravel;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
    public class BatAnimator : ResultAnimator<BatReturn>
    {
        /// <summary>
        /// Minimum return flight time in seconds; a shorter preferredTime is raised to this, and
        /// released bats always take exactly this long to reach their slot.
        /// </summary>
        public const float flyDuration = 0.4f;
        /// <summary>
        /// Number of waiting slots; the line between waitingAreaBegin and waitingAreaEnd is split
        /// into capacity - 1 = 8 equal gaps.
        /// </summary>
        public const int capacity = 9;

        public Transform waitingArea;
        public Transform waitingAreaBegin;
        public Transform waitingAreaEnd;

        public Camera uiCamera;
        public Camera gemsCamera;

        /// <summary>
        /// Waiting slots, where null means free. OnBatRelease fills the first free slot, and
        /// OnBatReturn empties a randomly chosen occupied one.
        /// </summary>
        ObstacleView[] waitingBats = new ObstacleView[capacity];
        /// <summary>
        /// Tweens of bats still flying into their slot. An entry is removed when the bat arrives,
        /// or is cancelled when the bat is recalled before arriving.
        /// </summary>
        Dictionary<ObstacleView, ActionHolder> currentActions = new Dictionary<ObstacleView, ActionHolder>();

        /// <summary>
        /// Pending move results keyed by the old bat object until the matching onBatMove event
        /// arrives; a second result for the same key makes Dictionary.Add throw.
        /// </summary>
        Dictionary<BubbleObjectBase, BatReturn> batsToMove = new Dictionary<BubbleObjectBase, BatReturn>();

        protected override HashSet<Type> usedResultTypes
        {
            get { return null; }
        }

        /// <summary>
        /// Finds the UI camera by layer when none is assigned. Throws if any waiting-area transform
        /// is missing, because every flight is positioned against them.
        /// </summary>
        void Start()
        {
            if (uiCamera == null)
            {
                uiCamera = NGUITools.FindCameraForLayer(LayerMask.NameToLayer("UI"));
            }
            if (waitingArea == null)
            {
                throw new Exception("waitingArea is null");
            }
            if (waitingAreaBegin == null)
            {
                throw new Exception("waitingAreaBegin is null");
            }
            if (waitingAreaEnd == null)
            {
                throw new Exception("waitingAreaEnd is null");
            }
        }

        void OnEnable()
        {
            Evt<BubbleObjectBase, ObstacleView>.Register("onBatRelease", OnBatRelease);
            Evt<BubbleObjectBase, ObstacleView>.Register("onBatMove", OnBatMove);
        }
        void OnDisable()
        {
            Evt<BubbleObjectBase, ObstacleView>.Unregister("onBatRelease", OnBatRelease);
            Evt<BubbleObjectBase, ObstacleView>.Unregister("onBatMove", OnBatMove);
            // BatView children are collected first and destroyed in a second loop, so the loop
            // over waitingArea's children completes before any Destroy call.
            List<GameObject> good = new List<GameObject>();
            foreach (Transform tr in waitingArea)
            {
                if (tr.GetComponent<BatView>())
                {
                    good.Add(tr.gameObject);
                }
            }
            foreach (GameObject go in good)
            {
                Destroy(go);
            }
        }

        /// <summary>
        /// Sorts BatReturn results: move returns wait in batsToMove for their onBatMove event, and
        /// the others fly back at once from a waiting slot; non-BatReturn actions are ignored.
        /// </summary>
        protected override void Play(List<Result.ResultAction> actions, EvtDelegate<int> onFinish)
        {
            bool move = false;
            foreach (Result.ResultAction action in actions)
            {
                BatReturn r = action as BatReturn;
                if (r != null)
                {
                    move |= r.move;
                    if (r.move)
                    {
                        batsToMove.Add(r.oldBat, r);
                    }
                    else
                    {
                        OnBatReturn(r.bat, r.newTarget, null, r.preferredTime);
                    }
                }
            }
            // If any result was a move, onFinish is reported immediately; otherwise it is reported
            // after a fixed 0.3 second delay.
            if (move)
            {
                onFinish(0);
            }
            else
            {
                Delayed.Call(0.3f, () => onFinish(0));
            }
        }

        /// <summary>
        /// Converts a point through screen space, projecting with one camera and unprojecting with
        /// the other, so the point keeps the same screen spot under both cameras.
        /// </summary>
        Vector3 GemsGlobalPosToUIGlobalPos(Vector3 position)
        {
            return uiCamera.ScreenToWorldPoint(gemsCamera.WorldToScreenPoint(position));
        }

        Vector3 UIGlobalPosToGemsGlobalPos(Vector3 position)
        {
            return gemsCamera.ScreenToWorldPoint(uiCamera.WorldToScreenPoint(position));
        }

        Vector3 PositionInWaitingArea(int index)
        {
            // Example: index 0 gives waitingAreaBegin, index 8 gives waitingAreaEnd, and index 4
            // gives the midpoint (4 / 8 = 0.5).
            return Vector3.Lerp(waitingAreaBegin.position, waitingAreaEnd.position, (float)index / (float)(capacity - 1));
        }

        void OnBatReturn(Bat newBat, Node target, ObstacleView currentObstacleView = null, float preferredTime = -1, bool onlyMove = false)
        {
            // With no view given, a random occupied slot supplies the bat and is freed; if every
            // slot is empty, nothing is animated.
            if (currentObstacleView == null)
            {
                List<int> indices = new List<int>();
                for (int i = 0; i < waitingBats.Length; i++)
                {
                    if (waitingBats[i] != null)
                    {
                        indices.Add(i);
                    }
                }
                if (indices.Count > 0)
                {
                    int indexIndex = UnityEngine.Random.Range(0, indices.Count);
                    int index = indices[indexIndex];
                    currentObstacleView = waitingBats[index];
                    waitingBats[index] = null;
                }
            }
            if (currentObstacleView != null)
            {
                ActionHolder oldWaitingAnimation;
                // Cancels a bat's unfinished flight into its slot, so the old tween stops driving
                // an object that is about to be destroyed.
                if (currentActions.TryGetValue(currentObstacleView, out oldWaitingAnimation))
                {
                    oldWaitingAnimation.CancelAction();
                    currentActions.Remove(currentObstacleView);
                }
                Vector3 currentGlobalPositionInUI;
                // Children of waitingArea already sit in UI world space; anything else is on the
                // board and must be converted from gems space.
                if (currentObstacleView.transform.parent == waitingArea)
                {
                    currentGlobalPositionInUI = currentObstacleView.transform.position;
                }
                else
                {
                    currentGlobalPositionInUI = GemsGlobalPosToUIGlobalPos(currentObstacleView.transform.position);
                }
                // The local position is kept for onlyMove, which places the new bat at the same
                // local coordinates on gemsTopPanel.
                Vector3 currentPosition = currentObstacleView.transform.localPosition;
                Destroy(currentObstacleView.gameObject);
                currentObstacleView = null;

                NodeView targetNodeview = stage.GetNodeView(target);
                GameObject newGameObject = stage.InstantiateNodeObject(targetNodeview, newBat, null);

                BatView batView = newGameObject.GetComponent<BatView>();
                batView.StartFly();

                // Counts a running animation on the stage; resetNewGameObject decrements it on
                // both completion and abort, keeping the counter balanced.
                stage.anim++;
                Transform newTransform = newGameObject.transform;
                if (onlyMove)
                {
                    newTransform.parent = stage.gemsTopPanel;
                    UITools.UpdateLayer(newGameObject);
                    NGUITools.MarkParentAsChanged(newGameObject);
                    newTransform.localPosition = currentPosition;
                }
                else
                {
                    newTransform.parent = waitingArea;
                    // Dividing by the gems camera's orthographic size adapts the scale to the UI;
                    // resetNewGameObject multiplies it back when the bat returns to the board.
                    newTransform.localScale /= gemsCamera.orthographicSize;
                    UITools.UpdateLayer(newGameObject);
                    NGUITools.MarkParentAsChanged(newGameObject);
                    newTransform.position = currentGlobalPositionInUI;
                }

                // Example: a preferredTime of -1 (the default) gives 0.4 seconds, while 1.0 stays
                // 1.0.
                float flyDuration = preferredTime < BatAnimator.flyDuration ? BatAnimator.flyDuration : preferredTime;

                ActionInterval mainAction;
                if (onlyMove)
                {
                    // One loop per full 0.8 seconds of flight. For example, 0.4 s gives 0, which
                    // is a plain local move, and 1.7 s gives 2 loops on a spline.
                    int barrels = (int)(flyDuration / 0.8f);
                    if (barrels == 0)
                    {
                        mainAction = MoveLocalTo.Give(targetNodeview.transform.localPosition, flyDuration);
                    }
                    else
                    {
                        BezierSplineCubic path = PathForFish(targetNodeview.transform.localPosition, newTransform.localPosition, barrels);
                        mainAction = BezierSplineLocalMoveCubic.Give(path, flyDuration);
                    }
                }
                else
                {
                    // The target is converted into UI space once, at flight start, and the lerp
                    // below interpolates between two fixed UI-space points.
                    Vector3 targetPositionInUI = GemsGlobalPosToUIGlobalPos(targetNodeview.transform.position);
                    mainAction = UpdateValue.Give(0f, 1f, flyDuration, (value) =>
                    {
                        newTransform.position = Vector3.Lerp(currentGlobalPositionInUI, targetPositionInUI, value);
                    });
                }
                // The sine ease wraps whichever path was chosen, so every flight starts and ends
                // smoothly.
                mainAction = EaseSineInOut.Give(mainAction);

                // Puts the bat back under gemsContainer, restores scale when it came from the UI,
                // snaps it to the node position with no rotation, and releases the anim count.
                Action resetNewGameObject = () =>
                {
                    batView.StopFly();
                    newTransform.parent = stage.gemsContainer.transform;
                    if (!onlyMove)
                    {
                        newTransform.localScale *= gemsCamera.orthographicSize;
                    }
                    UITools.UpdateLayer(newGameObject);
                    NGUITools.MarkParentAsChanged(newGameObject);
                    newTransform.position = targetNodeview.transform.position;
                    newTransform.rotation = Quaternion.identity;
                    stage.anim--;
                };
                ActionInterval seq = Sequence.Give(mainAction, Call.Give(delegate
                {
                    resetNewGameObject();
                }));
                // The same reset runs on abort, so an interrupted flight still ends parented on
                // the board and decrements stage.anim.
                seq.onAbort += delegate
                {
                    resetNewGameObject();
                };
                seq.Start(newGameObject);
            }
        }

        /// <summary>
        /// Acts only for objects with a pending move result. The entry is removed before flying, so
        /// a repeated event for the same object is ignored.
        /// </summary>
        void OnBatMove(BubbleObjectBase bObject, ObstacleView obstacleView)
        {
            BatReturn batReturn;
            if (batsToMove.TryGetValue(bObject, out batReturn))
            {
                batsToMove.Remove(bObject);
                OnBatReturn(batReturn.bat, batReturn.newTarget, obstacleView, batReturn.preferredTime, true);
            }
        }

        void OnBatRelease(BubbleObjectBase bObject, ObstacleView obstacleView)
        {
            // Takes the first free slot. When all nine are occupied, the released bat is left
            // where it is and nothing is tracked.
            int index = -1;
            for (int i = 0; i < capacity; i++)
            {
                if (waitingBats[i] == null)
                {
                    index = i;
                    break;
                }
            }
            if (index >= 0)
            {
                BatView batView = obstacleView.GetComponent<BatView>();
                batView.StartFly();

                waitingBats[index] = obstacleView;

                // The start position is converted before reparenting, while the transform is still
                // in gems space.
                Vector3 startPos = GemsGlobalPosToUIGlobalPos(obstacleView.transform.position);
                obstacleView.transform.parent = waitingArea;
                obstacleView.transform.localScale /= gemsCamera.orthographicSize;
                UITools.UpdateLayer(obstacleView.gameObject);
                NGUITools.MarkParentAsChanged(obstacleView.gameObject);
                obstacleView.transform.position = startPos;

                ActionInterval mainAction = UpdateValue.Give(0f, 1f, flyDuration, (value) =>
                {
                    // The slot position is evaluated every frame, so the tween follows the
                    // waiting-area endpoints if they move during the flight.
                    obstacleView.transform.position = Vector3.Lerp(startPos, PositionInWaitingArea(index), value);
                });
                mainAction = EaseSineInOut.Give(mainAction);

                ActionInterval seq = Sequence.Give(mainAction,
                        Call.Give(delegate
                        {
                            batView.StopFly();
                            currentActions.Remove(obstacleView);
                        })
                        );
                ActionHolder holder;
                holder = new ActionHolder();
                holder.StartAction(seq, obstacleView.gameObject);

                // Dictionary.Add throws if this view already has a tracked tween.
                currentActions.Add(obstacleView, holder);
            }
        }

        BezierSplineCubic PathForFish(Vector3 targetPos, Vector3 srcPos, int amountOfBarrels)
        {
            // Converts the current tile area into world bounds. Example: area (2, 3, 4, 5) with
            // tileSize 1 gives min (2, 3), max (6, 8) and center (4, 5.5).
            Vector4i area = stage.graph.array.currentArea;
            int fromX = area.x;
            int fromY = area.y;
            int toX = area.x + area.z;
            int toY = area.y + area.w;
            Vector3 min = new Vector3((float)fromX * stage.tileSize, (float)fromY * stage.tileSize, 0);
            Vector3 max = new Vector3((float)toX * stage.tileSize, (float)toY * stage.tileSize, 0);
            Vector3 center = (min + max) * 0.5f;
            Vector3 insideRect = center;

            Vector3 wayInside = targetPos - srcPos;
            Vector3 normWayInside = wayInside.normalized;
            // The side to loop toward is the unit vector from the point CastOnRay returns for the
            // area center to the center itself.
            Vector3 normalInside = (insideRect - MathUtils.CastOnRay(srcPos, normWayInside, insideRect)).normalized;
            // When that vector has effectively no length, a side is picked at random by rotating
            // the travel direction 90 degrees one way or the other.
            if (normalInside.sqrMagnitude < 1.435e-42f)
            {
                if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
                {
                    normalInside = new Vector3(-normWayInside.y, normWayInside.x, normWayInside.z);
                }
                else
                {
                    normalInside = new Vector3(normWayInside.y, -normWayInside.x, normWayInside.z);
                }
            }

            BezierSplineCubic spline = new BezierSplineCubic();
            float length = wayInside.magnitude;
            // A zero-length trip uses the in-place path; otherwise the path type depends on
            // direction and distance.
            if (length > float.Epsilon)
            {
                if (amountOfBarrels > 0)
                {
                    // Folds the angle into [0, 90) and treats 22.5 to 67.5 as diagonal, which
                    // selects the flat variant. Example: 135 gives Repeat(495, 90) = 45, which is
                    // diagonal. Non-diagonal trips longer than one tile use the regular variant,
                    // and shorter ones the small variant.
                    float angle = Mathf.Repeat(360f + MathUtils.GetAngleFromLeft(wayInside), 90);
                    if (Mathf.Abs(angle - 45) < 22.5f)
                    {
                        FishPaths.PrepareSplineForFlatBarrel(spline, srcPos, targetPos, normalInside, amountOfBarrels);
                    }
                    else if (length > stage.tileSize)
                    {
                        FishPaths.PrepareSplineForBarrel1(spline, srcPos, targetPos, normalInside, amountOfBarrels);
                    }
                    else
                    {
                        FishPaths.PrepareSplieneForSmallBarrel(spline, srcPos, targetPos, normalInside, amountOfBarrels);
                    }
                }
                else
                {
                    FishPaths.PrepareSplineForBarrel1(spline, srcPos, targetPos, normalInside, 0);
                }
            }
            else
            {
                FishPaths.PrepareSplineForInPlaceBarrel(spline, srcPos);
            }
            return spline;
        }
    }
}
