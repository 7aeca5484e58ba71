/*
 * Collects gems that should be destroyed automatically and turns them into single-node matches
 * with staggered timing. Gems reach the list in two ways. The first is the creation event
 * "m3ObjAw" when their config has autoDestroy set; this handler is registered in the constructor,
 * so it fires even before OnEnter. The second is the autoScheduleGem event once OnEnter has run,
 * and that path also sets gem.autoDestroy. ScheduleMatches drains the list only on an automatic
 * loop. OnExit unregisters both handlers and drops the list, so the instance cannot be used
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions
{
	public class AutoDestroyScheduler : BubbleObjectBase, IExtension, IMatchScheduler
	{
		/// <summary>
		/// Spacing between consecutive scheduled matches: the match at index n starts after n *
		/// 0.3, so the third gem (index 2) starts at 0.6.
		/// </summary>
		public const float preferredOrderDelay	= 0.3f;
		public const string autoSchedule		= "autoScheduleGem";
		
		private bool started						= false;
		private List<Gem> list						= new List<Gem>();

		public AutoDestroyScheduler()
		{
			EvtBase<EvtDelegate<Gem, Dictionary<string, object>>>.Register("m3ObjAw", OnGemCreate);
		}

		private void OnGemCreate(Gem gem, Dictionary<string, object> config)
		{
			if (config.GetVal<bool>("autoDestroy"))
				list.Add(gem);
		}

		#region AutoDestroyScheduler

		private void AutoScheduleGem(Gem gem)
		{
			gem.autoDestroy = true;
			list.Add(gem);
		}

		#endregion
		#region IExtension

		public void OnEnter()
		{
			started = true;

			// Walks backwards so that RemoveAt does not shift entries that have not been checked
			// yet. Definition gems and gems without a parent node cannot become matches.
			for (int i = list.Count-1; i >= 0; --i)
				if (list[i].isDef == true || list[i].parent == null)
					list.RemoveAt(i);

			EvtBase<EvtDelegate<Gem>>.Register(autoSchedule, AutoScheduleGem);
		}

		public void OnExit()
		{
			EvtBase<EvtDelegate<Gem>>.Unregister(autoSchedule, AutoScheduleGem);
			EvtBase<EvtDelegate<Gem, Dictionary<string, object>>>.Unregister("m3ObjAw", OnGemCreate);

			started = false;
			list = null;
		}

		#endregion
		#region IMatchScheduler

		public HashSet<Match> ScheduleMatches(List<Path> paths, bool autoLoop)
		{
			// Gives back null, not an empty set, when the scheduler has not started, the list is
			// empty or the loop is not automatic. In those cases the list is kept for a later
			// call.
			if(started && list.Count > 0 && autoLoop)
			{
				// Sorting by board position makes the index, and so each match's start delay,
				// follow the position on the board.
				list.Sort(BalloonFrenzy.SortGemsByPosition);

				HashSet<Match> result = new HashSet<Match>();
				int index = 0;

				foreach (var gem in list)
				{
					// Destroyed gems are skipped without taking an index, so the start delays stay
					// evenly spaced.
					if (gem.destroyed == true)
						continue;

					Match match = new Match();

					match.match = new List<Node>() { gem.parent };

					match.destroyType = Match.DestroyType.simple;
					match.source = Match.DestroySource.chainReaction;

					result.Add(match);
					 
					SynchronizedDestroyerProperties.SetPreferredOrder(match, index);
					SynchronizedDestroyerProperties.SetStartDelay(match, index * preferredOrderDelay);
					SynchronizedDestroyerProperties.SetPreferredDelay(match, preferredOrderDelay);
					
					index++;
				}

				// Every queued gem is consumed in one call, including the skipped destroyed ones.
				list.Clear();

				return result;
			}

			return null;
		}

		public HashSet<Match> ScheduleMatches(HashSet<Match> destroyed)
		{
			return null;
		}

		public void EndScheduleLoop()
		{

		}

		#endregion
	}
}
