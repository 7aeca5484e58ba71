/*
 * Runs every started action once per frame from a singleton MonoBehaviour, keyed by each action's
 * uniqueKey. While the per-frame loop enumerates the dictionary, additions and removals are only
 * flagged and queued. They are applied after the loop, removals first. Removed actions go back to
 * their pools two Update calls later through a pair of swapped lists, so an action stays
 * unrecycled for at least one more full Update after it stops. The manager also keeps a reference
 * count of locked targets, which BaseAction.Start checks before starting.
 */
#region Using Statements

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

#endregion

namespace Garravel
{
    /// <summary>
    /// Manage all actions from all game objects. All static methods can be called only on playing. 
    /// </summary>
    public class ActionManager : MonoSingleton<ActionManager>
    {
        #region Fields
        /// <summary>
        /// True only during the stepping loop. AddAction, RemoveAction and Abort read it to defer
        /// changes that would break the dictionary enumeration.
        /// </summary>
        bool isUnderUpdate = false;
        Dictionary<UInt64, BaseAction> currentActions = new Dictionary<UInt64, BaseAction>();
        // for case when we should add action something
        List<BaseAction> actionsToAdd = new List<BaseAction>();
        /// <summary>
        /// Removals requested during the loop. The _arr_ToRemove flag keeps each action from being
        /// queued twice.
        /// </summary>
        List<BaseAction> actionsToRemove = new List<BaseAction>();
        /// <summary>
        /// The two give-back buffers are swapped at the start of each Update. New returns go into
        /// actionsToGiveBack, and a buffer is processed only after it has been swapped out and back
        /// in, one frame later.
        /// </summary>
        List<BaseAction> actionsToGiveBack = new List<BaseAction>();
        List<BaseAction> actionsToGiveBack2 = new List<BaseAction>();
        /// <summary>
        /// Reference count per locked target. A target has an entry only while its count is at
        /// least 1.
        /// </summary>
        Dictionary<GameObject, int> lockedTargets = new Dictionary<GameObject, int>();
        #endregion

        public bool TargetIsLocked( GameObject target )
        {
            return lockedTargets.ContainsKey( target );
        }
        
        void Update()
        {
            float dt = Time.deltaTime;
            
            // Swap lists backs.
            var backTmp = actionsToGiveBack;
            actionsToGiveBack = actionsToGiveBack2;
            actionsToGiveBack2 = backTmp;
            // Returns to the pool the actions queued two Updates ago, but only those whose flag is
            // still set. Clearing the flag lets the action be queued again after it is reused.
            for ( int i = 0, count = actionsToGiveBack.Count; i < count; ++i )
            {
                var action = actionsToGiveBack[ i ];
                if ( action._arr_toGiveBack )
                {
                    action._arr_toGiveBack = false;
                    action.GiveBack();
                }
            }
            
            actionsToGiveBack.Clear();
            // calculate all
            isUnderUpdate = true;
            // Steps active, unpaused actions and finishes any that report done. Finish calls
            // removeAction, which only queues the removal here because isUnderUpdate is set. A
            // paused action that is already done is still finished.
            foreach ( KeyValuePair<UInt64, BaseAction> action in currentActions )
            {
                BaseAction act = action.Value;

                if ( act.active && !act.pause )
                {
                    act.Step( dt );
                }
                if ( act.isDone )
                {
                    act.Finish();
                }
            }
            isUnderUpdate = false;
            
            // Removals run before additions. Each removed action is taken out of the dictionary
            // and queued for return to its pool.
            for ( int i = 0, count = actionsToRemove.Count; i < count; ++i )
            {
                var act = actionsToRemove[ i ];
                if ( act._arr_ToRemove )
                {
                    act._arr_ToRemove = false;
                    if ( !act._arr_toGiveBack )
                    {
                        act._arr_toGiveBack = true;
                        actionsToGiveBack.Add( act );
                    }
                    currentActions.Remove( act.uniqueKey );
                }
            }
            actionsToRemove.Clear();
            
            // all add actions to current actions
            for ( int i = 0, count = actionsToAdd.Count; i < count; ++i )
            {
                var act = actionsToAdd[ i ];
                if ( act._arr_toAdd )
                {
                    act._arr_toAdd = false;
                    if ( !act.aborted )
                    {
                        currentActions.Add( act.uniqueKey, act );
                    }
                }
            }
            actionsToAdd.Clear();
        }
        
        #region static
        /// <summary>
        /// Do not call this method directly. Use BaseAction.Start().
        /// </summary>
        void AddAction( BaseAction action )
        {   
            // During the loop the action is only queued. Outside it, an action whose key is
            // already present is not added twice.
            if ( isUnderUpdate )
            {
                if ( !action._arr_toAdd )
                {
                    action._arr_toAdd = true;
                    actionsToAdd.Add( action );
                }
            }
            else if ( !currentActions.ContainsKey( action.uniqueKey ) )
            {
                currentActions.Add( action.uniqueKey, action );
            }
        }

