/*
 * A whirl object that sits on a node. It keeps its turning direction, the swap count needed to
 * charge, the current count, and whether it is ready to turn. Setting counter or activated
 * notifies onChange with the whirl. SwitchTo copies the direction, charge threshold and
 * allowed-neighbour patterns from another whirl, but not counter or activated.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;

namespace Bubble.Extensions
{
    public class Whirl : NodeObject<Whirl>, INodeObject
    {
        public CodeStage.AntiCheat.ObscuredTypes.ObscuredBool clockwise { get; private set; }
        /// <summary>
        /// Number of swaps needed before the whirl activates; WhirlController sets it from the
        /// node's "wc" config.
        /// </summary>
        public ObscuredInt chargeCounter;

        private ObscuredInt _counter;
        public ObscuredInt counter
        {
            get { return _counter; }
            set
            {
                _counter = value;
                Evt.Notify(onChange, this);
            }
        }

        private ObscuredBool _activated;
        public ObscuredBool activated
        {
            get { return _activated; }
            set
            {
                _activated = value;
                Evt.Notify(onChange, this);
            }
        }

        /// <summary>
        /// Regular-expression patterns. Neighbouring obstacles whose key matches none of them are
        /// force-removed in WhirlController.OnEnter.
        /// </summary>
        public string[] allowedNeighbours;

        public Whirl(string key, Dictionary<string, object> config) : base(key, config)
        {
            clockwise = config.GetVal<bool>("cw");
            allowedNeighbours = config.GetVal<string[]>("allowedNeighbours");
        }

        public Whirl(Whirl whirl)
        {
            SwitchTo(whirl);
        }

        public override void SwitchTo(Whirl whirl)
        {
            base.SwitchTo(whirl);
            if (whirl != null)
            {
                chargeCounter = whirl.chargeCounter;
                clockwise = whirl.clockwise;
                allowedNeighbours = whirl.allowedNeighbours;
            }
        }

        /// <summary>
        /// Factory that builds a whirl from a definition key and its config.
        /// </summary>
        public static ObjectsDefinitions.ObjectConstructor constructor =
            (string key, Dictionary<string, object> def) => new Whirl(key, def);

        #region INodeObject implementation

        /// <summary>
        /// Explicit INodeObject members that forward to the NodeObject base.
        /// </summary>
        string INodeObject.key
        {
            get
            {
                return base.key;
            }
            set
            {
                base.key = value;
            }
        }

        bool INodeObject.isDef
        {
            get
            {
                return base.isDef;
            }
            set
            {
                base.isDef = value;
            }
        }

        string INodeObject.nextKey
        {
            get
            {
                return base.nextKey;
            }
        }

        INodeObject INodeObject.iNext
        {
            get
            {
                return base.iNext;
            }
            set
            {
                base.iNext = value;
            }
        }

        Dictionary<string, object> INodeObject.iExt
        {
            get
            {
                return base.iExt;
            }
        }

        /// <summary>
        /// Event name notified by the counter and activated setters.
        /// </summary>
        public const string onChange = "whirlCahngeEvent";

        #endregion
    }
}
