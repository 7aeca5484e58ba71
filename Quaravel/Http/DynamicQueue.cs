using System;
using System.Collections.Generic;

namespace Quaravel.Http
{
    /// <summary>Dynamic queue</summary>
    class DynamicQueue<T>
    {
        /// <summary>
        /// A linked list lets items be added at both ends and removed from the front.
        /// </summary>
        private LinkedList<T> _queue = new LinkedList<T>();
        private object _queueLock = new object ();

        /// <summary>Count of items in the queue</summary>
        /// <value>The count.</value>
        public int Count
        {
            // Read without the lock, so the value may already be stale when used.
            get {
                return _queue.Count;
            }
        }

        /// <summary>Enqueue an item</summary>
        /// <param name="pRequestData">Http request to enqueue</param>
        public void Enqueue (T pRequestData)
        {
            lock (_queueLock) {
                _queue.AddLast (pRequestData);
            }
        }

        /// <summary>Enqueue an item at the top of the queue</summary>
        /// <param name="pRequestData">Http request to enqueue</param>
        public void EnqueueAtTop (T pRequestData)
        {
            lock (_queueLock) {
                _queue.AddFirst (pRequestData);

            }
        }

        /// <summary>Dequeue an item</summary>
        /// <returns>The request</returns>
        public T Dequeue ()
        {
            T result = default(T);
            lock (_queueLock) {
                LinkedListNode<T> request = _queue.First;
                if (request != null) {
                    result = request.Value;
                    _queue.RemoveFirst ();
                } else {
                    // Throws instead of returning a default, so callers must check Count first;
                    // another thread may still empty the queue between the check and this call.
                    throw new InvalidOperationException ("The queue is empty");
                }
            }
            return result;
        }

        /// <summary>Clear the entire queue</summary>
        public void Clear ()
        {
            lock (_queueLock) {
                _queue.Clear ();
            }
        }
    }
}
