/*
 * Plays a notification animation when the "showDiamondStarNotification" event fires with false,
 * waiting its turn among other foreground animations. StartIntro queues an action that locks touch
 * and plays the Animation. StopIntro must run when the animation ends to start the next queued
 * action and unlock touch.
 */
using UnityEngine;

namespace Bubble.Extensions
{
    [RequireComponent(typeof(Animation))]
    public class DiamondStarAnimation : ForegroundAnimation
    {
        public Animation anim;
        /// <summary>
        /// Blocks another enqueue while this intro is waiting or playing; only StopIntro clears it.
        /// </summary>
        bool inProgrees;

        public DiamondStarAnimation()
        {

        }

        void Awake()
        {
            if (!anim) anim = GetComponent<Animation>(); 
        }

        void OnEnable()
        {
            EvtBase<EvtDelegate<bool>>.Register("showDiamondStarNotification", StartIntro);
        }

        void OnDisable()
        {
            EvtBase<EvtDelegate<bool>>.Unregister("showDiamondStarNotification", StartIntro);
        }

        void StartIntro(bool collectedBefore)
        {
            if (collectedBefore) return;
            if (inProgrees) return;

            inProgrees = true;
            System.Action action = () =>
            {
                stageView.ForceTouchLock();
                anim.Play();
            };
            PlayAnimation(action);
        }

        void StopIntro()
        {
            PopAndPlayNext();
            stageView.ForceTouchUnlock();
            inProgrees = false;
        }
    }
}
