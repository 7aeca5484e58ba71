/*
 * Drives whirls, which turn the ring of neighbouring gems and obstacles one step after enough
 * swaps. When a node's "gem" config names a Whirl definition, a copy of that whirl is placed on
 * the node, which is then move-locked and recorded. OnEnter clears the obstacles around each whirl
 * that its patterns do not allow. OnSwap counts swaps. Perform adds them to each whirl on an
 * unlocked node, activates whirls that reach their charge, rotates every activated whirl, adds a
 * WhirlResult for each rotation, and returns whether any whirl turned.
 */
using System;
using System.Collections.Generic;
using Bubble.Extensions.Obstacles;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;
using System.Text.RegularExpressions;

namespace Bubble.Extensions
{
    public class WhirlController: BubbleObjectBase, ICustomAction, IExtension, ISwapObserver
    {
        private ObjectsDefinitions definitions;

        private List<Whirl> whirls = new List<Whirl>();

        /// <summary>
        /// Swaps counted by OnSwap since the last Perform.
        /// </summary>
        private int pendingSwaps;

        /// <summary>
        /// Describes one rotation. nodes holds the neighbours in angular order, and gems holds the
        /// gem now on each of them, or null for empty. obstacles holds the obstacles that moved,
        /// shifted the same way, and forward is true for clockwise.
        /// </summary>
        public class WhirlResult : Result.ResultAction
        {
            public Whirl whirl;
            public List<Node> nodes;
            public List<Gem> gems;
            public List<List<IObstacleBaseBehaviour>> obstacles;
            public bool forward;

            public WhirlResult(Whirl whirl, List<Node> nodes, List<Gem> gems, List<List<IObstacleBaseBehaviour>> obstacles, bool forward)
            {
                this.whirl = whirl;
                this.nodes = nodes;
                this.gems = gems;
                this.obstacles = obstacles;
                this.forward = forward;
            }
        }

        public WhirlController(ObjectsDefinitions definitions, Extensions.Obstacles.ObstacleController obstacleController)
        {
            this.definitions = definitions;
           
            Evt<Node, Dictionary<string, object>>.Register("m3ObjAw", OnNodeCreate);

        }

        /// <summary>
        /// Force-removes neighbour obstacles whose key matches none of allowedNeighbours, as well
        /// as every child of the whirl's own node other than the whirl.
        /// </summary>
        public void OnEnter()
        {
            List<Type> forRemove = new List<Type>();
            foreach (Whirl whirl in whirls)
            {
                Node node = whirl.parent;
                foreach (Node neighbour in node.neighbours)
                {
                    if (neighbour != null)
                    {
                        foreach (KeyValuePair<Type, BubbleObjectBase> pair in neighbour.childs)
                        {
                            INodeObject nodeObstacle = pair.Value as INodeObject;
                            if (nodeObstacle != null)
                            {
                                bool jail = false;

                                foreach (string nb in whirl.allowedNeighbours)
                                {
                                    System.Text.RegularExpressions.Match m = Regex.Match(nodeObstacle.key, nb);
                                    // The patterns are not anchored, so a match anywhere in the
                                    // key counts. A pattern that matches only an empty string does
                                    // not count.
                                    if (m.Length > 0)
                                    {
                                        jail = true;
                                        break;
                                    }
                                }

                                if (!jail)
                                {
                                    forRemove.Add(pair.Key);
                                }
                            }
                        }
                        // Removals are gathered first and dispatched only after the childs
                        // enumeration has ended.
                        foreach (Type type in forRemove)
                        {
                            Evt<BubbleObjectBase>.Dispatch(forceRemove, neighbour.childs[type]);
                        }
                        if (forRemove.Count > 0 && neighbour.gem == null)
                        {
                            neighbour.Fill(true);
                        }
                        forRemove.Clear();
                    }
                }
                foreach (KeyValuePair<Type, BubbleObjectBase> pair in node.childs)
                {
                    if (pair.Value != whirl)
                    {
                        forRemove.Add(pair.Key);
                    }
                }
                foreach (Type type in forRemove)
                {
                    Evt<BubbleObjectBase>.Dispatch(forceRemove, node.childs[type]);
                }
                forRemove.Clear();
            }
        }

        public void OnExit()
        {
            Evt<Node, Dictionary<string, object>>.Unregister("m3ObjAw", OnNodeCreate);
            whirls.Clear();
        }

        /// <summary>
        /// Example: with chargeCounter 3, counter 2 and two swaps, the counter reaches 4, the whirl
        /// activates, and the counter drops to 0, losing the extra swap.
        /// </summary>
        public bool Perform(Result result)
        {
            foreach (Whirl whirl in whirls)
            {
                // A whirl on a locked node does not charge, and its share of the swaps is lost
                // because pendingSwaps is reset below.
                if (!whirl.parent.locked)
                {
                    whirl.counter += pendingSwaps;
                    if (whirl.counter >= whirl.chargeCounter)
                    {
                        whirl.activated = true;
                        whirl.counter = 0;
                    }
                }
            }

            pendingSwaps = 0;

            bool rotated = false;
            foreach (Whirl whirl in whirls)
            {
                if (whirl.activated)
                {
                    rotated = true;
                    RotateGemsAroundWhirl(whirl, result);
                }
            }

            return rotated;
        }

