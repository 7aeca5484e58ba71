/*
 * Base for actions that complete in a single step. The duration is zero, and each Step calls
 * Update with a rate of 1 whatever dt is. Because isDone is inherited as always true from
 * BaseAction, ActionManager finishes the action in the same frame it is first stepped.
 */
using System.Diagnostics;

namespace Garravel
{
    using System;
    using UnityEngine;
    using Object = UnityEngine.Object;
    
    public abstract class ActionInstant : FiniteTimeAction
    {
        protected ActionInstant() : base( 0 ){}
        
        protected override void Init()
        {
            base.Init( 0 );
        }
        
        public override void Step( float dt )
        {
            StepDebug();
            Update( 1.0f );
        }

        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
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
        
        public abstract void Update( float timeRate );
    }
}
