/*
 * Generic counterpart of Async that carries a result: Complete stores the value once and hands it
 * to the single waiting callback. The Then overloads build proxies that complete with the
 * continuation's value, or after the Async it returns completes.
 */
using UnityEngine;
using System;

namespace Quaravel {
	public class Async<T> {
		
		public bool IsCompleted { get; private set; }
		T _result = default(T);
		/// <summary>
		/// Only one waiter is kept; a later Wait before completion overwrites it.
		/// </summary>
		Action<T> _resultWaitCallback;
		
		public static Async<T> MakePrecompleted( T pSynchronousResult ) {
			var result = new Async<T>();
			result.Complete( pSynchronousResult );
			return result;
		}
		
		public T Result { get { return _result; } }
		
		
		/// <summary>
		/// Returns this so completion can be chained; a second call keeps the first result and runs
		/// no callback.
		/// </summary>
		public Async<T> Complete( T pResult ) {
			if( IsCompleted ) {
				return this;
			}
			
			_result = pResult;
			IsCompleted = true;
			
			if( _resultWaitCallback != null ) {
				_resultWaitCallback( _result );
			}
			
			return this;
		}
		
		public void Wait( Action<T> pCallback ) {
			if( IsCompleted ) {
				pCallback( _result );
				return;
			}
			
			_resultWaitCallback = pCallback;
		}
		
		public Async Then( Action<T> pContinuation ) {
			var proxy = new Async();
			Wait( v => {
				pContinuation( v );
				proxy.Complete();
			});
			return proxy;
		}
		
		public Async<TNewResult> Then<TNewResult>( System.Func<T, TNewResult> pContinuation ) {
			Async<TNewResult> proxy = new Async<TNewResult>();
			Wait( v => {
				proxy.Complete( pContinuation( v ) );
			});
			return proxy;
		}
		
		public Async Then( Func<T, Async> pContinuation ) {
			var proxy = new Async();
			Wait( v => {
				pContinuation( v ).Wait( () => proxy.Complete() );
			});
			return proxy;
		}
		
		public Async<TNewResult> Then<TNewResult>( Func<T, Async<TNewResult>> pContinuation ) {
			var proxy = new Async<TNewResult>();
			Wait( v => {
				pContinuation( v ).Wait( w => proxy.Complete( w ) );
			});
			return proxy;
		}
	}
	
}
