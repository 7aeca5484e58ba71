/*
 * Net obstacle: a chain of states, where each further state is one more life. The static delegate
 * lets ObjectsDefinitions create definitions from a key and config. The copy constructor makes an
 * instance by switching to a definition's state. The explicit interface members forward to the
 * base class members of the same name.
 */
using System.Collections.Generic;
using Garravel;

namespace Bubble.Extensions.Obstacles
{
    public class Net : NodeObject<Net>, IObstacleBaseBehaviour, INodeObject, IObstacleObject<Net>
    {
        public static ObjectsDefinitions.ObjectConstructor constructor = (key, def) =>
        {
            return new Net(key, def);
        };

        public Net(string key, Dictionary<string, object> config) : base(key, config)
        {

        }

        public Net(Net net)
        {
            SwitchTo(net);
        }

        /// <summary>
        /// Remaining chain length, or 0 once destroyed.
        /// </summary>
        public int lives { get { return this.Lives(); } }
        /// <summary>
        /// Declines every move by returning false.
        /// </summary>
        public bool Move(Node target)
        {
            return false;
        }

        Net IObstacleObject<Net>.next { get { return next; } }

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
