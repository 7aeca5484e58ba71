/*
 * Extension accessors that keep score data in the ext dictionaries of matches and gems: a
 * match-wide score list under "score", per-node score lists under "scores", a running balloon
 * frenzy total on a gem, and a combo value on a match.
 */
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions
{
	public static class ScoreCounterProperties
	{
		#region match scores accesors
		public static void AddScore(this Match match, Node node, int value)
		{
			// A null node adds the value to the match-wide list; otherwise the value goes to that
			// node's own list, and lists are created on first use.
			if(node == null)
			{
				var list = match.GetMatchScores();
				if(list == null)
				{
					list = new List<int>();
					match.ext.Add("score", list);
				}
				
				list.Add(value);
			}
			else
			{
				var key = "scores";
				var ext = match.ext.ContainsKey(key) ? match.ext[key] as Dictionary<Node, List<int>> : null;
				if(ext == null)
				{
					ext = new Dictionary<Node, List<int>>();
					match.ext.Add(key, ext);
				}
				
				List<int> scores = null;
				if(ext.ContainsKey(node)) 
				{
					scores = ext[node];
				}
				else 
				{
					scores = new List<int>();
					ext.Add(node, scores);
				}
				
				scores.Add(value);
			}
		}
		
		public static List<int> GetMatchScores(this Match match)
		{
			return match.ext.ContainsKey("score") ? match.ext["score"] as List<int> : null;
		}

		public static List<int> GetIndividualMatchScores(this Match match, Node node, bool consume = false)
		{
			var ext = match.ext.ContainsKey("scores") ? match.ext["scores"] as Dictionary<Node, List<int>> : null;
			if(ext != null && ext.ContainsKey(node))
			{
				var scores = ext[node];
				// With consume set, the node's entry is removed, so the next call returns null
				// while the returned list keeps its values.
				if(consume) ext.Remove(node);
				return scores;
			}

			return null;
		}
		#endregion
		
		public static void SetIndividualBalloonFrenzyScore(this Gem gem, int score)
		{
			if(!gem.ext.ContainsKey("balloonFrenzyScore")) 
			{
				gem.ext.Add("balloonFrenzyScore", score);
			}
			else 
			{
				// Adds to the stored total rather than replacing it: 10 then 5 gives 15.
				gem.ext["balloonFrenzyScore"] = score + (int)gem.ext["balloonFrenzyScore"];
			}
		}
		
		public static int GetIndividualBalloonFrenzyScore(this Gem gem)
		{
			// Returns 0 when no score was ever set.
			return gem.ext.ContainsKey("balloonFrenzyScore") ? (int)gem.ext["balloonFrenzyScore"] : 0;
		}
		
		#region combo
		public static void SetCombo (this Match match, int combo)
		{
			match.ext.SetVal("combo", combo);
		}
		
		public static int GetCombo(this Match match)
		{
			return match.ext.GetVal<int>("combo");
		}
		#endregion
	}
}
