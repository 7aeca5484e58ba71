// Stand-in for the Quaravel service (the studio's online service the Quaravel SDK talks to): sign-in with tokens, message
// signing with nonces, subscribers, contacts, avatars, groups, game events, achievements, leaderboards and purchase checks,
// all answered from what the requests carry and an in-memory store that tests (or the Player) fill.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server
{
	public class QuaravelService : Service
	{
		public class User
		{
			public long Id;
			public string Login, PasswordMd5, Nickname, AccountType = "Verified";
			public long FirstConnection = Now(), LastConnection = Now();
			public HashSet<long> Contacts = new HashSet<long>(), ContactRequests = new HashSet<long>();
			public HashSet<long> Achievements = new HashSet<long>();
			public List<string> Purchases = new List<string>();
		}

		public class Group
		{
			public long Id;
			public string Name;
			public bool Discoverable = true;
			public HashSet<long> Members = new HashSet<long>();
		}

		/// <summary>A game event as received: its name.</summary>
		public class GameEvent
		{
			public string Name;
		}

		class Score { public long UserId; public int Value, Secondary; public DateTime At; }
		class Token { public long UserId; public DateTime Expires; }

		const int TokenSeconds = 7 * 24 * 3600;

		/// <summary>Application key of each client id: the key signs and checks messages.</summary>
		public readonly Dictionary<string, string> ClientKeys = new Dictionary<string, string>();
		public readonly Dictionary<long, User> Users = new Dictionary<long, User>();
		public readonly Dictionary<long, Group> Groups = new Dictionary<long, Group>();
		public readonly List<GameEvent> Events = new List<GameEvent>();
		public readonly List<string> Reports = new List<string>();
		/// <summary>Store receipts (Google order ids, Apple receipts) the stores confirmed: only these verify.</summary>
		public readonly HashSet<string> ConfirmedReceipts = new HashSet<string>();
		readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
		readonly Dictionary<string, string> nonces = new Dictionary<string, string>();
		readonly Dictionary<string, List<Score>> leaderboards = new Dictionary<string, List<Score>>();
		long nextId = 1000;

		public override string[] Hosts { get { return new[] { "api.gameservice.example", "dev.gameservice.example", "test.gameservice.example" }; } }

		public User AddUser(string login, string password, string nickname)
		{
			var user = new User { Id = ++nextId, Login = login, PasswordMd5 = Hex(MD5.HashData(Encoding.UTF8.GetBytes(password))), Nickname = nickname };
			Users.Add(user.Id, user);
			return user;
		}

		public Group AddGroup(string name, params long[] members)
		{
			var group = new Group { Id = ++nextId, Name = name };
			group.Members.UnionWith(members);
			Groups.Add(group.Id, group);
			return group;
		}

		public override void Handle(Exchange x)
		{
			string key;
			if (x.Param("client_id") == null || !ClientKeys.TryGetValue(x.Param("client_id"), out key)) {
				x.Answer(401, "{\"error\":\"unknown client\"}");
				return;
			}
			string tokenString = x.Param("access_token") ?? "";
			Token token;
			User user = tokens.TryGetValue(tokenString, out token) && token.Expires > DateTime.UtcNow ? Users[token.UserId] : null;

			if (x.Path == "auth/token") { GrantToken(x, user); return; }
			if (x.Path == "security") { Sign(x, key, tokenString); x.Status = 200; return; }

			string mac;
			bool signed = x.Headers.TryGetValue("X-Quaravel-Mac", out mac);
			if (signed && !CheckMac(mac, key, tokenString, x.Body)) {
				x.Answer(401, "{\"error\":\"invalid mac\"}");
				return;
			}
			Match m;
			if ((m = Regex.Match(x.Path, @"^resource/subscriber/avatar/(\d+)$")).Success) Avatar(x, Find(m.Groups[1].Value, null));
			// A receipt's check needs no user (the SDK sends it for a player not signed in); its processing credits the signed-in one.
			else if ((m = Regex.Match(x.Path, @"^v2/resource/payment/(google|apple)/verify$")).Success) CheckReceipt(x, user, JsonNode.Parse(x.Body), m.Groups[1].Value == "google", false);
			else if (user == null) x.Answer(401, "{\"error\":\"not authorized\"}");
			else Route(x, user);
			if (signed) Sign(x, key, tokenString);
		}

		void Route(Exchange x, User user)
		{
			Match m;
			JsonNode body = x.Method == "POST" ? JsonNode.Parse(x.Body) : null;
			if ((m = Regex.Match(x.Path, @"^resource/subscriber/([^/]+)(/contacts|/groups)?$")).Success) {
				var subject = Find(m.Groups[1].Value, x.Param("access_token"));
				if (subject == null) x.Answer(404, "{}");
				else if (m.Groups[2].Value == "") Ok(x, UserJson(subject));
				else if (m.Groups[2].Value == "/contacts") Ok(x, new JsonArray(subject.Contacts.Select(id => (JsonNode)UserJson(Users[id])).ToArray()));
				else Ok(x, UserGroupsJson(subject));
			}
			else if (x.Path == "v2/resource/subscriber/nickname") { user.Nickname = (string)body["nickname"]; Ok(x, Success(true)); }
			else if (x.Path == "v2/resource/subscriber/contacts") {
				foreach (var id in body["contactIds"].AsArray().Select(n => (long)n).Where(Users.ContainsKey)) Users[id].ContactRequests.Add(user.Id);
				Ok(x, Success(true));
			}
			else if (x.Path == "v2/resource/subscriber/report") { Reports.Add(user.Id + " reported " + body.ToJsonString()); Ok(x, Success(true)); }
			else if ((m = Regex.Match(x.Path, @"^resource/group/(\d+)(/subscribers)?$")).Success) {
				Group group;
				if (!Groups.TryGetValue(long.Parse(m.Groups[1].Value), out group)) x.Answer(404, "{}");
				else if (m.Groups[2].Value == "") Ok(x, GroupJson(group));
				else Ok(x, new JsonObject { ["id"] = group.Id, ["members"] = new JsonArray(group.Members.Select(id => (JsonNode)MemberJson(Users[id])).ToArray()) });
			}
			else if ((m = Regex.Match(x.Path, @"^v2/resource/group/(join|leave)$")).Success) JoinOrLeave(x, user, (long)body["groupId"], m.Groups[1].Value == "join");
			else if (x.Path == "v2/resource/gameevent") ReceiveEvent(x, user, body);
			else if (x.Path == "v2/resource/achievement" && x.Method == "GET") Ok(x, new JsonObject { ["achievements"] = new JsonArray(user.Achievements.Select(a => (JsonNode)a).ToArray()) });
			else if (x.Path == "v2/resource/achievement" || x.Path == "v2/resource/achievement/flexi") {
				user.Achievements.UnionWith(body["achievementIds"].AsArray().Select(n => (long)n));
				Ok(x, Success(true));
			}
			else if (x.Path == "v2/resource/leaderboard/ranks") Ok(x, Entries(leaderboards.Values.SelectMany(b => b.Where(s => s.UserId == user.Id))));
			else if (x.Path == "v2/resource/leaderboard") SubmitScores(x, user, body["scores"].AsObject());
			else if ((m = Regex.Match(x.Path, @"^v2/resource/leaderboard/([^/]+)$")).Success) Ok(x, Entries(Board(m.Groups[1].Value, user, x.Param("view")).Skip(int.Parse(x.Param("start") ?? "0")).Take(int.Parse(x.Param("limit") ?? "100"))));
			else if ((m = Regex.Match(x.Path, @"^v2/resource/payment/(google|apple)$")).Success) CheckReceipt(x, user, body, m.Groups[1].Value == "google", true);
			else x.Answer(404, "{}");
		}

		#region Endpoints

		void GrantToken(Exchange x, User current)
		{
			User user = x.Param("grant_type") == "password"
				? Users.Values.FirstOrDefault(u => u.Login == x.Param("login") && u.PasswordMd5 == x.Param("md5"))
				: x.Param("grant_type") == "refresh_token" ? current : null;
			if (user == null) { x.Answer(401, "{\"error\":\"invalid_grant\"}"); return; }
			if (current != null) tokens.Remove(x.Param("access_token"));
			string token = Guid.NewGuid().ToString("N");
			tokens[token] = new Token { UserId = user.Id, Expires = DateTime.UtcNow.AddSeconds(TokenSeconds) };
			user.LastConnection = Now();
			Ok(x, new JsonObject { ["access_token"] = token, ["expires_in"] = TokenSeconds });
		}

		/// <summary>Subscribers have no uploaded pictures here: each gets a plain square PNG of the size asked, in a colour of its own.</summary>
		void Avatar(Exchange x, User user)
		{
			if (user == null) { x.Answer(404, "{}"); return; }
			int size = int.Parse(x.Param("size") ?? "64");
			x.Status = 200;
			x.ContentType = "image/png";
			x.Reply = Png(size, (byte)(user.Id * 67), (byte)(user.Id * 131), (byte)(user.Id * 197));
		}

		void JoinOrLeave(Exchange x, User user, long groupId, bool join)
		{
			Group group;
			string code = !Groups.TryGetValue(groupId, out group) ? "GroupNotFound"
				: join ? (group.Members.Add(user.Id) ? null : "NotAllowed")
				: (group.Members.Remove(user.Id) ? null : "SubscriberNotFound");
			var reply = Success(code == null);
			if (code != null) reply["responseCode"] = code;
			Ok(x, reply);
		}

		/// <summary>Group events go to known groups the sender is in; private events to known users.</summary>
		void ReceiveEvent(Exchange x, User user, JsonNode body)
		{
			string type = (string)body["type"];
			var targets = (body[type == "privateEvent" ? "targetSubIds" : "targetGroupIds"] ?? new JsonArray()).AsArray().Select(n => (long)n).ToList();
			bool valid = type == "privateEvent" ? targets.All(Users.ContainsKey)
				: type == "groupEvent" && targets.All(id => Groups.ContainsKey(id) && Groups[id].Members.Contains(user.Id));
			string name = (string)body["name"];
			if (!valid || targets.Count == 0 || string.IsNullOrWhiteSpace(name) || name.Length > 32 || name.Contains(' ')) { x.Answer(400, "{\"error\":\"invalid event\"}"); return; }
			Events.Add(new GameEvent { Name = name });
			Ok(x, Success(true));
		}

		/// <summary>A score replaces the user's entry only when higher; the reply lists the entries that changed.</summary>
		void SubmitScores(Exchange x, User user, JsonObject scores)
		{
			var changed = new List<Score>();
			foreach (var pair in scores) {
				List<Score> board;
				if (!leaderboards.TryGetValue(pair.Key, out board)) leaderboards[pair.Key] = board = new List<Score>();
				var entry = board.FirstOrDefault(s => s.UserId == user.Id);
				int value = (int)pair.Value[0], secondary = (int)pair.Value[1];
				if (entry != null && entry.Value >= value) continue;
				if (entry == null) board.Add(entry = new Score { UserId = user.Id });
				entry.Value = value;
				entry.Secondary = secondary;
				entry.At = DateTime.UtcNow;
				changed.Add(entry);
			}
			Ok(x, Entries(changed));
		}

		/// <summary>Entries best first; the Contacts views keep the user and their contacts, Daily and Weekly the recent scores.</summary>
		IEnumerable<Score> Board(string id, User user, string view)
		{
			List<Score> board;
			IEnumerable<Score> scores = leaderboards.TryGetValue(id, out board) ? board : new List<Score>();
			view = view ?? "Alltime";
			if (view.EndsWith("Contacts")) scores = scores.Where(s => s.UserId == user.Id || user.Contacts.Contains(s.UserId));
			if (view.StartsWith("Daily")) scores = scores.Where(s => s.At > DateTime.UtcNow.AddDays(-1));
			if (view.StartsWith("Weekly")) scores = scores.Where(s => s.At > DateTime.UtcNow.AddDays(-7));
			return scores.OrderByDescending(s => s.Value).ThenByDescending(s => s.Secondary);
		}

		/// <summary>A receipt verifies only when its store confirmed it; a processed one is credited to the user.</summary>
		void CheckReceipt(Exchange x, User user, JsonNode body, bool google, bool process)
		{
			string receipt = google ? (string)JsonNode.Parse((string)body["data"])["orderId"] : (string)body["receipt"];
			bool confirmed = receipt != null && ConfirmedReceipts.Contains(receipt);
			if (confirmed && process) user.Purchases.Add(receipt);
			Ok(x, new JsonObject { ["result"] = confirmed ? "Succeeded" : "Failed" });
		}

		#endregion

		#region Signing

		/// <summary>Issues the next nonce for the token in the reply's X-Quaravel-Mac header, "nonce:mac" over "token:nonce[:body]".</summary>
		void Sign(Exchange x, string key, string token)
		{
			string nonce = Guid.NewGuid().ToString("N");
			nonces[nonce] = token;
			string body = Encoding.UTF8.GetString(x.Reply);
			x.ReplyHeaders["X-Quaravel-Mac"] = nonce + ":" + Mac(key, token + ":" + nonce + (body.Length > 0 ? ":" + body : ""));
		}

		/// <summary>A request's header must carry a nonce issued for its token (each is used once) and the MAC of "token:nonce[:body]".</summary>
		bool CheckMac(string header, string key, string token, string body)
		{
			var parts = header.Split(':');
			string issuedFor;
			if (parts.Length != 2 || !nonces.TryGetValue(parts[0].Trim(), out issuedFor) || issuedFor != token) return false;
			nonces.Remove(parts[0].Trim());
			return parts[1].Trim() == Mac(key, token + ":" + parts[0].Trim() + (body.Length > 0 ? ":" + body : ""));
		}

		static string Mac(string key, string message)
		{
			return Hex(HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(message)));
		}

		#endregion

		#region JSON and helpers

		User Find(string idOrToken, string ownToken)
		{
			long id;
			Token token;
			if (long.TryParse(idOrToken, out id)) return Users.ContainsKey(id) ? Users[id] : null;
			return tokens.TryGetValue(idOrToken, out token) && idOrToken == ownToken ? Users[token.UserId] : null;
		}

		JsonObject UserJson(User u)
		{
			return new JsonObject {
				["id"] = u.Id, ["nickname"] = u.Nickname, ["hash"] = u.Login, ["repLevel"] = 1.0,
				["first_connection"] = u.FirstConnection, ["last_connection"] = u.LastConnection, ["account_type"] = u.AccountType
			};
		}

		JsonObject UserGroupsJson(User u)
		{
			var groups = Groups.Values.Where(g => g.Members.Contains(u.Id)).Select(g => (JsonNode)new JsonObject {
				["id"] = g.Id, ["name"] = g.Name, ["discoverable"] = g.Discoverable, ["mod"] = false, ["admin"] = false, ["banned"] = false, ["silenced"] = false
			});
			return new JsonObject { ["id"] = u.Id, ["hash"] = u.Login, ["nickname"] = u.Nickname, ["groups"] = new JsonArray(groups.ToArray()) };
		}

		static JsonObject GroupJson(Group g)
		{
			return new JsonObject { ["id"] = g.Id, ["name"] = g.Name, ["subscribers"] = g.Members.Count, ["discoverable"] = g.Discoverable };
		}

		JsonObject MemberJson(User u)
		{
			return new JsonObject { ["id"] = u.Id, ["nickname"] = u.Nickname, ["hash"] = u.Login, ["mod"] = false, ["admin"] = false, ["banned"] = false, ["silenced"] = false };
		}

		JsonObject Entries(IEnumerable<Score> scores)
		{
			return new JsonObject { ["entries"] = new JsonArray(scores.Select(s => (JsonNode)new JsonObject { ["score"] = s.Value, ["secondaryScore"] = s.Secondary, ["subscriber"] = UserJson(Users[s.UserId]) }).ToArray()) };
		}

		static JsonObject Success(bool success) { return new JsonObject { ["success"] = success }; }

		static void Ok(Exchange x, JsonNode reply) { x.Answer(200, reply.ToJsonString()); }

		static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

		static string Hex(byte[] bytes) { return Convert.ToHexString(bytes).ToLowerInvariant(); }

		/// <summary>A size x size PNG of one colour (8-bit RGB, each row unfiltered).</summary>
		internal static byte[] Png(int size, byte r, byte g, byte b)
		{
			var raw = new MemoryStream();
			using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
				for (int y = 0; y < size; y++) { z.WriteByte(0); for (int i = 0; i < size; i++) { z.WriteByte(r); z.WriteByte(g); z.WriteByte(b); } }
			var png = new MemoryStream();
			png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
			Chunk(png, "IHDR", BigEndian(size).Concat(BigEndian(size)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
			Chunk(png, "IDAT", raw.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void Chunk(Stream png, string type, byte[] data)
		{
			var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			png.Write(BigEndian(data.Length), 0, 4);
			png.Write(typed, 0, typed.Length);
			png.Write(BigEndian((int)Crc32(typed)), 0, 4);
		}

		static byte[] BigEndian(int value) { return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }; }

		static uint Crc32(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte d in data) { crc ^= d; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
			return ~crc;
		}

		#endregion
	}
}
