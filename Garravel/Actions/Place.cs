/*
 * Pooled instant action that moves its target to a stored world position when stepped. Give reuses
 * a pooled instance or constructs one with the position. Clean resets the position to zero before
 * the instance goes back to its pool.
 */
namespace Garravel
{
    using System;
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Place object in specified position. It's multiple use.
    /// </summary>
    public class Place : ActionInstant
    {
        static PooledQueue<Place> _pool = new PooledQueue<Place>();

        Vector3 placeTo;

        protected Place( Vector3 position )
        {
            placeTo = position;
        }
        
        public override void Clean()
        {
            base.Clean();
            placeTo = Vector3.zero;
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
        /// Give a Place action from pool.
        /// </summary>
        /// <param name="position">Place to...</param>
        public static Place Give( Vector3 position )
        {
            Place place;
            if ( _pool.Count > 0 )
            {
                place = _pool.Dequeue();
                // Init clears the unused flag through ActionInstant.Init before storing the new
                // position.
                place.Init( position );
            }
            else
            {
                place = new Place( position );
            }
            
            return place;
        }

        protected void Init( Vector3 position )
        {
            base.Init();
            placeTo = position;
        }

        public override void Update( float timeRate )
        {
            // Sets the world-space position directly, so parent transforms do not offset it. The
            // target must be non-null.
            target.transform.position = placeTo;
        }
    }
}
