/*
 * Keeps a running total from the "updateScoreCounterEvent" score events and raises diamond-star
 * events when the total passes the level's third and fourth star thresholds. OnEnter subscribes
 * OnScoreAdd and OnLoopEnd, and OnExit removes both. Passing threshold 3 dispatches the enable
 * event at once. Passing threshold 4 dispatches the notification, calls onMatch and queues a
 * disable request. OnLoopEnd dispatches that disable event when the next board loop ends.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions
{
    namespace GoldenGem
    {

        public class DiamondStarController : BubbleObjectBase, IExtension
        {
            public const string enableDiamondStarModeEvent = "enableDiamondStarMode";
            public const string showDiamondStarNotificationEvent = "showDiamondStarNotification";
            public const string disableDiamondStarModeEvent = "disableDiamondStarMode";

            private LevelData levelData;
            /// <summary>
            /// Set once the fourth threshold is reached. After that, OnScoreAdd only adds to the
            /// score and raises no further events.
            /// </summary>
            private bool triggered = false;
            private bool diamondStarMode = false;
            private EvtDelegate onMatch;
            private bool collectedBefore;
            private ObscuredInt score = 0;
            private bool diamondStarEnableRequest = false;
            private bool diamondStarDisableRequest = false;

            public DiamondStarController(LevelData levelData, bool collectedBefore, EvtDelegate onMatch)
            {
                this.levelData = levelData;
                this.onMatch = onMatch;
                this.collectedBefore = collectedBefore;
            }

            public void OnEnter()
            {
                Evt<Board.LoopEndState>.Register("loopEnd", OnLoopEnd);
                Evt<int>.Register("updateScoreCounterEvent", OnScoreAdd);
            }

            public void OnExit()
            {
                Evt<Board.LoopEndState>.Unregister("loopEnd", OnLoopEnd);
                Evt<int>.Unregister("updateScoreCounterEvent", OnScoreAdd);
            }

            private void OnScoreAdd(int scoreToAdd)
            {
                score += scoreToAdd;
                if (triggered)
                {
                    return;
                }
                if (levelData.starThreshold3 <= score)
                {
                    // This guard sends the enable event only once while the score stays above
                    // threshold 3.
                    if (!diamondStarMode)
                    {
                        Evt<bool>.Dispatch(enableDiamondStarModeEvent, collectedBefore);
                    }
                    diamondStarMode = true;
                }
                // The score != 0 test stops a threshold of zero from firing while the total is
                // still zero. Example: thresholds 1000 and 2000 with additions of 1200 and then
                // 900. The first call enables the mode, and the second call (total 2100) triggers.
                // One large addition can do both in the same call.
                if (levelData.starThreshold4 <= score && score != 0)
                {
                    triggered = true;
                    diamondStarMode = false;
                    diamondStarDisableRequest = true;
                    Evt<bool>.Dispatch(showDiamondStarNotificationEvent, collectedBefore);
                    if(onMatch != null)
                    {
                        onMatch();
                    }
                }
            }

            private void OnLoopEnd(Board.LoopEndState state)
            {
                // Requests are sent here, not in OnScoreAdd, so the disable event reaches
                // listeners only after the board loop has finished.
                if (diamondStarEnableRequest)
                {
                    diamondStarEnableRequest = false;
                    Evt<bool>.Dispatch(enableDiamondStarModeEvent, collectedBefore);
                }
                if (diamondStarDisableRequest)
                {
                    diamondStarDisableRequest = false;
                    Evt<bool>.Dispatch(disableDiamondStarModeEvent, collectedBefore);
                }
            }
        }

    }
}
