using System;
using Quaravel.JSON;

namespace Quaravel
{
	/// <summary>
	/// User object
	/// </summary>
	public class User
	{
		UserManager _userManager;
		string _userId;
		
		/// <summary>
		/// Holds only the manager and the id; every call below goes through the manager with this
		/// id, so nothing about the user is cached here.
		/// </summary>
		internal User(UserManager pUserManager, string pUserId)
		{
            _userManager = pUserManager;
            _userId = pUserId;
        }

        /// <summary>
        /// Get UserInfo for this user
        /// </summary>
        /// <returns>UserInfo</returns>
        public Async<UserInfo> GetUserInfo()
        {
            return _userManager.GetUserInfo(_userId);
        }

        /// <summary>
        /// Get this users avatar
        /// </summary>
        /// <returns>The avatar.</returns>
        public Async<TextureContainer> GetAvatar()
        {
            return _userManager.GetUserAvatar(_userId);
        }

        /// <summary>
        /// Report this user
        /// </summary>
        /// <returns>Whether the report succeeded.</returns>
        /// <param name="pMessageBody">P message body.</param>
        public Async<bool> Report(string pMessageBody, string pGroupId)
        {
            return _userManager.ReportUser(_userId, pMessageBody, pGroupId);
        }

        /// <summary>
        /// Send this user a Contact Request
        /// </summary>
        public Async<bool> SendContactRequest()
        {
            return _userManager.SendContactRequest(_userId);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Quaravel.User"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Quaravel.User"/>.</returns>
        public override string ToString()
        {
            // Shows the id only, since this object holds no profile data; use GetUserInfo for the
            // nickname.
            return String.Format("[UserId: {0}]", _userId);
        }
    }
}
