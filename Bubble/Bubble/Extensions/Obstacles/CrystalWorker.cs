/*
 * Manages crystal obstacles on layer 4. CreateObstacle attaches a crystal from the "crystal"
 * config key, locks the node against touch and raises the start and current counts. OnEnter sends
 * out the maximum and files the nodes by group. ProcessMatch takes lives only for a crystal on a
 * matched node itself, since neighbours are not handled here. Destroy peels one layer and collects
 * the node. EndProcessMatch releases fully destroyed crystals, updates counts, raises events and
 * starts a fresh collection.
 */
using System;
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions.Obstacles
{

    public class CrystalWorker : BubbleObjectBase, IObstacleWorker
    {
        public const string allCrystalDestroyedEvent = "allCrystalDestroyed";
        public const string crystalDestroyedEvent = "crystalDestroyed";
        public const string maxChangeEvent = "crystalMaxChange";
        public const string groupPassed = "crystalGroupPassed";

        ObjectsDefinitions definitions;

        int crystalsAtStart;
        int currentAmountOfCrystals;

        /// <summary>
        /// Nodes hit by Destroy during the current match, whether or not their crystal still has
        /// layers.
        /// </summary>
        HashSet<Node> destroyedCrystals = new HashSet<Node>();
        HashSet<Node> obstacles = new HashSet<Node>();

        GroupsCollection<Node> groups = new GroupsCollection<Node>();

        private static int[] _influenceLayers = { 4 };

        public CrystalWorker(ObjectsDefinitions definitions)
        {
            this.definitions = definitions;
        }

        public Type obstacleType { get { return typeof(Crystal); } }
        public int layer { get { return 4; } }
        public static int Layer { get { return 4; } }
        public int[] influenceLayers { get { return _influenceLayers; } }

        public ObstacleController parent { get; set; }

        public void OnEnter()
        {
            Evt<int>.Dispatch(maxChangeEvent, crystalsAtStart);
            foreach (Node o in obstacles)
                groups.Add(o.group, o);
        }

        public void OnExit() { }

        public void CreateObstacle(Node node, Dictionary<string, object> config)
        {
            // check config
            string key = config.GetVal<string>("crystal");

            if (!string.IsNullOrEmpty(key))
            {
                Crystal def = definitions.GetDef<Crystal>(key);
                if(def != null)
                {
                    Crystal crystal = new Crystal(def);
                    BubbleObjectProperties.SetChild<Node, Crystal>(node, crystal);
                    crystal.parent = node;

                    // The touch lock stays until EndProcessMatch finds the crystal destroyed or
                    // ForceRemove takes it away.
                    node.LockTouch();
                    obstacles.Add(node);

                    crystalsAtStart++;
                    currentAmountOfCrystals++;
                }
            }
        }

        /// <summary>
        /// Undoes CreateObstacle for one crystal and lowers both counts, so the maximum shrinks
        /// too. Expects a Crystal whose parent is set.
        /// </summary>
        public void ForceRemove(BubbleObjectBase bObject)
        {
            Crystal crystal = bObject as Crystal;
            crystal.parent.childs.Remove(crystal.GetType());
            obstacles.Remove(crystal.parent);
            groups.Remove(crystal.parent.group, crystal.parent);

            crystal.parent.UnlockTouch();
            crystalsAtStart--;
            currentAmountOfCrystals--;
        }

        /// <summary>
        /// Switches the crystal to its next state, records the life for the match and collects
        /// target. If the source node starts later, target's start delay becomes source + 0.1; for
        /// example, 0.2 becomes 0.3 when the source is at 0.2 and the target at 0. Returns false
        /// when there is no live crystal.
        /// </summary>
        public bool Destroy(Node node, Match match, Node target)
        {
            Crystal crystal = target.GetChild<Crystal>();
            if (crystal != null && !crystal.destroyed)
            {
                destroyedCrystals.Add(target);
                crystal.SwitchTo(crystal.next);
                crystal.TakeLiveForMatch(match);

                if (node != target)
                {
                    float startNode = SynchronizedDestroyerProperties.GetStartDelay(match, node);
                    float startTarget = SynchronizedDestroyerProperties.GetStartDelay(match, target);

                    if (startTarget < startNode)
                        SynchronizedDestroyerProperties.SetStartDelay(match, target, startNode + 0.1f);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the index in mask and returns true only for a node with a live crystal; the parent
        /// controller takes the lives.
        /// </summary>
        public bool ProcessMatch(Node node, int nodeIndex, Match match, HashSet<int> mask)
        {
            Crystal crystal = node.GetChild<Crystal>();
            if (crystal != null && !crystal.destroyed)
            {
                parent.TakeLivesFromProperLayers(node, match, node);

                mask.Add(nodeIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always false, so crystals take no damage from matches next to them through this worker.
        /// </summary>
        public bool ProcessMatchNeighbours(Node node, int nodeIndex, Match match, HashSet<int> mask)
        {
            return false;
        }

        /// <summary>
        /// The touch lock and group entry are released here, not in Destroy. Nodes whose crystal
        /// still has layers stay locked and are not counted. All-destroyed fires only if crystals
        /// existed at start and the count reaches zero or below. At most one empty group is
        /// announced per call.
        /// </summary>
        public void EndProcessMatch(Match match)
        {
            match.SetDestroyedChilds<Crystal>(destroyedCrystals);

            if (destroyedCrystals.Count > 0)
            {
                int destroyed = 0;
                foreach (Node node in destroyedCrystals)
                {
                    Crystal crystal = node.GetChild<Crystal>();
                    if(crystal.destroyed)
                    {
                        node.UnlockTouch();
                        destroyed++;
                        groups.Remove(node.group, node);
                    }
                }

                if (destroyed > 0)
                {
                    currentAmountOfCrystals -= destroyed;
                    
                    Evt<int>.Dispatch(crystalDestroyedEvent, destroyed);
                    if (crystalsAtStart > 0 && currentAmountOfCrystals <= 0)
                        Evt.Dispatch(allCrystalDestroyedEvent);
                }

                int empty = groups.FindEmpty();
                if(empty >= 0)
                {
                    groups.Clear(empty);
                    Evt.Dispatch(groupPassed);
                }
            }

            // Replaced rather than cleared, so the set given to the match is not emptied.
            destroyedCrystals = new HashSet<Node>();
        }

        public void EndProcess() { }

        public bool CustomActionPerform(Result result) { return false; }
        public void BeforeLoopFinish(Result result) { }
    }

}
