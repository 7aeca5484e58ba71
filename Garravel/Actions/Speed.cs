/*
 * Runs an inner interval action at a scaled rate by multiplying each frame's dt by speed before
 * stepping it. isDone mirrors the inner action, so ActionManager finishes the wrapper once the
 * inner action completes. Enter and exit are forwarded, and Clean gives the inner action back to
 * its pool, so the wrapper owns it.
 */
namespace Garravel
{
    using System;
	using Object = UnityEngine.Object;
    
    /// <summary>
    /// Change inner action speed.
    /// </summary>
    public class Speed : BaseAction
    {
        #region Fields
        static PooledQueue<Speed> _pool = new PooledQueue<Speed>();
        ActionInterval innerAction;
        #endregion
        
        #region Constructors
        protected Speed( ActionInterval action, float newSpeed )
        {
            innerAction = action;
            speed = newSpeed;
        }
        #endregion
        
        #region Properties
        public override bool isDone
        {
            get { return innerAction.isDone; }
        }
        
        public float speed 
        { 
            get; set; 
        }
        #endregion
        
        #region Methods
        public override void Clean()
        {
            base.Clean();
            
            // Zeroes speed and returns the inner action to its pool. If this action was active,
            // GiveBack has already exited the inner action through OnExit.
            speed = 0;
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

        /// <summary>
        /// Give a Speed action from pool. 
        /// </summary>
        /// <param name="action">Action, for changing speed.</param>
        /// <param name="newSpeed">New speed action.</param>
        public static Speed Give( ActionInterval action, float newSpeed )
        {
            Speed speed;
            if ( _pool.Count > 0 )
            {
                speed = _pool.Dequeue();
                speed.Init( action, newSpeed );
            }
            else
            {
                speed = new Speed( action, newSpeed );
            }
            
            return speed;
        }
        
        protected void Init( ActionInterval action, float newSpeed )
        {
            base.Init();
            innerAction = action;
            speed = newSpeed;
        }

        public override void Step( float dt )
        {
            if ( pause )
            {
                return;
            }
            
            // With speed 2 and dt 0.016 the inner action advances 0.032 seconds. Speed 0 leaves
            // its interval unchanged.
            innerAction.Step( dt * speed );
        }

        public override void OnEnter( UnityEngine.GameObject newTarget )
        {
            base.OnEnter( newTarget );
            innerAction.OnEnter( newTarget );
        }

        public override void OnExit()
        {
            base.OnExit();
            innerAction.OnExit();
        }
        #endregion    
    }
}
