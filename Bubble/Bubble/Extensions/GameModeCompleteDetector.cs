/*
 * Tracks a level objective by turning its objective string into up to four event names and
 * listening for them, then folds that result with move and failure events into one game state. The
 * detector's constructor registers the objective and loop-end handlers, OnEnter adds only the
 * ratio query, and OnExit removes all of them. Pass and all-pass events set logicPass, loop ends
 * set presentationPass, and swaps clear it. CheckFinish needs logicPass and presentationPass both
 * set before it raises onPass. GameStateInfo subscribes to onPass and onLogicPass and recomputes a
 * priority-ordered State whenever any of its events arrives.
 */
using UnityEngine;

namespace Bubble.Extensions
{
    /// <summary>
    /// Tracks progress toward the level objective. A logic pass is recorded as soon as the count is
    /// met. The win is reported only after a loop end confirms that animations have finished.
    /// </summary>
    public class GameModeCompleteDetector : BubbleObjectBase, IExtension, ISwapObserver
    {
        /// <summary>
        /// Name under which OnEnter registers GetObjectiveCompletedRatio, so other code can query
        /// progress by this key until OnExit.
        /// </summary>
        public const string objectiveCompletedRatioQuerry = "objectiveCompletedRatioQuerry";
        /// <summary>
        /// Raised by CheckFinish only after a logic pass and a settled loop end. The constructor's
        /// delegate is the first subscriber, and GameStateInfo adds itself in its OnEnter.
        /// </summary>
        public event EvtDelegate onPass;
        /// <summary>
        /// Raised when the goal is met in logic, before animations end. RefreshLogicPass raises it
        /// only on the false-to-true change, and OnAllPass raises it only if logicPass was still
        /// false.
        /// </summary>
        public event EvtDelegate onLogicPass;
        public string objective { get; private set; }
        /// <summary>
        /// Zero means every matching item must go, which only an all-pass event can report. Nonzero
        /// values are compared against counter.
        /// </summary>
        public CodeStage.AntiCheat.ObscuredTypes.ObscuredInt objectiveCount { get; private set; }
        /// <summary>
        /// Sum of the amounts from single-pass events. It can exceed objectiveCount, and the ratio
        /// clamps it to 100.
        /// </summary>
        public CodeStage.AntiCheat.ObscuredTypes.ObscuredInt counter { get; private set; }

        private Graph graph;
        /// <summary>
        /// RefreshLogicPass recomputes this from counter and objectiveCount, while OnAllPass sets
        /// it directly.
        /// </summary>
        private bool logicPass;
        /// <summary>
        /// Set by GroupPass and consumed by CheckFinish, which clears it after advancing one sub
        /// level.
        /// </summary>
        private bool groupPass;
        /// <summary>
        /// True after an unconsumed loop end. It is cleared by swaps and by a CheckFinish that
        /// finds nothing to finish.
        /// </summary>
        private bool presentationPass;
        
