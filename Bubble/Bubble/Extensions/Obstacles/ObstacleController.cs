/*
 * Coordinates obstacle workers ordered by layer: it registers them, routes node-creation and
 * forced-removal events to them, and as a destroy filter walks each destroyed match so workers can
 * claim nodes and take lives from obstacles on those nodes and their match neighbours. Workers are
 * indexed three ways: a list sorted by layer, lists by their own layer, and lists by influence
 * layer. OnEnter derives minLayer and maxLayer from the sorted list and precomputes, for every
 * pair of layers, the workers influencing that range, which AmountOfObstacleLives reads. Workers
 * must therefore be registered before OnEnter, and OnExit nulls every collection, so the
 * controller is not reusable afterwards.
 */
using Garravel;
using System;
using System.Collections.Generic;
using Match = Bubble.Match;
using UnityEngine;

namespace Bubble.Extensions.Obstacles
{
	public class ObstacleController: BubbleObjectBase, IBeforeLoopFinishListener, ICustomAction, IDestroyFilter, IExtension
	{
		private List<IObstacleWorker> workers = new List<IObstacleWorker>();
		private Dictionary<int, List<IObstacleWorker>> workersByLayers = new Dictionary<int, List<IObstacleWorker>>();
		private Dictionary<int, List<IObstacleWorker>> workersByInfluenceLayers = new Dictionary<int, List<IObstacleWorker>>();

		/// <summary>
		/// The key packs fromLayer into the low 32 bits and toLayer into the high 32 bits: from 2
		/// to 3 gives 2 | (3 &lt;&lt; 32).
		/// </summary>
		private Dictionary<long, IObstacleWorker[]> workersByInfluenceLayersRange = new Dictionary<long, IObstacleWorker[]>();

		private int minLayer;
		private int maxLayer;
		
		public ObstacleController()
		{
			//events
			EvtBase<EvtDelegate<Node, Dictionary<string, object>>>.Register("m3ObjAw", OnNodeCreate);
			EvtBase<EvtDelegate<BubbleObjectBase>>.Register(forceRemove, ForceRemove);
		}

		/// <summary>
		/// True as soon as any child implementing IObstacleBaseBehaviour is not yet destroyed.
		/// </summary>
		public static bool ContainsAnyObstacle (Node node)
		{
			foreach(var child in node.childs)
			{
				var child_ = child.Value as IObstacleBaseBehaviour;
				if(child_ != null && !child_.destroyed)
				{
					return true;
				}
			}
			
			return false;
		}
		
		#region properties
		public int LayerForObstacle(IObstacleBaseBehaviour obstacle)
		{
			Type sampleType = obstacle.GetType();
			foreach(IObstacleWorker worker in workers)
			{
				if(worker.obstacleType == sampleType)
				{
					return worker.layer;
				}
			}

			// Layer 2 is returned when no registered worker handles this exact runtime type.
			return 2;
		}

		/// <summary>
		/// Amount of lives in aria enclosed by layers, include them
		/// </summary>
		/// <returns>The obstacle lives.</returns>
		/// <param name="target">Target.</param>
		/// <param name="fromLayer">From layer.</param>
		/// <param name="toLayer">To layer.</param>
		public int AmountOfObstacleLives(Node target, int fromLayer, int toLayer)
		{
			// Clamping maps out-of-range layers to the nearest edge, so the key is always one that
			// OnEnter precomputed.
			fromLayer = Mathf.Clamp(fromLayer, minLayer, maxLayer);
			toLayer = Mathf.Clamp(toLayer, minLayer, maxLayer);

			int lives = 0;
			
			var layersKey = (long)fromLayer | ((long)toLayer) << 32;
			IObstacleWorker[] ws;
			if(workersByInfluenceLayersRange.TryGetValue(layersKey, out ws))
			{
				for(int i = 0; i < ws.Length; i ++)
				{
					var worker = ws[i];
					
					BubbleObjectBase child;
					// Only children whose type is some worker's obstacleType are summed, and
					// destroyed children add nothing.
					if(target.childs.TryGetValue(worker.obstacleType, out child))
					{
						var child_ = child as IObstacleBaseBehaviour;
						if(child_ != null && !child_.destroyed)
						{
							lives += child_.lives;
						}
					}
				}
			}
			
			return lives;
		}
		#endregion
		
