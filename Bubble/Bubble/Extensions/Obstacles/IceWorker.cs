/*
 * Manages ice on layer 1. Unlike crates and crystals, ice sets no node locks. CreateObstacle
 * attaches ice from the "ice" config key and raises the start and current counts. OnEnter sends
 * out the maximum and groups the nodes. ProcessMatch hands life-taking to the parent only for ice
 * on the matched node. Destroy peels one layer and collects the node. EndProcessMatch counts ice
 * that is fully gone, raises events and starts a fresh collection.
 */
using System;
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions.Obstacles
{

    public class IceWorker : BubbleObjectBase, IObstacleWorker
    {
        public const string allIceDestroyedEvent = "allIceDestroyed";
        public const string iceDestroyedEvent = "iceDestroyed";
        public const string maxChangeEvent = "iceMaxChange";
        public const string groupPassed = "iceGroupPassed";

        ObjectsDefinitions definitions;

        int icesAtStart;
        int currentAmountOfIces;

        /// <summary>
        /// Nodes hit by Destroy during the current match, including ice that still has layers.
        /// </summary>
        HashSet<Node> destroyedIces = new HashSet<Node>();
        HashSet<Node> obstacles = new HashSet<Node>();

        GroupsCollection<Node> groups = new GroupsCollection<Node>();

        private static int[] _influenceLayers = { 1 };

        public IceWorker(ObjectsDefinitions definitions)
        {
            this.definitions = definitions;
        }

        public Type obstacleType { get { return typeof(Ice); } }
        public int layer { get { return 1; } }
        public static int Layer { get { return 1; } }
        public int[] influenceLayers { get { return _influenceLayers; } }

        public ObstacleController parent { get; set; }

        public void OnEnter()
        {
            Evt<int>.Dispatch(maxChangeEvent, icesAtStart);
            foreach (Node o in obstacles)
                groups.Add(o.group, o);
        }

        public void OnExit() { }

        public void CreateObstacle(Node node, Dictionary<string, object> config)
        {
            // check config
            string key = config.GetVal<string>("ice");

            if (!string.IsNullOrEmpty(key))
            {
                Ice def = definitions.GetDef<Ice>(key);
                if (def != null)
                {
                    Ice ice = new Ice(def);
                    BubbleObjectProperties.SetChild<Node, Ice>(node, ice);
                    ice.parent = node;

                    obstacles.Add(node);
                    icesAtStart++;
                    currentAmountOfIces++;
                }
            }
        }

        /// <summary>
        /// Undoes CreateObstacle for one ice and lowers both counts, so the maximum shrinks as
        /// well. No lock is released because creation sets none. Expects an Ice whose parent is
        /// set.
        /// </summary>
        public void ForceRemove(BubbleObjectBase bObject)
        {
            Ice ice = bObject as Ice;
            ice.parent.childs.Remove(ice.GetType());
            obstacles.Remove(ice.parent);
            groups.Remove(ice.parent.group, ice.parent);
            
            icesAtStart--;
            currentAmountOfIces--;
        }

        /// <summary>
        /// Switches the ice to its next state, records the life for the match and collects target.
        /// A target whose start delay is earlier than the source's gets source + 0.1. Returns false
        /// when target has no live ice.
        /// </summary>
        public bool Destroy(Node node, Match match, Node target)
        {
            Ice ice = target.GetChild<Ice>();
            if (ice != null && !ice.destroyed)
            {
                destroyedIces.Add(target);
                ice.SwitchTo(ice.next);
                ice.TakeLiveForMatch(match);
                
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

        public bool ProcessMatch(Node node, int nodeIndex, Match match, HashSet<int> mask)
        {
            Ice ice = node.GetChild<Ice>();
            if (ice != null && !ice.destroyed)
            {
                parent.TakeLivesFromProperLayers(node, match, node);

                mask.Add(nodeIndex);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Always false, so ice next to a match is not worn down through this worker.
        /// </summary>
        public bool ProcessMatchNeighbours(Node node, int nodeIndex, Match match, HashSet<int> mask)
        {
            return false;
        }

        /// <summary>
        /// Only nodes whose ice is now destroyed are counted and removed from their group. The
        /// all-destroyed event needs a non-zero start count. One empty group at most is cleared and
        /// announced per call.
        /// </summary>
        public void EndProcessMatch(Match match)
        {
            match.SetDestroyedChilds<Ice>(destroyedIces);

            if (destroyedIces.Count > 0)
            {
                int destroyed = 0;
                foreach (Node node in destroyedIces)
                {
                    Ice ice = node.GetChild<Ice>();
                    if(ice.destroyed)
                    {
                        destroyed++;
                        groups.Remove(node.group, node);
                    }
                }

                if (destroyed > 0)
                {
                    currentAmountOfIces -= destroyed;
                   
                    Evt<int>.Dispatch(iceDestroyedEvent, destroyed);
                    if (icesAtStart > 0 && currentAmountOfIces <= 0)
                        Evt.Dispatch(allIceDestroyedEvent);
                }

                int empty = groups.FindEmpty();
                if(empty >= 0)
                {
                    groups.Clear(empty);
                    Evt.Dispatch(groupPassed);
                }
            }
            
            // New set rather than Clear, so the set handed to SetDestroyedChilds is not emptied.
            destroyedIces = new HashSet<Node>();
        }

        public void EndProcess() { }

        public bool CustomActionPerform(Result result) { return false; }
        public void BeforeLoopFinish(Result result) { }
    }

}
