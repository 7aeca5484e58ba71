/*
 * A mutable holder for a username and password, set through the two-argument constructor or the
 * properties; the parameterless constructor leaves both null.
 */
using UnityEngine;

namespace Quaravel.Localisation {
	public class ServerCredentials {
		private string _username;
		private string _password;

		#region Properties

		public ServerCredentials() {
		}

		public ServerCredentials( string pUsername, string pPassword ) {
			_username = pUsername;
			_password = pPassword;
		}

		public string Username {
			get {
				return _username;
			}
			set {
				_username = value;
			}
		}

		public string Password {
			get {
				return _password;
			}
			set {
				_password = value;
			}
		}
		#endregion
	}
}