        public GameModeCompleteDetector(LevelData levelData, EvtDelegate onPass, Graph graph, iBoard board)
        {
            this.graph = graph;

            // The objective string selects every event name below. An unrecognised string leaves
            // all four names null, so only loopEnd is registered.
            objective = levelData.objective;
            objectiveCount = levelData.objectiveCount;
            this.onPass = onPass;
            this.board = board;

            counter = 0;

            #region All events

            // Each name stays null when the objective has no matching event. The null check after
            // each switch then skips registration, and OnExit uses the same checks to skip
            // unregistration.
            allPassEventName = null;

            // if no counter is provided, complete all objectives
            if (objectiveCount == 0)
            {
                // Only the objectives listed here get an all-pass event. For any other objective
                // with a zero count, logicPass is never set, because RefreshLogicPass requires a
                // nonzero count.
                switch (objective)
                {
                    case "cotton":
                        allPassEventName = "allCottonsDestroyed";
                        break;
                    case "crate":
                        allPassEventName = "allCratesDestroyed";
                        break;
                    case "ice":
                        allPassEventName = "allIceDestroyed";
                        break;
                    case "net":
                        allPassEventName = "allNetDestroyed";
                        break;
                    case "steel":
                        allPassEventName = "allSteelsDestroyed";
                        break;
                    case "mine":
                        allPassEventName = "allMineDestroyed";
                        break;
                    case "uber":
                        allPassEventName = "allUberGemsPassed";
                        break;
                    case "crystal":
                        allPassEventName = "allCrystalDestroyed";
                        break;
                    case "bats":
                        allPassEventName = "allBatsDestroyed";
                        break;
                    case "giftbox":
                        allPassEventName = "agde";
                        break;
                }
            }
            if (!string.IsNullOrEmpty(allPassEventName))
                EvtBase<EvtDelegate>.Register(allPassEventName, OnAllPass);

            #endregion

            #region One pass events

            singlePassEventName = null;
            // Registered regardless of objectiveCount, so counter still grows for zero-count
            // objectives even though it cannot pass them.
            switch (objective)
            {
                case "cotton":
                    singlePassEventName = "cottonDestroyed";
                    break;
                case "crate":
                    singlePassEventName = "crateDestroyed";
                    break;
                case "ice":
                    singlePassEventName = "iceDestroyed";
                    break;
                case "net":
                    singlePassEventName = "netDestroyed";
                    break;
                case "steel":
                    singlePassEventName = "steelDestroyed";
                    break;
                case "mine":
                    singlePassEventName = "mineDestroyed";
                    break;
                case "uber":
                    singlePassEventName = "uberGemsPassed";
                    break;
                case "giftbox":
                    singlePassEventName = "gde";
                    break;
                // These share one event with giftbox, so the same event drives the counter for all
                // three objectives.
                case "lolloon":
                case "color":
                    singlePassEventName = "gde";
                    break;
                case "crystal":
                    singlePassEventName = "crystalDestroyed";
                    break;
                case "bats":
                    singlePassEventName = "batDestroyed";
                    break;
            }
            if (!string.IsNullOrEmpty(singlePassEventName))
                EvtBase<EvtDelegate<int>>.Register(singlePassEventName, OnPass);

            #endregion

            #region Objective max count change events

            maxChangeEventaName = null;
            // The target can change during play through this event. The lolloon and color
            // objectives have no such event, so their target stays as loaded.
            switch (objective)
            {
                case "cotton":
                    maxChangeEventaName = "cottonMaxChange";
                    break;
                case "crate":
                    maxChangeEventaName = "crateMaxChange";
                    break;
                case "ice":
                    maxChangeEventaName = "iceMaxChange";
                    break;
                case "net":
                    maxChangeEventaName = "netMaxChange";
                    break;
                case "steel":
                    maxChangeEventaName = "steelMaxChange";
                    break;
                case "mine":
                    maxChangeEventaName = "mineMaxChange";
                    break;
                case "uber":
                    maxChangeEventaName = "uberMaxChange";
                    break;
                case "crystal":
                    maxChangeEventaName = "crystalMaxChange";
                    break;
                case "bats":
                    maxChangeEventaName = "batMaxChange";
                    break;
                case "giftbox":
                    maxChangeEventaName = "gdmce";
                    break;
            }
            if (!string.IsNullOrEmpty(maxChangeEventaName))
                EvtBase<EvtDelegate<int>>.Register(maxChangeEventaName, ChangeObjectiveMax);

            #endregion

            #region Complete logic done for objective goal group events

            groupPassEventName = null;
            // Group events let CheckFinish advance through sub levels without winning the level.
            switch (objective)
            {
                case "cotton":
                    groupPassEventName = "cottonGroupPassed";
                    break;
                case "crate":
                    groupPassEventName = "crateGroupPassed";
                    break;
                case "ice":
                    groupPassEventName = "iceGroupPassed";
                    break;
                case "net":
                    groupPassEventName = "netGroupPassed";
                    break;
                case "steel":
                    groupPassEventName = "steelGroupPassed";
                    break;
                case "mine":
                    groupPassEventName = "mineGroupPassed";
                    break;
                case "uber":
                    groupPassEventName = "uberGemGroupPassed";
                    break;
                case "crystal":
                    groupPassEventName = "crystalGroupPassed";
                    break;
                case "bats":
                    groupPassEventName = "batGroupPassed";
                    break;
                case "giftbox":
                    groupPassEventName = "gdgp";
                    break;
            }
            if (!string.IsNullOrEmpty(groupPassEventName))
                EvtBase<EvtDelegate>.Register(groupPassEventName, GroupPass);

            #endregion

            // Registered in the constructor rather than OnEnter, so loop ends are handled from
            // construction onward.
            EvtBase<EvtDelegate<Board.LoopEndState>>.Register("loopEnd", OnLoopEnd);
        }

