// Stand-in for the Facebook Unity SDK (FB, AccessToken, the call results): off a device nobody is logged in. Init
// succeeds; a login is cancelled, Graph calls and app requests fail as not logged in, all answered on a later frame as the
// SDK does. App events and purchases are recorded in loggedEvents and sent nowhere.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Facebook.Unity
{
	public static class FB
	{
		/// <summary>Each logged app event: its name, value to sum and parameters.</summary>
		public static readonly List<KeyValuePair<string, Dictionary<string, object>>> loggedEvents = new List<KeyValuePair<string, Dictionary<string, object>>>();

		public static bool IsInitialized { get; private set; }

		public static bool IsLoggedIn { get { return false; } }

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
			Answer(callback, new Result { Cancelled = true });
		}

		public static void LogInWithPublishPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			Answer(callback, new Result { Cancelled = true });
		}

		public static void LogOut()
		{
		}

		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback, IDictionary<string, string> formData)
		{
			Answer(callback, new Result { Error = "Not logged in" });
		}

		public static void AppRequest(string message, IEnumerable<string> to, IEnumerable<object> filters, IEnumerable<string> excludeIds,
			int? maxRecipients, string data, string title, FacebookDelegate<IAppRequestResult> callback)
		{
			Answer(callback, new Result { Error = "Not logged in" });
		}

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

		private static void Answer<T>(FacebookDelegate<T> callback, T result) where T : IResult
		{
			Later(() => { if (callback != null) callback(result); });
		}

		private static void Later(Action action)
		{
			Loom.Current.Required();
			Loom.QueueOnMainThread(action);
		}

		private class Result : ILoginResult, IGraphResult, IAppRequestResult
		{
			public string Error { get; set; }
			public IDictionary<string, object> ResultDictionary { get { return new Dictionary<string, object>(); } }
			public string RawResult { get { return null; } }
			public bool Cancelled { get; set; }
			public AccessToken AccessToken { get { return null; } }
			public IList<object> ResultList { get { return null; } }
			public Texture2D Texture { get { return null; } }
			public string RequestID { get { return null; } }
			public IEnumerable<string> To { get { return null; } }
		}
	}

	/// <summary>
	/// The token of the logged in user; there is none here.
	/// </summary>
	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get { return null; } }

		public string TokenString { get; }
		public DateTime ExpirationTime { get; }
		public IEnumerable<string> Permissions { get; }
		public string UserId { get; }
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
