/*
 * An Async that completes once every wrapped Async has completed, or at once when given none; each
 * member's completion rechecks all members.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quaravel.Localisation {
	internal class AsyncGroupProxy : Async  {
		public AsyncGroupProxy( IEnumerable<Async> pAsyncs ) {
			_asyncs = pAsyncs.ToArray();
			if( _asyncs.Length == 0 ) {
				Complete();
			}
			else {
				for( var i = 0; i < _asyncs.Length; ++i ) {
					_asyncs[i].Wait(CheckCompletion);
				}
			}
		}
		
		private void CheckCompletion() {
			for( var i = 0; i < _asyncs.Length; ++i ) {
				// Bail if any are not complete.
				if( _asyncs[i].IsCompleted == false ) {
					return;
				}
			}
			
			Complete();
		}
		
		private Async[] _asyncs;
	}
}
