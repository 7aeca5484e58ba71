/*
 * Trims the board graph after the camera moves within one sublevel. Rows below the visible area
 * lose their gem and child-object views and are nulled in the area array. The exception is the top
 * freed row, whose nodes become spawners feeding the row above. Special and diamond-star gems
 * destroyed along the way are recorded per column and queued on the nearest spawner afterwards.
 * StagePresentationStart and StagePresentationFinish switch the views of the current and previous
 * areas on and off.
 */
using System.Collections.Generic;
using Bubble.Extensions.Mine;
using UnityEngine;

namespace Bubble
{
	[RequireComponent(typeof(StageView))]
	public class HighStageViewOptimizer : MonoBehaviour
	{
		private StageView stageView;

		public bool keepSpecialsInSpawners = true;

		private Graph graph;

		private GraphArray array;

		private Node[,] currentArray;

		private int lowPosY;

		/// <summary>
		/// Maps column x of a reachable on-screen node to the keys of special gems removed below
		/// it. CleanupNode fills it and RestoreSpecials drains it.
		/// </summary>
		private Dictionary<int, List<string>> specialsRemoved;

		/// <summary>
		/// -1 means there is no earlier area, and StagePresentationFinish then does nothing.
		/// </summary>
		private int previousEnabledObjectsIndex = -1;

		private int currentEnabledObjectsIndex = -1;

		private void Awake()
		{
			stageView = GetComponent<StageView>();
		}

		public void OnEndMoveCamera(bool nextSubLevel)
		{
			if (!nextSubLevel)
			{
				// Must run first, because it sets graph, which RestoreSpecials reads.
				CleanUnusedNodesAndGems();
				if (keepSpecialsInSpawners)
				{
					RestoreSpecials();
				}
			}
		}

		private void StagePresentationStart()
		{
			previousEnabledObjectsIndex = currentEnabledObjectsIndex;
			currentEnabledObjectsIndex = stageView.stage.graph.array.currentAreaIndex;
			SetActiveObjects(true);
		}

		private void StagePresentationFinish()
		{
			if (previousEnabledObjectsIndex >= 0)
			{
				// SetActiveObjects walks the array's current area. The array is switched to the
				// old area to disable it, then switched back.
				stageView.stage.graph.array.SetTo(previousEnabledObjectsIndex);
				SetActiveObjects(false);
				stageView.stage.graph.array.SetTo(currentEnabledObjectsIndex);
			}
		}

		private void SetActiveObjects(bool enable)
		{
			foreach (Node item in stageView.stage.graph.array)
			{
				if (item == null)
				{
					continue;
				}
				NodeView nodeView = stageView.GetNodeView(item);
				if (nodeView)
				{
					nodeView.gameObject.SetActive(enable);
					GemView gemView = nodeView.gemView;
					if (gemView)
					{
						gemView.gameObject.SetActive(enable);
					}
				}
				foreach (KeyValuePair<System.Type, BubbleObjectBase> child in item.childs)
				{
					BubbleObjectBase childObject = child.Value;
					if (childObject != null && stageView.viewByNodeObject.ContainsKey(childObject))
					{
						stageView.viewByNodeObject[childObject].SetActive(enable);
					}
				}
			}
			if (enable)
			{
				base.gameObject.SendMessage("EnableDecorationObjects", stageView.stage.graph.array.currentAreaIndex);
			}
			else
			{
				base.gameObject.SendMessage("DisableDecorationObjects", stageView.stage.graph.array.currentAreaIndex);
			}
		}

		private void CleanUnusedNodesAndGems()
		{
			graph = stageView.stage.graph;
			array = graph.array;
			Vector4i currentArea = array.currentArea;
			currentArray = array.currentArray;
			lowPosY = stageView.currentLowPosY;
			// lastFreedRow is the last row to free, counting from the bottom. That row becomes
			// spawners, and the rows below it are nulled. Each step also reads row i + 1, so the
			// array must hold at least lastFreedRow + 2 rows.
			int lastFreedRow = lowPosY - currentArea.y - 1;
			// For example, lowPosY 10 with currentArea.y 4 gives lastFreedRow 5. Rows 0 to 5 are
			// processed, and only row 5 may become spawners.
			for (int i = 0; i <= lastFreedRow; i++)
			{
				// currentArea.z is used as the last column index, inclusive. The array is indexed
				// column first.
				for (int j = 0; j <= currentArea.z; j++)
				{
					Node down = currentArray[j, i];
					Node up = currentArray[j, i + 1];
					OptimizeNode(down, up, i == lastFreedRow, j, i, lastFreedRow);
				}
			}
		}

		private void RestoreSpecials()
		{
			if (specialsRemoved != null && specialsRemoved.Count > 0)
			{
				List<Node> spawners = new List<Node>();
				foreach (Node item in graph.array)
				{
					if (item != null && item.spawner)
					{
						spawners.Add(item);
					}
				}
				if (spawners.Count > 0)
				{
					foreach (KeyValuePair<int, List<string>> removed in specialsRemoved)
					{
						int column = removed.Key;
						List<string> gemKeys = removed.Value;
						int count = gemKeys.Count;
						for (int i = 0; i < count; i++)
						{
							string gemKey = gemKeys[i];
							// Picks the spawner nearest by column distance. On a tie, a later
							// spawner replaces the pick when graph.random.randomRange(0, 2)
							// returns above 0. With spawners at x 2 and 6 and column 4, both are
							// at distance 2, so that draw decides.
							Node nearest = spawners[0];
							int nearestDistance = Mathf.Abs(nearest.position.x - column);
							int spawnerCount = spawners.Count;
							for (int j = 1; j < spawnerCount; j++)
							{
								Node spawner = spawners[j];
								int distance = Mathf.Abs(spawner.position.x - column);
								if (distance < nearestDistance)
								{
									nearest = spawner;
									nearestDistance = distance;
								}
								else if (distance == nearestDistance && graph.random.randomRange(0, 2) > 0)
								{
									nearest = spawner;
									nearestDistance = distance;
								}
							}
							nearest.QueueGemToSpawn(gemKey);
						}
					}
				}
			}
			// Recorded keys are dropped even when there was no spawner to take them.
			if (specialsRemoved != null)
			{
				specialsRemoved.Clear();
			}
		}

