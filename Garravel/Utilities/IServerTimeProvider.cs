/*
 * Converts times between the local and server clocks, exposing the offset and an error offset, and
 * tracks the last known server time, whether it is confident, and handlers told when it changes.
 */
namespace Garravel
{
	using System;
   
	public interface IServerTimeProvider
	{
		void RegisterForLastKnownServerTimeChange(Action<DateTime> handler);
		void UnregisterForLastKnownServerTimeChange(Action<DateTime> handler);

		TimeSpan ServerTimeOffset { get; }
		DateTime LastKnownServerTime { get; }
		bool IsLastKnownServerTimeConfident { get; }
		TimeSpan ErrorOffset { get; }

		DateTime TimeLocalToServer(DateTime value);
		DateTime TimeServerToLocal(DateTime value);
	}
}
