/*
 * Runs mine gems. Gems created with a "mine" flag become obstacles with a move timer, and timers
 * count down per move made in the current board area. A mine whose timer runs out first pauses the
 * loop; if it is still due after the pause, it explodes and the level is lost. Creation events are
 * subscribed in the constructor, so mines must be created before OnEnter. OnEnter drops default or
 * unparented gems, sets timers from per-node "mc" values and groups mines by node group. OnLoopEnd
 * drives the State machine using the callbacks from SetCallbacks and SetCallback, and
 * FilterDestroyedMatches removes mines destroyed by play and sends progress events.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Bubble.Extensions
{
    namespace Mine
    {
        public class MineController : BubbleObjectBase, IDestroyFilter, IExtension, ILoopLocker, ILoopTrigger
        {
            /// <summary>
            /// Moves forward one step per handled loop end. The exception is waitingForMoves, which
            /// returns to idle when no mine is due after the pause.
            /// </summary>
            public enum State { idle, waitingForMoves, mineExploding, fail }

            public const string gameplayBeforeMineReturn = "gameplayBeforeMineReturn";
            public const string gameplayBeforeMineReturnSurrender = "gameplayBeforeMineReturnSurrender";
            public const string allMineDestroyedEvent = "allMineDestroyed";
            public const string mineDestroyedEvent = "mineDestroyed";
            public const string maxChangeEvent = "mineMaxChange";
            public const string groupPassed = "mineGroupPassed";

            /// <summary>
            /// The live mines. Removal from this set is what stops a mine from ticking or
            /// exploding.
            /// </summary>
            private HashSet<Gem> obstacles = new HashSet<Gem>();
            /// <summary>
            /// Mines keyed by their node's group. A group emptied by player destruction is cleared
            /// and reported as passed.
            /// </summary>
            private GroupsCollection<Gem> groups = new GroupsCollection<Gem>();
            private int minesAtStart;
            private int currentAmountOfMines;
            private EvtDelegate onLoose;
            /// <summary>
            /// The area index recorded for each move, used in order by UpdateTimers when the loop
            /// ends.
            /// </summary>
            private Queue<int> movesPerformedInBoards = new Queue<int>();
            private bool enabled;
            private int movesPerformedInLoop;
            private Action lockLoop;
            private Action unlockLoop;
            private EvtDelegate triggerLoop;
            private State state;
            private WeakBoard board;
            /// <summary>
            /// The starting timer for each node, taken from the node config's "mc" value. Nodes
            /// without a positive value are absent and fall back to 0.
            /// </summary>
            private Dictionary<Node, int> mineCounterInitialValues = new Dictionary<Node, int>();


            public MineController(EvtDelegate onLoose, out EvtDelegate<int> onAddMoves, WeakBoard board)
            {
                this.onLoose = onLoose;
                this.board = board;
                // Gives the caller a delegate that adds the given count to every live mine's
                // timer.
                onAddMoves = OnAddMoves;
                Evt<Node, Dictionary<string, object>>.Register("m3ObjAw", OnNodeCreate);
                Evt<Gem, Dictionary<string, object>>.Register("m3ObjAw", OnMineCreate);
                Evt<Gem, Dictionary<string, object>>.Register("m3ObjCh", OnMineCreate);
            }

            private void OnMineCreate(Gem gem, Dictionary<string, object> config)
            {
                if (config.GetVal<bool>("mine"))
                {
                    gem.SetIsMine(true);
                    gem.isSpecial = true;
                    // Default gems and gems already tracked are skipped. A gem reported by both
                    // "m3ObjAw" and "m3ObjCh" is therefore counted once.
                    if (!gem.isDef && !obstacles.Contains(gem))
                    {
                        obstacles.Add(gem);
                        minesAtStart++;
                        currentAmountOfMines++;
                    }
                }
            }

            public void OnEnter()
            {
                // If there are no mines at this point, the loop and move events are never
                // subscribed, so mines added later do not tick.
                enabled = obstacles.Count > 0;
                if (enabled)
                {
                    List<Gem> toRemove = new List<Gem>();
                    foreach (Gem gem in obstacles)
                    {
                        if (gem.isDef || gem.parent == null)
                        {
                            toRemove.Add(gem);
                        }
                        else
                        {
                            // The timer comes from the parent node's "mc" value, or 0 when there
                            // is none. The node events must therefore arrive before OnEnter to
                            // take effect.
                            int timer = mineCounterInitialValues.ContainsKey(gem.parent) ? mineCounterInitialValues[gem.parent] : 0;
                            gem.SetMineTimer(timer);
                            groups.Add(gem.parent.group, gem);
                        }
                    }
                    foreach (Gem gem in toRemove)
                    {
                        obstacles.Remove(gem);
                        // Dropped gems leave currentAmountOfMines, while minesAtStart keeps the
                        // original count.
                        currentAmountOfMines--;
                    }
                    toRemove.Clear();
                    Evt<int>.Dispatch(maxChangeEvent, obstacles.Count);
                    Evt<Board.LoopEndState>.Register("loopEnd", OnLoopEnd);
                    Evt<int, int>.Register("m3Move", OnMove);
                }
            }

            public void OnExit()
            {
                Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjAw", OnMineCreate);
                Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjCh", OnMineCreate);
                Evt<Node, Dictionary<string, object>>.Unregister("m3ObjAw", OnNodeCreate);
                if (enabled)
                {
                    Evt<Board.LoopEndState>.Unregister("loopEnd", OnLoopEnd);
                    Evt<int, int>.Unregister("m3Move", OnMove);
                }
                // These are unregistered even when the mode is disabled or idle, since a pending
                // pause may still have them registered.
                Evt.Unregister(gameplayBeforeMineReturn, OnGamePlayAfterAddMoves);
                Evt.Unregister(gameplayBeforeMineReturnSurrender, OnGamePlayAfterSurrender);
                lockLoop = null;
                unlockLoop = null;
                triggerLoop = null;
                board = null;
            }

            public void SetCallbacks(Action lockLoop, Action unlockLoop, out Action onLockedLoopAttempt)
            {
                this.lockLoop = lockLoop;
                this.unlockLoop = unlockLoop;
                // The returned handler only logs an error.
                onLockedLoopAttempt = LockedLoopAttempt;
            }

            public void SetCallback(EvtDelegate callback)
            {
                triggerLoop = callback;
            }

            private void LockedLoopAttempt()
            {
                Debug.LogError("LockedLoopAttempt");
            }

            public void FilterDestroyedMatches(HashSet<Match> destroyed)
            {
                if (enabled)
                {
                    int destroyedMines = 0;
                    foreach (Match match in destroyed)
                    {
                        foreach (Gem gem in match.destroyedGems)
                        {
                            if (gem != null && gem.GetIsMine())
                            {
                                obstacles.Remove(gem);
                                // Mines removed by a loss match (the explosion itself) leave
                                // obstacles, but they do not count as destroyed and do not leave
                                // their group.
                                if (!match.GetMatchLoose())
                                {
                                    groups.Remove(gem.parent.group, gem);
                                    destroyedMines++;
                                }
                            }
                        }
                    }

                    if (destroyedMines > 0)
                    {
                        // A non-negative index means an empty group was found. At most one group
                        // is cleared and reported per call.
                        int emptyGroup = groups.FindEmpty();
                        if (emptyGroup >= 0)
                        {
                            groups.Clear(emptyGroup);
                            Evt.Dispatch(groupPassed);
                        }

                        currentAmountOfMines -= destroyedMines;
                        Evt<int>.Dispatch(mineDestroyedEvent, destroyedMines);
                        // Example: 3 mines at start, 2 destroyed earlier and 1 now. The count
                        // reaches 0 and the all-destroyed event fires.
                        if (minesAtStart > 0 && currentAmountOfMines <= 0)
                        {
                            Evt.Dispatch(allMineDestroyedEvent);
                        }
                    }
                }
            }

            private void OnNodeCreate(Node node, Dictionary<string, object> config)
            {
                if (config != null)
                {
                    // Only positive counters are stored. Dictionary.Add throws if the same node
                    // reports twice.
                    var mt = config.GetVal<int>("mc", 0);
                    if (mt > 0)
                    {
                        mineCounterInitialValues.Add(node, mt);
                    }
                }
            }

            void OnMove(int moves, int maxMoves)
            {
                movesPerformedInLoop++;
                // Records the area that is active at move time, so UpdateTimers can skip moves
                // from areas already left.
                movesPerformedInBoards.Enqueue(board.graph.array.currentAreaIndex);
            }

            /// <summary>
            /// Both replies end the pause the same way. Each one unsubscribes the pair, unlocks the
            /// loop and triggers a new loop, whose end then re-checks the mines while in
            /// waitingForMoves.
            /// </summary>
            void OnGamePlayAfterAddMoves()
            {
                Evt.Unregister(gameplayBeforeMineReturn, OnGamePlayAfterAddMoves);
                Evt.Unregister(gameplayBeforeMineReturnSurrender, OnGamePlayAfterSurrender);
                unlockLoop();
                triggerLoop();
            }

            void OnGamePlayAfterSurrender()
            {
                Evt.Unregister(gameplayBeforeMineReturn, OnGamePlayAfterAddMoves);
                Evt.Unregister(gameplayBeforeMineReturnSurrender, OnGamePlayAfterSurrender);
                unlockLoop();
                triggerLoop();
            }

            private void OnLoopEnd(Board.LoopEndState state)
            {
                // A loop end already consumed by another listener is ignored, including the timer
                // update, so its moves stay queued for a later loop end.
                if (!state.consumed)
                {
                    UpdateTimers();
                    switch (this.state)
                    {
                        case State.idle:
                            // The first time a mine is due, the loop is locked and a flow event is
                            // sent. The controller then waits for one of the two
                            // gameplayBeforeMineReturn replies.
                            if (SomeMineShouldExplode())
                            {
                                state.consumed = true;
                                this.state = State.waitingForMoves;
                                lockLoop();
                                Evt.Register(gameplayBeforeMineReturn, OnGamePlayAfterAddMoves);
                                Evt.Register(gameplayBeforeMineReturnSurrender, OnGamePlayAfterSurrender);
                                Evt.Dispatch("flowEventGamePlayMineWillExplode");
                            }
                            break;
                        case State.waitingForMoves:
                            // After the pause the mines are checked again. Added moves can lift
                            // timers back above zero, which returns the machine to idle.
                            if (SomeMineShouldExplode())
                            {
                                state.consumed = true;
                                this.state = State.mineExploding;
                                PerformExplode();
                            }
                            else
                            {
                                this.state = State.idle;
                            }
                            break;
                        case State.mineExploding:
                            // The loop end that follows the explosion leads to the loss callback.
                            state.consumed = true;
                            this.state = State.fail;
                            PerformLoose();
                            break;
                        case State.fail:
                            Debug.LogError("not allowed state");
                            break;
                    }
                }
            }
            private void OnAddMoves(int addMoves)
            {
                foreach (Gem gem in obstacles)
                {
                    gem.SetMineTimer(gem.GetMineTimer() + addMoves);
                }
            }

            private void UpdateTimers()
            {
                List<Gem> removeGems = new List<Gem>();
                // Each queued move lowers every mine on an unlocked node by one, stopping at 0.
                // Moves recorded in an area earlier than the current one are dropped. Example: a
                // timer of 3 with two moves queued in the current area ends at 1.
                for (; movesPerformedInLoop > 0; movesPerformedInLoop--)
                {
                    int index = movesPerformedInBoards.Dequeue();
                    if (index < board.graph.array.currentAreaIndex)
                    {
                        continue;
                    }
                    foreach (Gem gem in obstacles)
                    {
                        if (gem.parent == null)
                        {
                            removeGems.Add(gem);
                        }
                        else
                        {
                            if (gem.parent.locked)
                            {
                                continue;
                            }
                            int timer = gem.GetMineTimer();
                            if (timer > 0)
                            {
                                gem.SetMineTimer(timer - 1);
                            }
                        }
                    }
                    // Gems with no parent node leave the live set and the live count, which can
                    // complete the all-mines-destroyed check.
                    obstacles.Substract(removeGems);
                    currentAmountOfMines -= removeGems.Count;
                    if (removeGems.Count > 0 && minesAtStart > 0 && currentAmountOfMines <= 0)
                    {
                        Evt.Dispatch(allMineDestroyedEvent);
                    }
                    removeGems.Clear();
                }
            }

            private void PerformExplode()
            {
                HashSet<Match> matches = new HashSet<Match>();
                foreach (Gem gem in obstacles)
                {
                    // -1 is GetMineTimer's default for a mine that has no stored timer. It is
                    // reset to the node's initial value before the test.
                    if (gem.GetMineTimer() == -1)
                    {
                        gem.SetMineTimer(mineCounterInitialValues.ContainsKey(gem.parent) ? mineCounterInitialValues[gem.parent] : 0);
                    }
                    // When called from OnLoopEnd, UpdateTimers has already drained
                    // movesPerformedInLoop to zero, so this test is timer <= 0.
                    if (gem.GetMineTimer() - movesPerformedInLoop <= 0)
                    {
                        Node node = gem.parent;
                        Match match = new Match();
                        match.match = new List<Node> { node };
                        match.source = Match.DestroySource.chainReaction;
                        match.destroyType = Match.DestroyType.simple;
                        // Marked as a loss match, so FilterDestroyedMatches does not count these
                        // mines as destroyed by the player.
                        match.SetMatchLoose(true);
                        matches.Add(match);
                        match.strength = 3;
                    }
                }
                board.DestroyMatches(matches, false);
            }

            private void PerformLoose()
            {
                if (onLoose != null)
                {
                    onLoose();
                    onLoose = null;
                }
            }

            private bool SomeMineShouldExplode()
            {
                if (obstacles.Count > 0)
                {
                    foreach (Gem gem in obstacles)
                    {
                        // Mines on locked nodes or without a node are never due.
                        if (gem.parent != null && !gem.parent.locked && gem.GetMineTimer() - movesPerformedInLoop <= 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public static class MineProperties
        {
            public static void SetIsMine(this Gem gem, bool isMine)
            {
                gem.ext.SetVal("mine", isMine);
            }

            public static bool GetIsMine(this Gem gem)
            {
                return gem.ext.GetVal<bool>("mine");
            }

            public static void SetMineTimer(this Gem gem, int timer)
            {
                gem.ext.SetVal("mineTimer", timer);
            }

            /// <summary>
            /// The default of -1 marks a mine with no stored timer; PerformExplode replaces it with
            /// the node's initial value.
            /// </summary>
            public static int GetMineTimer(this Gem gem)
            {
                return gem.ext.GetVal<int>("mineTimer", -1);
            }
        }
    }
}