		#region public methods
		public void TakeLivesFromProperLayers(Node node, Match match, Node target)
		{
			// Returns true at the first worker on layer l whose Destroy accepts the target, so
			// each call removes at most one obstacle layer.
			Func<int, bool> checkLayer = l => 
			{
				List<IObstacleWorker> ws;
				if(workersByLayers.TryGetValue(l, out ws))
				{
					for(int j = 0; j < ws.Count; j ++)
					{
						var worker = ws[j];
						
						BubbleObjectBase child;
						if(target.childs.TryGetValue(worker.obstacleType, out child))
						{
							var child_ = child as IObstacleBaseBehaviour;
							if(child_ != null && !child_.destroyed && worker.Destroy(node, match, target))
							{
								return true;
							}
						}
					}
				}
				
				return false;
			};

			// Nodes inside the match start at the match's source layer; neighbours hit from
			// outside start at maxLayer, which sends the search downward.
			var matchLayer = match.match.Contains(target) ? Mathf.Clamp(match.sourceLayer, minLayer, maxLayer) : maxLayer;
			var gem = target.gem != null ? target.gem : match.GetGemDestroyed(target);
			// With lockDestroyUnder set, layers below 2 are never searched.
			var lockDestroyUndder = gem != null && gem.lockDestroyUnder;
			// Middle layer: each strength point first searches upward from matchLayer, and the
			// points that found nothing then search downward from matchLayer - 1. Example with
			// strength 2, matchLayer 3 and layers 1..4: if only one upward hit succeeds, taken is
			// 1 and one downward search tries layer 2, then layer 1.
			if(matchLayer > minLayer && matchLayer < maxLayer)
			{
				int taken = 0;
				for(int i = 0; i < match.GetStrength(target); i ++)
				{
					for(int j = matchLayer; j <= maxLayer; j ++)
					{
						if((!lockDestroyUndder || j >= 2) && checkLayer(j))
						{
							taken++;
							break;
						}
					}
				}
				
				for(int i = taken; i < match.GetStrength(target); i ++)
				{
					for(int j = matchLayer - 1; j >= minLayer; j --)
					{
						if((!lockDestroyUndder || j >= 2) && checkLayer(j))
						{
							break;
						}
					}
				}
			}
			else if(matchLayer == minLayer)
			{
				for(int i = 0; i < match.GetStrength(target); i ++)
				{
					for(int j = matchLayer; j <= maxLayer; j ++)
					{
						if((!lockDestroyUndder || j >= 2) && checkLayer(j))
						{
							break;
						}
					}
				}
			}
			else
			{
				for(int i = 0; i < match.GetStrength(target); i ++)
				{
					for(int j = matchLayer; j >= minLayer; j --)
					{
						if((!lockDestroyUndder || j >= 2) && checkLayer(j))
						{
							break;
						}
					}
				}
			}
		}
		#endregion
		
		#region IObstacleWorker
		public void RegisterObstacleWorker(IObstacleWorker worker)
		{
			// A worker that is already registered is ignored.
			if(!workers.Contains(worker))
			{
				workers.Add(worker);
				// Keeping the list sorted lets OnEnter read the minimum and maximum layer from its
				// ends and fixes the order in which workers see each node.
				workers.Sort((worker1, worker2) => worker1.layer.CompareTo(worker2.layer));
				
				List<IObstacleWorker> workersList;
				if(workersByLayers.TryGetValue(worker.layer, out workersList))
				{
					workersList.Add(worker);
				}
				else
				{
					workersByLayers.Add(worker.layer, new List<IObstacleWorker>(){worker});
				}

				foreach(var influenceLayer in worker.influenceLayers)
				{
					if(workersByInfluenceLayers.TryGetValue(influenceLayer, out workersList))
					{
						workersList.Add(worker);
					}
					else
					{
						workersByInfluenceLayers.Add(influenceLayer, new List<IObstacleWorker>(){worker});
					}
				}

				// Workers use parent to call TakeLivesFromProperLayers.
				worker.parent = this;
			}
		}
		#endregion

