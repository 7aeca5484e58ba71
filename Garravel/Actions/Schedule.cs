/*
 * Keeps an inner action of any kind running by stepping it every frame. It never reports done, so
 * ActionManager never finishes it, and only an abort ends it. Enter and exit are forwarded to the
 * inner action, and Clean gives the inner action back to its pool.
 */
namespace Garravel
{
    using UnityEngine;

    /// <summary>
    /// Step inner action every frame forever.
    /// </summary>
    public class Schedule : BaseAction
    {
        static PooledQueue<Schedule> _pool = new PooledQueue<Schedule>();
        
        BaseAction innerAction;

        protected Schedule( BaseAction action )
        {
            innerAction = action;
        }
        
        public override bool isDone
        {
            get { return false; }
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
        
        public static Schedule Give( BaseAction action )
        {
            Schedule schedule;
            if ( _pool.Count > 0 )
            {
                schedule = _pool.Dequeue();
                schedule.Init( action );
            }
            else
            {
                schedule = new Schedule( action );
            }
            
            return schedule;
        }
        
        protected virtual void Init( BaseAction action )
        {
            base.Init();
            innerAction = action;
        }
        
        public override void OnEnter( GameObject newTarget )
        {
            base.OnEnter( newTarget );
            // The inner action must be set, because there is no null check here.
            innerAction.OnEnter( newTarget );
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
            
            // Steps the inner action with Time.deltaTime rather than the dt passed in. It does not
            // check whether the inner action is done, so a finished inner action keeps being
            // stepped.
            innerAction.Step();
        }

        public override void OnExit()
        {
            base.OnExit();
            innerAction.OnExit();
        }
    }
}
