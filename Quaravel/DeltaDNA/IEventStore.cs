using System.Collections.Generic;

namespace Quaravel.DeltaDNA
{
    /// <summary>
    /// The store keeps two sets of events: pending ones, and preserved ones kept while a delivery
    /// is in progress.
    /// </summary>
    internal interface IEventStore : System.IDisposable
    {
        /// <summary>
        /// Saves an event to the pending event data store
        /// </summary>
        /// <param name='obj'>
        /// Object.
        /// </param>
        /// 
        bool Push(string obj);

        /// <summary>
        /// Moves the data in the current event store to preserved so that, if
        /// we attempt to retrieve events prior to a successful delivery, we can
        /// revert the data
        /// </summary>
        /// <returns>
        /// <c>true</c>, if successful, otherwise <c>false</c>.
        /// </returns>
        /// 
        bool Swap();

        /// <summary>
        /// Returns the contents of the event store
        /// </summary>
        List<string> Read();

        /// <summary>
        /// Clears out events in the evenstore
        /// </summary>
        void ClearOut();

        /// <summary>
        /// Clears out all events in the eventstore as well as the preserved eventstore
        /// </summary>
        void ClearAll();
    }
}
