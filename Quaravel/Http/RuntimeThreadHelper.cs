using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quaravel.Http
{
	/// <summary>
	/// Handles some of the grossness of unity threading.
	/// 
	/// Execute queued actions in the update loop
	/// </summary>
	internal sealed class RuntimeThreadHelper : MonoBehaviour, IThreadRunner
	{
		/// <summary>
		/// One helper per process; Initialize creates its GameObject when there is none, or it was destroyed.
		/// </summary>
		private static IThreadRunner _instance;

		public static IThreadRunner Instance
		{
			get
			{
				return _instance;
			}
		}

		public static void Initialize ()
		{
			if ( (RuntimeThreadHelper)_instance == null )
			{
				GameObject lObj = new GameObject ( "RuntimeThreadHelper" );
				DontDestroyOnLoad ( lObj );
				_instance = lObj.AddComponent<RuntimeThreadHelper> ();
			}
		}

		private ICollection<Action> _currentActions = new List<Action> ();
		private System.Object _lock = new System.Object ();

		/// <summary>
		/// Takes a snapshot of the pending actions under the lock, then runs them outside it. An
		/// action that queues another does not deadlock, and the new one runs next frame.
		/// </summary>
		void Update ()
		{
			ICollection<Action> lActions = null;
			lock ( _lock )
			{
				lActions = new List<Action> ( _currentActions );
				_currentActions.Clear ();
			}

			foreach ( var action in lActions )
			{
				try
				{
					action.Invoke ();
				}
				catch ( Exception ex )
				{
					// Only the message is logged, and the remaining actions still run.
					Debug.LogError ( ex.Message );
				}
			}
		}

		/// <summary>
		/// Can be called from any thread; the action runs in a later Update on the main thread.
		/// </summary>
		public void RunOnMainThread ( Action pActionToQueue )
		{
			lock ( _lock )
			{
				// Add but don't execute yet (executed in the Update loop)
				_currentActions.Add ( pActionToQueue );
			}
		}

		/// <summary>
		/// Obsolete - for spelling error compatibility. Use RunOnMainThread.
		/// </summary>
		/// <param name="pActionToQueue">P action to queue.</param>
		public void QueueOnMainThread ( Action pActionToQueue )
		{
			RunOnMainThread ( pActionToQueue );
		}
	}
}
