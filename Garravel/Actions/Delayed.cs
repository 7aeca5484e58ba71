/*
 * Starts a sequence that waits the given time and then invokes the delegate. An abort of the call
 * part aborts the sequence only while the captured token still matches.
 */
namespace Garravel
{
    using System;
    
    public class Delayed
    {
        public static Sequence Call( float _duration, Garravel.Call.Delegate _delegate, UnityEngine.GameObject target_ = null )
        {
            var _do = Garravel.Call.Give( _delegate );
            var seq = Sequence.Give( DelayTime.Give( _duration ), _do );
            var seqToken = seq.token;
            _do.onAbort += () =>
            {
                seq.Abort( seqToken );
            };
            seq.Start( target_ );
            return seq;
        }
    
    }
}