        /// <summary>
        /// Turns the gems and obstacles on the whirl's neighbours one step around it, records a
        /// WhirlResult and clears activated, so each activation gives one turn.
        /// </summary>
        private void RotateGemsAroundWhirl(Whirl whirl, Result result)
        {
            //select neighbours
            Node node = whirl.parent;
            List<Node> neighbours = new List<Node>(8);
            foreach (Node neighbour in node.neighbours)
            {
                // Spawners and portals are left out of the ring, so they neither give nor receive
                // gems.
                if (neighbour != null && !neighbour.spawner && !neighbour.portal)
                {
                    neighbours.Add(neighbour);
                }
            }
            //sort neigbours
            neighbours.Sort(delegate(Node n1, Node n2)
            {
                Vector2i p1 = n1.position - node.position;
                float f1 = p1.ToVector2().FullAngleFromYAxis();
                Vector2i p2 = n2.position - node.position;
                float f2 = p2.ToVector2().FullAngleFromYAxis();
                return f1.CompareTo(f2);
            });
            //rotate gems
            List<Gem> gems = new List<Gem>(neighbours.Count);
            List<List<IObstacleBaseBehaviour>> movedObstacles
                = new List<List<IObstacleBaseBehaviour>>();
            foreach (Node neighbour in neighbours)
            {
                gems.Add(neighbour.gem);
            }

            // The gem list is shifted one place in the whirl's direction while the node list is
            // not, so gems[i] becomes the gem of neighbours[i] below.
            if (whirl.clockwise)
            {
                gems.MoveForward();
            }
            else
            {
                gems.MoveBackward();
            }
            //assign new gems
            for (int i = 0, j = gems.Count; i < j; i++)
            {
                Node n = neighbours[i];
                Gem g = gems[i];
                if (g != null)
                {
                    n.gem = g;
                    g.parent = n;
                }
                else
                {
                    n.gem = null;
                }

            }
            //move obstacles
            for (int i = 0; i < neighbours.Count; i++)
            {
                Node to;
                Node node1 = neighbours[i];
                if (whirl.clockwise)
                {
                    to = (i == neighbours.Count - 1) ? neighbours[0] : neighbours[i + 1];
                }
                else
                {
                    to = (i == 0) ? neighbours[neighbours.Count - 1] : neighbours[i - 1];
                }
                // Moves are queued while childs is enumerated and run afterwards. Only obstacles
                // whose Move returns true are recorded.
                List<Action> actions = new List<Action>();
                List<IObstacleBaseBehaviour> movedInOneNeighbour
                    = new List<IObstacleBaseBehaviour>();
                movedObstacles.Add(movedInOneNeighbour);
                foreach (KeyValuePair<Type, BubbleObjectBase> pair in node1.childs)
                {
                    IObstacleBaseBehaviour obstacle = pair.Value as IObstacleBaseBehaviour;
                    if (obstacle != null && !obstacle.destroyed)
                    {
                        actions.Add(() =>
                        {
                            if (obstacle.Move(to))
                            {
                                movedInOneNeighbour.Add(obstacle);
                            }
                        });
                    }
                }
                foreach (Action action in actions)
                {
                    action();
                }
            }
            //move obstacles (childs)
            foreach (List<IObstacleBaseBehaviour> movedObstacle in movedObstacles)
            {
                foreach (IObstacleBaseBehaviour obstacleBaseBehaviour in movedObstacle)
                {
                    INodeObject nodeObstacle = obstacleBaseBehaviour as INodeObject;
                    Type type = obstacleBaseBehaviour.GetType();
                    if (nodeObstacle.parent.childs.ContainsKey(type))
                    {
                        IObstacleBaseBehaviour obstacle = nodeObstacle.parent.childs[type] as IObstacleBaseBehaviour;
                        if (obstacle.destroyed)
                        {
                            nodeObstacle.parent.childs[type] = obstacleBaseBehaviour as BubbleObjectBase;
                        }
                    }
                    else
                    {
                        nodeObstacle.parent.childs.Add(obstacleBaseBehaviour.GetType(), obstacleBaseBehaviour as BubbleObjectBase);
                    }
                }
            }

            // Gets the same shift as the gems, so each obstacles entry lines up with its
            // destination node in the result.
            if (whirl.clockwise)
            {
                movedObstacles.MoveForward();
            }
            else
            {
                movedObstacles.MoveBackward();
            }

            result.Add(new WhirlResult(whirl, neighbours, gems, movedObstacles, whirl.clockwise));
            whirl.activated = false;
        }

        /// <summary>
        /// Counts a swap; the count is applied to the whirls in the next Perform.
        /// </summary>
        public void OnSwap()
        {
            pendingSwaps++;
        }

        /// <summary>
        /// A node whose config "gem" names a definition that is not a Gem but a Whirl gets a copy
        /// of that whirl instead of a gem.
        /// </summary>
        private void OnNodeCreate(Node node, Dictionary<string, object> config)
        {
            if (config != null)
            {
                string gem = config.GetVal<string>("gem");
                if (!string.IsNullOrEmpty(gem))
                {
                    Gem gemDef = definitions.GetDef<Gem>(gem);
                    if (gemDef == null)
                    {
                        BubbleObjectBase defWhirl = definitions.GetDef(gem);
                        if (defWhirl is Whirl)
                        {
                            // Clears the "gem" entry, because it named the whirl rather than a
                            // gem.
                            config.SetVal("gem", null);
                            node.SetChild(new Whirl(defWhirl as Whirl));
                            node.LockMoveIn();
                            node.LockMoveOut();
                            Whirl whirl = node.GetChild<Whirl>();
                            whirl.parent = node;
                            // The charge threshold comes from "wc" and defaults to 1, so a whirl
                            // without it turns after every swap.
                            whirl.chargeCounter = config.GetVal<int>("wc", 1);

                            whirls.Add(whirl);
                            node.canBeTarget = false;
                        }
                    }
                }
            }
        }
    }
}
