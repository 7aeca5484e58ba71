#region Using Statements

using System;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

#endregion

namespace Garravel
{
    public abstract class BaseAction
    {
        #region Fields
        public delegate void OnAbortDelegate();
        /// <summary>
        /// Fixed for the instance's whole life and used as the dictionary key; token, by contrast,
        /// changes each time the instance is pooled.
        /// </summary>
        public readonly UInt64 uniqueKey;
        public string tag;
        
        static UInt64 currentKey = 0;
        
        /// <summary> Active flag means if this instance is used right now.  </summary>
        public bool active = false;
        /// <summary> When experimental finished by time end or target destroyed we have to call this action's unsubscribe. </summary>
        public bool aborted = false;
        /// <summary> Unused flag.</summary>
        protected bool unused = false;
        /// <summary> Will added to list on calc update or this flag not has value false.</summary>
        public bool _arr_toAdd = false;
        /// <summary> Will removed from list on calc update or this flag not has value false.</summary>
        public bool _arr_ToRemove = false;
        /// <summary> Will added to pool on calc update or this flag not has value false.</summary>
        public bool _arr_toGiveBack = false;
        
        public OnAbortDelegate onAbort;    
        #endregion

        #region life cycle overrided
        public abstract void Step(float dt);
        #endregion

        #region Constructors
        public BaseAction()
        {
            // Keys come from one static counter that every action shares, so each key is unique
            // per process.
            token = uniqueKey = ++currentKey;
        }
        #endregion
       
        #region Properties
      
        /// <summary>
        /// Base actions count as done right after their first step.
        /// </summary>
        public virtual bool isDone
        {
            get { return true; }
        }
        
        public GameObject target
        {
            get; set;
        }

        public bool pause
        {
            get; set;
        }

        public UInt64 token
        {
            get; private set;
        }
        #endregion
        
        #region Methods
        public virtual void Clean()
        {
            target = null;
            pause = false;
            tag = null;
            onAbort = null;
            aborted = false;
        }
        
        /// <summary>
        /// Returns false if already pooled, so subclasses enqueue each instance only once.
        /// </summary>
        public virtual bool GiveBack()
        {
            if ( !unused )
            {
                if ( active )
                {
                    OnExit();
                }
                
                Clean();
                
                // When Actions are pooled, their token should change to some unique one
                // So the holder stops referencing it when it's not used
                unused = true;
                // A new token makes stale ActionHolders and abort closures that kept the old token
                // stop matching.
                token = ++currentKey;
                
                return true;
            }
            return false;
        }
       
        /// <summary>
        /// Start action for target GameObject.
        /// </summary>
        /// <param name="newTarget">Target GameObject.</param>
        public BaseAction Start( GameObject newTarget = null )
        {
            // Starting on a locked target silently does nothing; the action is neither entered nor
            // registered.
            if ( newTarget && ActionManager.exists && ActionManager.instance.TargetIsLocked( newTarget ) )
            {
                return this;
            }
            
            OnEnter( newTarget );
            ActionManager.addAction( this );
            return this;
        }
        
        public void Finish( )
        {
            if ( active )
            {
                OnExit();
                ActionManager.removeAction( this );
            }
        }

        /// <summary>
        /// Abort action with specfiied action token.
        /// </summary>
        /// <param name="abortToken">Abort a action with specified action token (action instance token).</param>
        public virtual void Abort( UInt64 abortToken )
        {
            // Aborting is idempotent, and inactive actions are ignored.
            if ( aborted || !active )
            {
                return;
            }
            
            // A zero token aborts whatever use the instance is in now; any other value must match
            // the current token.
            if ( abortToken != 0 && abortToken != token )
            {
                return;
            }
            
            aborted = true;
            OnExit();
            
            bool removed = ActionManager.removeAction( this );
            
            // onAbort fires only when the action was still registered and had not completed, and
            // it fires once.
            if ( removed && onAbort != null && !isDone )
            {
                onAbort();
                onAbort = null;
            }
        }
        
        /// <summary>
        /// Abort action in whatever use it is now.
        /// </summary>
        public void Abort()
        {
            Abort( 0 );
        }

        public void Step()
        {
            Step( Time.deltaTime );
        }

        public virtual void OnEnter( GameObject newTarget )
        {
            if ( active )
            {
                OnEnterDebug( newTarget );
            }
            else
            {
                active = true;
                target = newTarget;
            }
        }

        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        void OnEnterDebug( GameObject newTarget )
        {
            this.LogError( "Invalid action life cycle - active flag should be set to false before calling OnEnter." );
            
            if ( target != newTarget )
            {
                this.LogError( "New target and target are not equal. Something goes wrong.");
            }
        }
        
        public virtual void OnExit()
        {
            if ( active )
            {
                active = false;
                target = null;
                return;    
            }   
            
            OnExitDebug();
        }

        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        void OnExitDebug()
        {
            this.LogError( "Invalid action life cycle - active flag should be set to true before calling OnExit." );
        }

        /// <summary>
        /// Handlers accumulate; Clean clears them when pooled.
        /// </summary>
        public BaseAction SetOnAbort( OnAbortDelegate del )
        {
            onAbort += del;
            return this;
        }

        protected virtual void Init()
        {
            unused = false;
        }
        
        #region Debug Log Methods
        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        protected static void Log( string baseMessage, BaseAction action )
        {
            action.Log( baseMessage );
        }

        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        protected static void LogWarning( string baseMessage, BaseAction action )
        {
            action.LogWarning( baseMessage );
        }
        
        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        protected static void LogError( string baseMessage, BaseAction action )
        {
            action.LogError( baseMessage );
        }        
        
        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        protected void Log( string baseMessage )
        {
            Debug.Log( string.Format( "{0} Object type {1}. Unique key {2}. Current frame {3}.", baseMessage, GetType().FullName, uniqueKey, Time.frameCount ) );
        }
        
        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        protected void LogWarning( string baseMessage )
        {
            Debug.LogWarning( string.Format( "{0} Object type {1}. Unique key {2}. Current frame {3}.", baseMessage, GetType().FullName, uniqueKey, Time.frameCount ) );
        }

        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        protected void LogError( string baseMessage )
        {
            Debug.LogError( string.Format( "{0} Object type {1}. Unique key {2}. Current frame {3}.", baseMessage, GetType().FullName, uniqueKey, Time.frameCount ) );
        }        
        
        #endregion
        #endregion
    }
}
