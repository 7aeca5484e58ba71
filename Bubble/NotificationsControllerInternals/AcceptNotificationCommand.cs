/*
 * Accepts one notification request on the backend and records, in server time, when the acceptance
 * happened. Execute posts the user and request IDs through the authenticated notification/accept
 * call. The response first passes the shared checks in BaseNotificationCommand, then succeeds only
 * if the returned gift carries the same request ID.
 */
using System;
using System.Collections;
using Garravel;
using System.Collections.Generic;
using ChallengeControllerInternals;

namespace NotificationsControllerInternals {
    public class AcceptNotificationCommand : BaseNotificationCommand {
        long requestID;
        string userID;
        string securityToken;
        public AcceptNotificationCommand (long requestID, string userID, string securityToken, BackendController backendController, DataLibrary dataLibrary) : base(backendController, dataLibrary) {
            this.requestID = requestID;
            this.userID = userID;
            this.securityToken = securityToken;
        }

        public ServerDateTime acceptTime { get;  private set; }

        public override void Execute() {
            IDictionary requestData = new Dictionary <object, object>();
            requestData["userId"] = userID;
            requestData["requestId"] = requestID;
            StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "notification", "accept", 
                securityToken, requestData, BackendConstants.DEFAULT_SCHEME);
            // The request data already holds these strings, so the credentials are dropped from
            // the command right after sending.
            userID = null;
            securityToken = null;
        }
            
        protected override void Cleanup() {
            backendController = null;
            base.Cleanup();
        }

        protected override void HandleResponseObject(object responseObject) {
            base.HandleResponseObject(responseObject);
            // Cleanup nulls backendController, so a command that has already been cleaned up stops
            // here before any further handling.
            if (backendController == null)
            {
                return;
            }

            var serverTime = ServerDateTime.FromLocalTime(DateTime.UtcNow, backendController).serverTime;
            var lastKnownServerTime = backendController.LastKnownServerTime;
            // Takes the later of two times: the current time converted to server time, and the
            // last server time the controller saw. For example, 100 versus 105 gives 105. The time
            // is recorded even when the command then fails.
            acceptTime = new ServerDateTime((serverTime > lastKnownServerTime) ? serverTime : lastKnownServerTime, backendController);

            if (this.errorCode != CommandErrorCode.NoError)
            {
                NotifyCommandFailAndCleanup();
                return;
            }
            IDictionary responseDict = (IDictionary) responseObject;
            IDictionary giftData = (IDictionary) responseDict["gift"];
            // A missing requestId reads as 0, which fails the match for any nonzero requested ID
            // and ends in InvalidServerResponse.
            long giftReuestId = DataUtils.SafeGetLong(giftData, "requestId", 0L);
            if (this.requestID == giftReuestId)
            {
                errorCode = CommandErrorCode.NoError;
                NotifyCommandSuccessAndCleanup();
            } 
            else
            {
                errorCode = CommandErrorCode.InvalidServerResponse;
                NotifyCommandFailAndCleanup();
            }
        }
    }
}
