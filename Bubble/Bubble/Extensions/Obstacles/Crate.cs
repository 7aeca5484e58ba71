/*
 * Holds the crate obstacle with a steel flag read from config, defaulting to false. Copies made
 * through SwitchTo carry the flag along with the base state. The explicit interface members
 * forward to the NodeObject base, and Move always refuses, so a crate never relocates.
 */
namespace Bubble.Extensions.Obstacles {
    using System.Collections.Generic;
    using Garravel;

    public class Crate : NodeObject<Crate>, IObstacleObject<Crate> {
        bool _steel;

        public Crate(string key, Dictionary<string, object> config) : base(key, config) {
            _steel = config.GetVal<bool>("steel", false);
        }

        public Crate(Crate crate) {
            SwitchTo(crate);
        }

        public static ObjectsDefinitions.ObjectConstructor constructor = (key, def) => { return new Crate(key, def); };

        public bool steel { get { return _steel; } }

        /// <summary>
        /// Switching to null keeps the current steel flag. The copy constructor relies on this
        /// override to copy the flag along with the base state.
        /// </summary>
        public override void SwitchTo(Crate crate) {
            base.SwitchTo(crate);

            if (crate != null) {
                _steel = crate._steel;
            }
        }

        public int lives {
            get { return this.Lives(); }
        }

        public bool Move(Node target) {
            return false;
        }

        Crate IObstacleObject<Crate>.next { get { return next; } }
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
