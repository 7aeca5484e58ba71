/*
 * Manages plain and steel crates on obstacle layer 2. CreateObstacle attaches a crate to a node
 * from level config, locks the node against moving in (steel also against transmission) and raises
 * the start and current counts. OnEnter then sends out both maximums and sorts the nodes into
 * steel and crate groups. During a match, ProcessMatch and ProcessMatchNeighbours ask the parent
 * controller to take lives, and Destroy peels one layer and collects the node. EndProcessMatch
 * turns the collected nodes into counts, progress events and group events, then starts a fresh
 * collection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Garravel;

namespace Bubble.Extensions.Obstacles
{

    public class CrateWorker : BubbleObjectBase, IObstacleWorker
    {
        public const string allCrateDestroyedEvent = "allCratesDestroyed";
        public const string crateDestroyedEvent = "crateDestroyed";
        public const string allSteelDestroyedEvent = "allSteelsDestroyed";
        public const string steelDestroyedEvent = "steelDestroyed";
        public const string maxChangeEventSteels = "steelMaxChange";
        public const string maxChangeEventCrates = "crateMaxChange";
        public const string steelGroupPassed = "steelGroupPassed";
        public const string crateGroupPassed = "crateGroupPassed";

        /// <summary>
        /// Static, so it applies to every CrateWorker; while true, a steel crate beside a match
        /// loses no life through ProcessMatchNeighbours.
        /// </summary>
        public static bool newSteelBehaviour = true;

        ObjectsDefinitions definitions;

        int cratesAtStart;
        int currentAmountOfCrates;
        int steelsAtStart;
        int currentAmountOfSteels;
        Crate crateDef;

        /// <summary>
        /// Nodes hit by Destroy during the current match, including crates that still have layers
        /// left; EndProcessMatch reads the set and then replaces it.
        /// </summary>
        HashSet<Node> destroyedCrates = new HashSet<Node>();

        GroupsCollection<Node> groupsCrates = new GroupsCollection<Node>();
        GroupsCollection<Node> groupsSteels = new GroupsCollection<Node>();

        HashSet<Node> obstacles = new HashSet<Node>();

        private static int[] _influenceLayers = { 2 };

        public CrateWorker(ObjectsDefinitions definitions)
        {
            this.definitions = definitions;
        }

        public Type obstacleType { get { return typeof(Crate); } }
        public int layer { get { return 2; } }
        public static int Layer { get { return 2; } }
        public int[] influenceLayers { get { return _influenceLayers; } }

        /// <summary>
        /// Set from outside; ProcessMatch and ProcessMatchNeighbours call it, so it must be
        /// assigned before matches are processed.
        /// </summary>
        public ObstacleController parent { get; set; }

        /// <summary>
        /// Sends out the counts gathered by CreateObstacle, so all creation must come first. Groups
        /// are filled here rather than at creation, and a node with no crate child at this point is
        /// skipped.
        /// </summary>
        public void OnEnter()
        {
            Evt<int>.Dispatch(maxChangeEventSteels, steelsAtStart);
            Evt<int>.Dispatch(maxChangeEventCrates, cratesAtStart);

            // group collection fill
            foreach (Node o in obstacles)
            {
                Crate c = o.GetChild<Crate>();
                if (c != null)
                {
                    if (c.steel)
                        groupsSteels.Add(o.group, o);
                    else
                        groupsCrates.Add(o.group, o);
                }
            }
        }

        public void OnExit() { }

        /// <summary>
        /// Accepts two config forms: a "crate" key naming a crate definition, or a "gem" key whose
        /// value names no gem definition but does name a crate. In the second form, the "gem" entry
        /// in the passed config is set to null. With neither key, or with an unknown name, the node
        /// is left unchanged.
        /// </summary>
        public void CreateObstacle(Node node, Dictionary<string, object> config)
        {
            // check config
            string key = config.GetVal<string>("crate");

            if (!string.IsNullOrEmpty(key))
            {
                this.crateDef = definitions.GetDef<Crate>(key);
                if (crateDef != null)
                {
                    Crate crate = new Crate(crateDef);
                    BubbleObjectProperties.SetChild<Node, Crate>(node, crate);
                    crate.parent = node;

                    // Destroy releases this lock when the last layer goes, and ForceRemove
                    // releases it when the crate is taken away.
                    node.LockMoveIn();                    

                    if (crateDef.steel)
                    {
                        // Steel locks transmission twice, and every place that releases a steel
                        // crate unlocks it twice, so the calls stay paired.
                        node.LockTransmission();
                        node.LockTransmission();

                        steelsAtStart++;
                        currentAmountOfSteels++;
                    }
                    else
                    {
                        cratesAtStart++;
                        currentAmountOfCrates++;
                    }

                    obstacles.Add(node);
                }
            }
            else
            {
                key = config.GetVal<string>("gem");
                if (!string.IsNullOrEmpty(key))
                {
                    Gem gem = definitions.GetDef<Gem>(key);
                    if (gem == null)
                    {
                        BubbleObjectBase objExt = definitions.GetDef(key);
                        if (objExt is Crate)
                        {
                            config.SetVal("gem", null);

                            Crate crate = new Crate(objExt as Crate);
                            BubbleObjectProperties.SetChild<Node, Crate>(node, crate);
                            crate.parent = node;

                            node.LockMoveIn();

                            crateDef = node.GetChild<Crate>();
                            if (crateDef.steel)
                            {
                                node.LockTransmission();
                                node.LockTransmission();

                                steelsAtStart++;
                                currentAmountOfSteels++;
                            }
                            else
                            {
                                cratesAtStart++;
                                currentAmountOfCrates++;
                            }

                            obstacles.Add(node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses CreateObstacle for one crate. It detaches the crate, forgets the node, drops it
        /// from its group and releases the locks. It also lowers the start count, so the removed
        /// crate no longer counts toward the maximum. Expects a Crate whose parent is set.
        /// </summary>
        public void ForceRemove(BubbleObjectBase bObject)
        {
            Crate crate = bObject as Crate;
            crate.parent.childs.Remove(crate.GetType());
            obstacles.Remove(crate.parent);
            (crate.steel ? groupsSteels : groupsCrates).Remove(crate.parent.group, crate.parent);

            crate.parent.UnlockMoveIn();
            
            if(crate.steel)
            {
                crate.parent.UnlockTransmission();
                crate.parent.UnlockTransmission();

                steelsAtStart--;
                currentAmountOfSteels--;
            }
            else
            {
                cratesAtStart--;
                currentAmountOfCrates--;
            }
        }

        /// <summary>
        /// Takes one layer off the crate on target: it switches to its next state, records the life
        /// against the match and adds target to destroyedCrates for EndProcessMatch. Returns false
        /// if target has no crate or the crate is already destroyed.
        /// </summary>
        public bool Destroy(Node node, Match match, Node target)
        {
            Crate crate = target.GetChild<Crate>();
            if (crate != null && !crate.destroyed)
            {
                destroyedCrates.Add(target);
                crate.SwitchTo(crate.next);
                crate.TakeLiveForMatch(match);

                // If target's start delay is earlier than the source node's, it is moved to 0.1
                // after the source's. For example, source 0.3 and target 0.1 give target 0.4,
                // while a target already at 0.5 is left alone.
                if (node != target)
                {
                    float startNode = SynchronizedDestroyerProperties.GetStartDelay(match, node);
                    float startTarget = SynchronizedDestroyerProperties.GetStartDelay(match, target);

                    if (startTarget < startNode)
                        SynchronizedDestroyerProperties.SetStartDelay(match, target, startNode + 0.1f);
                }

                // The crate was live on entry, so this is true only when this switch used up its
                // last layer. Its locks are then released and the node leaves its group.
                if(crate.destroyed)
                {
                    target.UnlockMoveIn();
                    if (crate.steel)
                    {
                        target.UnlockTransmission();
                        target.UnlockTransmission();
                    }

                    (crate.steel ? groupsSteels : groupsCrates).Remove(target.group, target);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// For a matched node that holds a live crate, asks the parent to take lives across the
        /// layers, marks the node's index in mask and returns true. Otherwise it leaves mask
        /// untouched and returns false.
        /// </summary>
        public bool ProcessMatch(Node node, int nodeIndex, Match match, HashSet<int> mask)
        {
            Crate crate = node.GetChild<Crate>();
            if (crate != null && !crate.destroyed)
            {
                parent.TakeLivesFromProperLayers(node, match, node);

                mask.Add(nodeIndex);

                return true;
            }
            return false;
        }

        /// <summary>
        /// When DestroyNearCondition allows it, takes lives from each live crate reached through a
        /// matching edge whose node is not locked, a spawner or a portal and holds no gem. The
        /// matched node is passed as the source. Always returns false and never writes to mask.
        /// </summary>
        public bool ProcessMatchNeighbours(Node node, int nodeIndex, Match match, HashSet<int> mask)
        {
            if (ObstacleWorker.DestroyNearCondition(match, node))
            {
                foreach (Edge edge in node.edges)
                {
                    if (edge.match)
                    {
                        Node target = edge.GetNext(node);
                        if (target != null &&
                            !target.locked && !target.spawner && !target.portal &&
                            target.gem == null)
                        {
                            Crate crate = target.GetChild<Crate>();
                            if (crate != null && !crate.destroyed)
                            {
                                if (crate.steel && newSteelBehaviour)
                                    continue;

                                parent.TakeLivesFromProperLayers(node, match, target);
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Hands the collected nodes to the match, then counts those whose crate is now destroyed,
        /// split into steel and plain. It subtracts these from the current counts and raises the
        /// events. Example: 3 crates at start and 2 gone earlier, so one more destroyed takes
        /// current from 1 to 0, crateDestroyed carries 1 and allCratesDestroyed fires. A kind with
        /// a zero start count never fires its all-destroyed event.
        /// </summary>
        public void EndProcessMatch(Match match)
        {
            match.SetDestroyedChilds<Crate>(destroyedCrates);
            
            if(destroyedCrates.Count > 0)
            {
                int cratesDestroyed = 0;
                int steelsDestroyed = 0;

                foreach (Node node in destroyedCrates)
                {
                    Crate crate = node.GetChild<Crate>();
                    if(crate.destroyed)
                    {
                        if (crate.steel)
                            steelsDestroyed++;
                        else
                            cratesDestroyed++;
                    }
                }

                // crates
                if (cratesDestroyed > 0)
                {
                    currentAmountOfCrates -= cratesDestroyed;
                    Evt<int>.Dispatch(crateDestroyedEvent, cratesDestroyed);
                    if (cratesAtStart > 0 && currentAmountOfCrates <= 0)
                        Evt.Dispatch(allCrateDestroyedEvent);
                }

                //steels
                if (steelsDestroyed > 0)
                {
                    currentAmountOfSteels -= steelsDestroyed;
                    Evt<int>.Dispatch(steelDestroyedEvent, steelsDestroyed);
                    if (steelsAtStart > 0 && currentAmountOfSteels <= 0)
                        Evt.Dispatch(allSteelDestroyedEvent);
                }

                // Each collection clears and announces at most one empty group per call.
                int empty = groupsSteels.FindEmpty();
                if(empty >= 0)
                {
                    groupsSteels.Clear(empty);
                    Evt.Dispatch(steelGroupPassed);
                }

                empty = groupsCrates.FindEmpty();
                if (empty >= 0)
                {
                    groupsCrates.Clear(empty);
                    Evt.Dispatch(crateGroupPassed);
                }
            }

            // A new set replaces the old one instead of clearing it, so the set passed to
            // SetDestroyedChilds above is left intact.
            destroyedCrates = new HashSet<Node>();
        }

        public void EndProcess() { }

        public bool CustomActionPerform(Result result) { return false; }
        public void BeforeLoopFinish(Result result) { }
    }

}
