using System;

namespace Quaravel.DeltaDNA.Messaging
{
    /// <summary>
    /// Sent with a popup's Dismiss and Action events.
    /// </summary>
    class PopupEventArgs : EventArgs
    {
    }
}
