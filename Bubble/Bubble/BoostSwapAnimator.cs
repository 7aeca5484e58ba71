/*
 * Fires onAnimCompleted once when BoostAnimSwapCompleted is called, then clears it so repeat calls
 * do nothing.
 */
using UnityEngine;

namespace Bubble
{
    public class BoostSwapAnimator : MonoBehaviour 
    {
        public EvtDelegate onAnimCompleted;

        public void BoostAnimSwapCompleted()
        {
            if (onAnimCompleted != null)
            {
                onAnimCompleted();
                onAnimCompleted = null;
            }
        }
    }
}
