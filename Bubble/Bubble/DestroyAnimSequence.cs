/*
 * Schedules delayed callbacks for destroying a set of matches and predicts the total time this
 * takes. The constructor merges each match's destroyed child nodes into its node list and maps
 * each gem's destroy node to the gem and each gem to its match. It sets duration to the larger of
 * the greatest per-node start delay and the latest gem's delay plus estimateDelay. Process then
 * visits every root match and each match chained from its gems, setting up delayed onMatch,
 * per-node onNode and onMatchLate calls, and tracks the live ones in actions. The scheduled set
 * stops a match being set up twice and is cleared afterwards.
 */
using Bubble.Extensions;
using System;
using System.Collections.Generic;

namespace Bubble
{
	public class DestroyAnimSequence
	{
		public delegate float EstimateDelayDuration(Gem gem, Match match);

		private DestroyAnimSequence.EstimateDelayDuration estimateDelay;

		private HashSet<Garravel.BaseAction> actions = new HashSet<Garravel.BaseAction>();

		/// <summary>
		/// Stays -1 only until the constructor finishes, which always overwrites it.
		/// </summary>
		private float cachedDuration = -1f;

		private List<Match> roots = new List<Match>();

		/// <summary>
		/// Destroy node to gem. The first gem seen for a node keeps it, and later gems with the
		/// same destroy node are skipped.
		/// </summary>
		private Dictionary<Node, Gem> lut = new Dictionary<Node, Gem>();

		private Dictionary<Gem, Match> matchLut = new Dictionary<Gem, Match>();

		private HashSet<Match> scheduled = new HashSet<Match>();

		public float duration
		{
			get
			{
				return this.cachedDuration;
			}
		}

		public DestroyAnimSequence(ICollection<Match> destroyed, DestroyAnimSequence.EstimateDelayDuration estimateDelay, Bubble.Extensions.BalloonFrenzy balloonCrash)
		{
			// Throws on a null or empty collection, so duration is always derived from at least
			// one match.
			if (destroyed == null || destroyed.Count == 0)
			{
				throw new Exception("Empty destroyed collection.");
			}
			this.estimateDelay = estimateDelay;
			Gem latestGem = null;
			Match latestMatch = null;
			float latestGemDelay = -1f;
			using (IEnumerator<Match> enumerator = destroyed.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Match destroyedMatch = enumerator.Current;
					this.roots.Add(destroyedMatch);
					HashSet<Node> matchNodes = new HashSet<Node>(destroyedMatch.match);
					HashSet<Node> childNodes = new HashSet<Node>();
					foreach (KeyValuePair<Type, HashSet<Match.ChildDestroy>> childGroup in destroyedMatch.destroyedChilds)
					{
						foreach (Match.ChildDestroy child in childGroup.Value)
						{
							childNodes.Add(child.node);
						}
					}
					// Strips child nodes already in the match, so the AddRange below appends each
					// node once. Note that this changes the caller's Match object.
					foreach (Node matchNode in matchNodes)
					{
						if (childNodes.Contains(matchNode))
						{
							childNodes.Remove(matchNode);
						}
					}
					destroyedMatch.match.AddRange(childNodes);
					foreach (Gem destroyedGem in destroyedMatch.destroyedGems)
					{
						// Gems with no destroy node, or whose node another gem already claimed,
						// are left out of both lookups and of the latest-gem choice.
						if (destroyedGem.destroyNode == null || this.lut.ContainsKey(destroyedGem.destroyNode))
						{
							continue;
						}
						this.lut.Add(destroyedGem.destroyNode, destroyedGem);
						this.matchLut.Add(destroyedGem, destroyedMatch);
						Node destroyNode = destroyedGem.destroyNode;
						float gemDelay = SynchronizedDestroyerProperties.GetStartDelay(destroyedMatch, destroyNode);
						if (gemDelay < 0f)
						{
							gemDelay = 0f;
						}
						// Strict comparison: on equal delays, the first gem encountered stays the
						// latest.
						if (gemDelay > latestGemDelay)
						{
							latestGemDelay = gemDelay;
							latestGem = destroyedGem;
							latestMatch = destroyedMatch;
						}
					}
					foreach (Node node in destroyedMatch.match)
					{
						float nodeDelay = SynchronizedDestroyerProperties.GetStartDelay(destroyedMatch, node);
						if (nodeDelay < 0f)
						{
							nodeDelay = 0f;
						}
						if (nodeDelay > this.cachedDuration)
						{
							this.cachedDuration = nodeDelay;
						}
					}
				}
			}
			if (latestGem != null)
			{
				latestGemDelay += estimateDelay(latestGem, latestMatch);
			}
			// Example: node delays peak at 0.6, and the latest gem starts at 0.4 with an estimate
			// of 0.5, which gives 0.9; duration becomes max(0.6, 0.9) = 0.9.
			this.cachedDuration = UnityEngine.Mathf.Max(this.cachedDuration, latestGemDelay);
		}

