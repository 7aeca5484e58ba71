/*
 * Animates the player pile moving from the previously unlocked level to the newly unlocked one, or
 * to the gate when progress is held there. The coroutine locks map input, waits INITIAL_DELAY,
 * then subscribes to the star and unlock animation completions. It tweens the pile at PILE_SPEED
 * local units per second and waits until all three have finished or five seconds have passed. It
 * then writes user progress, selects the level, unlocks input and performs onShowLevelInfo or
 * onUnlockSequenceCompleted.
 */
using Garravel;
using System;
using System.Collections;
using UnityEngine;
using GameMap;

namespace ApplicationFlowStates
{
    public class StateNewLevelUnlocked : State
    {
        private const float INITIAL_DELAY = 0.5f;
        private const float PILE_SPEED = 50f;

        public Transition onShowLevelInfo;
        public Transition onUnlockSequenceCompleted;

        DataLibrary dataLibrary;

        readonly TypedWeakReference<MapManager> weakMapManager;
        readonly TypedWeakReference<UnityEngine.GameObject> weakPlayerPile;

        Scheduler scheduler;
        IEnumerator routine;

        public StateNewLevelUnlocked(StateMachine machine, string name, DataLibrary dataLibrary, PopupFactory popupFactory, TypedWeakReference<MapManager> mapManager, TypedWeakReference<GameObject> playerPile) : base(machine, name)
        {
            this.dataLibrary = dataLibrary;
            weakMapManager = mapManager;
            weakPlayerPile = playerPile;

            Scheduler.Instance.Required();
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            if (routine != null && scheduler != null)
            {
                scheduler.StopCoroutine(routine);
            }

            // The coroutine starts only if base.OnEnter left the state active.
            if (IsActive)
            {
                scheduler = Scheduler.Instance;

                routine = GetUnlockRoutine();
                scheduler.StartCoroutine(routine);
            }
        }

        protected override void OnExit()
        {
            if (routine != null && scheduler != null)
            {
                scheduler.StopCoroutine(routine);
            }

            routine = null;
            scheduler = null;

            base.OnExit();
        }

