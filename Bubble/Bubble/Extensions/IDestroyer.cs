/*
 * Extension whose DestroyMatches takes the matches and a separate destroyed set and returns
 * nothing.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IDestroyer : IExtension
	{
        void DestroyMatches(HashSet<Match> matches, HashSet<Match> destroyed);
	}
}
