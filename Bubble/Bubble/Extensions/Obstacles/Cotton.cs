/*
 * Holds the cotton obstacle. It is built either from a definition key and config or as a copy of
 * another cotton through SwitchTo. The explicit interface members forward to the NodeObject base
 * state, lives comes from Lives(), and Move always refuses, so a cotton never relocates.
 */
namespace Bubble.Extensions.Obstacles {
    using System.Collections.Generic;

    public class Cotton : NodeObject<Cotton>, IObstacleObject<Cotton> {

        public Cotton(string key, Dictionary<string, object> config) : base(key, config) {

        }

        /// <summary>
        /// The copy takes its key, next state and lives from the given cotton through SwitchTo.
        /// </summary>
        public Cotton(Cotton cotton) {
            SwitchTo(cotton);
        }

        public static ObjectsDefinitions.ObjectConstructor constructor = (key, def) => { return new Cotton(key, def); };

        Cotton IObstacleObject<Cotton>.next { get { return next; } }
        bool IObstacleBaseBehaviour.destroyed { get { return destroyed; } }
        List<string> IObstacleBaseBehaviour.prevKeys { get { return prevKeys; } }
        Dictionary<Match, int> IObstacleBaseBehaviour.gainedLives { get { return gainedLives; } }
        string INodeObject.key { get { return key; } set { key = value; } }
        bool INodeObject.isDef { get { return isDef; } set { isDef = value; } }
        string INodeObject.nextKey { get { return nextKey; } }
        INodeObject INodeObject.iNext { get { return iNext; } set { iNext = value; } }
        Dictionary<string, object> INodeObject.iExt { get { return iExt; } }

        public int lives {
            get { return this.Lives(); }
        }

        public bool Move(Node target) {
            return false;
        }
    }
}
