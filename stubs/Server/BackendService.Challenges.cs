// Stand-in for the game's backend, its challenge calls: challenge/list (the challenges, as the init reply lists them) and
// challenge/progress (adds the player's progress to a running challenge and answers every asked challenge's progress). When
// a challenge has ended, the inbox of each player who took part gets the gifts of the highest tier his progress reached,
// provided all players together reached the challenge's minimum.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	public partial class BackendService {
		/// <summary>Progress per challenge id and player.</summary>
		readonly Dictionary<long, Dictionary<string, long>> challengeProgress = new Dictionary<long, Dictionary<string, long>>();
		readonly HashSet<string> challengesRewarded = new HashSet<string>();

		string ChallengeApi(string call, JsonObject request, string user, JsonObject answer, long now) {
			switch (call) {
				case "challenge/list":
					answer["challenges"] = Challenges.DeepClone();
					return answer.ToJsonString();
				case "challenge/progress": {
					var list = new JsonArray();
					foreach (var item in request["progress"].AsArray()) {
						long id = (long)item["id"];
						long progress = (long)item["progress"];
						var challenge = Challenges.FirstOrDefault(c => (long)c["id"] == id);
						if (challenge == null) return Error(answer, 603);
						if (progress < 0) return Error(answer, 601);
						if (progress > 0 && (long)challenge["endTime"] <= now) return Error(answer, 602);
						var players = Players(id);
						long had;
						players.TryGetValue(user, out had);
						players[user] = had + progress;
						list.Add(new JsonObject {
							["id"] = id, ["globalProgress"] = players.Values.Sum(), ["userProgress"] = players[user],
							["completed"] = (long)challenge["endTime"] <= now,
						});
					}
					answer["challenges"] = list;
					return answer.ToJsonString();
				}
			}
			return null;
		}

		Dictionary<string, long> Players(long challengeId) {
			Dictionary<string, long> players;
			if (!challengeProgress.TryGetValue(challengeId, out players)) challengeProgress[challengeId] = players = new Dictionary<string, long>();
			return players;
		}

		void GiveChallengeRewards(string user, long now) {
			foreach (var challenge in Challenges.Where(c => (long)c["endTime"] <= now)) {
				long id = (long)challenge["id"];
				var players = Players(id);
				long progress;
				if (!players.TryGetValue(user, out progress) || !challengesRewarded.Add(id + ":" + user)) continue;
				if (players.Values.Sum() < (long)challenge["minGlobalProgress"]) continue;
				var tiers = challenge["tiers"] != null ? challenge["tiers"].AsArray() : new JsonArray();
				for (int tier = tiers.Count - 1; tier >= 0; tier--) {
					var rewards = tiers[tier]["rewards"] != null ? tiers[tier]["rewards"].AsArray() : new JsonArray();
					if (rewards.Count == 0 || progress < (long)tiers[tier]["treshold"]) continue;
					foreach (var reward in rewards) {
						var definition = GiftDefinition((long)reward["giftId"]);
						gifts.Add(new Gift {
							requestId = nextRequestId++, giftId = (long)reward["giftId"], sentDate = now, senderId = "challenge", receiverId = user,
							useType = Str(definition, "useType"), name = Str(definition, "type"), challengeId = id, tier = tier, quantity = (int)reward["quantity"],
						});
					}
					break;
				}
			}
		}
	}
}
