/*
 * Enumerates the current area's playable nodes in shuffled order, skipping empty, spawner, portal
 * and locked cells. The enumerator checks by reference whether the graph's current area array has
 * changed. When it has, it rebuilds and reshuffles its node list before answering MoveNext or
 * Current, so one instance can follow sub-level changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bubble
{
	public class GraphRandomEnumerator : BubbleObjectBase, IEnumerator<Node>
	{
		Node[,] currentArray;
		List<Node> allNodes;
		Graph graph;
		/// <summary>
		/// Starts at -1 so the first MoveNext moves to index 0.
		/// </summary>
		int currentIndex = -1;

		public GraphRandomEnumerator(Graph graph) {
			this.graph = graph;
		}

		object IEnumerator.Current
		{
			get {
				Init();
				return allNodes[currentIndex];
			}
		}

		public Vector4i currentRect
		{
			get
			{
				return graph.array.currentArea;
			}
		}

		/// <summary>
		/// The cached array starts null, so the first access always builds the list.
		/// </summary>
		void Init () {
			if (graph.array.currentArray != currentArray) {
				currentArray = graph.array.currentArray;
				allNodes = null;

				Shuffle();
			}
		}

		public Node Current
		{
			get {
				Init();

				return allNodes[currentIndex];
			}
		}

		public bool MoveNext()
		{
			Init();

			while(++currentIndex < allNodes.Count) {
				var temp = allNodes[currentIndex];
				if (temp != null && !temp.spawner && !temp.portal && !temp.locked) {
					return true;
				}
			}

			return false;
		}

		public void Reset()
		{
			Shuffle();
		}

		/// <summary>
		/// When the area has changed, Init clears the list and calls back here. On that second pass
		/// the arrays match, so the list is rebuilt from non-null cells and shuffled using the
		/// graph's seeded generator.
		/// </summary>
		public void Shuffle() {
			currentIndex = -1;

			if (graph.array.currentArray != currentArray) {
				Init();
			} else {
				if (allNodes == null) {
					allNodes = new List<Node>(currentArray.Length);
					foreach (var item in currentArray) {
						if (item != null) {
							allNodes.Add(item);
						}
					}
				}

				for (int i = 0; i < allNodes.Count; i++) {
					int a = graph.random.randomRange(0, allNodes.Count);
					int b = graph.random.randomRange(0, allNodes.Count);
					var aa = allNodes[a];
					var ab = allNodes[b];
					allNodes[b] = aa;
					allNodes[a] = ab;
				}
			}
		}

		public void Dispose()
		{

		}
	}
}
