using Quaravel.JSON;

namespace Quaravel
{
	public class GroupMemberInfo
	{
		#region Members

		private string _userID;
		private string _gameUniqueIdentifier;
		private string _nickname;
		private bool _isBanned;
		private bool _isModerator;
		private bool _isAdministrator;
		private bool _hasSilenced;

		#endregion // Members

		#region Constructors

		internal GroupMemberInfo ()
		{
			
		}
		
		/// <summary>
		/// A missing "hash" becomes an empty string rather than null; a missing "nickname" stays
		/// null.
		/// </summary>
		internal GroupMemberInfo (JValue pMemberData)
		{
			_userID = (pMemberData["id"].LongValue ?? -1).ToString ();
			_nickname = pMemberData ["nickname"].StringValue;
			_gameUniqueIdentifier = pMemberData ["hash"].StringValue ?? string.Empty;
			_isBanned = pMemberData ["banned"].BoolValue ?? false;
			_isModerator = pMemberData ["mod"].BoolValue ?? false;
			_isAdministrator = pMemberData ["admin"].BoolValue ?? false;
			_hasSilenced = pMemberData ["silenced"].BoolValue ?? false;
			// The id -1 means "id" was absent or not numeric; such a member has a null UserId and
			// cannot go into a group's member dictionary.
			if (_userID == "-1") {
				_userID = null;
				UnityEngine.Debug.LogError("Bad group member data");
			}
		}
		
		#endregion // Constructors

        /// <summary>The unique id of the user</summary>
        /// <value>The user identifier.</value>
        public string UserId {
			get {
				return _userID;
			}
			// Setters are internal so only the library fills member data; callers outside it see
			// read-only values.
			internal set {
				_userID = value;
			}
		}

        /// <summary>The unique id used to track a user accross a game</summary>
        /// <value>The game unique identifier.</value>
        public string GameUniqueIdentifier {
			get {
				return _gameUniqueIdentifier;
			}
			internal set {
				_gameUniqueIdentifier = value;
			}
		}

        /// <summary>The nickname of the user.</summary>
        /// <value>The nickname.</value>
        public string Nickname {
			get {
				return _nickname;
			}
			internal set {
				_nickname = value;
			}
		}

        /// <summary>Is the user banned from the group</summary>
        /// <value><c>true</c> if this instance is banned; otherwise, <c>false</c>.</value>
        public bool IsBanned {
			get {
				return _isBanned;
			}
			internal set {
				_isBanned = value;
			}
		}

        /// <summary>Is the user an administrator in the group</summary>
        /// <value><c>true</c> if this instance is administrator; otherwise, <c>false</c>.</value>
        public bool IsAdministrator {
			get {
				return _isAdministrator;
			}
			internal set {
				_isAdministrator = value;
			}
		}

        /// <summary>Is the user a group moderator</summary>
        /// <value><c>true</c> if this instance is moderator; otherwise, <c>false</c>.</value>
        public bool IsModerator {
			get {
				return _isModerator;
			}
			internal set {
				_isModerator = value;
			}
		}

        /// <summary>Has the user been silenced in the group</summary>
        /// <value><c>true</c> if this instance is silenced; otherwise, <c>false</c>.</value>
        public bool HasSilenced {
			get {
				return _hasSilenced;
			}
			internal set {
				_hasSilenced = value;
			}
		}
	}
}
