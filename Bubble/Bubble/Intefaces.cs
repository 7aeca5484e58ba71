/*
 * Runs the turn logic of a match board whose rules come from plug-in extensions, and defines the
 * base object types its items share. Board.Add sorts each extension into one list per role
 * interface it implements, and OnEnter hands swap providers, loop triggers and loop lockers the
 * board's callbacks. A pass starts from a swap, a user match or a trigger and builds a Result
 * while it finds matches, destroys and schedules them, eats gems, refills and converts. LoopFinish
 * then either passes the Result to observers or dispatches loopEnd. Extensions must be added
 * before OnEnter, and OnExit drops every reference. BubbleObjectBase gives each object an id that
 * defines equality.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

using Garravel;

namespace Bubble {
    public class Board : BubbleObjectBase, iBoard {
        /// <summary>
        /// Dispatched by LoopFinish when an auto-loop pass produced an empty Result and no custom
        /// action or scheduled match keeps the turn going.
        /// </summary>
        public const string loopEndEvent = "loopEnd";

        #region Done

        private Graph _graph;
        public Graph graph {
            get {
                return this._graph;
            }
            private set {
                this._graph = value;
            }
        }

        /// <summary>
        /// Receives one text line per swap and per user match.
        /// </summary>
        private History _history = new History();
        public History history {
            get {
                return this._history;
            }
            private set {
                this._history = value;
            }
        }

        /// <summary>
        /// started stays false until OnEnter has run, and CheckMatches reads it to pick which nodes
        /// it scans.
        /// </summary>
        public Board() {
            this.started = false;
            this.graph = new Graph();
        }

        /// <summary>
        /// Payload of loopEnd. A fresh instance is sent per dispatch, so consumed always starts
        /// false and receivers may set it.
        /// </summary>
        public class LoopEndState {

            public bool _consumed = false;
            public bool consumed {
                get {
                    return this._consumed;
                }
                set {
                    this._consumed = value;
                }
            }
        }

        public bool started {
            get;
            private set;
        }
        
        public bool viewAnim {
            get;
            set;
        }

        #endregion Done

        /// <summary>
        /// Only fills the graph. Extensions are registered separately through Add.
        /// </summary>
        public void Init(ObjectsDefinitions gemsDefinitions, Dictionary<string, System.Object> levelDefinition, GemRandom gemRandom) {
			graph.Init(levelDefinition, gemsDefinitions, gemRandom);
        }

        /// <summary>
        /// Swap providers get both LoopOnSwap and LoopOnMatch through their SetCallback overloads,
        /// and loop triggers get Loop, a pass with no swap. Lockers receive Lock and Unlock and may
        /// return a callback that runs whenever a pass is refused while locked. Extensions added
        /// after this call get no callbacks and no OnEnter.
        /// </summary>
        public void OnEnter() {
            foreach (var extension in this.swapProviders) {
                extension.SetCallback(this.LoopOnSwap);
                extension.SetCallback(this.LoopOnMatch);
            }
            foreach (var extension in this.loopTriggers) {
                extension.SetCallback(this.Loop);
            }
            foreach (var extension in this.loopLockers) {
                Action lockedAttemptCallback;
                extension.SetCallbacks(this.Lock, this.Unlock, out lockedAttemptCallback);
                if (lockedAttemptCallback != null) {
                    this.onLockedLoopAttempt += lockedAttemptCallback;
                }
            }
            // Extension OnEnter runs before started becomes true. A CheckMatches call made from
            // inside it therefore scans graph.nodes rather than the current array.
            foreach (var extension in this.extensions) {
                extension.OnEnter();
            }
            this.started = true;
        }

        /// <summary>
        /// Extensions exit first, while every reference is still valid. Afterwards the role lists
        /// and scheduledMatches are null, so Add or a swap pass would throw NullReferenceException.
        /// The static Graph fields cleared here are shared by the whole class, not just this
        /// board's graph. A full garbage collection is then forced.
        /// </summary>
        public void OnExit() {
            foreach (var extension in this.extensions) {
                extension.OnExit();
            }
            this._graph = null;
            Graph.staticRandom = null;
            Graph.staticGraph = null;
            this._history = null;
            this.extensions = null;
            this.swapProviders = null;
            this.loopTriggers = null;
            this.matchProviders = null;
            this.matchFilters = null;
            this.destroyers = null;
            this.destroyFilters = null;
            this.refillers = null;
            this.pathFilters = null;
            this.matchSchedulers = null;
            this.resultObservers = null;
            this.swapObservers = null;
            this.gemEaters = null;
            this.gemConverters = null;
            this.customActions = null;
            this.scheduledListeners = null;
            this.afterRefillListeners = null;
            this._scheduledMatches = null;
            this.onLockedLoopAttempt = null;
            System.GC.Collect();
        }

        /// <summary>
        /// Writes to Unity's error log when the garbage collector finalizes a board.
        /// </summary>
        ~Board() {
            Debug.LogError("BOARD DESTRUCTOR");
        }

        /// <summary>
        /// Throws ArgumentException unless the extension derives from BubbleObjectBase. An
        /// extension implementing several interfaces joins every matching list. Each list keeps Add
        /// order, which decides precedence: match providers stop at the first non-empty result and
        /// filters are chained. IRefillFilter goes into pathFilters and IBeforeLoopFinishListener
        /// into afterRefillListeners. Adding the same extension twice lists it twice.
        /// </summary>
        public void Add(Extensions.IExtension extension) {
            if (!(extension is BubbleObjectBase)) {
                throw new ArgumentException("Extension " + extension.GetType().FullName + " is not derived by BubbleObjectBase.");
            }

            this.extensions.Add(extension);

            var swapProvider = extension as Extensions.ISwapProvider;
            var loopTrigger = extension as Extensions.ILoopTrigger;
            var matchProvider = extension as Extensions.IMatchProvider;
            var matchFilter = extension as Extensions.IMatchFilter;
            var destroyer = extension as Extensions.IDestroyer;
            var destroyFilter = extension as Extensions.IDestroyFilter;
            var refiller = extension as Extensions.IRefiller;
            var refillFilter = extension as Extensions.IRefillFilter;
            var resultObserver = extension as Extensions.IResultObserver;
            var swapObserver = extension as Extensions.ISwapObserver;
            var matchScheduler = extension as Extensions.IMatchScheduler;
            var gemEater = extension as Extensions.IGemEater;
            var gemConverter = extension as Extensions.IGemConverter;
            var customAction = extension as Extensions.ICustomAction;
            var scheduledListener = extension as Extensions.IScheduledListener;
            var beforeLoopFinishListener = extension as Extensions.IBeforeLoopFinishListener;
            var loopLocker = extension as Extensions.ILoopLocker;

            if (swapProvider != null) {
                this.swapProviders.Add(swapProvider);
            }
            if (loopTrigger != null) {
                this.loopTriggers.Add(loopTrigger);
            }
            if (matchProvider != null) {
                this.matchProviders.Add(matchProvider);
            }
            if (matchFilter != null) {
                this.matchFilters.Add(matchFilter);
            }
            if (destroyer != null) {
                this.destroyers.Add(destroyer);
            }
            if (destroyFilter != null) {
                this.destroyFilters.Add(destroyFilter);
            }
            if (refiller != null) {
                this.refillers.Add(refiller);
            }
            if (refillFilter != null) {
                this.pathFilters.Add(refillFilter);
            }
            if (matchScheduler != null) {
                this.matchSchedulers.Add(matchScheduler);
            }
            if (resultObserver != null) {
                this.resultObservers.Add(resultObserver);
            }
            if (swapObserver != null) {
                this.swapObservers.Add(swapObserver);
            }
            if (gemEater != null) {
                this.gemEaters.Add(gemEater);
            }
            if (gemConverter != null) {
                this.gemConverters.Add(gemConverter);
            }
            if (customAction != null) {
                this.customActions.Add(customAction);
            }
            if (scheduledListener != null) {
                this.scheduledListeners.Add(scheduledListener);
            }
            if (beforeLoopFinishListener != null) {
                this.afterRefillListeners.Add(beforeLoopFinishListener);
            }
            if (loopLocker != null) {
                this.loopLockers.Add(loopLocker);
            }

        }

        /// <summary>
        /// Returns the first extension in Add order assignable to T, or null if none is.
        /// </summary>
        public T GetExtension<T>() where T : class {
            foreach (var extension in this.extensions) {
                if (extension is T) {
                    return extension as T;
                }
            }
            return null;
        }

        /// <summary>
        /// Holds the set stored by a CheckMatches(true) call until a later call hands it out.
        /// </summary>
        private HashSet<Match> cachedMatchSet;

        /// <summary>
        /// A non-empty cached set is returned without searching. cache false hands it out and
        /// clears it; cache true keeps it. The returned set is the cached instance itself, so a
        /// caller's changes show in the cache. An empty cache is ignored and the search runs again.
        /// </summary>
        public HashSet<Match> CheckMatches(bool cache = false) {
            if (this.cachedMatchSet != null && this.cachedMatchSet.Count > 0) {
                var result = this.cachedMatchSet;
                if (!cache) {
                    this.cachedMatchSet = null;
                }
                return result;
            }

            List<Match> matchSet = new List<Match>();
            // Providers are asked in Add order, and the first one returning a non-empty list ends
            // the search. Null or empty results fall through to the next provider.
            for (int i = 0; i < this.matchProviders.Count; ++i) {
                var matchProvider = this.matchProviders[i];
                IEnumerable<Node> nodes = null;
                if (this.started) {
                    nodes = new NodeArray<Node>(this.graph.array.currentArray);
                } else {
                    nodes = this.graph.nodes;
                }

                var matches = matchProvider.FindAllMatches(nodes);
                if (matches != null) {
                    matchSet.AddRange(matches);
                    if (matches.Count > 0) {
                        break;
                    }
                }
            }

            // The HashSet merges duplicate matches. Each filter receives the previous filter's
            // output together with coreFindingMatches.
            var matchesHash = new HashSet<Match>(matchSet);

            for (int i = 0; i < this.matchFilters.Count; ++i) {
                var matchFilter = this.matchFilters[i];
                matchesHash = matchFilter.FilterMatches(matchesHash, this.coreFindingMatches);
            }

            if (cache) {
                this.cachedMatchSet = matchesHash;
            }

            return matchesHash;
        }

        /// <summary>
        /// swapAvailable is reset, then providers are asked in order. The first provider that
        /// refuses the swap stops the search at once, and one that allows it and returns matches
        /// also stops it. Example: A allows with no matches and B refuses, so the loop breaks with
        /// swapAvailable true and no matches.
        /// </summary>
        public HashSet<Match> CheckMatches(Node node1, Node node2, ref bool swapAvailable, bool force) {
            List<Match> matchSet = new List<Match>();
            swapAvailable = false;
            for (int i = 0; i < this.matchProviders.Count; ++i) {
                var matchProvider = this.matchProviders[i];
                bool isSwapAvailable = false;
                var matches = matchProvider.FindMatchesOnSwap(node1, node2, ref isSwapAvailable, force);
                if (isSwapAvailable) {
                    if (matches != null) {
                        matchSet.AddRange(matches);
                    }
                    swapAvailable = true;
                    if (matches != null && matches.Count > 0) {
                        break;
                    }
                } else {
                    break;
                }
            }
            var matchesHash = new HashSet<Match>(matchSet);
            for (int i = 0; i < this.matchFilters.Count; ++i) {
                var matchFilter = this.matchFilters[i];
                matchesHash = matchFilter.FilterMatches(matchesHash, this.coreFindingMatches);
            }
            return matchesHash;
        }

        /// <summary>
        /// True only around the CheckMatches calls made inside LoopOnSwap, false for any outside
        /// caller.
        /// </summary>
        private bool coreFindingMatches;

        private void Loop() {
            this.LoopOnSwap(null, null, false);
        }

        /// <summary>
        /// Skips match search and destroys the given match. A positive loopLock refuses the pass
        /// and only runs the locked-attempt callbacks. Pending scheduled matches are discarded
        /// first. LoopDestroy then runs with autoLoop true, so refill and finish follow.
        /// </summary>
        private void LoopOnMatch(Match match) {
            if (this.loopLock > 0) {
                if (this.onLockedLoopAttempt != null) {
                    this.onLockedLoopAttempt();
                }
                return;
            }
            var result = new Result();
            this.scheduledMatches.Clear();
            this.history.Push("USER MATCH: [" + match + "]");
            result.Add(new Result.UserMatch(match));
            result.Add(new Result.MatchFound(match));
            var matchSet = new HashSet<Match>();
            matchSet.Add(match);
            this.LoopDestroy(matchSet, result);
        }
        
        private void LoopOnSwap(Node node1, Node node2, bool force) {
            if (this.loopLock > 0) {
                if (this.onLockedLoopAttempt != null) {
                    this.onLockedLoopAttempt();
                }
                return;
            }

            var result = new Result();
            HashSet<Match> matchSet;

            if (node1 != null && node2 != null) {
                this.scheduledMatches.Clear();

                this.history.Push("SWAP: [" + node1 + "," + node2 + "]");
                result.Add(new Result.Swap(node1, node2));
                // Gems are swapped before the search, so providers see the board as it would be
                // after the move.
                this.graph.SwapGemsInNodes(node1, node2);

                bool swapAvailable = false;
                this.coreFindingMatches = true;
                matchSet = this.CheckMatches(node1, node2, ref swapAvailable, force);
                this.coreFindingMatches = false;

                // Without matches an unforced swap is undone by swapping again; a forced swap
                // stays in place.
                if (matchSet.Count == 0 && !force) {
                    this.graph.SwapGemsInNodes(node1, node2);
                }
                
                // The Result gets exactly one outcome: SwapNotAvailable, MatchNotFound, or one
                // MatchFound per match.
                if (!swapAvailable) {
                    result.Add(new Result.SwapNotAvailable(force, node1, node2));
                } else if (swapAvailable && matchSet.Count == 0) {
                    result.Add(new Result.MatchNotFound(force, node1, node2));
                } else {
                    foreach (var match in matchSet) {
                        result.Add(new Result.MatchFound(match));
                    }
                }

                // Swap observers hear only about unforced swaps that produced matches.
                if (swapAvailable && matchSet.Count > 0 && !force) {
                    foreach (var swapObserver in this.swapObservers) {
                        swapObserver.OnSwap();
                    }
                }
            } else {
                // Without a swap, pending scheduled matches take priority and the board is not
                // scanned. A match with a positive delay loses one and stays pending; one at zero
                // or below is taken now and removed. Example: delays 2 and 0 give one match now
                // and one left at delay 1.
                if (this.scheduledMatches.Count > 0) {
                    matchSet = new HashSet<Match>();
                    foreach (var match in this.scheduledMatches) {
                        if (match.scheduledDestroyDelay > 0) {
                            --match.scheduledDestroyDelay;
                        } else {
                            matchSet.Add(match);
                        }
                    }
                    this.scheduledMatches.ExceptWith(matchSet);
                } else {
                    this.coreFindingMatches = true;
                    matchSet = this.CheckMatches(false);
                    this.coreFindingMatches = false;
                }
                // When nothing matched, every converter's parameterless Convert runs. A GemConvert
                // result is added only if some node was returned.
                if (matchSet.Count == 0) {
                    var convertNodes = new HashSet<Node>();
                    foreach (var gemConverter in this.gemConverters) {
                        convertNodes.UnionWith(gemConverter.Convert());
                    }
                    if (convertNodes.Count == 0) {
                    } else {
                        result.Add(new Result.GemConvert(convertNodes));
                    }
                } else {
                    foreach (var match in matchSet) {
                        result.Add(new Result.MatchFound(match));
                    }
                }
            }
       
            // Runs even with an empty set, so a failed swap still goes through refill and finish,
            // and observers see its outcome.
            this.LoopDestroy(matchSet, result);
        }

        /// <summary>
        /// Wraps the single match in a set and forwards it to DestroyMatches.
        /// </summary>
        public void DestroyMatch(Match match, bool autoLoop) {
            var matches = new HashSet<Match>() { match };
            this.DestroyMatches(matches, false);
        }

        /// <summary>
        /// The matches are removed from the pending schedule so a later pass cannot take them
        /// again. They are then destroyed with a fresh Result. autoLoop defaults to false here,
        /// which skips refill.
        /// </summary>
        public void DestroyMatches(HashSet<Match> matches, bool autoLoop = false) {
            var result = new Result();
            foreach (var match in matches) {
                if (this.scheduledMatches.Contains(match)) {
                    this.scheduledMatches.Remove(match);
                }
            }
            this.LoopDestroy(matches, result, autoLoop);
        }

        /// <summary>
        /// Every match is marked as processed and its loose flag is ORed into loose; nothing in
        /// this class clears that flag. Destroyers add what they actually removed to destroyed, and
        /// destroy filters may prune it. Only that set drives the Destroy result, scheduling,
        /// eating and conversion.
        /// </summary>
        private void LoopDestroy(HashSet<Match> matchSet, Result result, bool autoLoop = true) {
            var destroyed = new HashSet<Match>();

            if (matchSet.Count > 0) {
                foreach (var match in matchSet) {
                    match.destroyProceeded = true;
                    this.loose |= match.GetMatchLoose();
                }
                foreach (var destroyer in this.destroyers) {
                    destroyer.DestroyMatches(matchSet, destroyed);
                }
                foreach (var destroyFilter in this.destroyFilters) {
                    destroyFilter.FilterDestroyedMatches(destroyed);
                }
                if (destroyed.Count > 0) {
                    result.Add(new Result.Destroy(destroyed));
                }
                if (destroyed.Count > 0) {
                    // Schedulers see the destroyed matches. Any matches they return join
                    // scheduledMatches as a set union, and every scheduled listener is told.
                    foreach (var matchScheduler in this.matchSchedulers) {
                        var scheduled = matchScheduler.ScheduleMatches(destroyed);
                        if (scheduled != null && scheduled.Count > 0) {
                            this.scheduledMatches.UnionWith(scheduled);
                            foreach (var scheduledListener in this.scheduledListeners) {
                                scheduledListener.OnScheduleMatches(scheduled);
                            }
                        }
                    }
                }
            }

            // Eat runs only when something was destroyed. LateEat runs after refill in LoopRefill.
            if (destroyed.Count > 0) {
                var eatNodes = new HashSet<Node>();
                foreach (var eater in this.gemEaters) {
                    eatNodes.UnionWith(eater.Eat());
                }
                if (eatNodes.Count > 0) {
                    result.Add(new Result.EatGem(eatNodes));
                }
            }

            // Without autoLoop, schedulers get an empty path list and false, and LoopFinish runs
            // with autoLoop false. Observers then receive the Result even when it is empty.
            if (autoLoop) {
                this.LoopRefill(destroyed, result, autoLoop);
            } else {
                foreach (var matchScheduler in this.matchSchedulers) {
                    var scheduled = matchScheduler.ScheduleMatches(new List<Path>(), autoLoop);
                    if (scheduled != null && scheduled.Count > 0) {
                        this.scheduledMatches.UnionWith(scheduled);
                        foreach (var scheduledListener in this.scheduledListeners) {
                            scheduledListener.OnScheduleMatches(scheduled);
                        }
                    }
                }
                this.LoopFinish(destroyed, result, new List<Path>(), autoLoop);
            }
        }

        /// <summary>
        /// While loose is true, refill, path filtering, scheduling and LateEat are all skipped, and
        /// the pass finishes with no paths. Otherwise refillers' paths are concatenated in Add
        /// order. Each path filter receives the previous filter's output, but only when some path
        /// exists.
        /// </summary>
        private void LoopRefill(HashSet<Match> destroyed, Result result, bool autoLoop = true) {
            List<Path> paths = new List<Path>();
            if (!this.loose) {
                foreach (var refiller in this.refillers) {
                    paths.AddRange(refiller.Refill());
                }
                if (paths.Count > 0) {
                    foreach (var pathFilter in this.pathFilters) {
                        paths = pathFilter.FilterPaths(paths);
                    }
                }
                foreach (var matchScheduler in this.matchSchedulers) {
                    var scheduled = matchScheduler.ScheduleMatches(paths, autoLoop);
                    if (scheduled != null && scheduled.Count > 0) {
                        this.scheduledMatches.UnionWith(scheduled);
                        foreach (var scheduledListener in this.scheduledListeners) {
                            scheduledListener.OnScheduleMatches(scheduled);
                        }
                    }
                }
                if (paths.Count > 0) {
                    result.Add(new Result.Refill(paths));
                }
                if (destroyed.Count > 0) {
                    var eatNodes = new HashSet<Node>();
                    foreach (var eater in this.gemEaters) {
                        eatNodes.UnionWith(eater.LateEat());
                    }
                    if (eatNodes.Count > 0) {
                        result.Add(new Result.EatGem(eatNodes));
                    }
                }
            }

            // Passes true for autoLoop whatever this method received.
            this.LoopFinish(destroyed, result, paths, true);
        }

        /// <summary>
        /// Before-finish listeners see the Result first and may add to it. Then every scheduler's
        /// EndScheduleLoop runs, and converters receive the destroyed matches and the refill paths.
        /// </summary>
        private void LoopFinish(HashSet<Match> destroyed, Result result, List<Path> paths, bool autoLoop = true) {

            foreach (var observer in this.afterRefillListeners) {
                observer.BeforeLoopFinish(result);
            }

            foreach (var matchScheduler in this.matchSchedulers) {
                matchScheduler.EndScheduleLoop();
            }

            if (destroyed.Count > 0) {
                var convertNodes = new HashSet<Node>();
                foreach (var gemConverter in this.gemConverters) {
                    convertNodes.UnionWith(gemConverter.Convert(destroyed, paths));
                }
                if (convertNodes.Count > 0) {
                    result.Add(new Result.GemConvert(convertNodes));
                }
            }

            // An empty Result under autoLoop decides whether the turn ends. Every custom action
            // runs, because the non-short-circuit |= evaluates each Perform. If any action
            // performed or scheduled matches remain, observers get the empty Result; otherwise
            // loopEnd is dispatched and observers are skipped.
            if (result.list.Count == 0 && autoLoop) {
                bool performed = false;
                foreach (var action in this.customActions) {
                    performed |= action.Perform(result);
                }
                if (performed || this.scheduledMatches.Count > 0) {
                    foreach (var observer in this.resultObservers) {
                        observer.OnResult(result);
                    }
                } else {
                    Evt<Board.LoopEndState>.Dispatch(Board.loopEndEvent, new Board.LoopEndState());
                }
            } else {
                foreach (var observer in this.resultObservers) {
                    observer.OnResult(result);
                }
            }
        }

        private List<Extensions.IExtension> extensions = new List<Extensions.IExtension>();

        private List<Extensions.ISwapProvider> swapProviders = new List<Extensions.ISwapProvider>();
        private List<Extensions.ILoopTrigger> loopTriggers = new List<Extensions.ILoopTrigger>();

        private List<Extensions.IMatchProvider> matchProviders = new List<Extensions.IMatchProvider>();
        private List<Extensions.IMatchFilter> matchFilters = new List<Extensions.IMatchFilter>();
        private List<Extensions.IDestroyer> destroyers = new List<Extensions.IDestroyer>();
        private List<Extensions.IDestroyFilter> destroyFilters = new List<Extensions.IDestroyFilter>();
        private List<Extensions.IRefiller> refillers = new List<Extensions.IRefiller>();
        private List<Extensions.IRefillFilter> pathFilters = new List<Extensions.IRefillFilter>();
        private List<Extensions.IMatchScheduler> matchSchedulers = new List<Extensions.IMatchScheduler>();
        private List<Extensions.IResultObserver> resultObservers = new List<Extensions.IResultObserver>();
        private List<Extensions.ISwapObserver> swapObservers = new List<Extensions.ISwapObserver>();

        private List<Extensions.IGemEater> gemEaters = new List<Extensions.IGemEater>();
        private List<Extensions.IGemConverter> gemConverters = new List<Extensions.IGemConverter>();

        private List<Extensions.ICustomAction> customActions = new List<Extensions.ICustomAction>();

        private List<Extensions.IScheduledListener> scheduledListeners = new List<Extensions.IScheduledListener>();
        private List<Extensions.IBeforeLoopFinishListener> afterRefillListeners = new List<Extensions.IBeforeLoopFinishListener>();

        private List<Extensions.ILoopLocker> loopLockers = new List<Extensions.ILoopLocker>();
        /// <summary>
        /// Lock and Unlock nest as a counter, and passes are refused while the count is above zero.
        /// </summary>
        private int loopLock;
        private void Lock() {
            this.loopLock++;
        }
        private void Unlock() {
            this.loopLock--;
        }
        /// <summary>
        /// Filled in OnEnter from the callbacks that lockers hand back, and run whenever a locked
        /// pass is refused.
        /// </summary>
        private event Action onLockedLoopAttempt;

        /// <summary>
        /// Holds matches queued by schedulers for later no-swap passes. Each match's
        /// scheduledDestroyDelay counts how many more passes it waits.
        /// </summary>
        private HashSet<Match> _scheduledMatches = new HashSet<Match>();
        public HashSet<Match> scheduledMatches {
            get {
                return this._scheduledMatches;
            }
            private set {
                this._scheduledMatches = value;
            }
        }

        /// <summary>
        /// Set by LoopDestroy from destroyed matches. While it is true, LoopRefill skips refilling.
        /// </summary>
        public bool loose {
            get;
            protected set;
        }

        public static class Events {
            public static class Interaction {
                public const string copyHistory = "m3CopyHistory";
            }
        }
    }

    public abstract class BubbleObjectBase {
        public const string forceRemove = "forceRemoveObject";

        /// <summary>
        /// One static counter is shared by every subclass, so the first object created gets id 1.
        /// </summary>
        private static long _objCounter = 0;
        public readonly long id;

        public BubbleObjectBase() {
            this.id = ++BubbleObjectBase._objCounter;
        }

        /// <summary>
        /// Equality compares ids only, regardless of runtime type. The hash casts the long id to
        /// int, so ids beyond the int range wrap, but equal objects still hash equally.
        /// </summary>
        public override bool Equals(System.Object obj) {
            var bubbleObject = obj as BubbleObjectBase;
            return bubbleObject != null && this.id == bubbleObject.id;
        }

        public override int GetHashCode() {
            return (int)this.id;
        }
    }

    public abstract class BubbleObject<T> : BubbleObjectBase where T : BubbleObject<T> {
        public const string onCreateEvent = "m3ObjAw";
        public const string onChangeEvent = "m3ObjCh";
        public const string onDestroyEvent = "m3ObjDe";

        /// <summary>
        /// ext holds free-form per-object data, and childs holds at most one child per child type.
        /// </summary>
        public Dictionary<string, System.Object> ext = new Dictionary<string, System.Object>();
        public Dictionary<Type, BubbleObjectBase> childs = new Dictionary<Type, BubbleObjectBase>();

        /// <summary>
        /// onCreateEvent is dispatched from the base constructor, so listeners receive the object
        /// before the derived constructor's body runs.
        /// </summary>
        public BubbleObject(Dictionary<string, System.Object> config) {
            Evt<T, Dictionary<string, System.Object>>.Dispatch(BubbleObject<T>.onCreateEvent, this as T, config);
        }

        /// <summary>
        /// Copies the source's ext entries into a new dictionary, so later key changes on either
        /// side stay separate while the values themselves are shared. childs is left untouched.
        /// </summary>
        public virtual void SwitchTo(BubbleObject<T> obj) {
            this.ext = new Dictionary<string, System.Object>(obj.ext);
        }
    }

    public static class BubbleObjectProperties {
        /// <summary>
        /// Children are keyed by T2, so setting a second child of the same type replaces the first.
        /// </summary>
        public static void SetChild<T1, T2>(this T1 parent, T2 child) where T1 : BubbleObject<T1> where T2 : BubbleObject<T2> {
            var type = typeof(T2);
            if (parent.childs.ContainsKey(type)) {
                parent.childs[type] = child;
            } else {
                parent.childs.Add(type, child);
            }
        }
        /// <summary>
        /// Returns null when no child of type T2 was stored.
        /// </summary>
        public static T2 GetChild<T1, T2>(this T1 parent) where T1 : BubbleObject<T1> where T2 : BubbleObject<T2> {
            var type = typeof(T2);
            BubbleObjectBase result = null;
            parent.childs.TryGetValue(type, out result);
            return result as T2;
        }
    }

    public class Edge : BubbleObjectBase {
        public Node node1;
        public Node node2;
        public bool match;

        /// <summary>
        /// Reads the optional bool "match" (false when absent) and the required int pairs "n1" and
        /// "n2". The pairs are shifted by minOfset into the array's local coordinates before the
        /// nodes are looked up. A missing key throws from the dictionary indexer. A value that is
        /// not an int[] becomes null and fails when indexed.
        /// </summary>
        public Edge(Dictionary<string, System.Object> config, Vector2i minOfset, GraphArray array) {
            this.match = config.ContainsKey("match") ? (bool)config["match"] : false;
            var array1 = config["n1"] as int[];
            var array2 = config["n2"] as int[];
            var v1 = new Vector2i(array1[0], array1[1]);
            var v2 = new Vector2i(array2[0], array2[1]);
            var lv1 = v1 - minOfset;
            var lv2 = v2 - minOfset;
            this.node1 = array.GetGlobalNode(lv1.x, lv1.y);
            this.node2 = array.GetGlobalNode(lv2.x, lv2.y);
            // Both end nodes record the edge, so it can be found from either one.
            this.node1.edges.Add(this);
            this.node2.edges.Add(this);
        }

        public Edge(Node node1, Node node2) {
            this.node1 = node1;
            this.node2 = node2;
            this.match = false;
            this.node1.edges.Add(this);
            this.node2.edges.Add(this);
        }

        /// <summary>
        /// Returns the other end, or null when n is neither end.
        /// </summary>
        public Node GetNext(Node n) {
            return n == this.node1 ? this.node2 : n == this.node2 ? this.node1 : null;
        }
    }
}
