/*
 * Extension that schedules matches from the paths refillers return or from destroyed matches, with
 * EndScheduleLoop ending a scheduling loop.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IMatchScheduler : IExtension
	{
		HashSet<Match> ScheduleMatches(List<Path> paths, bool autoLoop);
        HashSet<Match> ScheduleMatches(HashSet<Match> destroyed);

        void EndScheduleLoop();
	}
}
