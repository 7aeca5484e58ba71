/*
 * Delegate that reports a double progress for an id and is answered through a bool callback.
 */
using System;
namespace GooglePlayGames
{
    internal delegate void ReportProgress(string id, double progress, Action<bool> callback);
}
