/*
 * Runs foreground animations one at a time through a static queue shared by every instance; each
 * playing animation must call PopAndPlayNext when finished.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bubble
{
    public class ForegroundAnimation : MonoBehaviour
    {
        public StageView stageView;

        public ForegroundAnimation()
        {
            
        }
        /// <summary>
        /// Entry 0 is the action currently playing; later entries wait.
        /// </summary>
        protected static List<System.Action> queue = new List<System.Action>();

        protected void PlayAnimation(System.Action playAction)
        {
            queue.Add(playAction);
            TryPlayNext();
        }

        void TryPlayNext()
        {
            // A count of exactly 1 means nothing was already playing.
            if (queue.Count == 1)
            {
                PlayNext();
            }
        }

        void PlayNext()
        {
            if (queue.Count > 0)
            {
                queue[0]();
            }
        }

        protected void PopAndPlayNext()
        {   
            if (queue.Count > 0)
            {
                queue.RemoveAt(0);
            }

            PlayNext();
        }

        void OnDestroy() {
            // Destroying any instance empties the queue for all instances.
            queue.Clear();
        }
    }
}
