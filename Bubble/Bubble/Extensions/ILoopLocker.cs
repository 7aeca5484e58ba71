/*
 * Extension given lock and unlock actions, which hands back through an out parameter its own
 * action for attempts made while the loop is locked.
 */
using System;

namespace Bubble.Extensions
{
	public interface ILoopLocker : IExtension
	{
		void SetCallbacks( Action lockLoop, Action unlockLoop, out Action onLockedLoopAttempt );
	}
}
