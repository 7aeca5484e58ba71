/*
 * Async loading status, with begin and end events and an in-progress flag.
 */
using System;

namespace Garravel
{
    public interface IAsyncLoading
    {
        event Action onAsyncLoadingBegin;
        event Action onAsyncLoadingEnd;

        bool AsyncLoadingInProgress { get; }
    }
}
