namespace Garravel
{
	using System;

	/// <summary>
	/// A server time provider whose offset is updated from the server times that replies carry.
	/// </summary>
	public interface IServerTimeManager : IServerTimeProvider
	{
		/// <summary>
		/// serverTime is the server's time when it answered; errorSeconds is how far off it may be
		/// (e.g. half the request's duration).
		/// </summary>
		void UpdateServerTimeOffset(DateTime serverTime, double errorSeconds);
	}
}
