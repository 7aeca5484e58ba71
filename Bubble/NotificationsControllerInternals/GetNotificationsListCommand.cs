/*
 * Downloads a user's incoming gift notifications and parses them into NotificationData objects.
 * After the base class checks, the response's userId must match the requested one, ignoring case,
 * or the command fails with AuthorizationError. The gifts array is then parsed entry by entry.
 */
using System;
using System.Collections;
using Garravel;
using System.Collections.Generic;
using ChallengeControllerInternals;

namespace NotificationsControllerInternals {
    public class GetNotificationsListCommand : BaseNotificationCommand {
        string userID;
        string securityToken;

        public readonly List <NotificationData> notoficationsList = new List<NotificationData> ();
        public GetNotificationsListCommand (string userID, string securityToken, BackendController backendController, DataLibrary dataLibrary) : base(backendController, dataLibrary) {
            this.userID = userID;
            this.securityToken = securityToken;
        }

        public override void Execute() {
            IDictionary requestData = new Dictionary <object, object>();
            requestData["userId"] = userID;
            StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "notification", "requests", 
                securityToken, requestData, BackendConstants.DEFAULT_SCHEME);
            // Only the token is dropped here; userID must outlive Execute because the response is
            // checked against it.
            securityToken = null;
        }

        protected override void HandleResponseObject(object responseObject) {
            base.HandleResponseObject(responseObject);

            if (this.errorCode != CommandErrorCode.NoError) {
                NotifyCommandFailAndCleanup();
                return;
            }
            IDictionary responseDict = (IDictionary) responseObject;
            string requestUserID = DataUtils.SafeGetString(responseDict, "userId", null);
            // A missing userId reads as null, which never equals a non-null requested ID, so such
            // a response is rejected.
            if (!string.Equals(userID, requestUserID, StringComparison.OrdinalIgnoreCase)) {
                errorCode = CommandErrorCode.AuthorizationError;
                NotifyCommandFailAndCleanup();
                return;
            }
            IList notificationsData = DataUtils.TryGetDictionaryElement<IList>(responseDict, "gifts");

            // Cleared so that a repeated handling replaces the list instead of appending to it.
            notoficationsList.Clear();
            var notoficationsCount = notificationsData.Count;
            for (int i = 0; i < notoficationsCount ; i++) {
                object notificationElement = notificationsData[i];
                // Entries that are not dictionaries, or that NotificationData rejects with
                // InvalidInputDataException, are skipped without failing the whole list.
                if (notificationElement is IDictionary) {
                    try {
                        NotificationData data = new NotificationData((IDictionary) notificationElement, backendController);
                        notoficationsList.Add(data);
                    } 
                    catch (InvalidInputDataException) {
                    }
                }
            }
            NotifyCommandSuccessAndCleanup();
        }
    }
}
