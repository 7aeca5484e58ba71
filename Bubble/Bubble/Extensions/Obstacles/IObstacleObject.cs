/*
 * Obstacle that exposes a next object of its own NodeObject type.
 */
namespace Bubble.Extensions.Obstacles
{
	public interface IObstacleObject<T> : IObstacleBaseBehaviour where T : NodeObject<T>, INodeObject
	{
		T next {get; }
	}
}
