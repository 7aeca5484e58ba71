/*
 * Defines game event result codes and a backend that sends a named event with JValue properties to
 * a list of group or user IDs, each returning Async<bool>.
 */
using System.Collections.Generic;
using Quaravel.JSON;

namespace Quaravel.GameEvents
{
    public enum GameEventResponse
    {
        Success,
        InvalidName,
        InvalidPropertiesJSON,
        Failure
    }

    internal enum GameEventType
    {
        GroupEvent,
        PrivateEvent
    }

    internal interface IGameEventsBackend
    {
        Async<bool> SendGroupEvent(string pName, List<long> pTargetGroupIds, JValue pProperties);

        Async<bool> SendPrivateEvent(string pName, List<long> pTargetUserIds, JValue pProperties);
    }
}
