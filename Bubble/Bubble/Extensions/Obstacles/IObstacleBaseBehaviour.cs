/*
 * Obstacle state on a node: a destroyed flag, previous keys, lives, lives gained per match, and a
 * Move to a target node that returns a bool.
 */
using System.Collections.Generic;

namespace Bubble.Extensions.Obstacles
{
	public interface IObstacleBaseBehaviour : INodeObject
	{
		bool destroyed { get; }

		List<string> prevKeys { get; }

		int lives { get; }

		Dictionary<Match, int> gainedLives { get; }

		bool Move(Node target);
	}
}