        /// <summary>
        /// Removes the action.
        /// </summary>
        /// <returns><c>true</c>, if action was removed immediatly, <c>false</c> otherwise.</returns>
        /// <param name="action">Action.</param>
        bool RemoveAction( BaseAction action )
        {
            // During the loop the removal itself is deferred, and the return value says whether
            // the action is currently registered.
            if ( isUnderUpdate )
            {
                if ( !action._arr_ToRemove )
                {
                    action._arr_ToRemove = true;
                    actionsToRemove.Add( action );
                }
                return currentActions.ContainsKey( action.uniqueKey );
            }
            
            // Outside the loop the action is queued for return to its pool even when it was not
            // registered.
            if ( !action._arr_toGiveBack )
            {
                action._arr_toGiveBack = true;
                actionsToGiveBack.Add( action );
            }
            return currentActions.Remove( action.uniqueKey );
        }        
        
        /// <summary>
        /// Abort action for specified GameObject (and specified tag, if specified).
        /// </summary>
        /// <param name="target">Target GameObject for action.</param>
        /// <param name="tag">Aborting actions with specified tag only, if specified.</param>
        void Abort( GameObject target, string tag = null )
        {
            if ( target == null )
            {
                throw new ArgumentNullException( "target can't be null" );
            }
            
            // During the loop, Abort only queues removals, so actions can be aborted while the
            // dictionary is being enumerated. Outside the loop, Abort removes from the dictionary
            // at once, so matches are collected first and aborted afterwards.
            if ( isUnderUpdate )
            {
                foreach ( var pair in currentActions )
                {
                    var action = pair.Value;
                    
                    if ( action.target == target )
                    {
                        // A null or empty tag matches every action on the target.
                        if ( string.IsNullOrEmpty( tag ) || tag == action.tag )
                        {
                            action.Abort( 0 );
                        }
                    }
                }
            }
            else
            {
                ArrayList actionsToAbort = new ArrayList();
                
                foreach ( var pair in currentActions )
                {
                    var action = pair.Value;
                    
                    if ( action.target == target )
                    {
                        if ( string.IsNullOrEmpty( tag ) || tag == action.tag )
                        {
                            actionsToAbort.Add( action );
                        }
                    }
                }
                
                foreach ( BaseAction action in actionsToAbort )
                {
                    action.Abort( 0 );
                }
                
                actionsToAbort.Clear();
            }
        }
        
        /// <summary>
        /// Unity's bool conversion skips null and destroyed objects.
        /// </summary>
        void lockTarget( GameObject target )
        {
            if ( target )
            {
                if ( lockedTargets.ContainsKey( target ) )
                {
                    var dict = lockedTargets;
                    dict[ target ] = dict[ target ] + 1;
                }
                else
                {
                    lockedTargets.Add( target, 1 );        
                }
            }
        }
        
        void unlockTarget( GameObject target )
        {
            if ( target )
            {
                // The target must already be locked, or the indexer throws KeyNotFoundException.
                // The entry is removed instead of being decremented to zero.
                if ( lockedTargets[ target ] > 1 )
                {
                    var dict = lockedTargets;
                    dict[ target ] = dict[ target ] - 1;
                }
                else
                {
                    lockedTargets.Remove( target );        
                }
            }
        }

        // use only instead of BaseAction.Start() 
        public static void addAction( BaseAction action )
        {
            // Without a manager instance nothing is registered, so an action that Start has
            // already entered is never stepped.
            if ( ActionManager.exists )
            {
                instance.AddAction( action );
            }
        }

        // use only from BaseAction.Finish() and BaseAction.Abort()
        public static bool removeAction( BaseAction action )
        {
            // Reports false when there is no manager, which also keeps BaseAction.Abort from
            // invoking onAbort.
            return ActionManager.exists && instance.RemoveAction( action );
        }

        /// <summary>
        /// Abort actions for specified GameObject (and specified tag, if specified).
        /// </summary>
        public static void AbortTarget( GameObject target, string tag = null )
        {
            if ( ActionManager.exists )
            {
                instance.Abort( target, tag );
            }
        }

        /// <summary>
        /// Abort every running action.
        /// </summary>
        public static void AbortAllActions()
        {
            if ( ActionManager.exists )
            {
                // Iterates over a copy of the values, because each abort can remove its action
                // from the dictionary.
                foreach ( BaseAction action in new List<BaseAction>( instance.currentActions.Values ) )
                {
                    action.Abort( 0 );
                }
            }
        }

        /// <summary>
        /// Pauses every action whose target still exists and has a component of type T, not just
        /// actions that touch T. ResumeComponent clears the flag the same way. The explicit null
        /// test combined with Unity's bool conversion also skips destroyed targets.
        /// </summary>
        void PauseComponent<T>() where T : Component
        {
            foreach ( var pair in currentActions )
            {
                GameObject target = pair.Value.target;
                
                if ( target != null && target)
                {
                    if ( target.GetComponent<T>() != null )
                    {
                        pair.Value.pause = true;
                    }
                }
            }
        }

        void ResumeComponent<T>() where T : Component
        {
            foreach ( var pair in currentActions )
            {
                GameObject target = pair.Value.target;
                
                if ( target != null && target )
                {
                    if ( target.GetComponent<T>() != null )
                    {
                        pair.Value.pause = false;
                    }
                }
            }
        }

        #endregion
    }
}
