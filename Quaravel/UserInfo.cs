using System;
using System.Collections.Generic;
using Quaravel.JSON;
using UnityEngine;

namespace Quaravel
{
	/// <summary>
	/// A user info class.
	/// </summary>
	public class UserInfo
	{
		private float _reputation;
		private string _gameUniqueIdentifier;
		private DateTime? _firstConnectedUTC;
		private DateTime? _lastConnectedUTC;
        private TextureContainer _avatar;
		private UserAccountType _accountType;

		/// <summary>
		/// Placeholder built from an id alone: the id also fills GameUniqueIdentifier, and the
		/// nickname reads like "&lt;User 42&gt;" for id "42".
		/// </summary>
		public UserInfo (string userId)
		{
			this.UserId = userId;
            GameUniqueIdentifier = userId;
            Nickname = String.Format("<User {0}>", userId);
		}

	    public UserInfo(JValue userData)
	    {
	        // A missing or non-numeric id turns into "-1" here and is cleared to null at the end
	        // of the constructor.
	        UserId = userData["id"].LongValue.GetValueOrDefault(-1).ToString();
	        Nickname = userData["nickname"].StringValue;
	        GameUniqueIdentifier = userData["hash"].StringValue ?? String.Empty;
            _reputation = userData["repLevel"].FloatValue.GetValueOrDefault(0);
            // -1 marks a missing timestamp, so those fields stay null rather than taking a date
            // near the epoch.
            long firstConnected = userData["first_connection"].LongValue.GetValueOrDefault(-1);
            long lastConnected = userData["last_connection"].LongValue.GetValueOrDefault(-1);
            // Both values go through the Java-timestamp conversion; for a Java timestamp that is
            // milliseconds since the epoch, not seconds.
            if(firstConnected != -1)_firstConnectedUTC = firstConnected.JavaTimeStampToDateTime();
	        if (lastConnected != -1) _lastConnectedUTC = lastConnected.JavaTimeStampToDateTime();


            if (userData["account_type"].StringValue != null)
            {
                // Case-insensitive parse; a value that matches no UserAccountType name makes
                // Enum.Parse throw, and the constructor fails.
                _accountType = (UserAccountType)Enum.Parse(typeof(UserAccountType),userData["account_type"].StringValue, true);
            }
            else
            {
                Debug.LogError("UserInfo did not contain an account type. Setting to Unverified");
                _accountType = UserAccountType.Unverified;
            }
            
            // Done last, so a bad record still gets every other field filled in before UserId is
            // cleared to null.
            if(UserId == "-1"){UserId = null; Debug.LogError("Bad user data");}
	    }

	    /// <summary>
	    /// User identifier
	    /// </summary>
	    public string UserId { get; private set; }
	
	    /// <summary>
	    /// Nickname
	    /// </summary>
	    public string Nickname { get; internal set; }
	

		public string GameUniqueIdentifier { 
			get {return _gameUniqueIdentifier;} 
			private set {_gameUniqueIdentifier = value;}
		}

		/// <summary>
		/// The developer payload of the user's Google Play purchases: his user id, which the purchase check compares.
		/// </summary>
		public string GoogleDeveloperPayload()
		{
			return UserId;
		}
	
	    /// <summary>
	    /// Gets the reputation level.
	    /// </summary>
	    /// <value>The reputation level.</value>
	    public int ReputationLevel
	    {
	        get
	        {
	            // The whole part of the reputation is the level: 3.75 gives 3.
	            return (int)Mathf.Floor(_reputation);
	        }
	    }

	    /// <summary>
	    /// Gets the progress to next level.
	    /// </summary>
	    /// <value>The progress to next level.</value>
	    public float ProgressToNextLevel
	    {
	        get
	        {
	            // The fractional remainder: 3.75 gives 0.75, always in [0, 1) for reputation that
	            // isn't negative.
	            return(_reputation - ReputationLevel);
	        }
	    }
	
	    /// <summary>
	    /// The user's avatar
	    /// </summary>
        [Obsolete("Use User.GetAvatar()")]
	    public Texture2D Avatar
	    {
	        get
	        {
                if (_avatar != null)
                    return _avatar.Texture;
	            return null;
	        }
	        set
	        {
                // A null texture is still wrapped, with size 0 x 0, so the getter returns null
                // through the container.
                int width = 0;
                int height = 0;
	            if (value != null)
	            {
	                width = value.width;
	                height = value.height;
	            }
                _avatar = new TextureContainer(value, width, height);
	        }
	    }

	    /// <summary>
	    /// Gets the account type.
	    /// </summary>
	    /// <value>The type of the account.</value>
	    public UserAccountType AccountType
	    {
	        get
	        {
	            return _accountType;
	        }

            internal set { _accountType = value; }
	    }

	    /// <summary>
	    /// Gets the UTC date & time of when this user first connected
	    /// </summary>
	    /// <value>The first connected.</value>
	    public DateTime? FirstConnectedUTC
	    {
	        get { return _firstConnectedUTC; }
	    }

	    /// <summary>
	    /// Gets the last UTC date & time of when this user last connected
	    /// </summary>
	    /// <value>The last connected.</value>
	    public DateTime? LastConnectedUTC
	    {
	        get { return _lastConnectedUTC; }
	    }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Quaravel.UserInfo"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Quaravel.UserInfo"/>.</returns>
        public override string ToString()
        {
            return string.Format("[UserInfo: {1} (#{0}), Reputation={2}, GameUniqueIdentifier={3}]", 
                UserId, Nickname, _reputation, GameUniqueIdentifier);
        }
    }
}
