/*
 * Restarts an inner interval action each time it completes, indefinitely. isDone is always false,
 * so ActionManager never finishes the wrapper, and it ends only through an abort. Enter and exit
 * are forwarded to the inner action, and Clean gives the inner action back to its own pool, so the
 * wrapper owns it once given one. Time left over when the inner action completes within a frame is
 * carried into its next cycle.
 */
namespace Garravel
{
    using System;
    using System.Diagnostics;
    using UnityEngine;
    using Debug = UnityEngine.Debug;
    
    /// <summary>
    /// Repeat forever action.
    /// </summary>
    public class RepeatForever : BaseAction
    {
        #region Fields
        static PooledQueue<RepeatForever> _pool = new PooledQueue<RepeatForever>();
        /// <summary>
        /// A completion step that consumes less than this is treated as zero-length. Two such steps
        /// within one Step stop the restart loop.
        /// </summary>
        const float MIN_INTERVAL = 0.0001f;

        ActionInterval innerAction;
        #endregion

        #region Constructors
        protected RepeatForever( ActionInterval action )
        {
            innerAction = action;
        }
        #endregion
        
        #region Properties
        public override bool isDone
        {
            get { return false; }
        }
        #endregion
        
        #region Methods
        /// <summary>
        /// Give a RepeatForever action from pool.
        /// </summary>
        /// <param name="action">Action to repear.</param>
        public static RepeatForever Give( ActionInterval action )
        {
            GiveDebug( action );
            RepeatForever repeatForever;
            if ( _pool.Count > 0 )
            {
                repeatForever = _pool.Dequeue();
                repeatForever.Init( action );
            }
            else
            {
                repeatForever = new RepeatForever( action );
            }

            return repeatForever;
        }

        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        static void GiveDebug( ActionInterval action )
        {
            // Logs, in editor or DEBUG builds, an inner duration below MIN_INTERVAL, which the
            // restart loop treats as zero-length.
            if ( action != null && action.duration < MIN_INTERVAL )
            {
                Debug.LogError( "Inner action has very small duration. Please check this." );
            }
        }
        
        public override void Clean()
        {
            base.Clean();
            if ( innerAction != null )
            {
                innerAction.GiveBack();
            }
            innerAction = null;
        }

        public override bool GiveBack()
        {
            if ( base.GiveBack() )
            {
                _pool.Enqueue( this );
                return true;
            }
            return false;
        }

        protected void Init( ActionInterval action )
        {
            base.Init();
            innerAction = action;
        }

        public override void OnEnter( GameObject newTarget )
        {
            if ( innerAction != null )
            {
                base.OnEnter( newTarget );
                innerAction.OnEnter( newTarget );
            }
            else
            {
                Debug.LogError( "innerAction is null" );
                Abort( 0 );
            }
        }

        /// <summary>
        /// Do logic inside per frame. Don't use this methods by yourself, better use BaseAction.Start().
        /// </summary>
        /// <param name="dt">Delta time from prev frame.</param>
        public override void Step( float dt )
        {
            if ( pause )
            {
                return;
            }
            
            if ( innerAction == null )
            {
                Debug.LogError( "innerAction is null" ); 
                Abort( 0 );
                return;
            }
            
            // An inner action that was aborted on its own is not restarted. The wrapper aborts
            // itself instead.
            if ( innerAction.aborted )
            {
                Debug.LogError( "innerAction was aborted." );
                Abort( 0 );
                return;
            }
            
            bool isIntervalZeroOneTime = false;
            
            // The interval before stepping lets the loop measure how much of dt the inner action
            // used.
            float innerActionInterval = innerAction.interval;
            innerAction.Step( dt );
            
            while ( innerAction.isDone )
            {
                // Stops if something during the last inner step or restart aborted or deactivated
                // this action.
                if ( !active || aborted )
                {
                    return;
                }
                
                // Time consumed in this cycle. With duration 1, interval 0.8 and dt 0.5, the inner
                // action is clamped at 1, so 0.2 is used and 0.3 remains, and the next cycle ends
                // at interval 0.3. After a restart the inner action starts from 0, hence the
                // reset.
                float newInnerActionInterval = innerAction.interval;
                float deltaTime = Mathf.Abs( newInnerActionInterval - innerActionInterval );
                innerActionInterval = 0;
            
                // A zero-duration inner action consumes nothing. The first such cycle still
                // restarts it, and the second ends the loop so it cannot spin forever.
                if ( deltaTime < MIN_INTERVAL )
                {
                    if ( !isIntervalZeroOneTime ) 
                    {
                        isIntervalZeroOneTime = true;
                    }
                    else
                    {
                        break;
                    }
                }
                             
                dt -= deltaTime;
                // OnExit followed by OnEnter restarts the inner action on the same target, which
                // resets its interval to zero.
                innerAction.OnExit();
                innerAction.OnEnter( target );
                if ( dt > 0 )
                {
                    innerAction.Step( dt );
                }
                else
                {
                    break;
                }
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            innerAction.OnExit();
        }
        #endregion        
    }
}
