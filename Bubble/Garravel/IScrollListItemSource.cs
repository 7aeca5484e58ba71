/*
 * Feeds a scroll list with Count items: Show gives a GameObject for an index, and Hide takes one
 * back. Observers registered here learn of additions and removals by index.
 */
using UnityEngine;

namespace Garravel
{
    public interface IScrollListItemSource
    {
        void RegisterObserver(IScrollListItemSourceObserver observer);
        void UnregisterObserver(IScrollListItemSourceObserver observer);

        int Count { get; }

        GameObject Show(int index);
        void Hide(GameObject item);
    }

    public interface IScrollListItemSourceObserver
    {
        void OnItemAdded(int index);
        void OnItemRemoved(int index);
    }
}
