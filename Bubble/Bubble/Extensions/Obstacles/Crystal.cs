/*
 * Crystal obstacle: a chain of states, where each further state is one more life. The static
 * constructor delegate lets ObjectsDefinitions build a definition from a key and config. The copy
 * constructor makes a board instance by switching to a definition's state. The explicit interface
 * members forward to the base class members of the same name.
 */
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions.Obstacles
{
    public class Crystal : NodeObject<Crystal>, IObstacleBaseBehaviour, INodeObject, IObstacleObject<Crystal>
    {
        public static ObjectsDefinitions.ObjectConstructor constructor = (key, def) =>
        {
            return new Crystal(key, def);
        };

        public Crystal(string key, Dictionary<string, object> config) : base(key, config)
        {

        }

        public Crystal(Crystal crystal)
        {
            SwitchTo(crystal);
        }

        /// <summary>
        /// Length of the remaining state chain, or 0 once destroyed.
        /// </summary>
        public int lives { get { return this.Lives(); } }
        /// <summary>
        /// Declines every move by returning false.
        /// </summary>
        public bool Move(Node target)
        {
            return false;
        }

        Crystal IObstacleObject<Crystal>.next { get { return next; } }

        bool IObstacleBaseBehaviour.destroyed { get { return destroyed; } }
        List<string> IObstacleBaseBehaviour.prevKeys { get { return prevKeys; } }
        Dictionary<Match, int> IObstacleBaseBehaviour.gainedLives { get { return gainedLives; } }

        string INodeObject.key { get { return key; } set { key = value; } }
        bool INodeObject.isDef { get { return isDef; } set { isDef = value; } }
        string INodeObject.nextKey { get { return nextKey; } }
        INodeObject INodeObject.iNext { get { return iNext; } set { iNext = value; } }
        Dictionary<string, object> INodeObject.iExt { get { return iExt; } }
    }
}
