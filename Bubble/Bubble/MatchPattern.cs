/*
 * Parses a text drawing of a shape into cells and tests whether a set of board nodes contains that
 * shape. The constructor builds cells, links neighbours one step apart, gives each cell a bitmask
 * of its neighbour directions, and picks a start cell. GetMatchedNodes keeps the group nodes whose
 * neighbours fit the start cell, then walks the pattern outward from each one. The walk marks
 * cells processed through the shared processedCells list, and those flags are cleared before a
 * result is returned.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using Garravel;

namespace Bubble
{
	public class MatchPattern : BubbleObjectBase
	{
		public class MatchedNodes
		{
			public List<Node> matchedNodes;
			public Node emptyCell;
		}

		public readonly int amount;
		public readonly string name;
		public readonly int index;
		private struct CellPair
		{
			public Cell cell;
			public Node node;
		}
		Cell start;
		Cell spawnCenter;
		CellPair ceilPairNull = new CellPair ();

		List<Cell> cells = new List<Cell>();
		List<Cell> processedCells = new List<Cell>(16);
		List<Node> startingNodes = new List<Node>();
		List<Node> emptyList = new List<Node>();

		/// <summary>
		/// The first line is the pattern name; each later line is a grid row where 'o' is a plain
		/// cell, 'x' the spawn center and 'e' an empty cell; other characters make no cell. For
		/// "L:\nox\noo" the bottom line "oo" becomes y = 0, so 'x' lands at (1,1) and amount is 4.
		/// With only a name line, no cells are built and start stays unset.
		/// </summary>
		public MatchPattern(string config, int index)
		{
			this.index = index;
			ceilPairNull.node = null;
			string[] lines = config.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length > 1)
			{
				string real = config.Replace(lines[0] + "\n", string.Empty);
				name = lines[0].Replace(":", string.Empty);
				// Counts every remaining character except newlines and spaces, so any other
				// character in the drawing also adds to amount.
				amount = real.Replace("\n", string.Empty).Replace(" ", string.Empty).Length;

				// rows holds the width of the first grid line and is used as the x range, so every
				// grid line must be at least that long. columns holds the number of grid lines,
				// read from the last line upward, so y grows toward the top.
				int rows = lines[1].Length;
				int columns = lines.Length - 1;

				for (int i = 0; i < rows; i++)
				{
					for (int u = 0; u < columns; u++)
					{
						string dirstr = lines[lines.Length - 1 - u];
						char c = dirstr[i];
						if (c == 'o' || c == 'x' || c == 'e')
						{
							var cell = new Cell();
							cell.pos = new Vector2i(i, u);
							cells.Add(cell);

							switch (c)
							{
								case 'o':
									break;
								case 'x':
									spawnCenter = cell;
									break;
								case 'e':
									cell.empty = true;
									break;
							}
						}
					}
				}

				// compute neighbours
				foreach (var cell in cells)
				{
					foreach (var cell2 in cells)
					{
						if (cell == cell2)
							continue;
						// Cells are neighbours only at Manhattan distance one, so diagonals never
						// link.
						if ((Math.Abs(cell.pos.x - cell2.pos.x) + Math.Abs(cell.pos.y - cell2.pos.y)) == 1)
							cell.neighbours.Add(cell2);
					}
				}
				foreach (var item in cells)
				{
					item.ComputeDirections();
				}
				// cell2 goes into cell.similars when its direction mask has every direction bit
				// that cell has.
				foreach (var cell in cells)
				{
					foreach (var cell2 in cells)
					{
						if (cell == cell2)
							continue;
						if (cell.NodeContainsDirections(cell2))
							cell.similars.Add(cell2);
					}
				}

				// If the first cell is empty, at least two cells are needed. The loop then keeps
				// the last non-empty cell, in x-then-y order, with the fewest similars, i.e. the
				// cell whose direction set the fewest other cells share.
				start = cells[0].empty ? cells[1] : cells[0];
				foreach (var cell in cells)
				{
					if ((cell.similars.Count <= start.similars.Count) && !cell.empty)
						start = cell;
				}
			}
		}

		/// <summary>
		/// center is written only when the walk reaches the 'x' cell. emptyCell is reset for each
		/// candidate start. The first start node whose walk succeeds wins, and null means no
		/// placement of the shape fits the group.
		/// </summary>
		public MatchedNodes GetMatchedNodes(HashSet<Node> group, ref Node center, bool considerAllEdges)
		{
			startingNodes.Clear();

			foreach (Node node in group)
			{
				if (start.NodeContainsDirections(node, group, considerAllEdges))
				{
					startingNodes.Add(node);
				}
			}

			foreach (Node node in startingNodes)
			{
				Node emptyCell = null;
				List<Node> matches = MatchesRecusively(start, node, group, ref center, considerAllEdges, ref emptyCell);

				// matching passed
				if (matches != null && matches.Count > 0)
				{
					MarkAllCellUnprocessed();
					return new MatchedNodes() { matchedNodes = matches, emptyCell = emptyCell};
				}
			}

			return null;
		}

		/// <summary>
		/// Depth-first walk pairing pattern cells with board nodes. A cell already processed adds
		/// nothing, so each cell contributes its node once. A cell with no neighbours leaves
		/// oppenned true, so a one-cell pattern never matches. Empty cells contribute no node to
		/// the result but record theirs in emptyNode, and the last empty cell visited wins.
		/// </summary>
		List<Node> MatchesRecusively(Cell cell, Node node, HashSet<Node> group, ref Node center, bool considerAllEdges, ref Node emptyNode)
		{
			if (cell.processed)
			{
				return emptyList;
			}

			List<Node> matches = null;

			bool oppenned = true;

			cell.processed = true;
			processedCells.Add(cell);

			for (int i = 0; i < cell.neighbours.Count; i++)
			{
				Cell nCell = cell.neighbours[i];

				Vector2i dir = nCell.pos - cell.pos;

				Node nNode = GetNodeInDirection(node, dir, group, considerAllEdges, nCell);

				// oppenned
				if (nNode == null)
				{
					oppenned = true;
					break;
				}

				CellPair pair;

				pair.cell = nCell;
				pair.node = nNode;

				List<Node> res = MatchesRecusively(pair.cell, pair.node, group, ref center, considerAllEdges, ref emptyNode);

				// closed
				if (res == null)
				{
					return null;
				}
				else
				{
					if (matches == null)
						matches = cell.empty ? new List<Node>() : new List<Node>() { node };
					matches.AddRange(res);
					oppenned = false;
				}
			}

			// closed
			if (oppenned)
			{
				MarkAllCellUnprocessed();
				return null;
			}

			if (cell == spawnCenter)
				center = node;

			if (matches == null)
				matches = cell.empty ? new List<Node>() : new List<Node>() { node };

			if (cell.empty)
				emptyNode = node;

			return matches;
		}

		Node GetNodeInDirection(Node node, Vector2i dir, HashSet<Node> group, bool considerAllEdges, Cell cell)
		{
			var n = node.neighbours[Node.DirectionToIndex(dir)];
			// Looks up the board neighbour in the slot from Node.DirectionToIndex, e.g. (0,1) is
			// slot 5. With considerAllEdges, an empty pattern cell may take any existing neighbour
			// even outside the group.
			return n != null && (group.Contains(n) || (considerAllEdges && cell.empty)) ? n : null;
		}

		void MarkAllCellUnprocessed()
		{
			int count = processedCells.Count;

			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					processedCells[i].processed = false;
				}
				processedCells.Clear();
			}
		}

		class Cell : BubbleObjectBase
		{
			public Vector2i[] directionsArr;
			int directionsMask;
			public bool processed, empty;
			public List<Cell> neighbours = new List<Cell>();
			public List<Cell> similars = new List<Cell>();
			public Vector2i pos = Vector2i.zero;

			public Cell()
			{
			}

			public void ComputeDirections()
			{
				directionsArr = new Vector2i[neighbours.Count];
				for (int i = 0; i < directionsArr.Length; i++)
				{
					Vector2i dir = neighbours[i].pos - pos;
					directionsArr[i] = dir;
					directionsMask |= DirectionToMask(dir);
				}
			}

			public bool NodeContainsDirections(Cell cell)
			{
				return ((directionsMask & cell.directionsMask) == directionsMask);
			}

			public bool NodeContainsDirections(Node node, HashSet<Node> group, bool considerAllEdges)
			{
				// Rejects early when the cell has more neighbours than the node has edges; with
				// considerAllEdges one more neighbour than edges is still allowed.
				if (considerAllEdges ? (neighbours.Count - 1) > (node.edges.Count) : neighbours.Count > node.edges.Count)
					return false;

				int amount = 0;
				for (int i = 0; i < node.neighbours.Length; i++)
				{
					Node n = node.neighbours[i];
					// Counts node slots that exist, are enabled in matchLut, are in the group (or
					// any slot when considerAllEdges) and overlap this cell's mask; the count must
					// equal the cell's neighbour count exactly.
					if(n != null && node.matchLut[i] && (considerAllEdges || group.Contains(n)))
					{
						if ((directionsMask & node.masks[i]) != 0)
							amount++;
					}
				}

				return neighbours.Count == amount;
			}

			/// <summary>
			/// Addition binds tighter than &lt;&lt;, so the bit index is (x+1)*3+y+1, the same as
			/// Node.DirectionToIndex: (1,0) gives bit 7 (128) and (0,-1) gives bit 3 (8).
			/// </summary>
			public static int DirectionToMask(Vector2i vec)
			{
				return 1 << ((vec.x + 1) * 3) + vec.y + 1;
			}
		}
	}
}