		#region IDestroyFilter
		public void FilterDestroyedMatches (HashSet<Match> destroyed)
		{
			foreach(var match in destroyed)
			{
				//this stuff isn't really intended to work in chain reaction
				var skipObstacles = match.match.Count == 1 && match.source == Match.DestroySource.chainReaction
				   && !Bubble.Extensions.Fish.FishProperties.GetIsFish(match) && !MatchProperties.GetMatchLoose(match)
				   && !match.destroyType.ToString().Contains("prism");

				// A single-node chain-reaction match skips obstacle processing unless it is a fish
				// match, a loose match or its destroy type name contains "prism"; EndProcessMatch
				// still runs for it.
				if(!skipObstacles)
				{
					// Holds the match indices already claimed by a worker; it is checked before
					// each worker, so once a worker claims a node the remaining workers skip it.
					HashSet<int> processed = new HashSet<int>();
					for(int i = 0, count = match.match.Count; i < count; i ++)
					{
						var node = match.match[i];
						
						if(!processed.Contains(i))
						{
							foreach(var worker in workers)
							{
								if(processed.Contains(i))
								{
									break;
								}
								worker.ProcessMatch(node, i, match, processed);
							}
							
							// Once the node's gem is destroyed, each neighbour across a match edge
							// whose gem has matchNear, and that is neither a spawner nor a portal,
							// loses obstacle lives as well.
							if(node != null && match.ContainsDestroyedGemInNode(node))
							{
								for(int j = 0; j < node.edges.Count; j ++)
								{
									var edge = node.edges[j];
									if(edge.match)
									{
										var next = edge.GetNext(node);
										if(next != null && !next.spawner && !next.portal && next.gem != null && next.gem.matchNear)
										{
											TakeLivesFromProperLayers(node, match, next);
										}
									}
								}
							}
						}
					}
					
					// Second pass: workers may react around nodes whose gem was destroyed, using
					// the same claimed-index set.
					for(int i = 0, count = match.match.Count; i < count; i ++)
					{
						var node = match.match[i];
						if((node.gem != null && node.gem.destroyed) || match.ContainsDestroyedGemInNode(node))
						{
							foreach(var worker in workers)
							{
								worker.ProcessMatchNeighbours(node, i, match, processed);
							}
						}
					}
				}
				
				// Runs for every match, skipped ones included, so each worker flushes its
				// per-match state.
				foreach(var worker in workers)
				{
					worker.EndProcessMatch(match);
				}
			}
			
			foreach(var worker in workers)
			{
				worker.EndProcess();
			}
		}
		#endregion
		#region IExtension implementation
		public void OnEnter()
		{
			// Needs at least one registered worker, since it reads workers[0].
			minLayer = workers[0].layer;
			maxLayer = workers[workers.Count - 1].layer;

			// Fills every ordered pair of layers inclusive: layers 1..3 give 9 entries.
			for(int i = minLayer; i <= maxLayer; i ++)
			{
				for(int j = minLayer; j <= maxLayer; j ++)
				{
					var layersKey = (long)i | ((long)j) << 32;
					workersByInfluenceLayersRange.Add(layersKey, GetWorkersWithInfluence(i, j));
				}
			}

			foreach(IObstacleWorker worker in workers)
			{
				worker.OnEnter();
			}
		}
		
		public void OnExit()
		{
			EvtBase<EvtDelegate<Node, Dictionary<string, object>>>.Unregister("m3ObjAw", OnNodeCreate);
			EvtBase<EvtDelegate<BubbleObjectBase>>.Unregister(forceRemove, ForceRemove);
			
			// The null check means a repeated OnExit only unregisters the events.
			if(workers != null)
			{
				foreach(IObstacleWorker worker in workers)
				{
					worker.OnExit();
				}
				
				workers = null;
				workersByLayers = null;
				workersByInfluenceLayers = null;
				workersByInfluenceLayersRange = null;
			}
		}
		#endregion
		#region IBeforeLoopFinishListener implementation
		public void BeforeLoopFinish (Result result)
		{
			foreach(var worker in workers)
			{
				worker.BeforeLoopFinish(result);
			}
		}
		#endregion
		#region ICustomAction
		public bool Perform(Result result)
		{
			var performed = false;
			
			// Every worker is asked with no early exit; the result is true if any of them
			// performed.
			foreach(IObstacleWorker worker in workers)
			{
				if(worker.CustomActionPerform(result))
				{
					performed = true;
				}
			}
			
			return performed;
		}
		#endregion

		void ForceRemove (BubbleObjectBase bObject)
		{
			var type = bObject.GetType();
			// Only the first worker whose obstacleType equals the object's exact runtime type
			// removes it.
			foreach(var worker in workers)
			{
				if(worker.obstacleType == type)
				{
					worker.ForceRemove(bObject);
					break;
				}
			}
		}
		
		private void OnNodeCreate(Node node, Dictionary<string, object> config)
		{
			// A null config is ignored; each worker reads its own key from the config.
			if(config != null)
			{
				foreach(IObstacleWorker worker in workers)
				{
					worker.CreateObstacle(node, config);
				}
			}
		}
		
		private IObstacleWorker[] GetWorkersWithInfluence(int fromLayer, int toLayer)
		{
			fromLayer = Mathf.Clamp(fromLayer, minLayer, maxLayer);
			toLayer = Mathf.Clamp(toLayer, minLayer, maxLayer);
			
			// Walks from fromLayer to toLayer inclusive in either direction: from 3 to 1 gives dir
			// -1 and t 0, visiting 3, 2, 1. When both are equal, dir is 0, t equals l, and the
			// do-while body runs once.
			int dir = Math.Sign(toLayer - fromLayer);
			
			// The set keeps a worker that influences several layers in the range from being added
			// twice.
			HashSet<IObstacleWorker> iws = new HashSet<IObstacleWorker>();
			int l = fromLayer;
			var t = toLayer + dir;
			do
			{ 
				List<IObstacleWorker> ws;
				if(workersByInfluenceLayers.TryGetValue(l, out ws))
				{
					for(int i = 0; i < ws.Count; i ++)
					{
						var worker = ws[i];
						
						if(worker != null && !iws.Contains(worker))
						{
							iws.Add(worker);
						}
					}
				}
				l += dir;
			} while(l != t);
			
			return new List<IObstacleWorker>(iws).ToArray();
		}
	}
}
