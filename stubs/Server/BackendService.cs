// Stand-in for the game's backend (host game-api.example): game/init and game/time, the game data resource files, the
// shop and notification requests; answered from the requests and an in-memory store of game data, gifts and limits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
	public partial class BackendService : Service {
		public const string HostName = "game-api.example";
		const string ApiPath = "/match3/api/";
		const string ResourcesPath = "/match3/resources/";
		const string Target = "android";
		// The secret the client and the backend share (the client's ApplicationConstants.SECRET_BYTES3): it salts the time
		// token and the users' request tokens.
		const string Secret = "SECRET_PLACEHOLDER";
		// The key of the resource files' masking (the client's UpdateGameDataCommand.Decode).
		const string ResponseKey = "YOUR_RESPONSE_XOR_KEY";
		const long Day = 24L * 60 * 60 * 1000;

		JsonObject data;
		int client, definition;
		readonly Dictionary<string, long> levelUpdates = new Dictionary<string, long>();
		readonly List<Gift> gifts = new List<Gift>();
		readonly HashSet<string> validatedOrders = new HashSet<string>();
		readonly Dictionary<string, long> restocked = new Dictionary<string, long>();
		long nextRequestId = 1;

		/// <summary>Challenges the init reply lists (the challenge descriptions the client reads).</summary>
		public readonly JsonArray Challenges = new JsonArray();

		class Gift {
			public long requestId, giftId, sentDate, acceptDate;
			public string senderId, receiverId, useType, name;
			public bool fromRequest, accepted;
			public long challengeId;
			public int tier, quantity = 1;
		}

		/// <summary>Starts with the game data of Resources/BuildInGameData.json beside the program (Game/Resources).</summary>
		public BackendService() {
			var path = Path.Combine(AppContext.BaseDirectory, "Resources", "BuildInGameData.json");
			Publish(File.Exists(path) ? File.ReadAllText(path) : "{\"version_info\":{\"client\":65,\"definition\":0},\"levels_set\":[],\"levels\":{},\"gifts\":[]}");
		}

		public override string[] Hosts { get { return new[] { HostName }; } }

		/// <summary>Serves this game data from now on: its version_info gives the client and definition numbers.</summary>
		public void Publish(string gameDataJson) {
			lock (this) {
				var newData = JsonNode.Parse(gameDataJson).AsObject();
				var now = Now();
				foreach (var level in newData["levels"].AsObject()) {
					var old = data != null ? data["levels"][level.Key] : null;
					if (old == null || old.ToJsonString() != level.Value.ToJsonString()) levelUpdates[level.Key] = now;
				}
				data = newData;
				client = (int)data["version_info"]["client"];
				definition = (int)data["version_info"]["definition"];
			}
		}

		public override void Handle(Exchange exchange) {
			int status = 200;
			string path = "/" + exchange.Path;
			string reply;
			if (path.StartsWith(ResourcesPath)) {
				reply = Resource(path.Substring(ResourcesPath.Length));
				exchange.Answer(reply == null ? 404 : 200, reply == null ? "not found" : Mask(reply));
				return;
			}
			if (!path.StartsWith(ApiPath) || exchange.Method != "POST") {
				exchange.Answer(404, "not found");
				return;
			}
			try {
				var request = JsonNode.Parse(string.IsNullOrEmpty(exchange.Body) ? "{}" : exchange.Body).AsObject();
				reply = Api(path.Substring(ApiPath.Length), request, ref status);
			} catch (Exception) {
				status = 400;
				reply = "bad request";
			}
			exchange.Answer(reply == null ? 404 : status, reply ?? "not found");
		}

		#region Game API
		string Api(string call, JsonObject request, ref int status) {
			long now = Now();
			switch (call) {
				case "game/time":
					return new JsonObject { ["token"] = Md5(string.Format("{0}{1}{0}{0}{1}", Secret, now)), ["actualTS"] = now }.ToJsonString();
				case "game/init": {
					string userId = Str(request, "userId");
					if (request["auth"] != null && (bool)request["auth"] && !Signed(request, "game/init", userId, Part("userId", 2, 0, 1))) {
						status = 401;
						return "unauthorized";
					}
					var reply = Versioned();
					reply["actualTS"] = now;
					reply["url"] = "https://" + HostName + ResourcesPath;
					reply["challenge"] = Challenges.DeepClone();
					return reply.ToJsonString();
				}
				case "shop/android":
					return new JsonObject { ["status"] = ValidPurchase(Str(request, "receipt"), Str(request, "signature")) ? 0 : 1 }.ToJsonString();
			}

			// The rest are the signed calls of a player.
			string user = Str(request, call == "notification/send" ? "senderId" : "userId");
			var parts = call == "notification/send" ? new[] { Part("senderId", 2, 0, 1), Part("receiverId", 1, 0, 2) } : new[] { Part("userId", 2, 0, 1) };
			var answer = Versioned();
			answer["timestamp"] = now;
			if (!Signed(request, call, user, parts)) {
				status = 401;
				return "unauthorized";
			}
			switch (call) {
				case "shop/restartLimits":
					restocked[user] = now;
					return answer.ToJsonString();
				case "notification/requests": {
					GiveChallengeRewards(user, now);
					answer["userId"] = user;
					var list = new JsonArray();
					foreach (var g in gifts.Where(g => g.receiverId == user && !g.accepted && g.sentDate > now - 7 * Day)) list.Add(Describe(g));
					answer["gifts"] = list;
					return answer.ToJsonString();
				}
				case "notification/accept": {
					long id = (long)request["requestId"];
					var gift = gifts.FirstOrDefault(g => g.requestId == id && g.receiverId == user);
					if (gift == null) return Error(answer, 612);
					if (gift.accepted) return Error(answer, 610);
					var definition = GiftDefinition(gift.giftId);
					int limit = definition != null && definition["receivingLimit"] != null ? (int)definition["receivingLimit"] : 0;
					if (limit > 0 && gifts.Count(g => g.receiverId == user && g.giftId == gift.giftId && g.accepted && g.acceptDate > Since(user, now)) >= limit) return Error(answer, 611);
					gift.accepted = true;
					gift.acceptDate = now;
					answer["gift"] = Describe(gift);
					return answer.ToJsonString();
				}
				case "notification/send": {
					string receiver = Str(request, "receiverId");
					long giftId = (long)request["giftId"];
					var definition = GiftDefinition(giftId);
					if (definition == null) return Error(answer, 608);
					if (receiver == user) return Error(answer, 609);
					var sent = gifts.Where(g => g.senderId == user && g.giftId == giftId && g.sentDate > Since(user, now)).ToList();
					if (sent.Count > 0) answer["firstSentTimestamp"] = sent.Min(g => g.sentDate);
					if (sent.Any(g => g.receiverId == receiver)) return Error(answer, 607);
					int limit = definition["sendingLimit"] != null ? (int)definition["sendingLimit"] : 0;
					if (limit > 0 && sent.Count >= limit) return Error(answer, 606);
					string useType = Str(definition, "useType");
					// A gift sent on request answers the receiver's open request for it.
					var open = gifts.FirstOrDefault(g => g.senderId == receiver && g.receiverId == user && g.giftId == giftId && !g.fromRequest && useType == "RequestOnly");
					var gift = new Gift {
						requestId = nextRequestId++, giftId = giftId, sentDate = now, senderId = user, receiverId = receiver,
						useType = useType, name = Str(definition, "type"), fromRequest = open != null
					};
					if (open != null) { open.accepted = true; open.acceptDate = now; }
					gifts.Add(gift);
					answer["gift"] = Describe(gift);
					if (sent.Count == 0) answer["firstSentTimestamp"] = now;
					return answer.ToJsonString();
				}
				case "notification/limits": {
					var limits = new JsonArray();
					foreach (var definition in data["gifts"].AsArray()) {
						long giftId = (long)definition["id"];
						var sent = gifts.Where(g => g.senderId == user && g.giftId == giftId && g.sentDate > Since(user, now)).ToList();
						var accepted = gifts.Where(g => g.receiverId == user && g.giftId == giftId && g.accepted && g.acceptDate > Since(user, now)).ToList();
						int sendLimit = definition["sendingLimit"] != null ? (int)definition["sendingLimit"] : 0;
						int receiveLimit = definition["receivingLimit"] != null ? (int)definition["receivingLimit"] : 0;
						limits.Add(new JsonObject {
							["giftID"] = giftId,
							["sendLimitLeft"] = Math.Max(0, sendLimit - sent.Count),
							["receivingLimitLeft"] = Math.Max(0, receiveLimit - accepted.Count),
							["firstSentTimestamp"] = sent.Count > 0 ? sent.Min(g => g.sentDate) : 0,
							["firstAcceptTimestamp"] = accepted.Count > 0 ? accepted.Min(g => g.acceptDate) : 0,
						});
					}
					answer["limits"] = limits;
					return answer.ToJsonString();
				}
			}
			return ChallengeApi(call, request, user, answer, now);
		}

		/// <summary>Start of the 24 hours whose sends and accepts count against a player's limits; a restock starts it anew.</summary>
		long Since(string user, long now) {
			long at;
			return restocked.TryGetValue(user, out at) ? Math.Max(now - Day, at) : now - Day;
		}

		JsonObject Versioned() {
			return new JsonObject { ["version"] = new JsonObject { ["client" + Prefix] = client, ["def" + Prefix] = definition } };
		}

		static string Prefix { get { return char.ToUpperInvariant(Target[0]) + Target.Substring(1); } }

		static string Error(JsonObject answer, int code) {
			answer["error"] = new JsonObject { ["code"] = code };
			return answer.ToJsonString();
		}

		JsonObject Describe(Gift g) {
			return new JsonObject {
				["requestId"] = g.requestId, ["giftId"] = g.giftId, ["senderId"] = g.senderId, ["name"] = g.name, ["type"] = g.useType,
				["sentDate"] = g.sentDate, ["expirationDate"] = g.sentDate + 7 * Day, ["status"] = g.accepted ? 1 : 0,
				["fromRequest"] = g.fromRequest, ["quantity"] = g.quantity, ["challengeId"] = g.challengeId, ["tier"] = g.tier,
			};
		}

		JsonNode GiftDefinition(long giftId) {
			return data["gifts"].AsArray().FirstOrDefault(g => (long)g["id"] == giftId);
		}

		/// <summary>A Google Play receipt is valid once: a purchased order, with the store's signature.</summary>
		bool ValidPurchase(string receipt64, string signature64) {
			try {
				var purchase = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(receipt64))).AsObject();
				string order = Str(purchase, "orderId");
				bool purchased = purchase["purchaseState"] != null && (int)purchase["purchaseState"] == 0;
				return purchased && !string.IsNullOrEmpty(order) && Convert.FromBase64String(signature64).Length > 0 && validatedOrders.Add(order);
			} catch (Exception) {
				return false;
			}
		}
		#endregion

		#region Signing
		/// <summary>A player's request token, as the client's BackendController.GetToken makes it.</summary>
		public static string Token(string userId) { return Md5(userId + Secret); }

		static Func<JsonObject, string> Part(string key, params int[] order) {
			int[] positions = { 10, 8, 14 };
			return request => {
				string value = Str(request, key) ?? "";
				var sb = new StringBuilder();
				foreach (int i in order) if (positions[i] < value.Length) sb.Append(value[positions[i]]);
				return sb.ToString();
			};
		}

		static bool Signed(JsonObject request, string call, string userId, params Func<JsonObject, string>[] parts) {
			if (string.IsNullOrEmpty(userId)) return false;
			string selected = string.Concat(parts.Select(p => p(request)));
			return Str(request, "hash") == Md5(call + selected + Token(userId));
		}
		#endregion

		#region Resource files
		string Resource(string name) {
			string suffix = "_" + Target + "_" + definition + "_" + client + ".json";
			var levelsSet = data["levels_set"].AsArray().Select(n => (string)n).ToList();
			if (name.StartsWith("levels/level_" + Target + "_" + definition + "_" + client + "_")) {
				var idAndUpdate = name.Substring(("levels/level_" + Target + "_" + definition + "_" + client + "_").Length).Replace(".json", "").Split('_');
				int id;
				long update;
				if (idAndUpdate.Length != 2 || !int.TryParse(idAndUpdate[0], out id) || !long.TryParse(idAndUpdate[1], out update)) return null;
				if (id < 1 || id > levelsSet.Count || levelUpdates[levelsSet[id - 1]] != update) return null;
				string levelName = levelsSet[id - 1];
				return new JsonObject { ["id"] = id, ["update"] = update, ["name"] = levelName, ["description"] = data["levels"][levelName].ToJsonString() }.ToJsonString();
			}
			if (name == "version_" + Target + ".json") {
				var levels = new JsonArray();
				for (int i = 0; i < levelsSet.Count; i++) levels.Add(new JsonObject { ["id"] = i + 1, ["name"] = levelsSet[i], ["update"] = levelUpdates[levelsSet[i]] });
				return new JsonObject { ["client"] = client, ["definition"] = definition, ["levels"] = levels }.ToJsonString();
			}
			if (!name.EndsWith(suffix)) return null;
			switch (name.Substring(0, name.Length - suffix.Length)) {
				case "world":
					return new JsonArray { new JsonObject { ["id"] = definition, ["definition"] = data["levels_set"].ToJsonString() } }.ToJsonString();
				case "score":
					return new JsonArray(data["scores"].AsObject().Select(s => (JsonNode)new JsonObject { ["name"] = s.Key, ["amount"] = s.Value.DeepClone() }).ToArray()).ToJsonString();
				case "booster":
					return new JsonArray(data["boosters_packs"].AsObject().Select(b => {
						var booster = b.Value.DeepClone().AsObject();
						booster["name"] = b.Key;
						return (JsonNode)booster;
					}).ToArray()).ToJsonString();
				case "config": return data["config"].ToJsonString();
				case "gift": return data["gifts"].ToJsonString();
				case "pack": return data["prices"].ToJsonString();
				case "gates": return new JsonObject { ["gates"] = data["gates"].DeepClone() }.ToJsonString();
			}
			return null;
		}

		/// <summary>The masking the client's UpdateGameDataCommand.Decode takes off: Base64, XOR with the key, Base64.</summary>
		static string Mask(string text) {
			byte[] bytes = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
			byte[] key = Encoding.UTF8.GetBytes(ResponseKey);
			for (int i = 0; i < bytes.Length; i++) bytes[i] ^= key[i % key.Length];
			return Convert.ToBase64String(bytes);
		}
		#endregion

		static string Str(JsonNode node, string key) {
			var value = node != null ? node[key] : null;
			return value == null ? null : value.ToString();
		}

		static string Md5(string text) {
			return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
		}

		static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
	}
}