        public void OnEnter()
        {
            // Registered only here, so the ratio query has no answer before OnEnter or after
            // OnExit.
            EvtBase<QuerryDelegate<int>>.Register(objectiveCompletedRatioQuerry, GetObjectiveCompletedRatio);
        }

        public void OnExit()
        {
            EvtBase<EvtDelegate<Board.LoopEndState>>.Unregister("loopEnd", OnLoopEnd);
            if (!string.IsNullOrEmpty(singlePassEventName))
                EvtBase<EvtDelegate<int>>.Unregister(singlePassEventName, OnPass);
            if (!string.IsNullOrEmpty(maxChangeEventaName))
                EvtBase<EvtDelegate<int>>.Unregister(maxChangeEventaName, ChangeObjectiveMax);
            if (!string.IsNullOrEmpty(allPassEventName))
                EvtBase<EvtDelegate>.Unregister(allPassEventName, OnAllPass);
            if (!string.IsNullOrEmpty(groupPassEventName))
                EvtBase<EvtDelegate>.Unregister(groupPassEventName, GroupPass);
            // Clearing the names makes a repeated OnExit skip these four unregister calls. The
            // loopEnd and query unregistrations are not guarded this way.
            allPassEventName = null;
            singlePassEventName = null;
            maxChangeEventaName = null;
            groupPassEventName = null;
            EvtBase<QuerryDelegate<int>>.Unregister(objectiveCompletedRatioQuerry, GetObjectiveCompletedRatio);
        }

        public int GetObjectiveCompletedRatio()
        {
            // With no target count, progress is all or nothing. Otherwise, for example 7 of 20
            // gives 35, capped at 100.
            return objectiveCount == 0
                ? logicPass ? 100 : 0
                : Mathf.RoundToInt(Mathf.Clamp01((float) counter/(float) objectiveCount)*100);
        }

        private string allPassEventName;
        private string singlePassEventName;
        private string maxChangeEventaName;
        private string groupPassEventName;
        private iBoard board;

        public void OnSwap()
        {
            // Any swap means presentation is in progress again, so finishing waits for the next
            // loop end.
            presentationPass = false;
        }

        private void ChangeObjectiveMax(int amount)
        {
            // Does not call RefreshLogicPass, so lowering the target below counter takes effect
            // only on the next pass event.
            objectiveCount = amount;
        }

        /// <summary>
        /// Ignored once the board is lost. The group flag is set before RefreshLogicPass, so if the
        /// group also reaches the count, CheckFinish sees logicPass first and wins the level
        /// instead of advancing a sub level.
        /// </summary>
        private void GroupPass()
        {
            if (board.loose)
                return;
            groupPass = true;

            RefreshLogicPass();

            CheckFinish();
        }

        /// <summary>
        /// Dispatches lockMovesEvent even when logicPass was already true. RefreshLogicPass, by
        /// contrast, dispatches only on the transition.
        /// </summary>
        private void OnAllPass()
        {
            if (board.loose)
                return;
            if (!logicPass)
            {
                logicPass = true;
                if (onLogicPass != null)
                    onLogicPass();
            }
            Evt.Dispatch("lockMovesEvent");
            // The counter is set to the target so that progress reads 100 and the ToString output
            // looks complete.
            counter = objectiveCount;
            CheckFinish();
        }

