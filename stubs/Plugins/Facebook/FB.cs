// Stand-in for the Facebook Unity SDK (FB, AccessToken, the call results): off a device nobody is logged in, unless a
// test names the user that a login grants (FacebookAccount.Grant). Init succeeds; without that user a login is cancelled
// and Graph calls and app requests fail as not logged in. With it, a login grants that user the permissions asked; the
// Graph calls answer its profile (me), its friends' (me/friends) and a new id for each action posted (me/<action>: a
// like, a share); an app request goes to the friends the dialog offers. All are answered on a later frame as the SDK
// does. App events and purchases are recorded in loggedEvents and sent nowhere.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Facebook.Unity
{
	public static class FB
	{
		/// <summary>Each logged app event: its name, value to sum and parameters.</summary>
		public static readonly List<KeyValuePair<string, Dictionary<string, object>>> loggedEvents = new List<KeyValuePair<string, Dictionary<string, object>>>();

		public static bool IsInitialized { get; private set; }

		public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

		public static string AppId { get { return null; } }

		public static void Init(InitDelegate onInitComplete)
		{
			IsInitialized = true;
			Later(() => { if (onInitComplete != null) onInitComplete(); });
		}

		public static void ActivateApp()
		{
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			LogIn(permissions, callback);
		}

		public static void LogInWithPublishPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			LogIn(permissions, callback);
		}

		public static void LogOut()
		{
			AccessToken.CurrentAccessToken = null;
		}

		/// <summary>The user named grants what is asked, beside what it granted before; nobody named cancels.</summary>
		private static void LogIn(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			Later(() => {
				var result = new Result { Cancelled = FacebookAccount.userId == null };
				if (!result.Cancelled)
				{
					var granted = new HashSet<string>(permissions);
					var current = AccessToken.CurrentAccessToken;
					if (current != null && current.UserId == FacebookAccount.userId) granted.UnionWith(current.Permissions);
					AccessToken.CurrentAccessToken = result.AccessToken = new AccessToken(Guid.NewGuid().ToString("N"), FacebookAccount.userId, DateTime.UtcNow.AddDays(60), granted);
				}
				if (callback != null) callback(result);
			});
		}

		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback, IDictionary<string, string> formData)
		{
			Later(() => {
				var result = new Result();
				string[] parts = query.Split('?');
				string fields = parts.Length > 1 ? parts[1].Split('&').Where(p => p.StartsWith("fields=")).Select(p => p.Substring(7)).FirstOrDefault() : null;
				string[] asked = (fields ?? "id,name").Split(',');
				if (!IsLoggedIn)
					result.Error = "Not logged in";
				else if (method == HttpMethod.GET && parts[0] == "me")
					result.Data = FacebookAccount.Profile(FacebookAccount.userId, FacebookAccount.userName, asked);
				else if (method == HttpMethod.GET && parts[0] == "me/friends")
					result.Data = new Dictionary<string, object> {
						{ "data", FacebookAccount.friends.Select(f => (object)FacebookAccount.Profile(f.Key, f.Value, asked)).ToList() },
						{ "summary", new Dictionary<string, object> { { "total_count", FacebookAccount.friends.Count } } }
					};
				else if (method == HttpMethod.POST && parts[0].StartsWith("me/"))
					result.Data = new Dictionary<string, object> { { "id", FacebookAccount.userId + "_" + (++lastId) } };
				else
					result.Error = "Unknown path components: /" + parts[0];
				if (callback != null) callback(result);
			});
		}

		/// <summary>
		/// The dialog offers the friends named, else every friend not excluded (who uses the app is not known here, so the
		/// filters leave them all), up to the most recipients; the user sends to all it offers.
		/// </summary>
		public static void AppRequest(string message, IEnumerable<string> to, IEnumerable<object> filters, IEnumerable<string> excludeIds,
			int? maxRecipients, string data, string title, FacebookDelegate<IAppRequestResult> callback)
		{
			Later(() => {
				var result = new Result();
				if (!IsLoggedIn)
					result.Error = "Not logged in";
				else
					result.Data = new Dictionary<string, object> {
						{ "request", (++lastId).ToString() },
						{ "to", (to ?? FacebookAccount.friends.Keys).Except(excludeIds ?? new string[0]).Take(maxRecipients ?? int.MaxValue).ToList() }
					};
				if (callback != null) callback(result);
			});
		}

		private static long lastId;

		public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
		{
			var values = parameters != null ? new Dictionary<string, object>(parameters) : new Dictionary<string, object>();
			if (valueToSum != null) values["_valueToSum"] = valueToSum.Value;
			loggedEvents.Add(new KeyValuePair<string, Dictionary<string, object>>(logEvent, values));
		}

		public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null)
		{
			var values = parameters != null ? new Dictionary<string, object>(parameters) : new Dictionary<string, object>();
			values["currency"] = currency;
			LogAppEvent("fb_mobile_purchase", logPurchase, values);
		}

		private static void Later(Action action)
		{
			Loom.Current.Required();
			Loom.QueueOnMainThread(action);
		}

		private class Result : ILoginResult, IGraphResult, IAppRequestResult
		{
			/// <summary>The answer's JSON object, when there is one.</summary>
			public Dictionary<string, object> Data;
			public string Error { get; set; }
			public IDictionary<string, object> ResultDictionary { get { return Data ?? new Dictionary<string, object>(); } }
			public string RawResult { get { return Data != null ? JsonConvert.SerializeObject(Data) : null; } }
			public bool Cancelled { get; set; }
			public AccessToken AccessToken { get; set; }
			public IList<object> ResultList { get { return null; } }
			public Texture2D Texture { get { return null; } }
			public string RequestID { get { return Data != null && Data.ContainsKey("request") ? (string)Data["request"] : null; } }
			public IEnumerable<string> To { get { return Data != null && Data.ContainsKey("to") ? (IEnumerable<string>)Data["to"] : null; } }
		}
	}

	/// <summary>
	/// The token of the logged in user, with the permissions it granted.
	/// </summary>
	public class AccessToken
	{
		public AccessToken(string tokenString, string userId, DateTime expirationTime, IEnumerable<string> permissions)
		{
			TokenString = tokenString;
			UserId = userId;
			ExpirationTime = expirationTime;
			Permissions = permissions;
		}

		public static AccessToken CurrentAccessToken { get; internal set; }

		public string TokenString { get; }
		public DateTime ExpirationTime { get; }
		public IEnumerable<string> Permissions { get; }
		public string UserId { get; }
	}

	/// <summary>
	/// Not part of the SDK: the Facebook account behind the stand-in. A test names here the user that a login grants.
	/// </summary>
	public static class FacebookAccount
	{
		internal static string userId, userName;
		/// <summary>The user's friends: id and name.</summary>
		internal static readonly Dictionary<string, string> friends = new Dictionary<string, string>();

		/// <summary>A login grants this user from now on; its friends by id and name.</summary>
		public static void Grant(string id, string name, IDictionary<string, string> friendNames)
		{
			userId = id;
			userName = name;
			friends.Clear();
			foreach (var friend in friendNames) friends[friend.Key] = friend.Value;
		}

		/// <summary>Nobody is logged in, nor granted.</summary>
		public static void Clear()
		{
			userId = userName = null;
			friends.Clear();
			FB.LogOut();
		}

		/// <summary>A user's fields as the Graph gives them: those asked of id, name and picture (its URL on the Graph).</summary>
		internal static Dictionary<string, object> Profile(string id, string name, string[] fields)
		{
			var profile = new Dictionary<string, object> { { "id", id } };
			if (fields.Contains("name")) profile["name"] = name;
			if (fields.Contains("picture"))
				profile["picture"] = new Dictionary<string, object> { { "data", new Dictionary<string, object> {
					{ "url", "https://graph.facebook.com/" + id + "/picture" }, { "is_silhouette", false } } } };
			return profile;
		}
	}

	public static class ResultExtensions
	{
		/// <summary>
		/// The Graph error's code ("error" { "code" }) of a result; 0 when there is none.
		/// </summary>
		public static int ErrorCode(this IGraphResult result)
		{
			object error;
			if (result.ResultDictionary == null || !result.ResultDictionary.TryGetValue("error", out error))
				return 0;
			var errorDictionary = error as IDictionary<string, object>;
			object code;
			return errorDictionary != null && errorDictionary.TryGetValue("code", out code) ? Convert.ToInt32(code) : 0;
		}
	}
}

namespace Facebook.Unity.Mobile
{
	internal interface IFacebookCallbackHandler
	{
	}
}
