/*
 * Holds a group's id, name, subscriber count and discoverable flag, filled either from a parsed
 * JSON object or from explicit values. _isNumberOfSubscribersSet tells Group whether the cached
 * count can be used without another request.
 */
using Quaravel.JSON;

namespace Quaravel
{
	public class GroupInfo
	{
		#region Members

		private string _groupID;
		private string _groupName;
		private int _numberOfSubscribers;
		private bool _isDiscoverable;
		private bool _isNumberOfSubscribersSet;

		#endregion // Members

		#region Constructors

		internal GroupInfo (JValue pGroupData)
		{
			UpdateGroupInfo (pGroupData);
		}
		
		/// <summary>
		/// -1 marks an unknown subscriber count. Any other value sets the flag, and -1 leaves it
		/// false so that Group fetches the count later.
		/// </summary>
		internal GroupInfo (string pGroupID, string pGroupName, int pNumberOfSubscribers, bool pIsDiscoverable)
		{
			_groupID = pGroupID;
			_groupName = pGroupName;
			_numberOfSubscribers = pNumberOfSubscribers;
			_isDiscoverable = pIsDiscoverable;
			if (_numberOfSubscribers != -1) {
				_isNumberOfSubscribersSet = true;
			}
		}

        #endregion // Constructors

        /// <summary>ID of the group, usually a bot user id</summary>
        /// <value>The group I.</value>
        public string GroupID {
			get {
				return _groupID;
			}
		}

        /// <summary>Name of the group</summary>
        /// <value>The name of the group.</value>
        public string GroupName {
			get {
				return _groupName;
			}
		}       

	    /// <summary>
	    /// Read by Group.GetNumberOfSubscribers after it checks IsNumberOfSubscribersSet.
	    /// </summary>
	    internal int NumberOfSubscribers
	    {
		    get
		    {
			    return _numberOfSubscribers;
		    }
	    }

	    internal bool IsNumberOfSubscribersSet
	    {
		    get
		    {
			    return _isNumberOfSubscribersSet;
		    }
	    }

	    /// <summary>Is the group discoverable?</summary>
	    /// <value><c>true</c> if this instance is discoverable; otherwise, <c>false</c>.</value>
	    public bool IsDiscoverable {
			get {
				return _isDiscoverable;
			}
		}

        #region Private methods

        /// <summary>
        /// Missing JSON fields fall back as follows: id to -1, subscribers to -1, discoverable to
        /// false. The subscribers flag is set to true even when the count fell back to -1.
        /// </summary>
        internal void UpdateGroupInfo (JValue pGroupData)
		{
			// The numeric id is kept as a string. A missing id becomes "-1", which the check below
			// turns into null and logs an error.
			_groupID = (pGroupData ["id"].LongValue ?? -1).ToString ();
			_groupName = pGroupData ["name"].StringValue;
			_numberOfSubscribers = (pGroupData ["subscribers"].IntValue ?? -1);
			_isDiscoverable = pGroupData ["discoverable"].BoolValue ?? false;
			_isNumberOfSubscribersSet = true;

			if (_groupID == "-1") {
				_groupID = null;
				UnityEngine.Debug.LogError("Bad group info");
			}
		}

        #endregion // Private methods

        public override string ToString ()
		{
			return string.Format ("[GroupInfo: GroupID={0}, GroupName={1}, NumberOfSubscribers={2}, IsDiscoverable={3}]", GroupID, GroupName, NumberOfSubscribers, IsDiscoverable);
		}
	}
}
