/*
 * Extension that returns a filtered match set and is told whether the core is finding matches.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
    public interface IMatchFilter : IExtension
    {
		HashSet<Match> FilterMatches(HashSet<Match> matches, bool coreFindingMatches);
    }
}