        IEnumerator GetUnlockRoutine()
        {
            MapManager mapManager = weakMapManager.Get();
            GameObject playerPile = weakPlayerPile.Get();
            Transform playerPileTransform = playerPile.transform;

            mapManager.SetUserInteractionsLocked(true);

            Evt.Dispatch("antagonistMoveEvent");

            yield return new WaitForSeconds(INITIAL_DELAY);

            UserData userData = dataLibrary.userData;
            SessionData sessionData = dataLibrary.sessionData;

            int unlockedLevel = dataLibrary.userData.unlockedLevel.GetValue();
            int previousUnlockedLevel = unlockedLevel - 1;

            int lastLevel = mapManager.GetLastLevelNumber();
            int lastVisibleLevel = mapManager.LastVisibleLevelNumber();

            // The world is looked up from the unlocked level before that level is clamped.
            WorldInfo world = QuaravelConstants.GetWorldInfoForLevel(unlockedLevel);

            // Both values are clamped to the range 1 to lastLevel. With unlockedLevel 1, the
            // previous level 0 clamps to 1, and 1 >= 1 takes the no-animation path. With
            // unlockedLevel at lastLevel + 1, both clamp to lastLevel and take the same path.
            previousUnlockedLevel = Garravel.MathUtils.Clamp(previousUnlockedLevel, 1, lastLevel);
            unlockedLevel = Garravel.MathUtils.Clamp(unlockedLevel, 1, lastLevel);

            // Clamped to the range 0 to lastLevel, so unlockedLevel 1 gives 0 completed levels.
            int lastCompletedLevel = Garravel.MathUtils.Clamp(unlockedLevel - 1, 0, lastLevel);

            // There is nothing to move: the progress fields are stored and the sequence ends
            // immediately.
            if (previousUnlockedLevel >= unlockedLevel)
            {
                routine = null;

                userData.animatedUnlockedLevel.SetValue(unlockedLevel);
                userData.latestWinLevel.SetValue(lastCompletedLevel);
                userData.latestPlayedLevel.SetValue(lastCompletedLevel);

                sessionData.autoOpenLevelInfoOnMapViewShow = false;
                mapManager.SetUserInteractionsLocked(false);
                mapManager.OnUnlockAnimationComplete();

                onUnlockSequenceCompleted.Perform();
                yield break;
            }

            bool lockOnGate = UserData.ShouldLockOnCurrentGate(0);

            bool waitingForStarsAnimations = mapManager.WaitingForAnyStarsAnimations;
            bool waitingForUnlockAnimation = true;

            Action starsAnimationDelegate = () => { waitingForStarsAnimations = false; };
            Action unlockAnimationDelegate = () => { waitingForUnlockAnimation = false; };

            // The handlers are subscribed before UnlockLevel runs, so a completion raised during
            // that call is still seen.
            mapManager.onAllStarsAnimationCompleted += starsAnimationDelegate;
            mapManager.onUnlockAnimationCompleted += unlockAnimationDelegate;

            // When progress is held at the gate, UnlockLevel is skipped, OnUnlockAnimationComplete
            // is called instead, and the pile moves toward the gate position.
            if (!lockOnGate)
            {
                mapManager.UnlockLevel(unlockedLevel);
            }
            else
            {
                mapManager.OnUnlockAnimationComplete();
            }

            Transform facePileParent = playerPileTransform.parent;

            // The pile starts at the gate's control point when the new level is the first of its
            // world and not held at the gate. Otherwise it starts at the previous level's pile
            // position.
            Vector3 previousPosition = !lockOnGate && unlockedLevel == world.firstLevel ?
                                       mapManager.GetGateControlPointWorldPosition(world.number) :
                                       mapManager.GetPlayerPileWorldPosition(previousUnlockedLevel);
            Vector3 targetPosition = lockOnGate ? mapManager.GetPlayerGatePileWorldPosition() :
                                     mapManager.GetPlayerPileWorldPosition(unlockedLevel);

            // Both points are converted to the parent's local space because the tween moves
            // localPosition (its worldSpace argument is false).
            previousPosition = facePileParent.InverseTransformPoint(previousPosition);
            targetPosition = facePileParent.InverseTransformPoint(targetPosition);

            float facePileMoveDistance = (targetPosition - previousPosition).magnitude;
            // Duration grows with distance: 150 local units at 50 per second takes 3 seconds, and
            // zero distance gives zero duration.
            float facePileMoveDuration = facePileMoveDistance / PILE_SPEED;

            bool waitingForMove = true;

            playerPileTransform.localPosition = previousPosition;
            TweenPosition movePile = TweenPosition.Begin(
                playerPile,
                facePileMoveDuration,
                targetPosition,
                false
            );
            movePile.method = UITweener.Method.EaseInOut;
            // The final true makes the finish callback fire only once.
            EventDelegate.Add(movePile.onFinished, () => { waitingForMove = false; }, true);

            DateTime startAnimTime = DateTime.UtcNow;
            // The loop waits for the tween, the star animations and the unlock animation, but
            // stops waiting after 5 seconds so a missing event cannot hold the map locked.
            while (waitingForMove || waitingForStarsAnimations || waitingForUnlockAnimation)
            {
                if (DateTime.UtcNow.Subtract(startAnimTime).TotalSeconds >= 5)
                {
                    break;
                }

                yield return null;
            }

            // Both Unity objects may have been destroyed during the wait, so each is checked
            // before cleanup.
            if (movePile)
            {
                movePile.onFinished.Clear();
            }

            if (mapManager)
            {
                mapManager.onAllStarsAnimationCompleted -= starsAnimationDelegate;
                mapManager.onUnlockAnimationCompleted -= unlockAnimationDelegate;
            }

            routine = null;

            userData.animatedUnlockedLevel.SetValue(unlockedLevel);
            userData.latestWinLevel.SetValue(lastCompletedLevel);
            userData.latestPlayedLevel.SetValue(lastCompletedLevel);

            dataLibrary.SetSelectedLevel(unlockedLevel);

            mapManager.SetUserInteractionsLocked(false);

            // When level info was requested, it is shown only if the level is within both the last
            // level and the last visible level. The request flag is kept when progress is held at
            // the gate. If the level is out of that range, neither transition is performed.
            if (sessionData.autoOpenLevelInfoOnMapViewShow)
            {
                if (!lockOnGate)
                {
                    sessionData.autoOpenLevelInfoOnMapViewShow = false;
                }

                if (unlockedLevel <= lastLevel && unlockedLevel <= lastVisibleLevel)
                {
                    onShowLevelInfo.Perform();
                }
            }
            else
            {
                onUnlockSequenceCompleted.Perform();
            }
        }
    }
}
