/*
 * Base behaviour for gem removal effects. Play re-enables the component and stores a completion
 * callback and an optional flash callback, so a derived class can call them at the right points in
 * its own animation. Subclasses supply duration and delay and extend Play and Reuse.
 */
using System;
using Garravel;
using UnityEngine;

namespace Bubble
{
    public abstract class GemDestroyAnimation : MonoBehaviour, IGemDestroyAnimation
    {
        // Abstract Members
        public abstract float duration { get; }
        public abstract float delay { get; }

        public bool globalEffects = true;
        public Pool customPoolSplash;
        public Pool customPoolShockwave;

        public Garravel.Call.Delegate onDestroy;

        protected float postDelay = 0;
        public Garravel.Call.Delegate onAnimDestroyFlash;

        protected GemDestroyAnimation()
        {
        }

        public bool IsDelegateOnAnimDestroyFlashNotNull
        {
            get { return onAnimDestroyFlash != null; }
        }

        /// <summary>
        /// Calls the flash callback at most once per Play. Clearing it after the call means a
        /// second call does nothing until Play stores a new callback.
        /// </summary>
        protected void PerformOnAnimDestroyFlash()
        {
            if (onAnimDestroyFlash != null)
            {
                onAnimDestroyFlash();
                onAnimDestroyFlash = null;
            }
        }

        public virtual void Play(
            Garravel.Call.Delegate onDestroy,
            GemView gemView, Gem gem, Match match, StageView stage,
            Garravel.Call.Delegate onAnimDestroyFlash = null)
        {
            if (!enabled)
            {
                enabled = true;
            }
            this.onDestroy = onDestroy;
            this.onAnimDestroyFlash = onAnimDestroyFlash;
        }

        /// <summary>
        /// Plays the effect on its own gem view, with no board behind it (the tutorials' gems).
        /// </summary>
        public void Play()
        {
            Play(null, GetComponent<GemView>(), null, null, null);
        }

        protected virtual void Reuse()
        {
        }
    }
}
