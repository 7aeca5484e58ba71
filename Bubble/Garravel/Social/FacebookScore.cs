using System;
using Parse;

namespace Garravel.Social
{
	/// <summary>
	/// A player's score on one leaderboard, kept in Parse; every player may read it.
	/// </summary>
	public class FacebookScore : ParseObject
	{
		public ParseUser User
		{
			get { return Get<ParseUser>("user"); }
			set { this["user"] = value; }
		}

		public string LeaderboardName
		{
			get { return Get<string>("leaderboardName"); }
			set { this["leaderboardName"] = value; }
		}

		public int Value
		{
			get { return Get<int>("value"); }
			set { this["value"] = value; }
		}

		/// <summary>
		/// Public read access, write access for its user.
		/// </summary>
		public void SetupACL()
		{
			ACL = new ParseACL(User) { PublicReadAccess = true };
		}

		/// <summary>
		/// Older first; unsaved scores (no creation date) last.
		/// </summary>
		public static int CompareByCreationDate(FacebookScore a, FacebookScore b)
		{
			DateTime? aDate = a.CreatedAt;
			DateTime? bDate = b.CreatedAt;
			if (aDate == null || bDate == null)
				return (aDate == null ? 1 : 0) - (bDate == null ? 1 : 0);
			return aDate.Value.CompareTo(bDate.Value);
		}
	}
}
