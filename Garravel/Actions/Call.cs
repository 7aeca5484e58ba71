/*
 * Pooled instant action that invokes a stored callback once when stepped. Give reuses a pooled
 * instance and re-initialises it with the new callback, or constructs one if the pool is empty.
 * GiveBack returns the instance to the pool only if BaseAction.GiveBack accepts it, so the same
 * instance is not queued twice.
 */
namespace Garravel
{
    using System;
    
    /// <summary>
    /// Invoke function once. It's multiple use.
    /// </summary>
    public class Call : ActionInstant
    {
        #region Fields
        static PooledQueue<Call> _pool = new PooledQueue<Call>();
        
        public delegate void Delegate();
        Delegate _callback;
        #endregion
        
        #region Constructors
        protected Call( Delegate callback )
        {
            _callback = callback;
        }
        #endregion
        
        #region Methods
        public override void Clean()
        {
            base.Clean();
            // Drops the delegate, so a pooled instance no longer references the caller's callback.
            _callback = null;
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
        /// Give a Call action from pool.
        /// </summary>
        /// <param name="callback">Callback for calling when action finish.</param>
        public static Call Give( Delegate callback )
        {
            Call call;
            if ( _pool.Count > 0 )
            {
                call = _pool.Dequeue();
                call.Init( callback );
            }
            else
            {
                call = new Call( callback );
            }

            return call;
        }
         
        /// <summary>
        /// base.Init here goes through ActionInstant.Init, which also resets the duration to zero.
        /// </summary>
        protected void Init( Delegate callback )
        {
            base.Init();
            _callback = callback;
        }
         
        public override void Update( float timeRate )
        {
            // The callback must be non-null, otherwise this line throws a NullReferenceException.
            _callback();
        }
        #endregion
    }
}
