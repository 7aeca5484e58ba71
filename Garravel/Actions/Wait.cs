/*
 * Pooled interval action that only lets its duration elapse: it behaves like DelayTime but has its
 * own pool. Give either reuses a pooled instance, resetting it through Init to the new duration
 * with interval back at zero, or constructs one. GiveBack enqueues only when BaseAction.GiveBack
 * accepts.
 */
namespace Garravel
{
    using System;
    using Object = UnityEngine.Object;
    
    public class Wait : ActionInterval 
    {
        protected Wait( float _duration ) : base( _duration ){}
        static PooledQueue<Wait> _pool = new PooledQueue<Wait>();

        public static Wait Give( float duration )
        {
            Wait action;
            if ( _pool.Count > 0 )
            {
                action = _pool.Dequeue();
                action.Init( duration );
            }
            else
            {
                action = new Wait( duration );
            }
            
            return action;
        }
        
        public override void Clean()
        {
            base.Clean();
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

        protected override void Init( float _duration )
        {
            base.Init( _duration );
        }
    }
}
