/*
 * Represents one group on the client side and sends every request for it through the owning
 * GroupManager, keyed by the group's string id. Group info fetched from the manager is cached in
 * _groupInfo, and member records are cached by user id in _members, so later calls can answer
 * without another request. GetMembers compares the cached subscriber count with the number of
 * cached members to decide between returning the cache and fetching the full list. Equality and
 * hashing use only the group id.
 */
using System;
using System.Collections.Generic;
using Quaravel.Groups;

namespace Quaravel
{
	public class Group
	{
		#region Members

		/// <summary>
		/// All remote calls in this class go through this manager.
		/// </summary>
		private GroupManager _groupManager;
		/// <summary>
		/// Key passed to every GroupManager call and the only input to Equals and GetHashCode.
		/// </summary>
		private string _groupID;
		/// <summary>
		/// Null until info is supplied or first fetched. A non-null value lets GetGroupInfo skip
		/// the request.
		/// </summary>
		private GroupInfo _groupInfo;
		/// <summary>
		/// Member cache keyed by UserId. Its size is compared against the subscriber count in
		/// CompleteFetchGroupMembersCall.
		/// </summary>
		private Dictionary<string, GroupMemberInfo> _members = new Dictionary<string, GroupMemberInfo> ();

		#endregion // Members

		#region Constructors

		/// <summary>
		/// Id-only form: the info and members caches stay empty until they are fetched on demand.
		/// </summary>
		internal Group (GroupManager pGroupManager, string pGroupID)
		{
			_groupManager = pGroupManager;
			_groupID = pGroupID;
		}

		/// <summary>
		/// Seeds both caches. A null info only logs an error and leaves _groupID null, and the
		/// member is still added.
		/// </summary>
		internal Group (GroupManager pGroupManager, GroupInfo pGroupInfo,GroupMemberInfo pGroupMemberInformation)
		{
			_groupManager = pGroupManager;
			_groupInfo = pGroupInfo;
			if (_groupInfo == null) {
				UnityEngine.Debug.LogError("Bad group information!");
			} else {
				_groupID = _groupInfo.GroupID;
			}
			AddMemberInternal (pGroupMemberInformation);
		}
		#endregion // Constructors

        /// <summary>Get information about the group</summary>
	    public Async<GroupInfo> GetGroupInfo ()
		{
			if (_groupInfo != null) {
				return Async<GroupInfo>.MakePrecompleted (_groupInfo);
			}
			// The continuation stores the fetched info, so the next call returns the precompleted
			// cached value.
			return _groupManager.GetGroupInfo (_groupID).Then (obj => _groupInfo = obj);
	    }

        /// <summary>Request to join the group</summary>
	    public Async<GroupJoinResponse> Join ()
		{
			return _groupManager.JoinGroup (_groupID);
	    }

        /// <summary>Request to leave the group</summary>
	    public Async<GroupLeaveResponse> Leave ()
		{
			return _groupManager.LeaveGroup (_groupID);
	    }

        /// <summary>Get the number of subscribers the group has</summary>
		public Async<int> GetNumberOfSubscribers ()
		{
			// A separate Async is returned instead of a chained one so the result can be mapped: a
			// null fetch completes with -1 rather than null.
			Async<int> subscriberAsyncRequest = new Async<int>();
			// The cached count is used only when its flag is set. A GroupInfo built with -1
			// subscribers leaves the flag false, which forces a fetch.
			if ((_groupInfo != null) && _groupInfo.IsNumberOfSubscribersSet) {
				subscriberAsyncRequest.Complete (_groupInfo.NumberOfSubscribers);
			} else {
				_groupManager.GetGroupInfo (_groupID).Wait (obj => {
					if (obj == null) {
						subscriberAsyncRequest.Complete (-1);
					} else {
						subscriberAsyncRequest.Complete (obj.NumberOfSubscribers);
						_groupInfo = obj;
					}
				});				
			}
			return subscriberAsyncRequest;
		}

		/// <summary>Get the members of the group</summary>
		public Async<List<GroupMemberInfo>> GetMembers ()
		{
			Async<List<GroupMemberInfo>> asyncResponse = new Async<List<GroupMemberInfo>> ();
			if (_groupInfo == null) {
			GetGroupInfo ().Wait (delegate (GroupInfo obj) {
					// A null info completes the members request with null instead of a list.
					if (obj == null) {
						asyncResponse.Complete (null);
					} else {
						CompleteFetchGroupMembersCall(asyncResponse, _groupInfo);
					}
				});
			} else {
				CompleteFetchGroupMembersCall(asyncResponse, _groupInfo);
			}

			return asyncResponse;
		}

		/// <summary>
		/// Example: info reports 5 subscribers and 5 members are cached, so the cached values are
		/// returned without a call. With 3 cached, GetGroupMembers is called, its list is merged
		/// into the cache, and the fetched list itself is returned.
		/// </summary>
		private void CompleteFetchGroupMembersCall(Async<List<GroupMemberInfo>> pAsyncResponse, GroupInfo pGroupInfo) {
			if (pGroupInfo.NumberOfSubscribers != _members.Count) {
                _groupManager.GetGroupMembers (_groupID).Wait (delegate (List<GroupMemberInfo> memberInfos) {
					AddMembersInternal (memberInfos);
					pAsyncResponse.Complete (memberInfos);
				});
			} else {
				pAsyncResponse.Complete (new List<GroupMemberInfo> (_members.Values));
			}
		}

		/// <summary>
		/// A null list is ignored, so a failed member fetch leaves the cache untouched.
		/// </summary>
		private void AddMembersInternal (List<GroupMemberInfo> pMemberInformation)
		{
			if (pMemberInformation == null) {
				return;
			}
			for (int i = 0; i < pMemberInformation.Count; i++) {
				GroupMemberInfo member = pMemberInformation [i];
				AddMemberInternal (member);
			}
		}

		/// <summary>
		/// Insert or replace by UserId: a later record for the same user overwrites the earlier
		/// one, which keeps one entry per user.
		/// </summary>
		private void AddMemberInternal (GroupMemberInfo pMemberInformation)
		{
			if (_members.ContainsKey (pMemberInformation.UserId)) {
				_members [pMemberInformation.UserId] = pMemberInformation;
			} else {
				_members.Add (pMemberInformation.UserId, pMemberInformation);
			}
		}

		public override bool Equals (object obj)
		{
			if(obj == null) {
				return false;
			}
			
			Group pGroup = obj as Group;
			// The cast to object makes this a reference null check.
			if((System.Object)pGroup == null) {
				return false;
			}
			
			return _groupID.Equals (pGroup._groupID);
		}
		
		public bool Equals(Group p) {
			// If parameter is null return false:
			if ((object)p == null) {
				return false;
			}
			return _groupID.Equals (p._groupID);;
		}
		
		/// <summary>
		/// Hashes only the id, matching Equals, so Groups with the same id land in the same
		/// dictionary slot.
		/// </summary>
		public override int GetHashCode()
		{
			return _groupID.GetHashCode ();
		}
	}
}