		public void Process(EvtDelegate<Match> onMatch, EvtDelegate<Match, Node, Gem> onNode, EvtDelegate<Match> onMatchLate)
		{
			foreach (Match root in this.roots)
			{
				this.ScheduleMatch(root, onMatch, onNode, onMatchLate);
			}
			this.scheduled.Clear();
		}

		/// <summary>
		/// Time left after this gem's own delay and estimated effect. Example: duration 0.9, parent
		/// start delay 0.2 and estimate 0.5 give 0.2. The indexer throws for a gem not in matchLut.
		/// </summary>
		public float TimeFromFlashToAllDestroysFinish(Gem gem)
		{
			Match match = this.matchLut[gem];
			Node parent = gem.parent;
			float startDelay = SynchronizedDestroyerProperties.GetStartDelay(match, parent);
			if (startDelay < 0f)
			{
				startDelay = 0f;
			}
			return this.duration - (startDelay + this.estimateDelay(gem, match));
		}

		private void ScheduleMatch(Match match, EvtDelegate<Match> onMatch, EvtDelegate<Match, Node, Gem> onNode, EvtDelegate<Match> onMatchLate)
		{
			if (this.scheduled.Contains(match))
			{
				return;
			}
			this.scheduled.Add(match);
			// Match-level start delay, clamped at zero like every other delay here, and shared by
			// both onMatch and onMatchLate.
			float matchDelay = SynchronizedDestroyerProperties.GetStartDelay(match);
			if (matchDelay < 0f)
			{
				matchDelay = 0f;
			}
			Garravel.Sequence matchAction = Garravel.Delayed.Call(matchDelay, delegate
			{
				onMatch(match);
			});
			matchAction.AddAction(Garravel.Call.Give(delegate
			{
				this.actions.Remove(matchAction);
			}));
			matchAction.onAbort = delegate
			{
				if (this != null && this.actions != null)
				{
					this.actions.Remove(matchAction);
				}
			};
			this.actions.Add(matchAction);
			foreach (Node node in match.match)
			{
				// Copies the loop variable so each delayed callback captures its own node.
				Node _node = node;
				Gem gem = (!this.lut.ContainsKey(node)) ? null : this.lut[node];
				float nodeDelay = SynchronizedDestroyerProperties.GetStartDelay(match, node);
				if (nodeDelay < 0f)
				{
					nodeDelay = 0f;
				}
				Garravel.Sequence nodeAction = Garravel.Delayed.Call(nodeDelay, delegate
				{
					onNode(match, _node, gem);
				});
				nodeAction.AddAction(Garravel.Call.Give(delegate
				{
					this.actions.Remove(nodeAction);
				}));
				nodeAction.onAbort = delegate
				{
					if (this != null && this.actions != null)
					{
						this.actions.Remove(nodeAction);
					}
				};
				this.actions.Add(nodeAction);
				if (gem != null)
				{
					// Follows a gem's chained match recursively. The scheduled check at the top
					// stops cycles and repeats.
					Match nextMatch = SynchronizedDestroyerProperties.GetNextMatch(gem);
					if (nextMatch != null)
					{
						this.ScheduleMatch(nextMatch, onMatch, onNode, onMatchLate);
					}
				}
			}
			// Built after all node actions and chained matches of this match, with the same delay
			// as onMatch.
			Garravel.Sequence matchActionLate = Garravel.Delayed.Call(matchDelay, delegate
			{
				onMatchLate(match);
			});
			matchActionLate.AddAction(Garravel.Call.Give(delegate
			{
				this.actions.Remove(matchActionLate);
			}));
			matchActionLate.onAbort = delegate
			{
				if (this != null && this.actions != null)
				{
					this.actions.Remove(matchActionLate);
				}
			};
			this.actions.Add(matchActionLate);
		}
	}
}
