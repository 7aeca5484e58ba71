using System;
using System.Collections;
using Quaravel.Utilities;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// Runs an action after a delay in game time, on the main thread.
    /// </summary>
    internal static class Timer
    {
        private static Coroutiner _coroutiner;

        public static void Delay(float pSeconds, Action pAction)
        {
            if (_coroutiner == null)
                _coroutiner = new GameObject("(Quaravel) Timer").AddComponent<Coroutiner>();

            _coroutiner.InitiateCoroutine(DelayRoutine(pSeconds, pAction));
        }

        private static IEnumerator DelayRoutine(float pSeconds, Action pAction)
        {
            yield return new WaitForSeconds(pSeconds);
            pAction();
        }
    }
}