        /// <summary>
        /// Only logic state changes here; finishing waits until OnLoopEnd calls CheckFinish.
        /// </summary>
        private void OnPass(int completedAmount)
        {
            if (board.loose)
                return;
            counter += completedAmount;
            RefreshLogicPass();
        }

        private void RefreshLogicPass()
        {
            // Keeping the old value limits the lock dispatch and onLogicPass to the false-to-true
            // change. For example, with a target of 20, counter going from 19 to 21 fires once,
            // and further passes fire nothing.
            bool oldValue = logicPass;
            // Zero-count objectives can only pass through OnAllPass, never by counting.
            logicPass = objectiveCount != 0 && counter >= objectiveCount;
            if (!oldValue && logicPass)
            {
                Evt.Dispatch("lockMovesEvent");
                if (onLogicPass != null)
                    onLogicPass();
            }
        }

        /// <summary>
        /// A state already consumed is left alone. Setting consumed after a finish makes this
        /// handler, and any other that checks the flag, skip the same state.
        /// </summary>
        public void OnLoopEnd(Board.LoopEndState state)
        {
            if (state.consumed)
                return;
            presentationPass = true;
            if (CheckFinish())
                state.consumed = true;
        }

        /// <summary>
        /// Finishes only when presentation has settled. A logic pass wins the level; otherwise a
        /// group pass advances the sub level. If neither applies, it waits for the next loop end.
        /// </summary>
        bool CheckFinish()
        {
            // When GroupPass or OnAllPass calls this before any loop end, presentationPass is
            // false and nothing finishes. If neither pass flag is set, the flag is cleared so a
            // later event still waits for the next loop end.
            if (presentationPass)
            {
                if (logicPass)
                {
                    if (onPass != null)
                        onPass();
                    // Pairs with the lockMovesEvent dispatched when logic passed.
                    Evt.Dispatch("unlockMovesEvent");
                    return true;
                }
                else if (groupPass)
                {
                    // The flag is reset so that each group event advances exactly one sub level.
                    groupPass = false;
                    // Returning true makes OnLoopEnd mark the state consumed, so one loop end
                    // advances at most one sub level.
                    graph.PassSubLevel();
                    return true;
                }
                else
                    presentationPass = false;
            }

            return false;
        }

        public override string ToString()
        {
            // A zero count prints "pass ALL". Otherwise it prints, for example, "7/20".
            return string.Format("Objective: {0} - {1}", objective,
                objectiveCount == 0
                    ? "pass ALL"
                    : counter + "/" + objectiveCount
                );
        }
    }

    /// <summary>
    /// Combines objective and move events into a single game state. Failure flags are never cleared
    /// except outOfMoves, which added moves reset.
    /// </summary>
    public class GameStateInfo : BubbleObjectBase, IExtension
    {
        private GameModeCompleteDetector gameModesController;
        private MovesCounter movesCounter;
        /// <summary>
        /// Cached result returned by GetState. Each event handler refreshes it through
        /// CheckStateAndDispatch.
        /// </summary>
        private GameStateInfo.State lastState;
        private bool objectiveLogicAndAnimsPass;
        private bool objectiveLogicPass;
        private bool outOfMoves;
        private bool hasMoves;
        private bool noMoreMatches;
        /// <summary>
        /// Once set, this outranks every other state for the rest of the object's life.
        /// </summary>
        private bool mineExplode;

        public GameStateInfo(GameModeCompleteDetector gameModesController, MovesCounter movesCounter)
        {
            this.gameModesController = gameModesController;
            this.movesCounter = movesCounter;
            // This runs before OnEnter, so the initial state reflects only remaining moves.
            lastState = GetCurrentState();
        }

        /// <summary>
        /// Recomputes before returning, so a drop in remaining moves shows even if no event
        /// arrived.
        /// </summary>
        public State GetState()
        {
            CheckStateAndDispatch();
            return lastState;
        }

