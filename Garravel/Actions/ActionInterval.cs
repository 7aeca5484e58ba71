/*
 * Base for actions that progress over a fixed duration, tracking elapsed time in interval and
 * reporting done once interval reaches duration. Step turns dt into a clamped progress rate and
 * passes it to Update. Subclasses override Update to apply their effect after calling the base,
 * which stores the new interval. Enter, Init and Clean all reset interval to zero, so a reused or
 * restarted action starts from the beginning.
 */
using System.Diagnostics;

namespace Garravel
{
    using System;
    using UnityEngine;
    using Object = UnityEngine.Object;
    
    public abstract class ActionInterval : FiniteTimeAction
    {
        protected ActionInterval( float _duration ) : base( _duration )
        {
            interval = 0;
        }

        public override float interval
        {
            get; protected set;
        }
        
        public override bool isDone
        {
            get { return interval >= duration; }
        }
        
        protected override void Init( float _duration )
        {
            base.Init( _duration );
            interval = 0f;
        }
        
        public override void Clean()
        {
            base.Clean();
            
            interval = 0f;
        }
        
        public override void OnEnter( UnityEngine.GameObject newTarget )
        {
            base.OnEnter( newTarget );
            interval = 0f;
        }
        
        public virtual void Update( float timeRate )
        {
            interval = duration * timeRate;
        }
        
        public override void Step( float dt )
        {
            StepDebug();

            // ActionManager already skips paused actions, but wrappers such as Speed and
            // RepeatForever call Step directly, so this check matters for them.
            if ( pause )
            {
                return;
            }
            
            // Progress is the new elapsed time over the duration, capped at 1. For duration 2,
            // interval 0.5 and dt 0.25, val is 0.375 and Update sets interval to 0.75. A zero
            // duration divides by float.Epsilon instead, so any positive dt gives 1.
            float val = Mathf.Min( ( interval + dt ) / Mathf.Max( duration, float.Epsilon ), 1f );
            Update( val );
        }

        /// <summary>
        /// Compiled only for the editor, unlike the ActionInstant check, which also compiles under
        /// DEBUG.
        /// </summary>
        [Conditional( "UNITY_EDITOR" )]
        void StepDebug()
        {
            if ( aborted )
            {
                this.LogError( "Internal error. Action was aborted but someone call Step(dt)." );
            }
            if ( !active )
            {
                this.LogError( "Internal error. Action isn't active." );        
            }
        }
        
        /// <summary>
        /// Calls MarkAsChanged on the ISprite found on obj, if there is one, and then on every
        /// descendant, depth first.
        /// </summary>
        public static void MarkAsChangedRecursive( GameObject obj )
        {
            var uiWidget = obj.GetComponentByInterface<ISprite>();
            if ( uiWidget != null )
            {
                uiWidget.MarkAsChanged();    
            }
            
            foreach ( Transform t in obj.transform )
            {
                MarkAsChangedRecursive( t.gameObject );
            }
        }
    }
}
