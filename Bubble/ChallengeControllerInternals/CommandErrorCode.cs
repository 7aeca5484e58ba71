/*
 * Result codes for challenge commands. Zero means no error, negative values cover connection,
 * data, response and request failures, 400 and 401 sit in the HTTP status range, and 601 to 612
 * cover challenge, gift and notification failures.
 */
using UnityEngine;

namespace ChallengeControllerInternals
{
public enum CommandErrorCode  {
	NoError = 0,
	
	InternetConnection = -2,
	General	= -1,//only used to signal that there was an error
	Unknown = -3,

	OutdatedGameData = -4,
	InvalidServerResponse = -5,
	InvalidRequest = -6,
	
	InvalidOperationArgumentOrOutdatedData = 400,//referring C# ArgumentException behaviour
	AuthorizationError = 401,

	ChallengeNonPositiveProgressNumber = 601,
	ChallengeIsOver = 602,
	CouldNotFindChallengeDefinition = 603,
	InvalidChallengeID = 604,
	GiftIsDesignedOnlyForChallenges = 605,
	USerReachGlobalSendingLimit = 606,
	UserAlreadySendGiftToFriend = 607,
	GiftDefinitionNotFound = 608,
	SenderIsTheSamePersonAsReceiver = 609,
	GiftAlreadyAccepted = 610,
	UserReachGlobalReceivingLimit = 611,
	NotificationNotFound = 612,
}
}
