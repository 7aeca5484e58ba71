/*
 * A minimal promise: an Async is completed once, and Wait either runs its callback at once if
 * already completed or stores it for completion. Then returns a proxy that completes after the
 * continuation has run, or after the Async it returns finishes. Group and WaitMultiple join
 * several Asyncs into one wait.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quaravel.Localisation;

namespace Quaravel {
	public class Async {
		
		private bool _completed;
		/// <summary>
		/// Holds a single callback, so a second Wait before completion replaces the first.
		/// </summary>
		private Action _waitCallback;
		
		public static Async MakePrecompleted() {
			Async result = new Async();
			result.Complete();
			return result;
		}
		
		public static Async<T> MakePrecompleted<T>( T pResult ) {
			return Async<T>.MakePrecompleted( pResult );
		}
		
		public bool IsCompleted {
			get { return _completed; }
		}
		
		
		public void Complete() {
			// Repeated calls return early, so the stored callback runs at most once.
			if( _completed ) {
				return;
			}
			
			_completed = true;
			
			if( _waitCallback != null ) {
				_waitCallback();
			}
		}
		
		
		public void Wait( Action pCallback ) {
			if( _completed ) {
				pCallback();
				return;
			}
			
			_waitCallback = pCallback;
		}
		
		
		public Async<TNewResult> Then<TNewResult>( System.Func<TNewResult> pContinuation ) {
			var proxy = new Async<TNewResult>();
			Wait( () => {
				proxy.Complete( pContinuation() );
			});
			return proxy;
		}
		
		
		public Async Then( Func<Async> pContinuation ) {
			var proxy = new Async();
			Wait( () => {
				pContinuation().Wait( () => proxy.Complete() );
			});
			return proxy;
		}
		
		
		public Async<TNewResult> Then<TNewResult>( Func<Async<TNewResult>> pContinuation ) {
			var proxy = new Async<TNewResult>();
			Wait( () => {
				pContinuation().Wait( (TNewResult v) => proxy.Complete( v ) );
			});
			return proxy;
		}
		
		
		
		public static void WaitMultiple( IEnumerable<Async> pAsyncs, Action pCallback ) {
			Group( pAsyncs ).Wait( pCallback );
		}
		
		public static Async Group( IEnumerable<Async> pAsyncs ) {
			return new AsyncGroupProxy( pAsyncs );
		}
		
		public static void WaitMultiple<T>( IEnumerable<Async<T>> pAsyncs, Action<List<T>> pCallback ) {
			// An empty sequence calls back at once with an empty list.
			WaitMultiple( pAsyncs, pCallback, new List<T>() );
		}
		
		/// <summary>
		/// Collects results in order until it meets a pending Async, waits on it, then restarts on
		/// asyncsLeft, which has lost the entries already added to the shared pResponses. Example:
		/// A done, B pending, C done adds A and waits on B; when B completes, the rerun over [B, C]
		/// adds both, giving [A, B, C].
		/// </summary>
		private static void WaitMultiple<T>( IEnumerable<Async<T>> pAsyncs, Action<List<T>> pCallback, List<T> pResponses ) {
			var asyncsLeft = pAsyncs.ToList();
			
			foreach( var async in pAsyncs ) {
				if( async.IsCompleted == false ) {
					async.Wait( (T result) => {
						WaitMultiple( asyncsLeft, pCallback, pResponses );
					});
					return;
				}
				
				pResponses.Add( async.Result );
				asyncsLeft.Remove( async );
			}
			
			pCallback( pResponses );
		}
		
	}
}
