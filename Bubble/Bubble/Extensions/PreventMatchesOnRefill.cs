/*
 * During refill, rerolls newly spawned gems that would form a pattern match among three or more
 * freshly refilled nodes, and repeats until no such match remains. FilterPaths collects gems
 * arriving on spawner paths, checks the board's matches, replaces the offending spawned gems with
 * gems of a different key, points the paths at the replacements, and checks again. The last match
 * set found is kept in allMatches and handed over once by ScheduleMatches(paths, autoLoop), which
 * then clears it.
 */
using Garravel;
using System.Collections.Generic;
using System.Linq;

namespace Bubble.Extensions
{
	/// <summary>
	/// This extension prevents destroy match explosion on refill paths handling.
	/// To use this extension you need to define refill loops on gem level
	/// (not on node, since gems are changing in this case)
	/// and do not define them on nodes or link levels
	/// to keep integrity.
	/// </summary>
	public class PreventMatchesOnRefill : BubbleObjectBase, IExtension, IMatchScheduler, IRefillFilter
	{
		private HashSet<Match> allMatches;
		
		private MatchPatternList patternList;
		private iBoard board;
		
		//local var for processing puposes
		private Dictionary<Match, List<Node>> matchesToFiler = new Dictionary<Match, List<Node>>();
		private List<Match> matchesToSkip = new List<Match>();
		
		public PreventMatchesOnRefill(MatchPatternList patternList, iBoard board)
		{
			this.patternList = patternList;
			this.board = board;
		}
		
		#region IRefillFilter
		public List<Path> FilterPaths(List<Path> paths)
		{
			matchesToFiler.Clear();
			
			var spawnedGems = new HashSet<Gem>();
			foreach(var path in paths)
			{
				// A path starting at a spawner carries a freshly spawned gem.
				if(path.list[0].spawner)
				{
					spawnedGems.Add(path.gem);
				}
			}
			
			FindMatches(spawnedGems);
			
			while(matchesToFiler.Count > 0)
			{
				// The board is about to change, so the previous result is dropped; FindMatches
				// sets it again.
				allMatches = null;
				
				var respawned = new Dictionary<Gem, Gem>();
				
				foreach(var kvp in matchesToFiler)
				{
					foreach(var node in kvp.Value)
					{
						var gem = node.gem;
						
						if(spawnedGems.Contains(gem)) //only change spawned gems to avoid duplicates in results
						{
							var original = gem;
							// Refills the node until its gem key differs from the old gem's key,
							// and copies refillLoop so the new gem still counts as refilled.
							while(gem.key == original.key)
							{
								node.ReFill(null);
								original = node.gem;
							}
							original.refillLoop = gem.refillLoop;
							respawned.Add(gem, original);
						}
					}
				}
				matchesToFiler.Clear();
				
				foreach(var path in paths)
				{
					if(respawned.ContainsKey(path.gem))
					{
						// Paths now move the replacement gem, which joins spawnedGems so a later
						// round may reroll it again.
						path.gem = respawned[path.gem];
						spawnedGems.Add(path.gem);
					}
				}
				
				FindMatches(spawnedGems);
			}
			
			
			return paths;
		}
		
		private void FindMatches(HashSet<Gem> spawnedGems)
		{
			FilterMatches(
				board.CheckMatches(false),
				spawnedGems);
		}
		
		private void FilterMatches(HashSet<Match> matches, HashSet<Gem> spawnedGems)
		{
			allMatches = matches;
			matchesToFiler.Clear();
			
			foreach(var match in matches)
			{
				var refilled = new List<Node>();
				foreach(var node in match.match)
				{
					// Only gems from the latest refill loop count toward a match to prevent.
					if(node.gem.refillLoop == Path.lastRefillLoop)
					{
						refilled.Add(node);
					}
				}
				var refilledUnique = new HashSet<Node>(refilled);

				if(refilled.Count > 2)
				{
					var bigMatch = false;
					// Tries pattern sizes from the refilled count down to 3 and stops at the first
					// pattern linking more than two refilled nodes: 4 refilled nodes try
					// patternList[4], then patternList[3].
					for(int count = refilled.Count; count > 2 && !bigMatch; count --)
					{
						var patterns = patternList[count];
						if(patterns != null && patterns.Count > 0)
						{
							foreach(var pattern in patterns)
							{
								Node center = null;
								
								var linked = pattern.GetMatchedNodes(refilledUnique, ref center, match.considerAllEdges);
								
								if(linked != null)
								{
									var nodes = linked.matchedNodes;
									
									if(nodes != null && nodes.Count > 2)
									{
										bigMatch = true;
										break;
									}
								}
							}
						}
					}
					
					if(bigMatch)
					{
						matchesToFiler.Add(match, refilled);
					}
				}
			}
			
			// Drops matches holding any refilled gem that was not spawned, so every node left in
			// matchesToFiler holds a spawned gem that FilterPaths may reroll.
			matchesToSkip.Clear();
			foreach(var kvp in matchesToFiler)
			{
				foreach(var node in kvp.Value)
				{
					if(!spawnedGems.Contains(node.gem))
					{
						matchesToSkip.Add(kvp.Key);
						break;
					}
				}
			}
			
			foreach(var match in matchesToSkip)
			{
				matchesToFiler.Remove(match);
			}
			matchesToSkip.Clear();
		}
		#endregion
		
		#region IMatchScheduler
		public HashSet<Match> ScheduleMatches (List<Path> paths, bool autoLoop)
		{
			// Hands over the latest match set and clears it, so a second call before the next
			// FilterPaths returns null.
			var result = allMatches;
			allMatches = null;
			
			return result;
		}

		public HashSet<Match> ScheduleMatches (HashSet<Match> destroyed)
		{
			return null;
		}
		#endregion

		#region IExtension
		public void OnEnter()
		{
		}
		
		public void OnExit()
		{
			board = null;
		}
		#endregion
		
		#region IMatchScheduler
		public void EndScheduleLoop()
		{
		}
		#endregion
	}
}
