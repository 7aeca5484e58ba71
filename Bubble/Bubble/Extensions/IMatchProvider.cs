/*
 * Extension that finds matches for a swap of two nodes, reporting through ref whether the swap is
 * available, or across any given nodes.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IMatchProvider : IExtension
	{
		List<Match> FindMatchesOnSwap( Node ndoe1, Node node2, ref bool swapAvailable, bool force );
		List<Match> FindAllMatches(IEnumerable<Node> nodes);
	}
}
