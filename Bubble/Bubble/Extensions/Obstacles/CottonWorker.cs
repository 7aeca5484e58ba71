/*
 * Runs the cotton obstacle. It places cottons that block moving in, removes them as matches hit
 * them, and makes cotton spread onto a neighbouring node, eating its gem, after a user move that
 * destroyed none. ProcessMatch flags user-triggered matches, Destroy records hits, and
 * EndProcessMatch updates counts and groups. CustomActionPerform then runs LateEndProcess to
 * decide on a spread, resets the per-loop flags, and emits an EatGem action for the chosen node.
 * OnEnter must run first so the m3Move handler counts moves.
 */
namespace Bubble.Extensions.Obstacles {
    using System.Collections.Generic;
    using Garravel;

    public class CottonWorker : BubbleObjectBase, IObstacleWorker {
        public const string allCottonDestroyedEvent = "allCottonsDestroyed";  // param: empty
        public const string cottonDestroyedEvent    = "cottonDestroyed";      // param: int
        public const string maxChangeEvent          = "cottonMaxChange";      // param: int
        public const string groupPassed             = "cottonGroupPassed";    // param: empty

        ObjectsDefinitions definitions;
        Graph graph;

        int cottonsAtStart                                                          = 0;
        int currentAmountOfCottons                                                  = 0;
        HashSet<Node> destroyedCottons                                              = new HashSet<Node>();
        /// <summary>
        /// Chosen by LateEndProcess and consumed once by CustomActionPerform.
        /// </summary>
        Node cottonNodeToEat                                                        = null;
        /// <summary>
        /// Set when no cotton is left anywhere on the board. It stops spreading until
        /// currentAreaIndex differs from the recorded area.
        /// </summary>
        bool noCottonsAnymore                                                       = false;
        int noCottonsAnymoreOnArea                                                  = 0;
        HashSet<Node> obstacles                                                     = new HashSet<Node>();
        GroupsCollection<Node> groups                                               = new GroupsCollection<Node>();
        /// <summary>
        /// Set per loop when a match removed cotton, which blocks spreading; reset in
        /// CustomActionPerform.
        /// </summary>
        bool someCottonIsDestroyed                                                  = false;
        bool someMatchTriggeredByUser                                               = false;
        /// <summary>
        /// Nodes whose cotton was destroyed by a fish match. LateEndProcess treats any that still
        /// hold a Cotton child as a destroyed cotton.
        /// </summary>
        HashSet<Node> targetsDestroyedByFishes                                      = new HashSet<Node>();
        /// <summary>
        /// Counted through the m3Move event. Spreading needs at least one move in the loop, and the
        /// count resets after each LateEndProcess.
        /// </summary>
        int movesPerformedInLoop                                                    = 0;
        Dictionary<Match, HashSet<Node>> processedNodes                             = new Dictionary<Match, HashSet<Node>>();

        public CottonWorker(ObjectsDefinitions definitions, Graph graph) {
            this.definitions = definitions;
            this.graph = graph;
        }

        public System.Type obstacleType {
            get { return typeof(Cotton); }
        }

        static int[] _influenceLayers                                               = new int[] { 2 };
        public int layer {
            get { return 2; }
        }
        public static int Layer {
            get { return 2; }
        }

        public int[] influenceLayers {
            get { return _influenceLayers; }
        }

        public ObstacleController parent { get; set; }

        #region IWorkerBehaviour

        /// <summary>
        /// Dispatches the current total, not cottonsAtStart, although the two match when nothing
        /// was removed before entry.
        /// </summary>
        public void OnEnter() {
            Evt<int>.Dispatch(maxChangeEvent, currentAmountOfCottons);

            EvtBase<EvtDelegate<int, int>>.Register("m3Move", new EvtDelegate<int, int>(OnMove));

            foreach (Node node in obstacles) {
                groups.Add(node.group, node);
            }
        }

        /// <summary>
        /// Unregisters the move handler and nulls the collections, so the worker cannot be used
        /// again afterwards.
        /// </summary>
        public void OnExit() {
            EvtBase<EvtDelegate<int, int>>.Unregister("m3Move", new EvtDelegate<int, int>(OnMove));

            graph = null;
            groups = null;
            definitions = null;
            destroyedCottons = null;
            obstacles = null;
            targetsDestroyedByFishes = null;
            processedNodes = null;
        }

