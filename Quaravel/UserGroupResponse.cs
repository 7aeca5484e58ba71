namespace Quaravel
{
    /// <summary>
    /// Information associated with the user and a specific group        
    /// </summary>
    public class UserGroupResponse
    {
        private GroupInfo _groupInformation;
        private GroupMemberInfo _groupMemberInformation;

        internal UserGroupResponse(GroupInfo pGroupInfo, GroupMemberInfo pGroupMemberInformation)
        {
            _groupInformation = pGroupInfo;
            _groupMemberInformation = pGroupMemberInformation;
        }

        /// <summary>
        /// User's group information i.e. group level, status       
        /// </summary>
        public GroupInfo GroupInformation
        {
            get { return _groupInformation; }
        }

        /// <summary>
        /// Information regarding a subscriber in relation to a group        
        /// </summary>
        public GroupMemberInfo GroupMemberInformation
        {
            get { return _groupMemberInformation; }
        }
    }
}
