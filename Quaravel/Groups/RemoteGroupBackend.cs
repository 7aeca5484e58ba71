/*
 * Talks to the backend for group data. Group info and member lists are read with authenticated
 * fetches under the group path, while join and leave post a JSON body holding the numeric group id
 * under the second group path. Each call returns an Async whose continuation turns the remote
 * response into a model object, a list or a response enum. A failed or non-JSON response becomes
 * null for reads and UnexpectedError for join and leave.
 */
using System.Collections.Generic;
using System;

using Quaravel.JSON;
using UnityEngine;

namespace Quaravel.Groups
{
    /// <summary>
    /// Remote group backend.
    /// </summary>
    class RemoteGroupBackend : IGroupBackend
    {
        IRemote _remote;
        HostConfiguration _hostConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="Quaravel.Groups.RemoteGroupBackend"/> class.
        /// </summary>
        /// <param name='pRemote'>
        /// IRemote Instance
        /// </param>

        public RemoteGroupBackend(IRemote pRemote, HostConfiguration pHostConfiguration)
        {
            _remote = pRemote;
            _hostConfiguration = pHostConfiguration;
        }

        public Async<GroupInfo> FetchGroupInformation(string pGroupID)
        {
            // For example, a group path of "groups" and id "17" give "groups/17".
            string path = string.Format("{0}/{1}", _hostConfiguration.GroupPath, pGroupID);

            return _remote.FetchAuthenticated(path).Then<GroupInfo>((RemoteResponse infoResponse) =>
            {
                if (!infoResponse.IsSuccessful || !infoResponse.IsJson)
                    return null;

                return new GroupInfo(infoResponse.Payload);
            });
        }

        public Async<List<GroupMemberInfo>> FetchGroupMembersInformation(string pGroupID)
        {
            string path = string.Format("{0}/{1}/subscribers", _hostConfiguration.GroupPath, pGroupID);

            return _remote.FetchAuthenticated(path).Then<List<GroupMemberInfo>>((RemoteResponse infoResponse) =>
            {
                if (!infoResponse.IsSuccessful || !infoResponse.IsJson)
                    return null;

                // The response id is checked against the requested id. A missing id is read as -1,
                // so such a response is rejected unless "-1" was requested. For example,
                // requesting "17" and receiving id 18 returns null.
                long? responseGroupId = infoResponse.Payload["id"].LongValue;
                if ((responseGroupId ?? -1L).ToString() != pGroupID)
                {
                    Console.WriteLine("Mismatch in groupID request and response!");
                    return null;
                }

                List<GroupMemberInfo> members = new List<GroupMemberInfo>();
                foreach (JValue member in infoResponse.Payload["members"])
                    members.Add(new GroupMemberInfo(member));

                return members;
            });
        }

        public Async<GroupJoinResponse> JoinGroup(string pGroupID)
        {
            string path = string.Format("{0}/join", _hostConfiguration.PathConfiguration.GroupPathV2);

            Dictionary<string, JValue> valueBody = new Dictionary<string, JValue>();
            // The string id is converted to a 64-bit number before sending. Non-numeric text
            // throws here, before any request is made, and a null id converts to 0.
            valueBody.Add("groupId", new JValue(Convert.ToInt64(pGroupID)));

            JValue postBody = new JValue(valueBody);

            return _remote.SubmitAuthenticated(path, postBody).Then<GroupJoinResponse>((RemoteResponse pResponse) =>
            {
                if (pResponse.IsSuccessful && pResponse.IsJson)
                {
                    // A true success flag wins. Otherwise the responseCode text is matched to a
                    // GroupJoinResponse member by name, ignoring case. A code that matches no
                    // member becomes UnexpectedError.
                    if (pResponse.Payload["success"].BoolValue.Value)
                        return GroupJoinResponse.Success;

                    try
                    {
                        return (GroupJoinResponse)Enum.Parse(typeof(GroupJoinResponse), pResponse.Payload["responseCode"].StringValue, true);
                    }
                    catch
                    {
                        return GroupJoinResponse.UnexpectedError;
                    }
                }

                return GroupJoinResponse.UnexpectedError;
            });
        }

        public Async<GroupLeaveResponse> LeaveGroup(string pGroupID)
        {
            string path = string.Format("{0}/leave", _hostConfiguration.PathConfiguration.GroupPathV2);

            Dictionary<string, JValue> valueBody = new Dictionary<string, JValue>();
            valueBody.Add("groupId", new JValue(Convert.ToInt64(pGroupID)));

            JValue postBody = new JValue(valueBody);

            return _remote.SubmitAuthenticated(path, postBody).Then<GroupLeaveResponse>((RemoteResponse pResponse) =>
            {
                if (pResponse.IsSuccessful && pResponse.IsJson)
                {
                    // Same rules as for joining, but mapped onto GroupLeaveResponse members by
                    // case-insensitive name. Unknown codes become UnexpectedError.
                    if (pResponse.Payload["success"].BoolValue.Value)
                        return GroupLeaveResponse.Success;

                    try
                    {
                        return (GroupLeaveResponse)Enum.Parse(typeof(GroupLeaveResponse), pResponse.Payload["responseCode"].StringValue, true);
                    }
                    catch
                    {
                        return GroupLeaveResponse.UnexpectedError;
                    }
                }

                return GroupLeaveResponse.UnexpectedError;
            });
        }
    }
}