        /// <summary>
        /// Unlike bats, a cotton locks only move-in on its node. The "gem" fallback accepts a
        /// definition that is a Cotton and nulls the "gem" entry. Each placement dispatches the
        /// updated total.
        /// </summary>
        public void CreateObstacle(Node node, Dictionary<string, object> config) {
            string type = config.GetVal<string>("cotton");

            if (!string.IsNullOrEmpty(type)) {
                Cotton cottonDef = definitions.GetDef<Cotton>(type);

                if (cottonDef != null) {
                    Cotton cotton = new Cotton(cottonDef);

                    node.SetChild(cotton);

                    cotton.parent = node;
                    node.LockMoveIn();

                    obstacles.Add(node);

                    cottonsAtStart++;
                    currentAmountOfCottons++;
                    Evt<int>.Dispatch(maxChangeEvent, currentAmountOfCottons);
                }
            } else {
                type = config.GetVal<string>("gem");
                if (!string.IsNullOrEmpty(type)) {
                    Gem gemDef = definitions.GetDef<Gem>(type);

                    if (gemDef == null) {
                        BubbleObjectBase def = definitions.GetDef(type);
                        if (def is Cotton) {
                            config.SetVal("gem", (object)null);

                            Cotton cotton = new Cotton((def as Cotton));

                            node.SetChild(cotton);

                            cotton.parent = node;

                            obstacles.Add(node);

                            node.LockMoveIn();
                            cottonsAtStart++;
                            currentAmountOfCottons++;
                            Evt<int>.Dispatch(maxChangeEvent, currentAmountOfCottons);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cotton can only be hit on a node with no gem, one that is not locked and is neither a
        /// spawner nor a portal.
        /// </summary>
        bool CanBeDestroyed(Node node) {
            return node != null
                    && !node.spawner
                    && !node.portal
                    && node.gem == null
                    && !node.locked;
        }

        /// <summary>
        /// The cotton must have a parent node. Both counters drop and the new total is dispatched.
        /// </summary>
        public void ForceRemove(BubbleObjectBase bObject) {
            Cotton cotton = bObject as Cotton;
            cotton.parent.childs.Remove(cotton.GetType());

            obstacles.Remove(cotton.parent);
            groups.Remove(cotton.parent.group, cotton.parent);

            cotton.parent.UnlockMoveIn();

            cottonsAtStart--;
            currentAmountOfCottons--;
            Evt<int>.Dispatch(maxChangeEvent, currentAmountOfCottons);
        }

        /// <summary>
        /// Follows the same per-match bookkeeping as BatWorker.Destroy, without the adjacency
        /// deferral. A destroyed cotton unlocks move-in and leaves its group, and fish kills are
        /// remembered for LateEndProcess.
        /// </summary>
        public bool Destroy(Node node, Match match, Node target) {
            if (!processedNodes.ContainsKey(match)) {
                processedNodes.Add(match, new HashSet<Node>());
            }
            HashSet<Node> processedDestroyNodes = processedNodes[match];

            Cotton cotton = target.GetChild<Cotton>();

            if (cotton != null && !cotton.destroyed && !processedDestroyNodes.Contains(target)) {
                string destroyType = match.destroyType.ToString().ToLower();
                if (!destroyType.Contains("prism") && !destroyType.Contains("fish")) {
                    processedDestroyNodes.Add(target);
                }

                destroyedCottons.Add(target);

                cotton.SwitchTo(cotton.next);

                cotton.TakeLiveForMatch(match);

                if (node != target) {
                    float startDelayNode = SynchronizedDestroyerProperties.GetStartDelay(match, node);
                    float startDelayTarget = SynchronizedDestroyerProperties.GetStartDelay(match, target);
                    if (startDelayTarget < startDelayNode) {
                        // A hit cotton starts 0.1 after the node that hit it if it would otherwise
                        // start earlier.
                        SynchronizedDestroyerProperties.SetStartDelay(match, target, startDelayNode + 0.1f);
                    }
                }

                if (cotton.destroyed) {
                    target.UnlockMoveIn();
                    groups.Remove(target.group, target);

                    if (Fish.FishProperties.GetIsFish(match)) {
                        targetsDestroyedByFishes.Add(target);
                    }
                }

                return true;
            }

            return false;
        }

        public bool ProcessMatch(Node node, int nodeIndex, Match match, HashSet<int> mask) {
            // The user flag is set for any swap-triggered match, even when the node has no cotton.
            if (match.source == Match.DestroySource.swapMatch || match.source == Match.DestroySource.swapSpecial) {
                someMatchTriggeredByUser = true;
            }

            Cotton cotton = node.GetChild<Cotton>();
            if (cotton != null && !cotton.destroyed && CanBeDestroyed(node)) {
                parent.TakeLivesFromProperLayers(node, match, node);

                mask.Add(nodeIndex);

                return true;
            }

            return false;
        }

        public bool ProcessMatchNeighbours(Node node, int nodeIndex, Match match, HashSet<int> mask) {
            // Neighbours are hit only when DestroyNearCondition allows it for this match and node.
            if (ObstacleWorker.DestroyNearCondition(match, node, false)) {
                foreach (Edge edge in node.edges) {
                    if (edge.match) {
                        Node neighbour = edge.GetNext(node);

                        if (CanBeDestroyed(neighbour)) {
                            Cotton cotton = neighbour.GetChild<Cotton>();

                            if (cotton != null && !cotton.destroyed) {
                                parent.TakeLivesFromProperLayers(node, match, neighbour);
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lowers the current total by the number of nodes recorded for this match and reports that
        /// number, then clears and announces at most one empty group.
        /// </summary>
        public void EndProcessMatch(Match match) {
            if (destroyedCottons.Count > 0) {
                someCottonIsDestroyed = true;

                currentAmountOfCottons -= destroyedCottons.Count;
                Evt<int>.Dispatch(cottonDestroyedEvent, destroyedCottons.Count);

                int emptyGroup = groups.FindEmpty();
                if (0 <= emptyGroup) {
                    groups.Clear(emptyGroup);

                    Evt.Dispatch(groupPassed);
                }
            }

            match.SetDestroyedChilds<Cotton>(destroyedCottons);

            destroyedCottons = new HashSet<Node>();
        }

        public void EndProcess() {
            processedNodes.Clear();
        }

        /// <summary>
        /// Spreads cotton only when the loop had a user-triggered match and at least one move, no
        /// cotton was removed, and spreading is not disabled.
        /// </summary>
        void LateEndProcess() {
            foreach (Node node in targetsDestroyedByFishes) {
                Cotton cotton = node.GetChild<Cotton>();

                if (cotton != null) {
                    someCottonIsDestroyed = true;
                    break;
                }
            }

            bool cottonsGlobal = false;

            if (someMatchTriggeredByUser &&
                !someCottonIsDestroyed &&
                !noCottonsAnymore &&
                movesPerformedInLoop > 0) {


                Dictionary<Node, Cotton> cotton2neighbours = new Dictionary<Node, Cotton>();
                Dictionary<Node, Cotton> cotton1neighbour = new Dictionary<Node, Cotton>();

                Cotton defaultCotton = definitions.GetDef<Cotton>();

                Cotton nodeCotton = null;
                foreach (Node node in graph.array) {
                    if (node != null) {
                        nodeCotton = node.GetChild<Cotton>();
                        cottonsGlobal |= (nodeCotton != null);

                        // A candidate must be reachable, must not lock move-in, and must hold
                        // either no gem or a gem that is breakable and eatable.
                        if (!node.locked && !node.spawner && !node.portal && 
                            (node.gem == null || (!node.gem.unbreakable && !node.gem.uneatable)) && 
                            !node.moveInLocked) {

                            int hasCottonNeighbour = HasNodeNeighbourCottons(node);

                            if (hasCottonNeighbour == 1) {
                                cotton1neighbour.Add(node, defaultCotton);
                            } else if (hasCottonNeighbour > 1) {
                                cotton2neighbours.Add(node, defaultCotton);
                            }
                        }
                    }
                }

                // Nodes touching two or more cottons are preferred over nodes touching one.
                Dictionary<Node, Cotton> returnDict = (cotton2neighbours.Count > 0) ? cotton2neighbours : cotton1neighbour;

                Node cottonNode = null;
                if (returnDict.Count > 0) {
                    // The random index counts down through the dictionary. For example, with 3
                    // entries and a roll of 1, the first entry brings it to 0 and the second to
                    // -1, so the second node is chosen.
                    int cottonIndex = graph.random.randomRange(0, returnDict.Count);

                    foreach (KeyValuePair<Node, Cotton> pair in returnDict) {
                        cottonIndex--;

                        if (cottonIndex < 0) {
                            cottonNode = pair.Key;

                            nodeCotton = new Cotton(pair.Value);
                            break;
                        }
                    }

                    cottonNode.SetChild(nodeCotton);

                    obstacles.Add(cottonNode);

                    // The node's gem is handed to the eat state, the node's gem slot is emptied,
                    // and the node then blocks move-in like any placed cotton.
                    cottonNode.SetEatByCotton(true);
                    cottonNode.SetEatGem(cottonNode.gem);
                    cottonNode.gem = null;

                    cottonNode.LockMoveIn();

                    currentAmountOfCottons++;

                    groups.Add(cottonNode.group, cottonNode);

                    // A parameter of -1 reports that the cotton count grew by one.
                    Evt<int>.Dispatch(cottonDestroyedEvent, -1);
                } else if(!cottonsGlobal) {
                    noCottonsAnymore = true;
                    noCottonsAnymoreOnArea = graph.array.currentAreaIndex;
                }

                if (cottonNode != null) {
                    cottonNodeToEat = cottonNode;
                }
            }

            // Checked every loop, so the event fires again on each later loop while the count
            // stays at 0.
            if (cottonsAtStart > 0 && currentAmountOfCottons == 0) {
                Evt.Dispatch(allCottonDestroyedEvent);
            }

            targetsDestroyedByFishes.Clear();

            movesPerformedInLoop = 0;
        }

        /// <summary>
        /// Counts the neighbours across match edges, excluding the node itself, that hold live
        /// cotton and are not locked, a spawner or a portal, where the neighbour has no gem or a
        /// breakable one.
        /// </summary>
        private int HasNodeNeighbourCottons(Node node) {
            int cottonCounter = 0;

            foreach (Edge edge in node.edges) {
                if (edge.match) {
                    Node neighbor = edge.GetNext(node);

                    Cotton neighborCotton = neighbor.GetChild<Cotton>();
                    if (node != neighbor &&
                        !neighbor.locked &&
                        !neighbor.spawner &&
                        !neighbor.portal &&
                        neighborCotton != null &&
                        !neighborCotton.destroyed &&
                        (neighbor.gem == null || !neighbor.gem.unbreakable)) {
                        cottonCounter++;
                    }
                }
            }

            return cottonCounter;
        }

        /// <summary>
        /// Re-enables spreading when the area changed, runs the spread decision, and resets the
        /// per-loop flags. It returns true only when an EatGem action for the chosen node was
        /// added.
        /// </summary>
        public bool CustomActionPerform(Result result) {
            if (noCottonsAnymore) {
                if (noCottonsAnymoreOnArea != graph.array.currentAreaIndex) {
                    noCottonsAnymore = false;
                    noCottonsAnymoreOnArea = graph.array.currentAreaIndex;
                }
            }

            LateEndProcess();

            someCottonIsDestroyed = false;
            someMatchTriggeredByUser = false;

            if (cottonNodeToEat != null) {
                result.Add(new Result.EatGem(new HashSet<Node>() { cottonNodeToEat }));

                cottonNodeToEat = null;

                return true;
            }

            return false;
        }
        public void BeforeLoopFinish(Result result) {

        }
        #endregion IWorkerBehaviour

        /// <summary>
        /// Both event arguments are ignored; each m3Move event counts as one move.
        /// </summary>
        private void OnMove(int moves, int maxMoves) {
            movesPerformedInLoop++;
        }
    }
}
