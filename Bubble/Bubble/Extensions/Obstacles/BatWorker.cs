/*
 * Runs the bat obstacle: it places bats from level config, locks their host nodes, and moves each
 * bat that is knocked off its node to a new random node. AddBat fills obstacles and the counters
 * during setup, and OnEnter dispatches the starting total and puts those nodes into groups. During
 * a match, ProcessMatch and ProcessMatchNeighbours ask the parent controller to take lives, and
 * Destroy switches the bat's state and sorts each destroyed bat into scarriedBats (hit from
 * another node) or removedBats (hit on its own node). BeforeLoopFinish then parks scarried bats
 * while matches remain, or relocates them and the parked ones once the board is quiet, reports
 * destroyed counts and group completion, and clears the per-loop sets.
 */
namespace Bubble.Extensions.Obstacles {
    using System.Collections.Generic;
    using Garravel;

    public class BatWorker : BubbleObjectBase, IObstacleWorker {
        /// <summary>
        /// MoveBatsToWaitingArea writes onBatRelease and MoveBatsToAnotherPlace writes onBatMove
        /// under the bat's "animationDelegateedEvent" ext key.
        /// </summary>
        public const string onBatRelease                                            = "onBatRelease";
        public const string onBatMove                                               = "onBatMove";
        public const string allBatDestroyedEvent                                    = "allBatsDestroyed";   // param: empty
        public const string batDestroyedEvent                                       = "batDestroyed";       // param: int
        public const string maxChangeEventBats                                      = "batMaxChange";       // param: int
        public const string batGroupPassed                                          = "batGroupPassed";     // param: empty

        ITimeEstimator destroyEstimator;
        ITimeEstimator refillEstimator;

        ObjectsDefinitions definitions;
        iBoard board;

        /// <summary>
        /// Nodes whose bat was hit during the current match, whether or not the hit destroyed it;
        /// handed to the match and replaced in EndProcessMatch.
        /// </summary>
        HashSet<Node> destroyedBats                                                 = new HashSet<Node>();
        /// <summary>
        /// Per match, the nodes already hit, so one match hits a bat once unless its destroy type
        /// contains "prism" or "fish"; emptied only in EndProcess.
        /// </summary>
        Dictionary<Match, HashSet<Node>> processedNodes                             = new Dictionary<Match, HashSet<Node>>();

        /// <summary>
        /// Bats destroyed by a hit coming from another node; these are relocated or parked in
        /// BeforeLoopFinish, and their nodes are kept alongside so ProcessMatch can still find them
        /// after the Bat child is gone.
        /// </summary>
        HashSet<Bat> scarriedBats                                                   = new HashSet<Bat>();
        HashSet<Node> scarriedBatsParents                                           = new HashSet<Node>();
        /// <summary>
        /// Bats destroyed on their own node, or taken out of scarriedBats by a fish match; only
        /// these are counted toward currentAmountOfBats in BeforeLoopFinish.
        /// </summary>
        HashSet<Bat> removedBats                                                    = new HashSet<Bat>();
        /// <summary>
        /// Bats held across loops while the board still has matches; restored onto new nodes in the
        /// first loop that ends with none.
        /// </summary>
        HashSet<Bat> waitingArea                                                    = new HashSet<Bat>();

        /// <summary>
        /// Nodes given a bat at setup; relocated bats go into groups only, not into this set.
        /// </summary>
        HashSet<Node> obstacles                                                     = new HashSet<Node>();
        GroupsCollection<Node> groups                                               = new GroupsCollection<Node>();
        /// <summary>
        /// Raised only by setup and lowered by ForceRemove, so it is the number of placed bats, not
        /// the number alive.
        /// </summary>
        int batsAtStart                                                             = 0;
        int currentAmountOfBats                                                     = 0;
        /// <summary>
        /// The "bat" definition; every relocated or restored bat is built from it, not from the
        /// state the bat had when it left.
        /// </summary>
        Bat batDefinition                                                           = null;

        public BatWorker(ObjectsDefinitions definitions, iBoard board, ITimeEstimator destroyEstimator, ITimeEstimator refillEstimator) {
            this.definitions = definitions;
            this.board = board;
            this.destroyEstimator = destroyEstimator;
            this.refillEstimator = refillEstimator;
            this.batDefinition = definitions.GetDef<Bat>("bat");
        }

        public System.Type obstacleType {
            get { return typeof(Bat); }
        }

        /// <summary>
        /// Layer 5 is this worker's own layer and 2 is the layer CottonWorker reports.
        /// </summary>
        static int[] _influenceLayers                                               = new int[] { 5, 2 };
        public int layer {
            get { return 5; }
        }
        public static int Layer {
            get { return 5; }
        }

