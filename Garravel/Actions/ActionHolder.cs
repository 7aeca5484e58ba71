/*
 * Keeps a reference to a started action together with the token that action had when it was
 * stored. A caller can then check whether that same use of the action is still running and abort
 * only that use. BaseAction.GiveBack assigns a fresh token when an action returns to its pool, so
 * a holder whose action was recycled no longer matches, and BaseAction.Abort ignores its abort.
 * The list extensions copy a holder into a local before cancelling it, because the holder is a
 * struct and indexing a List yields a copy.
 */
namespace Garravel
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Stars action, make safe cast and cancel it as you needed.
    /// </summary>
    public struct ActionHolder
    {
        BaseAction action;
        UInt64 actionToken;

        public BaseAction Action
        {
            get { return action; }
        }

        public UInt64 ActionToken
        {
            get { return actionToken; }
        }

        public bool IsSet
        {
            get { return action != null; }
        }

        public bool IsActive
        {
            get
            {
                // True only while the action has not been recycled since it was stored (the token
                // still matches) and has not exited.
                return action != null && action.token == actionToken && action.active;
            }
        }
            
        /// <summary>
        /// If ActionManager reports the target as locked, Start returns without entering the
        /// action, but this holder still references it.
        /// </summary>
        public void StartAction( BaseAction action, GameObject go = null )
        {
            SetAction( action );
            action.Start( go );
        }

        /// <summary>
        /// Cancels whatever this holder held before, then records the new action and its current
        /// token. Passing the same action again aborts its current use first if it is active.
        /// </summary>
        public void SetAction( BaseAction action )
        {
            // The null check exists only in editor or DEBUG builds. Elsewhere a null action fails
            // at action.token with a NullReferenceException.
            SetActionDebug( action );
            CancelAction();
            this.action = action;
            actionToken = action.token;
        }

        [Conditional("UNITY_EDITOR"), Conditional("DEBUG")]
        void SetActionDebug( BaseAction action )
        {
            if ( action == null )
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// The field is cleared before Abort runs, so a re-entrant call during the abort finds
        /// nothing to cancel. The stored token makes the abort a no-op if the action was recycled
        /// and reused elsewhere.
        /// </summary>
        public void CancelAction()
        {
            BaseAction curAction = action;
            if ( curAction != null )
            {
                UInt64 token = actionToken;
                action = null;
                curAction.Abort( token );
            }
        }
        
        /// <summary>
        /// Drops the reference without aborting, so the action keeps running in ActionManager.
        /// </summary>
        public void Cleanup()
        {
            action = null;
        }
    }
    
    public static class ActionHolderExtensions
    {
        public static BaseAction StartAction( this List<ActionHolder> list, BaseAction action, GameObject go )
        {
            AddAction( list, action );
            action.Start( go );
            return action;
        }

        public static BaseAction AddAction( this List<ActionHolder> list, BaseAction action )
        {
            ActionHolder holder = new ActionHolder();
            holder.SetAction( action );
            list.Add( holder );
            return action;
        }
        
        /// <summary>
        /// Finds the first holder that holds the same instance, removes it from the list, then
        /// aborts it with its stored token. The search stops after one match.
        /// </summary>
        public static void CancelAction( this List<ActionHolder> list, BaseAction action )
        {
            for ( int i = 0, count = list.Count; i < count; ++i )
            {
                if ( list[ i ].Action == action )
                {
                    ActionHolder holder = list[ i ];
                    list.RemoveAt( i );
                    holder.CancelAction();
                    break;
                }
            }
        }
        
        /// <summary>
        /// Works from the end and re-reads Count on every pass, so holders that abort callbacks add
        /// to the list are cancelled as well.
        /// </summary>
        public static void CancelAllActions( this List<ActionHolder> list )
        {
            while ( list.Count > 0 )
            {
                var i = list.Count - 1;
                var holder = list[ i ];
                list.RemoveAt( i );
                holder.CancelAction();
            }
        } 
        
        /// <summary>
        /// Removes the first matching holder without aborting its action.
        /// </summary>
        public static void CleanupAction( this List<ActionHolder> list, BaseAction action )
        {
            for ( int i = 0, count = list.Count; i < count; ++i )
            {
                if ( list[ i ].Action == action )
                {
                    list.RemoveAt( i );
                    break;
                }
            }
        }
        
        /// <summary>
        /// Forgets every holder without aborting any action.
        /// </summary>
        public static void CleanupAllActions( this List<ActionHolder> list )
        {
            list.Clear();
        } 
        
    }
}
