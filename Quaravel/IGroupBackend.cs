/*
 * Declares result codes for joining and leaving a group, and an internal group backend whose four
 * calls each take a group ID string and return an Async result.
 */
using System.Collections.Generic;

namespace Quaravel
{
    public enum GroupJoinResponse
    {
        Success,
        GroupNotFound,
        SubscriberNotFound,
        NotAllowed,
        UnexpectedError
    }

    public enum GroupLeaveResponse
    {
        Success,
        GroupNotFound,
        /// <summary>
        /// Leaving has no NotAllowed case, unlike joining.
        /// </summary>
        SubscriberNotFound,
        UnexpectedError
    }
}

namespace Quaravel.Groups
{
    internal interface IGroupBackend
    {
        Async<GroupInfo> FetchGroupInformation(string pGroupID);
        Async<List<GroupMemberInfo>> FetchGroupMembersInformation(string pGroupID);
        Async<GroupJoinResponse> JoinGroup(string pGroupID);
        Async<GroupLeaveResponse> LeaveGroup(string pGroupID);
    }
}
