/*
 * Makes the map antagonist bob up and down forever and cycle through its idle clips. Awake starts
 * the bob on root and builds a random table of idle indices, six entries per clip, with no equal
 * neighbours. After the first call, PlayNextIdleAnim walks that table in a loop: it plays a clip,
 * then schedules itself again after that clip's length. OnDestroy cancels the pending idle call
 * and every running action.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;

namespace GameMap
{
    public class AntagonistInMap : MonoBehaviour
    {
        public GameObject root;
        public AnimationClip[] idleAnimations;
        public Animation anim;

        private int[] idleAnimationsIndices;
        private int idleAnimCounter;

        private ActionHolder currentIdleAction = new ActionHolder();
        private List<ActionHolder> actions = new List<ActionHolder>();

        void Awake()
        {
            StartAnimation();

            // generate animation indices (without repetition)
            idleAnimationsIndices = new int[idleAnimations.Length * 6];
            for (int i = 0; i < idleAnimationsIndices.Length; ++i)
            {
                int random = Random.Range(0, idleAnimations.Length);
                // If the pick equals the previous entry, it moves on by one and wraps. With 3
                // clips and a previous 2, a pick of 2 becomes 0. With one clip it stays 0.
                if (i > 0 && random == idleAnimationsIndices[i - 1])
                {
                    random = (random + 1) % idleAnimations.Length;
                }
                idleAnimationsIndices[i] = random;
            }
        }

        void Start()
        {
        }

        void OnDestroy()
        {
            currentIdleAction.CancelAction();
            actions.CancelAllActions();
            actions.CleanupAllActions();
        }

        void StartAnimation()
        {
            // Each half moves 10 units over the same duration, so one up-down cycle returns root
            // to where it started.
            var moveUp = EaseSineInOut.Give(MoveLocalBy.Give(Vector3.up * 10.0f, 2.342221f));
            var moveDown = EaseSineInOut.Give(MoveLocalBy.Give(Vector3.down * 10.0f, 2.342221f));
            var sequence = Sequence.Give(moveUp, moveDown);
            var repeat = RepeatForever.Give(sequence);
            actions.StartAction(repeat, root);
        }

        public void PlayNextIdleAnim()
        {
            // The pending delayed call lives in currentIdleAction, so cancelling it here keeps a
            // single idle chain running, even when this method is called from outside.
            currentIdleAction.CancelAction();

            var animation = idleAnimations[idleAnimationsIndices[idleAnimCounter]];
            // The counter wraps at the table length, so the table replays from its start after six
            // plays per clip.
            idleAnimCounter = (idleAnimCounter + 1) % idleAnimationsIndices.Length;

            var animationLength = animation.length;
            anim.Play(animation.name);

            currentIdleAction.SetAction(Delayed.Call(animationLength, PlayNextIdleAnim, null));
        }
    }
}
