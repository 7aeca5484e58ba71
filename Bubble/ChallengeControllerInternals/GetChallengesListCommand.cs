/*
 * Requests the player's challenge list from the backend. When the answer holds a challenges list,
 * each dictionary entry becomes a ChallengeData in challenges, which the success handler reads.
 */
using System.Collections;
using System.Collections.Generic;
using Garravel;
using NotificationsControllerInternals;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Asks the backend for every challenge the player takes part in.
	/// </summary>
	public class GetChallengesListCommand : BaseNotificationCommand
	{
		private string userID;
		private string securityToken;

		public readonly List<ChallengeData> challenges = new List<ChallengeData>();

		public GetChallengesListCommand(string userID, string securityToken, BackendController backendController, DataLibrary dataLibrary)
			: base(backendController, dataLibrary)
		{
			this.userID = userID;
			this.securityToken = securityToken;
		}

		public override void Execute()
		{
			IDictionary requestData = new Dictionary<object, object>();
			requestData["userId"] = userID;
			StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "challenge", "list", securityToken, requestData, BackendConstants.DEFAULT_SCHEME);
			// The token is cleared once the request has started, so a second Execute would send
			// none.
			securityToken = null;
		}

		protected override void HandleResponseObject(object responseObject)
		{
			base.HandleResponseObject(responseObject);
			// The base handler sets errorCode, and any error fails the command before the body is
			// read.
			if (errorCode != CommandErrorCode.NoError)
			{
				NotifyCommandFailAndCleanup();
				return;
			}

			IList list = DataUtils.TryGetDictionaryElement<IList>((IDictionary)responseObject, "challenges");
			// A missing challenges list fails as InvalidServerResponse. Entries that are not
			// dictionaries are skipped, so an empty list still succeeds.
			if (list == null)
			{
				errorCode = CommandErrorCode.InvalidServerResponse;
				NotifyCommandFailAndCleanup();
				return;
			}
			foreach (object description in list)
			{
				if (description is IDictionary)
					challenges.Add(new ChallengeData((IDictionary)description, backendController));
			}
			NotifyCommandSuccessAndCleanup();
		}
	}
}
