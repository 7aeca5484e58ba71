/*
 * Models a board cannon that charges as counter rises, becomes usable when unlock turns true and
 * fires through two delegates. The counter and unlock setters raise notifications on charge, reset
 * and full charge, and unlock also toggles the parent's interaction and subscribes OnPerform to
 * it. On interaction, OnPerform resets the charge, relocks the cannon, plays the view delegate and
 * then runs the logic delegate with the animation-finished callback. A small extension class flags
 * matches that a cannon caused.
 */
using Garravel;
using System.Collections.Generic;
using System;
using ObscuredTypes = CodeStage.AntiCheat.ObscuredTypes;

namespace Bubble.Extensions
{
    public class Cannon : NodeObject<Cannon>, INodeObject
    {
        public const string fullyChargedEvent = "canFullChrg";
        public const string chargeEvent = "canChrg";
        public const string resetEvent = "canReset";

        /// <summary>
        /// Factory used by the object definitions to build a Cannon from a key and its config.
        /// </summary>
        public new static ObjectsDefinitions.ObjectConstructor constructor = new ObjectsDefinitions.ObjectConstructor((key, def) =>
        {
            return new Cannon(key, def);
        });

        public ObscuredTypes.ObscuredString type { get; private set; }
        
        private Vector2i.Direction _direction;
        /// <summary>
        /// Setting direction also recomputes vectorDirection, so the two agree only when written
        /// through this property.
        /// </summary>
        public Vector2i.Direction direction
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
                vectorDirection = Garravel.Vector2i.DirectionToVector(value);
            }
        }

        public Vector2i vectorDirection { get; private set; }

        public ObscuredTypes.ObscuredInt chargeNumber;
        private ObscuredTypes.ObscuredInt _counter = 0;
        /// <summary>
        /// Notifies chargeEvent whenever the value rises and resetEvent only on a drop from a
        /// positive value to 0; other decreases raise nothing.
        /// </summary>
        public ObscuredTypes.ObscuredInt counter
        {
            get
            {
                return _counter;
            }
            set
            {
                var prev = _counter;
                _counter = value;
                
                if(value > prev)
                {
                    Evt.Notify(chargeEvent, this);
                }
                else if(value == 0 && prev > 0)
                {
                    Evt.Notify(resetEvent, this);
                }
            }
        }

        private ObscuredTypes.ObscuredBool _unlock = false;
        /// <summary>
        /// parent.interactionEnabled follows every assignment, but OnPerform is added only on a
        /// false-to-true change and removed only on true-to-false, so repeating a value does not
        /// subscribe twice.
        /// </summary>
        public ObscuredTypes.ObscuredBool unlock
        {
            get
            {
                return _unlock;
            }
            set
            {
                var oldUnlock = !_unlock && value;
                var cancelUnlock = _unlock && !value;

                _unlock = value;

                parent.interactionEnabled = _unlock;

                if (oldUnlock)
                {
                    parent.interaction += OnPerform;
                    Evt.Notify(fullyChargedEvent, this);
                }
                else if (cancelUnlock)
                {
                    parent.interaction -= OnPerform;
                }
            }
        }

        public string[] allowedObstacles;

        /// <summary>
        /// config must hold a string under "type"; the cast throws otherwise.
        /// </summary>
        public Cannon(string key, Dictionary<string, object> config) : base(key, config)
        {
            type = (string)config["type"];

            allowedObstacles = config.GetVal<string[]>("allowedObstacles");
        }
        
        public Cannon(Cannon cannon)
        {
            SwitchTo(cannon);
        }

        /// <summary>
        /// Copies type and allowedObstacles after the base copy; a null source leaves them
        /// unchanged.
        /// </summary>
        public override void SwitchTo(Cannon cannon)
        {
            base.SwitchTo(cannon);

            if (cannon != null)
            {
                type = cannon.type;
                allowedObstacles = cannon.allowedObstacles;
            }
        }

        /// <summary>
        /// Does nothing without a view delegate. Counter and unlock are reset before the view
        /// plays, which unsubscribes OnPerform, so the cannon must recharge before it can fire
        /// again.
        /// </summary>
        private void OnPerform(Action<Match> animFinishDelegate)
        {
            if(performViewDelegate != null)
            {
                counter = 0;
                unlock = false;

                performViewDelegate(() => 
                {
                    if(this != null && performLogicDelegate != null)
                    {
                        // The logic runs only after the view calls back.
                        performLogicDelegate(this, animFinishDelegate);
                    }
                });
            }
        }

        public System.Action<Cannon, System.Action<Match>> performLogicDelegate;
        public System.Action<System.Action> performViewDelegate;

        #region Only for swapping purpose

        /// <summary>
        /// Explicit interface members forward to the inherited members.
        /// </summary>
        string INodeObject.key { get { return key; } set { key = value; } }
        bool INodeObject.isDef { get { return isDef; } set { isDef = value; } }
        string INodeObject.nextKey { get { return nextKey; } }
        INodeObject INodeObject.iNext { get { return iNext; } set { iNext = value; } }
        Dictionary<string, object> INodeObject.iExt { get { return iExt; } }

        #endregion
    }


    /// <summary>
    /// This static class stores 
    /// logic of that match and type of it
    /// </summary>
    public static class CannonControllerProperties
    {
        /// <summary>
        /// Sets "cannon" to true in match.ext, overwriting any existing entry.
        /// </summary>
        public static void SetMatchTriggeredByCannon(this Match match)
        {
            if (match.ext.ContainsKey("cannon"))
            {
                match.ext["cannon"] = true;
            }
            else
            {
                match.ext.Add("cannon", true);
            }
        }

        public static bool IsTriggeredByCannon(this Match match)
        {
            object value;
            match.ext.TryGetValue("cannon", out value);
            // A missing or null entry counts as false.
            return value != null ? (bool)value : false;
        }
    }
}
