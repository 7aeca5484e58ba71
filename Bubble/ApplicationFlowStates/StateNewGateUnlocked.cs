/*
 * Plays the gate-unlock sequence on the map. A coroutine on the shared Scheduler locks map input,
 * waits INITIAL_DELAY seconds and asks the map manager to unlock the gate. It then polls every
 * frame until onUnlockGateCompleted fires, unlocks input and performs onUnlockSequenceCompleted.
 * Entering restarts the coroutine, and exiting stops it.
 */
using Garravel;
using System;
using System.Collections;
using UnityEngine;
using GameMap;

namespace ApplicationFlowStates
{
    public class StateNewGateUnlocked : State
    {
        private const float INITIAL_DELAY = 0.5f;
        private const float PILE_SPEED = 50f;

        public Transition onUnlockSequenceCompleted;

        /// <summary>
        /// Held as a weak reference and resolved with Get() only when the coroutine starts.
        /// </summary>
        readonly TypedWeakReference<MapManager> weakMapManager;

        Scheduler scheduler;
        IEnumerator routine;

        public StateNewGateUnlocked(StateMachine machine, string name, PopupFactory popupFactory, TypedWeakReference<MapManager> mapManager) : base(machine, name)
        {
            weakMapManager = mapManager;

            Scheduler.Instance.Required();
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            // Stops a coroutine left over from an earlier entry before a new one starts.
            if (routine != null && scheduler != null)
            {
                scheduler.StopCoroutine(routine);
            }

            scheduler = Scheduler.Instance;

            routine = GetUnlockRoutine();
            scheduler.StartCoroutine(routine);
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
            var mapManager = weakMapManager.Get();
            mapManager.SetUserInteractionsLocked(true);

            yield return new WaitForSeconds(INITIAL_DELAY);

            bool waitingForUnlockAnimation = true;
            Action unlockGateDelegate = () =>
            {
                waitingForUnlockAnimation = false;
            };
            // The handler is subscribed before UnlockGate, so a completion raised during that call
            // is still seen.
            mapManager.onUnlockGateCompleted += unlockGateDelegate;

            mapManager.UnlockGate();

            // There is no timeout here: the loop waits until the event fires or the state exits.
            while (waitingForUnlockAnimation)
            {
                yield return null;
            }

            routine = null;
            mapManager.SetUserInteractionsLocked(false);
            onUnlockSequenceCompleted.Perform();
        }
    }
}
