/*
 * Pooled instant action that enables the Renderer on its target when stepped, the counterpart of
 * Hide. It finishes in the same frame.
 */
namespace Garravel
{
    using System;
    using Object = UnityEngine.Object;
    
    /// <summary>
    /// Show visible areas. It's multiple use.
    /// </summary>
    public class Show : ActionInstant 
    {
        static PooledQueue<Show> _pool = new PooledQueue<Show>();
        
        public Show(){}
        
        /// <summary>
        /// Give a Show action from pool.
        /// </summary>
        public static Show Give()
        {
            Show show;
            if ( _pool.Count > 0 )
            {
                show = _pool.Dequeue();
                // Init clears the unused flag, so the recycled instance can be given back again
                // later.
                show.Init();
            }
            else
            {
                show = new Show();
            }
            
            return show;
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
        
        public override void Update( float timeRate )
        {
            // The target must have a Renderer, otherwise this line throws.
            target.GetComponent<UnityEngine.Renderer>().enabled = true;
        }
    }
}
