// Stand-in for the Parse Unity SDK (objects, users, queries, Facebook login): an in-memory store in this process. Saved
// objects are found by later queries; a Facebook login finds or makes the user with that Facebook id. Tasks end on the
// thread pool, as the SDK's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Parse
{
	public class ParseObject
	{
		private static readonly List<ParseObject> stored = new List<ParseObject>();
		private static int lastId;
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public string ObjectId { get; private set; }
		public DateTime? CreatedAt { get; private set; }
		public DateTime? UpdatedAt { get; private set; }
		public ParseACL ACL { get; set; }

		public object this[string key]
		{
			get { lock (values) return values[key]; }
			set { lock (values) values[key] = value; }
		}

		public bool TryGetValue<T>(string key, out T result)
		{
			object value;
			lock (values)
			{
				if (values.TryGetValue(key, out value) && value is T)
				{
					result = (T)value;
					return true;
				}
			}
			result = default(T);
			return false;
		}

		public T Get<T>(string key)
		{
			T result;
			TryGetValue(key, out result);
			return result;
		}

		public Task SaveAsync()
		{
			lock (stored)
			{
				if (ObjectId == null)
				{
					ObjectId = (++lastId).ToString("x8");
					CreatedAt = DateTime.UtcNow;
					stored.Add(this);
				}
				UpdatedAt = DateTime.UtcNow;
			}
			return Task.Run(() => { });
		}

		public Task DeleteAsync()
		{
			lock (stored) stored.Remove(this);
			return Task.Run(() => { });
		}

		/// <summary>Queries of T find the saved objects of T.</summary>
		public static void RegisterSubclass<T>() where T : ParseObject, new()
		{
		}

		internal static List<T> Stored<T>()
		{
			lock (stored) return stored.OfType<T>().ToList();
		}
	}

	/// <summary>Who may read and write an object; the in-memory store of one player checks none.</summary>
	public class ParseACL
	{
		public ParseACL(ParseUser owner)
		{
		}

		public bool PublicReadAccess { get; set; }
	}

	public class ParseUser : ParseObject
	{
		public static ParseUser CurrentUser { get; internal set; }

		public bool IsAuthenticated { get { return this == CurrentUser; } }

		public bool IsDataAvailable { get { return true; } }

		public static void LogOut()
		{
			CurrentUser = null;
		}
	}

	public class ParseQuery<T> where T : ParseObject
	{
		private readonly List<Func<T, bool>> filters = new List<Func<T, bool>>();
		private Func<IEnumerable<T>, IEnumerable<T>> order = items => items;
		private int skip;
		private int limit = 100;

		private ParseQuery<T> With(Action<ParseQuery<T>> change)
		{
			var query = new ParseQuery<T>();
			query.filters.AddRange(filters);
			query.order = order;
			query.skip = skip;
			query.limit = limit;
			change(query);
			return query;
		}

		private static object Value(T item, string key)
		{
			object value;
			return item.TryGetValue(key, out value) ? value : null;
		}

		public ParseQuery<T> WhereEqualTo(string key, object value)
		{
			return With(q => q.filters.Add(item => Equals(Value(item, key), value)));
		}

		public ParseQuery<T> WhereContainedIn<TIn>(string key, IEnumerable<TIn> values)
		{
			var list = values.Cast<object>().ToList();
			return With(q => q.filters.Add(item => list.Contains(Value(item, key))));
		}

		public ParseQuery<T> OrderBy(string key)
		{
			return With(q => q.order = items => items.OrderBy(item => Value(item, key)));
		}

		public ParseQuery<T> OrderByDescending(string key)
		{
			return With(q => q.order = items => items.OrderByDescending(item => Value(item, key)));
		}

		public ParseQuery<T> Limit(int count)
		{
			return With(q => q.limit = count);
		}

		public ParseQuery<T> Skip(int count)
		{
			return With(q => q.skip = count);
		}

		/// <summary>Objects are held whole here, so related objects come along anyway.</summary>
		public ParseQuery<T> Include(string key)
		{
			return this;
		}

		public Task<IEnumerable<T>> FindAsync()
		{
			return Task.Run(() => order(ParseObject.Stored<T>().Where(item => filters.All(f => f(item)))).Skip(skip).Take(limit).ToList().AsEnumerable());
		}
	}

	public static class ParseFacebookUtils
	{
		private const string KEY_FACEBOOK_ID = "authData.facebook.id";

		/// <summary>Logs in the user of that Facebook id, made on its first login.</summary>
		public static Task<ParseUser> LogInAsync(string facebookId, string accessToken, DateTime expiration)
		{
			ParseUser user = ParseObject.Stored<ParseUser>().FirstOrDefault(u => Equals(u.Get<string>(KEY_FACEBOOK_ID), facebookId));
			if (user == null)
			{
				user = new ParseUser();
				user[KEY_FACEBOOK_ID] = facebookId;
			}
			ParseUser.CurrentUser = user;
			return user.SaveAsync().ContinueWith(t => user);
		}

		public static Task LinkAsync(ParseUser user, string facebookId, string accessToken, DateTime expiration)
		{
			user[KEY_FACEBOOK_ID] = facebookId;
			return user.SaveAsync();
		}
	}
}
