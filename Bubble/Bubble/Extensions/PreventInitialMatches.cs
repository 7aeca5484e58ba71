/*
 * Rerolls the starting board until it has no matches. For each board area it refills the
 * non-predefined nodes of every found match and runs EnsureMoves, repeating until neither changes
 * anything. It then restores the area that was selected before and drops its references.
 */
using System.Collections.Generic;
using System;

namespace Bubble.Extensions
{
	/// <summary>
	/// Prevent initial matches on board using this extension.
	/// Should be destroyed after initial matches off.
	/// </summary>
	public class PreventInitialMatches : BubbleObjectBase, IExtension
	{
		private iBoard board;
		private EnsureMoves ensure;

		public PreventInitialMatches(MovesDetector movesDetector, iBoard board)
		{
			this.board = board;
			this.ensure = new EnsureMoves(movesDetector, board.graph);
		}
		
		private bool Perform(HashSet<Match> matches)
		{
			var hasMatches = matches.Count > 0;
			if(hasMatches)
			{
				int predefined = 0;
				HashSet<Node> nodes = new HashSet<Node>();
				foreach(var match in matches)
				{
					int p = 0;
					foreach(var node in match.match)
					{
						// Nodes with a fixed predefined gem (a key without "?") are kept; every
						// other matched node is collected once for refilling.
						if(!string.IsNullOrEmpty(node.predefinedGemKey)
						   && !node.predefinedGemKey.Contains("?"))
						{
							p ++;
						}
						else if(!nodes.Contains(node))
						{
							nodes.Add(node);
						}
					}
					
					if(p == match.match.Count)
					{
						predefined ++;
					}
				}
				
				// When every match is made only of predefined nodes, refilling cannot help, so it
				// reports no change and the loop can end.
				if(predefined == matches.Count) return false;
				
				foreach(var node in nodes)
				{
					if(!node.portal) node.Fill(true);
				}
			}
			
			return hasMatches;
		}

		public void OnEnter()
		{
			var array = board.graph.array;
			var area = array.currentAreaIndex;
			
			for(int i = 0; i < array.amountOfAreas; i ++)
			{
				array.SetTo(i);
				
				int loop = 0;
				bool hasMatches = false;
				
				do
				{
					hasMatches = false;
					hasMatches |= Perform(board.CheckMatches(false));
					hasMatches |= ensure.Perform();
					
					// After 100 rounds it runs EnsureMoves once more and returns at once, before
					// the area is restored and before OnExit.
					if((++loop) == 100)
					{
						ensure.Perform();
						return;
					}
				} while(hasMatches);
			}
			
			array.SetTo(area);
			OnExit();
		}
		
		public void OnExit()
		{
			board = null;
			ensure = null;
		}
	}
}
