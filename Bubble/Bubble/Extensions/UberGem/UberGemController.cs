/*
 * Tracks gems created with the "uber" flag and nodes created with the "goal" flag, and removes
 * each such gem once it sits on a goal node. OnEnter drops definitions and gems that are off the
 * board, reports the total through maxChangeEvent, and groups the rest by their starting node's
 * group. On each refill, FilterPaths marks gems standing on goal nodes as passed and locks moves.
 * For each one it stores a callback under "onUberGemAnimCompleted" that reports progress, unlocks
 * moves and dispatches tryTriggerLoopEvent; ScheduleMatches then destroys those gems. An emptied
 * group raises groupPassed, and once every gem has passed, allGemsPassed is raised.
 */
using System;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions.UberGem
{
    using Bubble.Extensions.Obstacles;
    
    public class UberGemController : BubbleObjectBase, IExtension, IMatchScheduler, IRefillFilter
    {
        public const string allGemsPassed = "allUberGemsPassed";
        public const string gemPassed = "uberGemsPassed";
        public const string maxChangeEvent = "uberMaxChange";
        public const string groupPassed = "uberGemGroupPassed";
        
        public const string tryTriggerLoopEvent = "uber gem wants trigger engine loop";
        
        MovesCounter movesCounter;
        
        /// <summary>
        /// Gems that have reached a goal node. This set is never emptied, so each gem is counted
        /// and scheduled only once.
        /// </summary>
        HashSet<Gem> passed = new HashSet<Gem>();
        HashSet<Gem> obstacles = new HashSet<Gem>();
        List<Gem> justPassed = new List<Gem>();

        GroupsCollection<Gem> groups = new GroupsCollection<Gem>();
        /// <summary>
        /// The node each gem stood on at OnEnter. Group membership follows this starting node's
        /// group, since the gem itself moves.
        /// </summary>
        Dictionary<Gem, Node> startNodes = new Dictionary<Gem, Node>();

        /// <summary>
        /// Handlers are registered here rather than in OnEnter, so gems and nodes created while the
        /// level loads are seen.
        /// </summary>
        public UberGemController(MovesCounter movesCounter, GameModeCompleteDetector modesController)
        {
            this.movesCounter = movesCounter;
            Evt<Gem, Dictionary<string, object>>.Register("m3ObjAw", OnGemCreate);
            Evt<Gem, Dictionary<string, object>>.Register("m3ObjCh", OnGemCreate);
            Evt<Node, Dictionary<string, object>>.Register("m3ObjAw", OnNodeCreate);
        }

        /// <summary>
        /// Runs both when a gem is created and when one changes. The set check keeps the same gem
        /// from raising the reported total twice.
        /// </summary>
        private void OnGemCreate(Gem gem, Dictionary<string, object> config)
        {
            if (config.GetVal<bool>("uber"))
            {
                gem.SetIsUber(true);
                gem.isSpecial = true;
                if (!obstacles.Contains(gem))
                {
                    obstacles.Add(gem);
                    Evt<int>.Dispatch(maxChangeEvent, obstacles.Count);
                }
            }
        }

        void OnNodeCreate(Node node, Dictionary<string, object> config)
        {
            if (config.GetVal<bool>("goal"))
            {
                node.SetIsGoal(true);
            }
        }

        /// <summary>
        /// Returns the paths untouched and serves only as a per-refill hook for UpdateUberGems.
        /// </summary>
        public List<Path> FilterPaths(List<Path> paths)
        {
            UpdateUberGems();
            return paths;
        }

        public void OnEnter()
        {
            List<Gem> invalids = new List<Gem>();
            foreach (Gem obstacle in obstacles)
            {
                // Definition objects and gems no longer on a node are dropped before the total is
                // reported and the groups are built.
                if (obstacle.isDef || obstacle.parent == null)
                {
                    invalids.Add(obstacle);
                }
            }
            foreach (Gem invalid in invalids)
            {
                obstacles.Remove(invalid);
            }
            Evt<int>.Dispatch(maxChangeEvent, obstacles.Count);
            
            foreach (Gem item in obstacles)
            {
                groups.Add(item.parent.group, item);
                startNodes[item] = item.parent;
            }
        }

        public void OnExit()
        {
            Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjAw", OnGemCreate);
            Evt<Gem, Dictionary<string, object>>.Unregister("m3ObjCh", OnGemCreate);
            Evt<Node, Dictionary<string, object>>.Unregister("m3ObjAw", OnNodeCreate);
        }

        #region IMatchScheduler implementation

        /// <summary>
        /// Returns null when nothing has passed. Otherwise each just-passed gem is made breakable
        /// and becomes a one-node chain-reaction match, and the queue is cleared so it is scheduled
        /// only once.
        /// </summary>
        public HashSet<Match> ScheduleMatches(List<Path> paths, bool autoLoop)
        {
            if (justPassed.Count == 0)
            {
                return null;
            }
            HashSet<Match> matches = new HashSet<Match>();
            foreach (Gem item in justPassed)
            {
                item.unbreakable = false;
                Match m = new Match();
                m.source = Match.DestroySource.chainReaction;
                m.match = new List<Node> {item.parent};
                m.destroyType = Match.DestroyType.simple;
                matches.Add(m);
            }
            justPassed.Clear();
            return matches;
        }

        public HashSet<Match> ScheduleMatches(HashSet<Match> destroyed)
        {
            return null;
        }

        public void EndScheduleLoop()
        {
            
        }

        #endregion
        
        
        void UpdateUberGems()
        {
            Gem mustToken = null;
            if (obstacles.Count > 0)
            {
                foreach (Gem goal in obstacles)
                {
                    // Every tracked non-definition gem must sit on a node here; OnEnter has
                    // already dropped those that did not.
                    if (goal.isDef == false && goal.parent == null)
                    {
                        throw new UnityException("gem's parent is NULL: " + goal.key);
                    }
                    if (goal.isDef == false && goal.GetPassed() == false && goal.parent != null)
                    {
                        if (goal.parent.GetIsGoal())
                        {
                            if (passed.Contains(goal) == false)
                            {
                                passed.Add(goal);
                                justPassed.Add(goal);
                                goal.SetPassed(true);
                                groups.Remove((startNodes.ContainsKey(goal) ? startNodes[goal] : goal.parent).group, goal);

                                // Each passed gem adds one lock here, which its stored callback
                                // releases with one unlock.
                                movesCounter.LockMoves();

                                EvtDelegate onAnimCompleted = delegate
                                {
                                    Evt<int>.Dispatch(gemPassed, 1);
                                    movesCounter.UnlockMoves();
                                    movesCounter.OnLoopEnd(null);

                                    Evt.Dispatch(tryTriggerLoopEvent);
                                };

                                // Uses Add rather than assignment, which is sound because the
                                // passed check ensures a gem reaches this line only once.
                                goal.ext.Add("onUberGemAnimCompleted", onAnimCompleted);
                                // Remembers the last gem passed in this call, so it can carry the
                                // group's completion if a group empties.
                                mustToken = goal;
                            }
                        }
                    }
                }
            }

            // At most one empty group is handled per call; a negative result means none is
            // handled.
            int indexToRemove = groups.FindEmpty();
            if (indexToRemove >= 0)
            {
                groups.Clear(indexToRemove);
                if (mustToken != null)
                {
                    if (mustToken.ext.ContainsKey("onUberGemAnimCompleted") == false)
                    {
                        movesCounter.LockMoves();
                    }

                    EvtDelegate onGroupAnimCompleted = delegate
                    {
                        Evt<int>.Dispatch(gemPassed, 1);
                        Evt.Dispatch(groupPassed);
                        movesCounter.UnlockMoves();
                        movesCounter.OnLoopEnd(null);

                        Evt.Dispatch(tryTriggerLoopEvent);
                    };
                    
                    // Replaces that gem's own callback with one that also dispatches groupPassed,
                    // so the lock taken for it is still released exactly once.
                    mustToken.ext["onUberGemAnimCompleted"] = onGroupAnimCompleted;
                    Evt.Dispatch("groupWillPass");
                }
                else
                {
                    // When no gem passed in this call, the group is reported at once, with no
                    // callback to wait for.
                    Evt.Dispatch(groupPassed);
                }
            }

            // Once every tracked gem has passed, the set is emptied and the objective told (its win waits
            // for the loop end), and later refills do nothing.
            if (passed.Count > 0 && passed.Count == obstacles.Count)
            {
                obstacles.Clear();
                Evt.Dispatch(allGemsPassed);
            }
        }
    }

    /// <summary>
    /// Flags are stored as entries in the ext dictionaries of gems and nodes, under "isUber",
    /// "uberPassed" and "isGoal".
    /// </summary>
    public static class UberGemProperties
    {
        public static void SetIsUber(this Gem gem, bool isUber)
        {
            gem.ext.SetVal("isUber", isUber);
        }

        public static bool GetIsUber(this Gem gem)
        {
            return gem.ext.GetVal<bool>("isUber");
        }

        public static void SetPassed(this Gem gem, bool passed)
        {
            gem.ext.SetVal("uberPassed", passed);
        }
        
        public static bool GetPassed(this Gem gem)
        {
            return gem.ext.GetVal<bool>("uberPassed");
        }


        public static void SetIsGoal(this Node node, bool isGoal)
        {
            node.ext.SetVal("isGoal", isGoal);
        }

        public static bool GetIsGoal(this Node node)
        {
            return node.ext.GetVal<bool>("isGoal");
        }
    }
}
