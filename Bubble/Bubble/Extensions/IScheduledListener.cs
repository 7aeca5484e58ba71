/*
 * Extension told, through an ICollection, which matches were newly scheduled.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IScheduledListener : IExtension
	{
		void OnScheduleMatches( ICollection<Match> newScheduledMatches );
	}
}
