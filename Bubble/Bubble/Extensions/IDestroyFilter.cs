/*
 * Extension that filters the destroyed set it is handed; FilterDestroyedMatches returns nothing,
 * so it can only act by changing that set.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IDestroyFilter : IExtension
	{
        void FilterDestroyedMatches( HashSet<Match> destroyed );
	}
}