        public void OnEnter()
        {
            // Uses += so the delegate passed to the detector's constructor stays attached
            // alongside these handlers.
            gameModesController.onPass += OnPass;
            gameModesController.onLogicPass += OnLogicPass;
            EvtBase<EvtDelegate<int>>.Register("flowEventAddMoves", OnMovesAdd);
            EvtBase<EvtDelegate>.Register("flowEventGamePlayOutOfMoves", OnNoMoreMoves);
            EvtBase<EvtDelegate>.Register("flowEventGamePlayFailBecauseMine", OnMineExplode);
            EvtBase<EvtDelegate>.Register("flowEventGamePlayOutOfMatches", OnNoMoreMatches);
            EvtBase<EvtDelegate<Board.LoopEndState>>.Register("loopEnd", OnLoopEnd);
        }

        public void OnExit()
        {
            gameModesController.onPass -= OnPass;
            gameModesController.onLogicPass -= OnLogicPass;
            EvtBase<EvtDelegate<int>>.Unregister("flowEventAddMoves", OnMovesAdd);
            EvtBase<EvtDelegate>.Unregister("flowEventGamePlayOutOfMoves", OnNoMoreMoves);
            EvtBase<EvtDelegate>.Unregister("flowEventGamePlayFailBecauseMine", OnMineExplode);
            EvtBase<EvtDelegate>.Unregister("flowEventGamePlayOutOfMatches", OnNoMoreMatches);
            EvtBase<EvtDelegate<Board.LoopEndState>>.Unregister("loopEnd", OnLoopEnd);
        }

        private void OnPass()
        {
            objectiveLogicAndAnimsPass = true;
            CheckStateAndDispatch();
        }

        private void OnLogicPass()
        {
            objectiveLogicPass = true;
            CheckStateAndDispatch();
        }

        /// <summary>
        /// The move amount is not used. Only outOfMoves is cleared, so a mine explosion or an
        /// out-of-matches event still outranks Normal afterwards.
        /// </summary>
        private void OnMovesAdd(int moves)
        {
            outOfMoves = false;
            CheckStateAndDispatch();
        }

        private void OnNoMoreMoves()
        {
            outOfMoves = true;
            CheckStateAndDispatch();
        }

        private void OnMineExplode()
        {
            mineExplode = true;
            CheckStateAndDispatch();
        }

        private void OnNoMoreMatches()
        {
            noMoreMatches = true;
            CheckStateAndDispatch();
        }

        private void OnLoopEnd(Board.LoopEndState state)
        {
            CheckStateAndDispatch();
        }

        /// <summary>
        /// Stores the state only when it differs from the cached one.
        /// </summary>
        private void CheckStateAndDispatch()
        {
            State state = GetCurrentState();

            if (lastState != state)
            {
                lastState = state;
            }
        }

        /// <summary>
        /// Checks run in a fixed priority order. For example, a met objective with outOfMoves set
        /// gives NoMoreMoves. A met objective with zero remaining moves but no out-of-moves event
        /// gives Completed.
        /// </summary>
        private State GetCurrentState()
        {
            // Updated as a side effect on every call and read only by the last check below.
            hasMoves = movesCounter.remainingMoves > 0;

            // mine explode have higher priority than complete 
            if (mineExplode)
                return State.MineExplode;

            if (outOfMoves)
                return State.NoMoreMoves;

            if (noMoreMatches)
                return State.NoMoreMatches;

            // Either flag counts as completed, so Completed appears at the logic pass, before the
            // win is reported after animations.
            if (objectiveLogicAndAnimsPass || objectiveLogicPass)
                return State.Completed;
            
            if (!hasMoves)
                return State.NoMoreMoves;

            return State.Normal;
        }
        
        /// <summary>
        /// Member order is not priority; GetCurrentState decides which state wins.
        /// </summary>
        public enum State
        {
            Normal,
            Completed,
            NoMoreMoves,
            NoMoreMatches,
            MineExplode
        }
    }
}
