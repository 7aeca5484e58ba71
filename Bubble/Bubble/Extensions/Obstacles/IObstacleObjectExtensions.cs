/*
 * Helpers for layered obstacles. Lives walks the next-state chain. The other three methods keep,
 * per match, a tally of lives taken in the obstacle's gainedLives dictionary.
 */
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions.Obstacles
{
    public static class IObstacleObjectExtensions
    {
        /// <summary>
        /// Destroyed gives 0; otherwise 1 plus one for each state reachable through next. For
        /// example, a state with two further states gives 3.
        /// </summary>
        public static int Lives<T>(this IObstacleObject<T> obstacleObject) where T : NodeObject<T>, INodeObject
        {
            if (obstacleObject.destroyed)
                return 0;

            int lifes = 1;
            IObstacleObject<T> next = obstacleObject.next as IObstacleObject<T>;
            while (next != null)
            {
                lifes++;
                next = next.next as IObstacleObject<T>;
            }
            return lifes;
        }

        /// <summary>
        /// Gives 0 for a match with no entry.
        /// </summary>
        public static int TakenLivesPerMatch(this IObstacleBaseBehaviour obstacle, Match match)
        {
            int amount = 0;
            obstacle.gainedLives.TryGetValue(match, out amount);
            return amount;
        }
        public static void TakeLiveForMatch(this IObstacleBaseBehaviour obstacle, Match match)
        {
            Dictionary<Match, int> livesPerMatch = obstacle.gainedLives;
            if (livesPerMatch.ContainsKey(match))
                livesPerMatch[match]++;
            else
                livesPerMatch.Add(match, 1);
        }
        /// <summary>
        /// Decrements only an existing entry, and the entry stays in the dictionary even at zero.
        /// </summary>
        public static void ResetLiveForMatch(this IObstacleBaseBehaviour obstacle, Match match)
        {
            Dictionary<Match, int> livesPerMatch = obstacle.gainedLives;
            if (livesPerMatch.ContainsKey(match))
                livesPerMatch[match]--;
        }
    }
}
