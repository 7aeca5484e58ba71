/*
 * Front end for group operations. Each call first checks that the connect object is authorized;
 * when it is not, the call returns an already completed result of null or UnexpectedError without
 * contacting any backend. Joining, leaving, and fetching group info or members go straight to the
 * group backend. Listing a user's groups goes through the user backend and wraps each returned
 * entry in a Group.
 */
using System.Collections.Generic;

namespace Quaravel.Groups
{
    class GroupManager
    {
        Connect _connectObject;
        IGroupBackend _groupBackend;

        internal GroupManager(Connect pConnectObject, IGroupBackend pGroupBackend)
        {
            _connectObject = pConnectObject;
            _groupBackend = pGroupBackend;
        }

        /// <summary>
        /// This method makes no authorization check and no backend call itself. It only constructs
        /// a Group from this manager and the id.
        /// </summary>
        public Group GetGroup(string pGroupID)
        {            
            return new Group(this, pGroupID);
        }

        public Async<List<Group>> GetUserGroups(string pUserID)
        {
            if (!_connectObject.IsAuthorized)
                return Async<List<Group>>.MakePrecompleted(null);

            // A pending result is returned at once and completed later inside the callback, when
            // the user backend answers.
            Async<List<Group>> groupListResponse = new Async<List<Group>>();

            _connectObject.Users.UserBackend.FetchUserGroups(pUserID).Wait((List<UserGroupResponse> obj) =>
            {
                // A null list from the backend is passed on as null, while an empty list gives an
                // empty group list. This lets callers tell a failed fetch from a user in no
                // groups.
                if (obj == null)
                {
                    groupListResponse.Complete(null);
                    return;
                }

                List<Group> rGroups = new List<Group>();

                for (int i = 0; i < obj.Count; i++)
                {
                    UserGroupResponse groupObject = obj[i];
                    rGroups.Add(new Group(this, groupObject.GroupInformation, groupObject.GroupMemberInformation));
                }

                groupListResponse.Complete(rGroups);
            });

            return groupListResponse;
        }

        internal Async<GroupLeaveResponse> LeaveGroup(string pGroupID)
        {
            if (!_connectObject.IsAuthorized)
                return Async<GroupLeaveResponse>.MakePrecompleted(GroupLeaveResponse.UnexpectedError);
            
            return _groupBackend.LeaveGroup(pGroupID);
        }

        internal Async<GroupJoinResponse> JoinGroup(string pGroupID)
        {
            if (!_connectObject.IsAuthorized)
                return Async<GroupJoinResponse>.MakePrecompleted(GroupJoinResponse.UnexpectedError);

            return _groupBackend.JoinGroup(pGroupID);
        }

        /// <summary>
        /// Gets the group info.
        /// </summary>
        /// <returns>
        /// The group info.
        /// </returns>
        /// <param name='pGroupID'>
        /// The group ID.
        /// </param>
        public Async<GroupInfo> GetGroupInfo(string pGroupID)
        {
            if (!_connectObject.IsAuthorized)
                return Async<GroupInfo>.MakePrecompleted(null);

            return _groupBackend.FetchGroupInformation(pGroupID);
        }

        /// <summary>
        /// Gets the group members.
        /// </summary>
        /// <returns>
        /// The group members.
        /// </returns>
        /// <param name='pGroupID'>
        /// The group ID.
        /// </param>
        public Async<List<GroupMemberInfo>> GetGroupMembers(string pGroupID)
        {
            if (!_connectObject.IsAuthorized)
                return Async<List<GroupMemberInfo>>.MakePrecompleted(null);

            return _groupBackend.FetchGroupMembersInformation(pGroupID);
        }
    }
}
