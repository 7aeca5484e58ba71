/*
 * Pooled interval action with no effect of its own. It only advances its interval until the
 * duration has passed, so placed in a sequence it holds back what follows. Give reuses a pooled
 * instance or constructs one, and GiveBack returns it to its own pool.
 */
namespace Garravel
{
    using System;
    using Object = UnityEngine.Object;
    
    public class DelayTime : ActionInterval 
    {
        protected DelayTime( float _duration ) : base( _duration ){}
        static PooledQueue<DelayTime> _pool = new PooledQueue<DelayTime>();
        
        public static DelayTime Give( float duration )
        {
            DelayTime action;
            if ( _pool.Count > 0 )
            {
                action = _pool.Dequeue();
                action.Init( duration );
            }
            else
            {
                action = new DelayTime( duration );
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