		/// <summary>
		/// i is the column and u the row in currentArray. startY is the last freed row.
		/// </summary>
		private void OptimizeNode(Node down, Node up, bool createSpawner, int i, int u, int startY)
		{
			CleanupNode(down, startY);
			// A portal exit linked from a freed node becomes a spawner when its y is above startY.
			if (down != null && down.portal)
			{
				Node portalNode = down.portalNode;
				if (portalNode != null && portalNode.position.y > startY)
				{
					ChangeToSpawner(portalNode);
				}
			}
			if (down != null)
			{
				if (createSpawner)
				{
					if (up != null && !up.spawner)
					{
						// A portal with no exit, or an exit not above it, becomes a spawner in
						// place and keeps its view. Otherwise the node is rebuilt with a new edge
						// to up. A node that is already a spawner is left as is.
						if (down.portal && (down.portalNode == null || down.portalNode.position.y <= down.position.y))
						{
							ChangeToSpawner(down);
						}
						else if (!down.spawner)
						{
							down.RemoveAllEdges();
							CleanupNodeView(down);
							CreateSpawner(down, up);
						}
					}
					else
					{
						down.RemoveAllEdges();
						CleanupNodeView(down);
						currentArray[i, u] = null;
					}
				}
				else
				{
					down.RemoveAllEdges();
					CleanupNodeView(down);
					currentArray[i, u] = null;
				}
			}
		}

		private Node CanReachOnScreenNode(Node node)
		{
			return Querry<Node, Node, int>.Ask("canMoveToReachPos", node, stageView.currentLowPosY);
		}

		private void CreateSpawner(Node node, Node up)
		{
			node.portal = false;
			node.spawner = true;
			Edge edge = new Edge(node, up);
			edge.match = false;
			// Locks are counted, so each one is released until none remain.
			while (node.moveInLocked)
			{
				node.UnlockMoveIn();
			}
			while (node.moveOutLocked)
			{
				node.UnlockMoveOut();
			}
			while (node.transmissionLockCounter > 0)
			{
				node.UnlockTransmission();
			}
			node.ReFill(null);
			Graph.SetNodeHelpers(node);
			// On the path from OptimizeNode, CleanupNodeView has just removed this node from
			// viewByNode, so a new view is instantiated.
			NodeView nodeView = null;
			stageView.viewByNode.TryGetValue(node, out nodeView);
			if (nodeView == null)
			{
				nodeView = stageView.InstantiateNode(node);
			}
			stageView.InstantiateGem(nodeView, node.gem, null, true);
		}

		private void ChangeToSpawner(Node node)
		{
			node.portal = false;
			node.spawner = true;
			Graph.SetNodeHelpers(node);
			node.ReFill(null);
			// The indexer throws if no view is registered for the node.
			NodeView view = stageView.viewByNode[node];
			stageView.InstantiateGem(view, node.gem, null, true);
		}

		private void CleanupNode(Node node, int startY)
		{
			if (node == null)
			{
				return;
			}
			Gem gem = node.gem;
			if (gem != null && stageView.viewByGem.ContainsKey(gem))
			{
				GemView gemView = stageView.viewByGem[gem];
				stageView.viewByGem.Remove(gem);
				if (gemView)
				{
					Object.Destroy(gemView.gameObject);
				}
				// The gem view is destroyed either way. The gem is remembered only if it is a
				// breakable special or diamond star, its node can move out, it is not a mine, and
				// a reachable on-screen node is found.
				if (keepSpecialsInSpawners && (gem.isSpecial || gem.isDiamodStar) && !gem.unbreakable && !node.moveOutLocked && !MineProperties.GetIsMine(gem))
				{
					Node reachableNode = CanReachOnScreenNode(node);
					if (specialsRemoved == null)
					{
						specialsRemoved = new Dictionary<int, List<string>>();
					}
					if (reachableNode != null)
					{
						int x = reachableNode.position.x;
						List<string> gemKeys;
						if (!specialsRemoved.TryGetValue(x, out gemKeys))
						{
							gemKeys = (specialsRemoved[x] = new List<string>());
						}
						gemKeys.Add(gem.key);
					}
				}
			}
			foreach (KeyValuePair<System.Type, BubbleObjectBase> child in node.childs)
			{
				BubbleObjectBase childObject = child.Value;
				if (childObject != null && stageView.viewByNodeObject.ContainsKey(childObject))
				{
					Object.Destroy(stageView.viewByNodeObject[childObject]);
					stageView.viewByNodeObject.Remove(childObject);
				}
			}
			node.gem = null;
			if (gem != null)
			{
				gem.parent = null;
			}
		}

		private void CleanupNodeView(Node node)
		{
			if (node != null)
			{
				NodeView nodeView = null;
				stageView.viewByNode.TryGetValue(node, out nodeView);
				if (nodeView)
				{
					stageView.viewByNode.Remove(node);
					// The view is queued, not destroyed. Dictionary.Add throws if the node is
					// already queued.
					stageView.viewByNodesToRemove.Add(node, nodeView);
				}
			}
		}
	}
}
