using System;

namespace Quaravel
{
    internal interface IThreadRunner
    {
        // Queues a task to run on the main thread -- forces ordering of queued actions
        void RunOnMainThread(Action pActionToQueue);

        // Queues a task to queue -- will run immediately if we're calling this at midway through the main thread
        void QueueOnMainThread(Action pActionToQueue);
    }
}
