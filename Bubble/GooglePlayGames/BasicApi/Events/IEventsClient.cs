using System;
using System.Collections.Generic;

namespace GooglePlayGames.BasicApi.Events
{
    /// <summary>
    /// The client class for events.  An instance of this class is available using the method,
    /// GooglePlayGames.PlayGamesClientFactory.GetPlayGamesClient().GetEventsClient();
    ///
    /// <para>This client's methods all operate on the players Shared events data.</para>
    /// </summary>
    public interface IEventsClient
    {
        /// <summary>
        /// Retrieves the list of events
        /// </summary>
        /// <param name="source">
        /// The freshness source of the events data.</param>
        /// <param name="callback">The callback to invoke once complete</param>
        void FetchAllEvents(DataSource source, Action<ResponseStatus, List<IEvent>> callback);

        /// <summary>
        /// Fetches an single event by id.
        /// </summary>
        /// <param name="source">Data source, if this is HttpCacheThenNetwork, then
        /// the request will just fetch from the server.</param>
        /// <param name="eventId">Event identifier.</param>
        /// <param name="callback">Callback to invoke with the data.</param>
        void FetchEvent(DataSource source, string eventId, Action<ResponseStatus, IEvent> callback);

        /// <summary>
        /// Increments the specified event by the number of steps..  The event will be incremented on
        /// the server asynchronously and a refetch will be issued to update the local cache.
        /// </summary>
        /// <param name="eventId">The event id to increment.</param>
        /// <param name="stepsToIncrement">Number of steps to increment.</param>
        void IncrementEvent(string eventId, uint stepsToIncrement);
    }
}