        public int[] influenceLayers {
            get { return _influenceLayers; }
        }

        public ObstacleController parent { get; set; }

        #region IWorkerBehaviour

        /// <summary>
        /// Groups are filled here from the setup nodes, so the starting count dispatched is the
        /// total from all CreateObstacle calls made before entry.
        /// </summary>
        public void OnEnter() {
            Evt<int>.Dispatch(maxChangeEventBats, batsAtStart);

            foreach (Node node in obstacles) {
                groups.Add(node.group, node);
            }
        }
        /// <summary>
        /// Only the definition and board references are dropped; later calls that reach definitions
        /// or board dereference null.
        /// </summary>
        public void OnExit() {
            definitions = null;
            board = null;
        }

        /// <summary>
        /// A bat comes either from a "bat" key or from a "gem" key that names no Gem definition but
        /// resolves to a Bat. In the second case the "gem" entry is set to null before the bat is
        /// added.
        /// </summary>
        public void CreateObstacle(Node node, Dictionary<string, object> config) {
            Bat bat = null;
            string type = config.GetVal<string>("bat");

            if (!string.IsNullOrEmpty(type)) {
                bat = definitions.GetDef<Bat>(type);

                AddBat(node, bat);
            } else {
                type = config.GetVal<string>("gem");
                if (!string.IsNullOrEmpty(type)) {
                    Gem gemDef = definitions.GetDef<Gem>(type);

                    if (gemDef == null) {
                        BubbleObjectBase def = definitions.GetDef(type);
                        if (def is Bat) {
                            config.SetVal("gem", (object)null);

                            bat = def as Bat;
                            AddBat(node, bat);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null definition adds nothing. Otherwise a copy of the definition is placed on the
        /// node, its moves are routed through MoveBat, and the node is locked against moving out,
        /// touch and matching while the bat sits there.
        /// </summary>
        private void AddBat(Node node, Bat batDef) {
            if (batDef != null) {
                Bat bat = new Bat(batDef);

                bat.onMoveDelegate = this.MoveBat;
                node.SetChild(bat);

                node.LockMoveOut();
                node.LockTouch();
                node.LockMatch();

                bat.parent = node;
                obstacles.Add(node);

                batsAtStart++;
                currentAmountOfBats++;
            }
        }
        /// <summary>
        /// Same placement as AddBat, but the node goes straight into groups and neither obstacles
        /// nor the counters change, because a returned bat replaces one already counted.
        /// </summary>
        private Bat ReturnBat(Node node, Bat batDef) {
            if (batDef != null) {
                Bat bat = new Bat(batDef);

                bat.onMoveDelegate = this.MoveBat;
                node.SetChild(bat);

                node.LockMoveOut();
                node.LockTouch();
                node.LockMatch();

                bat.parent = node;
                groups.Add(node.group, node);

                return bat;
            }
            return null;
        }

        /// <summary>
        /// Group membership changes only when the node actually changes. The old node then loses
        /// its Bat child and locks, and the target takes them over. bat.parent must be non-null on
        /// entry. The method always returns true.
        /// </summary>
        bool MoveBat(Bat bat, Node target) {
            Node prevNode = bat.parent;

            if (prevNode != target) {
                if (prevNode != null) {
                    groups.Remove(prevNode.group, prevNode);
                }
                if (target != null) {
                    groups.Add(target.group, target);
                }
            }

            bat.parent.childs.Remove(typeof(Bat));
            bat.parent.UnlockMoveOut();
            bat.parent.UnlockTouch();
            bat.parent.UnlockMatch();

            bat.parent = target;
            bat.parent.LockMoveOut();
            bat.parent.LockTouch();
            bat.parent.LockMatch();

            return true;

        }

        /// <summary>
        /// Undoes AddBat for a bat that must have a parent node. It lowers both counters, so the
        /// starting total the worker uses shrinks too.
        /// </summary>
        public void ForceRemove(BubbleObjectBase bObject) {
            Bat bat = bObject as Bat;

            Node parent = bat.parent;

            parent.childs.Remove(bat.GetType());

            parent.UnlockMoveOut();
            parent.UnlockTouch();
            parent.UnlockMatch();

            groups.Remove(parent.group, parent);

            this.obstacles.Remove(parent);

            batsAtStart--;
            currentAmountOfBats--;
        }

        /// <summary>
        /// Hits one bat on target for a match started at node. It returns true when the hit is
        /// applied, and false when there is no live bat, the node was already hit by this match, or
        /// the hit is deferred.
        /// </summary>
        public bool Destroy(Node node, Match match, Node target) {
            Bat bat = target.GetChild<Bat>();

            if (!processedNodes.ContainsKey(match)) {
                processedNodes.Add(match, new HashSet<Node>());
            }
            HashSet<Node> processedDestroyNodes = processedNodes[match];

            // processedDestroyNodes is the same set stored in processedNodes, so adding to it
            // records the hit for the rest of the process.
            if (bat != null && !bat.destroyed && !processedDestroyNodes.Contains(target)) {
                string destroyType = match.destroyType.ToString().ToLower();
                if (!destroyType.Contains("prism") && !destroyType.Contains("fish")) {
                    processedDestroyNodes.Add(target);
                }

                Vector2i delta = target.position - node.position;
                // A squared distance of 1 means target is orthogonally adjacent to node, e.g. a
                // delta of (0,1). If a follow-up match in nextMatches covers target and has not
                // yet hit it, this match leaves the bat to that one.
                if (delta.sqrMagnitude == 1) {
                    foreach (Match testMatch in match.nextMatches) {
                        if(testMatch.match.Contains(target)) {
                            if (!processedNodes.ContainsKey(testMatch) 
                                  || !processedNodes[testMatch].Contains(target)) {
                                return false;
                            }
                        }
                    }
                } 

                destroyedBats.Add(target);

                bat.SwitchTo(bat.next);

                bat.TakeLiveForMatch(match);

                // Keeps a hit bat from starting before the node that hit it. For example, if node
                // starts at 0.3 and target at 0.2, target is pushed to 0.4.
                if (node != target) {
                    float startDelayNode = SynchronizedDestroyerProperties.GetStartDelay(match, node);
                    float startDelayTarget = SynchronizedDestroyerProperties.GetStartDelay(match, target);
                    if (startDelayTarget < startDelayNode) {
                        SynchronizedDestroyerProperties.SetStartDelay(match, target, startDelayNode + 0.1f);
                    }
                }

                if (bat.destroyed) {
                    groups.Remove(target.group, target);

                    target.UnlockMoveOut();
                    target.UnlockTouch();
                    target.UnlockMatch();

                    // A bat knocked out from another node is relocated later; one destroyed on its
                    // own node is counted as gone.
                    if (node != target) {
                        scarriedBats.Add(bat);
                        scarriedBatsParents.Add(target);
                    } else {
                        removedBats.Add(bat);
                    }
                }

                return true;
            }
            return false;
        }
        /// <summary>
        /// A live bat on the node loses lives through the controller, and its index goes into mask.
        /// A node that lost its bat to a hit from elsewhere is checked for fish matches: that bat
        /// moves from scarriedBats to removedBats, so it is counted as destroyed instead of
        /// relocated.
        /// </summary>
        public bool ProcessMatch(Node node, int nodeIndex, Match match, HashSet<int> mask) {
            Bat bat = node.GetChild<Bat>();
            if (bat != null) {
                if (!bat.destroyed) {
                    parent.TakeLivesFromProperLayers(node, match, node);

                    mask.Add(nodeIndex);

                    return true;
                }
            } else {
                if (scarriedBatsParents.Contains(node)) {
                    if (Fish.FishProperties.GetIsFish(match)) {
                        foreach(Bat currentBat in scarriedBats) {
                            if (currentBat != null && currentBat.parent == node) {
                                bat = currentBat;
                                break;
                            }
                        }

                        if (bat != null) {
                            scarriedBats.Remove(bat);
                            removedBats.Add(bat);

                            mask.Add(nodeIndex);

                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// For each neighbour across a match edge that is not locked, a spawner or a portal, a live
        /// bat there loses lives through the controller. The method always returns false and never
        /// touches mask.
        /// </summary>
        public bool ProcessMatchNeighbours(Node node, int nodeIndex, Match match, HashSet<int> mask) {
            foreach (Edge edge in node.edges) {
                if (edge.match) {
                    Node neighbour = edge.GetNext(node);
                    if (neighbour != null && !neighbour.locked && !neighbour.spawner && !neighbour.portal) {
                        Bat bat = neighbour.GetChild<Bat>();

                        if (bat != null && !bat.destroyed) {
                            parent.TakeLivesFromProperLayers(node, match, neighbour);
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Passes the recorded nodes to the match and removes the Bat child from each. A new set is
        /// allocated rather than clearing the old one, so the set the match received is not emptied
        /// afterwards.
        /// </summary>
        public void EndProcessMatch(Match match) {
            match.SetDestroyedChilds<Bat>(destroyedBats);

            foreach (Node node in destroyedBats) {
                node.childs.Remove(typeof(Bat));
            }

            destroyedBats = new HashSet<Node>();
        }
        /// <summary>
        /// Clearing here, not per match, keeps the one-hit-per-match rule across every match of a
        /// process.
        /// </summary>
        public void EndProcess() {
            processedNodes.Clear();
        }
        public bool CustomActionPerform(Result result) {
            return false;
        }

        /// <summary>
        /// Drops bats counted as removed from scarriedBats, so a bat is never both counted and
        /// relocated. Pending matches are those already scheduled or found by CheckMatches(true).
        /// </summary>
        public void BeforeLoopFinish(Result result) {
            scarriedBats.ExceptWith(removedBats);

            HashSet<Match> scheduledMatches = board.scheduledMatches;
            bool someMatches = (scheduledMatches != null && scheduledMatches.Count > 0) 
                                 || board.CheckMatches(true).Count > 0;

            if (someMatches) {
                MoveBatsToWaitingArea(result);
            } else {
                MoveBatsToAnotherPlace(result);
                RestoreBatsFromWaitingArea(result);
            }

            // Only bats whose destroyed flag is set count. For example, if three bats were removed
            // and two are destroyed, currentAmountOfBats drops by 2 and batDestroyedEvent carries
            // 2.
            if (removedBats.Count > 0) {
                int destroyedBatsCount = 0;

                foreach (Bat bat in removedBats) {
                    if (bat.destroyed) {
                        destroyedBatsCount++;
                    }
                }

                if (destroyedBatsCount > 0) {
                    currentAmountOfBats -= destroyedBatsCount;
                    Evt<int>.Dispatch(batDestroyedEvent, destroyedBatsCount);

                    if (batsAtStart > 0 && currentAmountOfBats <= 0) {
                        Evt.Dispatch(allBatDestroyedEvent);
                    }
                }
            }

            // Groups are checked only on a quiet board, and at most one empty group is cleared and
            // reported per loop.
            if (!someMatches) {
                int group = groups.FindEmpty();
                if (group >= 0) {
                    groups.Clear(group);

                    Evt.Dispatch(batGroupPassed);
                }
            }

            // The per-loop sets are cleared even when the move helpers already swapped them out.
            scarriedBats.Clear();
            removedBats.Clear();
            scarriedBatsParents.Clear();
        }
        #endregion IWorkerBehaviour

        /// <summary>
        /// Parks scarried bats without placing them anywhere. Their nodes were already unlocked and
        /// ungrouped in Destroy.
        /// </summary>
        private void MoveBatsToWaitingArea(Result result) {
            if (scarriedBats.Count > 0) {
                foreach (Bat bat in scarriedBats) {
                    bat.ext["animationDelegateedEvent"] = onBatRelease;
                }

                waitingArea.UnionWith(scarriedBats);

                scarriedBats.Clear();
                scarriedBatsParents.Clear();
            }
        }

        /// <summary>
        /// The field is swapped for an empty set before iterating. A parked bat with no free target
        /// is dropped, not kept for a later loop. Each restored bat is a fresh copy of
        /// batDefinition, and its BatReturn carries false, no previous bat and a time of -1.
        /// </summary>
        private void RestoreBatsFromWaitingArea(Result result) {
            if (waitingArea.Count > 0) {
                HashSet<Bat> tempWaitingArea = waitingArea;
                waitingArea = new HashSet<Bat>();

                foreach (Bat bat in tempWaitingArea) {
                    Node target = GetRandomBatTarget(bat);
                    if (target != null) {
                        Bat newBat = ReturnBat(target, batDefinition);

                        if (newBat != null) {
                            Result.ResultAction action = new BatReturn(newBat, target, false, null, -1f);

                            result.Add(action);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relocates each scarried bat to a random free node and schedules its BatReturn after the
        /// current destroy and refill. The time is the refill estimate plus the destroy total minus
        /// the bat's start delay.
        /// </summary>
        private void MoveBatsToAnotherPlace(Result result) {
            if (scarriedBats.Count > 0) {
                HashSet<Bat> tempBats = scarriedBats;

                scarriedBats = new HashSet<Bat>();
                scarriedBatsParents = new HashSet<Node>();

                foreach (Bat bat in tempBats) {
                    Node target = GetRandomBatTarget(bat);
                    if (target != null) {
                        Bat newBat = ReturnBat(target, batDefinition);

                        if (newBat != null) {
                            bat.ext["animationDelegateedEvent"] = onBatMove;

                            float estimatedRefillTime = 0f;
                            float estimateDestroyTime = 0f;
                            int indexOfRefill = -1;
                            // Only the first Refill in the list is estimated.
                            for (int i = 0; i < result.list.Count; i++) {
                                if (result.list[i] is Result.Refill) {
                                    indexOfRefill = i;

                                    Result.Refill refill = result.list[indexOfRefill] as Result.Refill;
                                    estimatedRefillTime = this.refillEstimator.EstimatePaths(refill.paths);
                                    break;
                                }
                            }

                            int indexOfDestroy = -1;
                            for (int i = 0; i < result.list.Count; i++) {
                                if (result.list[i] is Result.Destroy) {
                                    indexOfDestroy = i;

                                    Result.Destroy destroy = result.list[indexOfDestroy] as Result.Destroy;
                                    Node parent = bat.parent;

                                    if (parent != null) {
                                        // The earliest start delay of the bat's old node across
                                        // all matches in the first Destroy, with negatives clamped
                                        // to 0. If the node is in no match, the value stays at
                                        // MaxValue and the full destroy total is used.
                                        float minStartTime = float.MaxValue;

                                        foreach (Match match in destroy.destroyed) {
                                            foreach (Node node in match.match) {
                                                if (node == parent) {
                                                    float startTime = SynchronizedDestroyerProperties.GetStartDelay(match, node);
                                                    if (startTime < 0f) {
                                                        startTime = 0f;
                                                    }
                                                    if (startTime < minStartTime) {
                                                        minStartTime = startTime;
                                                    }
                                                }
                                            }
                                        }

                                        if (minStartTime < float.MaxValue) {
                                            estimateDestroyTime = minStartTime;
                                        }

                                        // For example, a total destroy time of 1.2 and a node
                                        // start of 0.4 give 0.8; with a refill estimate of 0.5,
                                        // the BatReturn time is 1.3.
                                        estimateDestroyTime = destroyEstimator.TotalDestroyTime(destroy.destroyed) - estimateDestroyTime;
                                    } else {
                                        UnityEngine.Debug.LogError("Bat parent is null!");
                                    }

                                    break;
                                }
                            }

                            // The action is inserted before the first Destroy if there is one,
                            // otherwise before the first Refill, otherwise appended.
                            if (indexOfDestroy >= 0) {
                                Result.ResultAction action = new BatReturn(newBat, target, true, bat, estimateDestroyTime + estimatedRefillTime);

                                result.list.Insert(indexOfDestroy, action);
                            } else if (indexOfRefill >= 0) {
                                Result.ResultAction action = new BatReturn(newBat, target, true, bat, estimateDestroyTime + estimatedRefillTime);

                                result.list.Insert(indexOfRefill, action);
                            } else {
                                Result.ResultAction action = new BatReturn(newBat, target, true, bat, estimateDestroyTime + estimatedRefillTime);

                                result.Add(action);
                            }
                        } else {
                            UnityEngine.Debug.LogError("newBat is null!");
                        }
                    } else {
                        UnityEngine.Debug.LogError("target bat is null!");
                    }
                }
            }
        }

        /// <summary>
        /// Scans the current board for a node that is free to take a bat: not the bat's present
        /// node, not a spawner or portal, not locked or move-locked, allowed as a target, with no
        /// bat, and with zero lives reported by the controller for layer 2. Nodes with a non-uber
        /// gem are preferred over empty cells, and nodes holding an uber gem are never chosen. The
        /// method returns null when nothing qualifies.
        /// </summary>
        private Node GetRandomBatTarget(Bat bat) {
            List<Node> gemNodes = new List<Node>();
            List<Node> cellNodes = new List<Node>();

            Node node;
            Node[,] nodes = board.graph.array.currentArray;
            for (int i = 0, li = nodes.GetLength(0); i < li; i++) {
                for (int j = 0, lj = nodes.GetLength(1); j < lj; j++) {

                    node = nodes[i, j];
                    if (node != null && node != bat.parent && !node.spawner && !node.portal && !node.locked && node.canBeTarget 
                        && !node.moveInLocked && !node.moveOutLocked && parent.AmountOfObstacleLives(node, int.MaxValue, 2) == 0) {
                        Bat currentBat = node.GetChild<Bat>();
                        if (currentBat == null) {
                            if (node.gem != null) {
                                if (!UberGem.UberGemProperties.GetIsUber(node.gem)) {
                                    gemNodes.Add(node);
                                }
                            } else {
                                cellNodes.Add(node);
                            }
                        }
                    }
                }
            }

            if (gemNodes.Count > 0) {
                return gemNodes[board.graph.random.randomRange(0, gemNodes.Count)];
            } else if (cellNodes.Count > 0) {
                return cellNodes[board.graph.random.randomRange(0, cellNodes.Count)];
            }

            return null;
        }
    }
}
