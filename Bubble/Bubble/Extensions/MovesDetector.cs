/*
 * Finds the swaps currently open to the player and publishes them on onMovesDetectEvent, spreading
 * the search across scheduled updates. After each board loop ends, Update starts one search while
 * moves remain: the group finder collects candidate groups, FilterSpecialMoves adds adjacent
 * special-gem pairs, and the pattern comparer yields matching patterns lazily. UpdateEnumerator
 * drains those patterns in batches, then turns each one into a Move by a trial swap on the board.
 * A swap, an animation, a boost or a loop end discards the search in progress, and only a loop end
 * (or entering) lets a new one start.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Collections;
using Bubble.Extensions.Boosts;
using Garravel;
using Bubble.Extensions.UberGem;
using Bubble.Extensions.SpecialGems;
using Bubble.Extensions.Obstacles;

namespace Bubble.Extensions
{
    public class MovesDetector : BubbleObjectBase, IExtension, IScheduledListener, ISwapObserver
	{
		public const string onMovesDetectEvent = "onMovesDetect";

		/// <summary>
		/// One possible swap and the matches it would produce; two Moves are equal when they name
		/// the same two nodes in either order, so moves.Contains drops mirrored duplicates, such as
		/// a special pair found from both of its nodes.
		/// </summary>
		public class Move : IEquatable<Move>
		{
			public Move(Node node1, Node node2, HashSet<Match> matches)
			{
				this.node1 = node1;
				this.node2 = node2;
				this.matches = matches;
			}

			public Node node1 { get; private set; }

			public Node node2 { get; private set; }

			public HashSet<Match> matches { get; private set; }

			public bool Equals(Move other)
			{
				if (node1 == other.node1 && node2 == other.node2)
					return true;
				if (node1 == other.node2 && node2 == other.node1)
					return true;
				return false;
			}
		}

		private List<Move> moves = new List<Move>();
	    private Dictionary<Node, float> largestDistances = new Dictionary<Node, float>(32);

	    /// <summary>
	    /// loop is true from a swap until the board's loopEnd; wasLoop stays true from loopEnd
	    /// until a search is started, so each loop end starts at most one search.
	    /// </summary>
	    private bool loop;
		private bool wasLoop = true;
		/// <summary>
		/// Set when scheduled matches still hold gems; while set, a finished search is not
		/// dispatched. Cleared on loopEnd.
		/// </summary>
		private bool scheduledMatches;
		private Garravel.BaseAction updateAction;
		private ulong updateActionToken;
		private iBoard board;
		private MovesCounter movesCounter;
		private GroupFinderOptimised groupFinder;
		private PatternComparer patternComparer;

		public MovesDetector(iBoard board, MovesCounter movesCounter, string baseMovesDefinitions)
		{
			this.board = board;
			this.movesCounter = movesCounter;

			groupFinder = new GroupFinderOptimised();
			patternComparer = new PatternComparer(new MatchPatternList(baseMovesDefinitions));

			// GetMoveFromPattern works only on patterns that have an empty cell and returns null
			// for any pattern without an emptyPatternNode.
			groupFinder.considerAllEdges = true;
			groupFinder.mergeGroups = true;
			
			patternComparer.considerEmptyCells = true;
		}

		public void OnSwap()
		{
			loop = true;
			ResetEnumeration();
		}

		public void OnEnter()
		{
			Evt<Board.LoopEndState>.Register("loopEnd", OnLoopEnd);

			// Update runs on a repeating schedule; the token is kept so OnExit can abort exactly
			// this action.
			updateAction = Schedule.Give(Call.Give(Update)).Start();
			updateActionToken = updateAction.token;

			groupFinder.OnEnter();
			patternComparer.OnEnter();

			Evt<BoostController>.Register("boostHasBeenApplied", OnBoostActivate);
			EvtBase<EvtDelegate>.Register("anim", ResetEnumeration);
			ResetEnumeration();
		}

		public void OnExit()
		{
			if (updateAction != null)
			{
				if (updateAction.active)
					updateAction.Abort(updateActionToken);
				updateAction = null;
			}

			Evt<Board.LoopEndState>.Unregister("loopEnd", OnLoopEnd);
			EvtBase<EvtDelegate>.Unregister("anim", ResetEnumeration);
			Evt<BoostController>.Unregister("boostHasBeenApplied", OnBoostActivate);

			board = null;

			groupFinder.OnExit();
			patternComparer.OnExit();
		}

		public void OnScheduleMatches(ICollection<Match> newScheduledMatches)
		{
			foreach (var match in newScheduledMatches)
			{
				foreach (var node in match.match)
				{
					var gem = node.gem;
					if (gem != null)
					{
						scheduledMatches = true;
						return;
					}
				}
			}
		}

		private void OnBoostActivate(BoostController boostController)
		{
			ResetEnumeration();
		}

		private void StartFindingMoves()
		{
			// Once the board has started only the current area's nodes are searched; before that,
			// every node of the graph.
			var currentNodes = board.started ? (IEnumerable<Node>)new NodeArray<Node>(board.graph.array.currentArray) : board.graph.nodes;
			var patterns = groupFinder.FindAllMatches(currentNodes);
			
			FilterSpecialMoves(currentNodes, patterns);

			// Patterns are enumerated lazily so UpdateEnumerator can pull a few per update; the
			// start time feeds the duration reported with the results.
			enumerator = patternComparer.EnumerateMatches(new HashSet<Match>(patterns), true);
			enumeratorStart = DateTime.UtcNow;
		}

		/// <summary>
		/// Runs the whole search at once, without the batching used by Update, over the current
		/// area when onlyCurrentArea is set or the board has started. The callback ORs in whether
		/// each pattern yields a move, so after the first move it keeps returning true. Special
		/// pairs from FilterSpecialMoves are not added here.
		/// </summary>
		public bool NoAvailableMoves(bool onlyCurrentArea = false)
		{
			var groupFinder = this.groupFinder;

			HashSet<Match> matches;
			IEnumerable<Node> nodes;
			if (onlyCurrentArea || board.started)
			{
				nodes = new NodeArray<Node>(board.graph.array.currentArray);
			}
			else
				nodes = board.graph.nodes;
			
			matches = new HashSet<Match>(groupFinder.FindAllMatches(nodes));
			var moveFound = false;
			matches = patternComparer.FilterMatches(matches, true, false, pattern =>
			{
				moveFound |= GetMoveFromPattern(pattern) != null;
				return moveFound;
			});
			
			return !moveFound;
		}

		private void OnLoopEnd(Board.LoopEndState state)
		{
			loop = false;
			wasLoop = true;
			scheduledMatches = false;
			ResetEnumeration();
		}

		private void Update()
		{
			// Start a fresh search once per loop end and only while moves remain; with none left,
			// wasLoop stays true, so a search starts once moves are added. Otherwise advance the
			// current search twice per update.
			if (!loop && wasLoop && movesCounter.remainingMoves > 0)
			{
				wasLoop = false;
				StartFindingMoves();
			}
			else if (!loop)
			{
				for (byte i = 0; i < 2; i++)
					UpdateEnumerator();
			}
		}

		/// <summary>
		/// Each call either pulls up to 10 patterns into enumeratorMatchSet or, after patterns run
		/// out, evaluates a single pattern as a move. The moves enumerator is built over the old
		/// set before ResetEnumeration replaces the set and list, then installed for the following
		/// calls.
		/// </summary>
		private void UpdateEnumerator()
		{
			var N = 10;
			while (enumerator != null && N-- > 0)
			{
				if (enumerator.MoveNext())
				{
					var match = enumerator.Current;
					if (match != null)
						enumeratorMatchSet.Add(match);
				}
				else
				{
					var enm = EnumerateMovesFromPatterns(enumeratorMatchSet);
					
					// optimisation
					ResetEnumeration();
					
					enumeratorMoves = enm;

					return;
				}
			}

			if (enumeratorMoves != null)
			{
				if (enumeratorMoves.MoveNext())
				{
					var move = enumeratorMoves.Current;
					if (move != null && !moves.Contains(move))
						moves.Add(move);
				}
				else
				{
					// The list is handed out by reference; ResetEnumeration then assigns a new
					// list rather than clearing this one. The event goes out twice, once with the
					// list alone and once with the search time in seconds.
					if (!scheduledMatches)
					{
						Evt<List<Move>>.Dispatch(onMovesDetectEvent, moves);
						Evt<List<Move>, float>.Dispatch(onMovesDetectEvent, moves, (float) (DateTime.UtcNow.Subtract(enumeratorStart).TotalSeconds));
					}

					ResetEnumeration();
				}
			}
		}

		private IEnumerator<Move> EnumerateMovesFromPatterns(HashSet<Match> matches)
		{
			foreach (var pattern in matches)
			{
				yield return GetMoveFromPattern(pattern);
			}
		}

		private IEnumerator<Match> enumerator;
		private IEnumerator<Move> enumeratorMoves;
		private DateTime enumeratorStart;
		private HashSet<Match> enumeratorMatchSet;

		/// <summary>
		/// Drops any search in progress; a new one starts in Update only after loopEnd sets wasLoop
		/// again.
		/// </summary>
		private void ResetEnumeration()
		{
			enumeratorMoves = null;
			enumerator = null;
			enumeratorMatchSet = new HashSet<Match>();
			moves = new List<Move>();
		}

		private bool NodesAvailableToMove(Node node1, Node node2)
		{
			if (node1 == node2)
				return false;
			if (node1 == null || node1.spawner || node1.portal || node1.locked || node1.gem == null || node1.matchLocked || node1.touchLocked)
				return false;
			if (node2 == null || node2.spawner || node2.portal || node2.locked || node2.gem == null || node2.matchLocked || node2.touchLocked)
				return false;
			return true;
		}

		/// <summary>
		/// Swaps on the real board and swaps back right after CheckMatches, so the board is left as
		/// it was; the swap counts only if it changed something and produced at least one match.
		/// </summary>
		private Move CollectMove(Node node1, Node node2)
		{
			if (NodesAvailableToMove(node1, node2))
			{
				var changed = false;

				// make move and check if no changes
				board.graph.SwapGemsInNodes(node1, node2);
				var matches = board.CheckMatches(node1, node2, ref changed, false);
				board.graph.SwapGemsInNodes(node1, node2);

				if (changed && matches.Count > 0)
					return new Move(node1, node2, matches);
			}
			return null;
		}

		/// <summary>
		/// Special pairs map straight to their two nodes. Other patterns need an empty cell; the
		/// node moved into it is the one whose same-row or same-column gems of the matching type
		/// are furthest on average, and a node with none scores float.MaxValue and wins. Example on
		/// one row at x=0, 1, 3: averages (1+3)/2=2, (1+2)/2=1.5, (3+2)/2=2.5, so x=3 is tried.
		/// </summary>
		private Move GetMoveFromPattern(Match pattern)
		{
			if (pattern.source == Match.DestroySource.swapSpecial)
			{
				var node1 = pattern.swap1;
				var node2 = pattern.swap2;
				if (NodesAvailableToMove(node1, node2))
				{
					var matches = new HashSet<Match>();
					matches.Add(pattern);

					return new Move(node1, node2, matches);
				}
				return null;
			}

			var compareResult = pattern.compareResult;
			var d = this.largestDistances;
			var emptyNode = pattern.emptyPatternNode;
			if (emptyNode == null)
				return null;
			
			d.Clear();
			for (var i = 0; i < pattern.match.Count; i++)
			{
				var node = pattern.match[i];
				if (node != null)
				{
					var matchC = 0;
					var d1 = 0.0f;
					for (var j = 0; j < pattern.match.Count; j++)
					{
						var node2 = pattern.match[j];
						if (node2 != null && node2 != node && node2.gem != null && node2.gem.type == compareResult)
						{
							var pos = node.position;
							var pos2 = node2.position;
							if (pos.x == pos2.x || pos.y == pos2.y)
							{
								matchC++;
								d1 += (pos - pos2).magnitude;
							}
						}
					}
					d1 = matchC == 0 ? float.MaxValue : d1/matchC; //avg
					d.Add(node, d1);
				}
			}

			var largestDistance = 0.0f;
			Node candidate = null;
			foreach (var kvp in d)
			{
				var node = kvp.Key;
				var value = kvp.Value;
				if (value > largestDistance)
				{
					largestDistance = value;
					candidate = node;
				}
			}
			
			// Null when no node scored above zero, as with a pattern holding no non-null nodes.
			if (candidate == null)
				return null;

			return CollectMove(emptyNode, candidate);
		}

		/// <summary>
		/// Adds a swapSpecial match for each adjacent pair allowed by matchLut where neither gem is
		/// uber, both are special-destroyable or the first is a prism beside a base or
		/// special-destroyable gem, and neither node has an undestroyed net. A pair can be added
		/// from both of its nodes.
		/// </summary>
		private void FilterSpecialMoves(IEnumerable<Node> nodes, List<Match> matches)
		{
			// special-special swaps:
			foreach (var node in nodes)
			{
				if (node == null || node.matchLocked)
					continue;
				
				var gem = node.gem;
				if (gem == null || !gem.isSpecial)
					continue;
				
				var neighbours = node.neighbours;
				var neighboursLut = node.matchLut;
				for (int i = 0, count = neighbours.Length; i < count; ++i)
				{
					if (!neighboursLut[i])
						continue;
					
					var node2 = neighbours[i];
					if (node2 == null)
						continue;
					
					var gem2 = node2.gem;
					if (gem2 == null)
						continue;
						
					if (gem.GetIsUber() || gem2.GetIsUber())
						continue;

					var destroyable = Gem.IsSpecialDestroyable(gem) && Gem.IsSpecialDestroyable(gem2);
					var prism = gem.GetIsPrism() && (gem2.baseGem || Gem.IsSpecialDestroyable(gem2));
					if (!destroyable && !prism)
						continue;
					
					var net1 = node.GetChild<Net>();
					var net2 = node2.GetChild<Net>();
					if ((net1 != null && !net1.destroyed) || (net2 != null && !net2.destroyed))
						continue;

					var match = new Match();
					match.group = new List<Node>();
					match.group.Add(node);
					match.group.Add(node2);
					match.rest = null;
					match.match = match.group;
					match.source = Match.DestroySource.swapSpecial;
					match.considerAllEdges = false;
					match.compareResult = node.gem.type;
					match.swap1 = node;
					match.swap2 = node2;

					matches.Add(match);
				}
				
			}
		}
    }
}
