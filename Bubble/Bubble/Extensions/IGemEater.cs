/*
 * Extension with two eating steps, Eat and LateEat, each returning a set of nodes.
 */
using System.Collections.Generic;

namespace Bubble.Extensions
{
	public interface IGemEater : IExtension
	{
		HashSet<Node> Eat();
		HashSet<Node> LateEat();
	}
}
