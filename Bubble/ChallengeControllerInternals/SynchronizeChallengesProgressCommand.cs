using System.Collections;
using System.Collections.Generic;
using Garravel;
using NotificationsControllerInternals;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Sends the player's progress not yet sent (none, to only read the progress) and gets back,
	/// per challenge, the progress of all players, the player's total and whether it is over.
	/// </summary>
	public class SynchronizeChallengesProgressCommand : BaseNotificationCommand
	{
		public class ChallengeProgress
		{
			public long id;
			public long globalProgress;
			public long userProgress;
			public bool completed;
		}

		private string userID;
		private string securityToken;
		private readonly Dictionary<long, long> progress;

		public readonly List<ChallengeProgress> challenges = new List<ChallengeProgress>();

		public SynchronizeChallengesProgressCommand(string userID, string securityToken, Dictionary<long, long> progress,
			BackendController backendController, DataLibrary dataLibrary)
			: base(backendController, dataLibrary)
		{
			this.userID = userID;
			this.securityToken = securityToken;
			this.progress = progress;
		}

		public override void Execute()
		{
			List<object> progressData = new List<object>();
			foreach (KeyValuePair<long, long> pair in progress)
				progressData.Add(new Dictionary<string, object> { { "id", pair.Key }, { "progress", pair.Value } });
			IDictionary requestData = new Dictionary<object, object>();
			requestData["userId"] = userID;
			requestData["progress"] = progressData;
			StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "challenge", "progress", securityToken, requestData, BackendConstants.DEFAULT_SCHEME);
			securityToken = null;
		}

		protected override void HandleResponseObject(object responseObject)
		{
			base.HandleResponseObject(responseObject);
			if (errorCode != CommandErrorCode.NoError)
			{
				NotifyCommandFailAndCleanup();
				return;
			}

			IList list = DataUtils.TryGetDictionaryElement<IList>((IDictionary)responseObject, "challenges");
			if (list == null)
			{
				errorCode = CommandErrorCode.InvalidServerResponse;
				NotifyCommandFailAndCleanup();
				return;
			}
			foreach (object item in list)
			{
				IDictionary description = item as IDictionary;
				if (description == null)
					continue;
				challenges.Add(new ChallengeProgress
				{
					id = DataUtils.SafeGetLong(description, "id"),
					globalProgress = DataUtils.SafeGetLong(description, "globalProgress"),
					userProgress = DataUtils.SafeGetLong(description, "userProgress"),
					completed = DataUtils.SafeGetBoolean(description, "completed")
				});
			}
			NotifyCommandSuccessAndCleanup();
		}

		/// <summary>
		/// Takes the answer into the model: the sent progress counts as synchronized, the totals
		/// are the server's (with what was added meanwhile) and challenges the server ended are
		/// completed. False when the server told of a challenge the model doesn't know.
		/// </summary>
		public bool ApplyTo(ChallengesModel model)
		{
			bool allKnown = true;
			foreach (ChallengeProgress answer in challenges)
			{
				Challenge challenge = model.challenges.Find(c => c.data.id == answer.id);
				if (challenge == null)
				{
					allKnown = false;
					continue;
				}
				long sent;
				progress.TryGetValue(answer.id, out sent);
				challenge.unsynchronizedUserProgress = System.Math.Max(0, challenge.unsynchronizedUserProgress - sent);
				model.UpdateChallenge(answer.id, (int)answer.globalProgress, (int)(answer.userProgress + challenge.unsynchronizedUserProgress));
				if (answer.completed && !challenge.IsCompleted())
					model.UpdateCompletedChallenge(answer.id);
			}
			model.SomeChallengeProgressWasChanged();
			return allKnown;
		}
	}
}
