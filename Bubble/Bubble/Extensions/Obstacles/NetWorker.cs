/*
 * Tracks net obstacles on nodes: it creates them from node config, keeps start and current counts,
 * and while matches are destroyed it moves a hit net to its next state, then reports destroyed
 * nets and emptied groups through events. ObstacleController drives it: CreateObstacle as nodes
 * are created, OnEnter once after that, then for each destroyed match ProcessMatch, which calls
 * back through parent.TakeLivesFromProperLayers into Destroy, followed by EndProcessMatch, and
 * EndProcess once per filter pass. destroyedNets collects hits for one match and is replaced in
 * EndProcessMatch, while processedNodes keeps per-match sets until EndProcess.
 */
using Garravel;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bubble.Extensions.Obstacles
{
	/// <summary>
	/// Filter for destroying nets in match. Should be called after options & regular destroy filters.
	/// </summary>
	public class NetWorker: BubbleObjectBase, IObstacleWorker
	{
		public const string allNetDestroyedEvent = "allNetDestroyed";
		public const string netDestroyedEvent = "netDestroyed";
		public const string maxChangeEvent = "netMaxChange";
		public const string groupPassed = "netGroupPassed";
		
		private ObjectsDefinitions definitions;

		private int netsAtStart;
		private int currentAmountOfNets;
		
		/// <summary>
		/// Nodes whose net was hit during the current match; EndProcessMatch replaces it with a new
		/// set, so the instance handed to MatchProperties gets no later additions from this class.
		/// </summary>
		private HashSet<Node> destroyedNets = new HashSet<Node>();
		private HashSet<Node> obstacles = new HashSet<Node>();
		private GroupsCollection<Node> groups = new GroupsCollection<Node>();
		/// <summary>
		/// Keyed by match so a node's net is hit at most once per match even when Destroy reaches
		/// it from several source nodes; emptied in EndProcess.
		/// </summary>
		private Dictionary<Match, HashSet<Node>> processedNodes = new Dictionary<Match, HashSet<Node>>();

		/// <summary>
		/// The controller includes this worker when it sums lives over any layer range that touches
		/// layer 2 or 3.
		/// </summary>
		private static int[] _influenceLayers = new int[]{2, 3};
		
		public NetWorker(ObjectsDefinitions definitions)
		{
			this.definitions = definitions;
		}
		
		#region IObstacleWorker properties
		public Type obstacleType { get { return typeof(Net); } }

		public int layer { get { return NetWorker.Layer; } }
		public static int Layer { get { return 3; } }

		public int[] influenceLayers { get { return _influenceLayers; } }

		public ObstacleController parent { get; set; }
		#endregion

		#region IObstacleWorker
		public void OnEnter()
		{
			// netsAtStart is built up by CreateObstacle, so this value is only complete if OnEnter
			// runs after the level's nodes were created.
			Evt<int>.Dispatch(maxChangeEvent, netsAtStart);

			//initialization
			foreach(Node node in obstacles)
			{
				groups.Add(node.group, node);
			}
		}

		public void OnExit()
		{
		}

		public void CreateObstacle(Node node, Dictionary<string, object> config)
		{
			var obsKey = config.GetVal<string>("net");

			// A missing or empty "net" entry, or a key with no Net definition, leaves the node
			// untouched and uncounted.
			if(!string.IsNullOrEmpty(obsKey))
			{
				var netDef = definitions.GetDef<Net>(obsKey);
				if(netDef != null)
				{
					var gridNet = new Net(netDef);
					node.SetChild(gridNet);
					gridNet.parent = node;
					// The node stays locked for moving out and touch until Destroy sees the net
					// destroyed or ForceRemove takes it away.
					node.LockMoveOut();
					node.LockTouch();

					obstacles.Add(node);
					netsAtStart ++;
					currentAmountOfNets ++;
				}
			}
		}
		
		/// <summary>
		/// Undoes what CreateObstacle set up: the net child, the tracking sets, the locks and both
		/// counters.
		/// </summary>
		public void ForceRemove (BubbleObjectBase bObject)
		{
			Net net = bObject as Net;
			net.parent.childs.Remove(net.GetType());
			obstacles.Remove(net.parent);
			groups.Remove(net.parent.group, net.parent);
			net.parent.UnlockMoveOut();
			net.parent.UnlockTouch();
			
			netsAtStart --;
			currentAmountOfNets --;
		}

		public bool Destroy(Node node, Match match, Node target)
		{
			if(!processedNodes.ContainsKey(match))
			{
				processedNodes.Add(match, new HashSet<Node>());
			}
			
			var nodes = processedNodes[match];
		
			Net net = target.GetChild<Net>();
			// Returns false when the target has no net, the net is already destroyed, or this
			// match already hit it; the controller's layer search then tries the next worker.
			if(net != null && !net.destroyed && !nodes.Contains(target))
			{
				nodes.Add(target);
				destroyedNets.Add(target);

				net.SwitchTo(net.next);
				IObstacleObjectExtensions.TakeLiveForMatch(net, match);

				// When the hit comes from another node, the target's start delay is pushed 0.1
				// past the source's: source 0.3 and target 0.0 give the target 0.4.
				if(node != target)
				{
					var sourceDelay = SynchronizedDestroyerProperties.GetStartDelay(match, node);
					var targetDelay = SynchronizedDestroyerProperties.GetStartDelay(match, target);
					if(targetDelay < sourceDelay)
					{
						SynchronizedDestroyerProperties.SetStartDelay(match, target, sourceDelay + 0.1f);
					}
				}

				// Locks are released only once the last state has destroyed the net.
				if(net.destroyed)
				{
					target.UnlockMoveOut();
					target.UnlockTouch();
				}
				
				return true;
			}

			return false;
		}

		public bool ProcessMatch (Node node, int nodeIndex, Match match, HashSet<int> mask)
		{
			var net = node.GetChild<Net>();
			if(net != null && !net.destroyed)
			{
				// The controller picks the layer order and may call Destroy on this or other
				// workers; adding the index marks the node as claimed, so FilterDestroyedMatches
				// asks no further worker about it.
				parent.TakeLivesFromProperLayers(node, match, node);

				mask.Add(nodeIndex);

				return true;
			}
			
			return false;
		}
		
		public bool ProcessMatchNeighbours (Node node, int nodeIndex, Match match, HashSet<int> mask)
		{
			return false;
		}

		public void EndProcessMatch (Match match)
		{
			MatchProperties.SetDestroyedChilds<Net>(match, destroyedNets);
			
			if(destroyedNets.Count > 0)
			{
				var destroyedNetsCount = 0;
				foreach(var node in destroyedNets)
				{
					var net = node.GetChild<Net>();
					// Only nets that reached the destroyed state count and leave their group; nets
					// that were hit but survive stay in it.
					if(net.destroyed)
					{
						destroyedNetsCount ++;
						groups.Remove(node.group, node);
					}
				}
				
				if(destroyedNetsCount > 0)
				{
					currentAmountOfNets -= destroyedNetsCount;
					Evt<int>.Dispatch(netDestroyedEvent, destroyedNetsCount);
					
					if(netsAtStart > 0 && currentAmountOfNets <= 0)
					{
						Evt.Dispatch(allNetDestroyedEvent);
					}
				}
				
				// A non-negative index is taken as an emptied group; one group is cleared and one
				// groupPassed event is sent per call.
				int index = groups.FindEmpty();
				if(index >= 0)
				{
					groups.Clear(index);
					Evt.Dispatch(groupPassed);
				}
			}
			
			// A new set rather than Clear, because the old instance was just stored on the match.
			destroyedNets = new HashSet<Node>();
		}

		public void EndProcess ()
		{
			processedNodes.Clear();
		}
		#endregion

		#region ICustomAction
		public bool CustomActionPerform (Result result)
		{
			return false;
		}
		#endregion
		#region IBeforeLoopFinishListener implementation
		public void BeforeLoopFinish (Result result)
		{
		}
		#endregion
	}
}
