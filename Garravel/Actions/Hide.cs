/*
 * Pooled instant action that disables the Renderer on its target when stepped, then finishes in
 * the same frame.
 */
namespace Garravel
{
    using System;
    using Object = UnityEngine.Object;
    
    /// <summary>
    /// Hide visible areas. It's multiple use.
    /// </summary>
    public class Hide : ActionInstant 
    {
        static PooledQueue<Hide> _pool = new PooledQueue<Hide>();
        
        public Hide(){}
        
        /// <summary>
        /// Give a Hide action from pool.
        /// </summary>
        public static Hide Give()
        {
            Hide hide;
            if ( _pool.Count > 0 )
            {
                hide = _pool.Dequeue();
                hide.Init();
            }
            else
            {
                hide = new Hide();
            }
            
            return hide;
        }
        
        /// <summary>
        /// Enqueues only when BaseAction.GiveBack accepts, so a repeated give-back does not
        /// duplicate the pool entry.
        /// </summary>
        public override bool GiveBack()
        {
            if ( base.GiveBack() )
            {
                _pool.Enqueue( this );
                return true;
            }
            return false;
        }
        
        public override void Update( float timeRate )
        {
            // The target must have a Renderer, otherwise this line throws.
            target.GetComponent<UnityEngine.Renderer>().enabled = false;
        }
    }
}
