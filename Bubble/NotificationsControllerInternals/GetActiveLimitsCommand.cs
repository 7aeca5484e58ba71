/*
 * Fetches the user's current gift sending and receiving limits and turns them into LimitData
 * entries. Execute posts the user ID to notification/limits. HandleResponseObject lets the base
 * class check version, clock and error code, then walks the limits array and appends each complete
 * entry to activeLimits before reporting success. The list is not cleared here, so every handled
 * response adds to it.
 */
using System.Collections;
using ChallengeControllerInternals;
using Garravel;
using System.Collections.Generic;

namespace NotificationsControllerInternals {
    public class GetActiveLimitsCommand : BaseNotificationCommand {
        const string KEY_USER_ID = "userId";
        const string KEY_LIMIT_GIFT_ID = "giftID";
        const string KEY_SEND_LIMIT_LEFT = "sendLimitLeft";
        const string KEY_RECEIVE_LIMIT_LEFT = "receivingLimitLeft";
        const string KEY_FIRST_SEND_TIMESTAMP = "firstSentTimestamp";
        const string KEY_FIRST_ACCEPT_TIMESTAMP = "firstAcceptTimestamp";

        string userID;
        string securityToken;
        /// <summary>
        /// Filled by HandleResponseObject and holds the parsed limits once the command has
        /// succeeded.
        /// </summary>
        public List<LimitData> activeLimits = new List<LimitData>();

        public GetActiveLimitsCommand (string userID, string securityToken, BackendController backendController, DataLibrary dataLibrary) : base(backendController, dataLibrary) {
            this.userID = userID;
            this.securityToken = securityToken;
        }

        public override void Execute() {
            IDictionary requestData = new Dictionary <object, object>();
            requestData[KEY_USER_ID] = userID;
            StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "notification", "limits", 
                securityToken, requestData, BackendConstants.DEFAULT_SCHEME);
            userID = null;
            securityToken = null;
        }

        protected override void Cleanup() {
            backendController = null;
            userID = null;
            securityToken = null;
            base.Cleanup();
        }

        protected override void HandleResponseObject(object responseObject) {
            base.HandleResponseObject(responseObject);
            if (this.errorCode != CommandErrorCode.NoError) {
                NotifyCommandFailAndCleanup();
                return;
            }

            IDictionary response = (IDictionary)responseObject;
            // The response must contain a limits array, and each element is expected to be a
            // dictionary.
            IList limits = (IList)response["limits"];
            var limitsCount = limits.Count;
            for (int i = 0; i < limitsCount ; i++) {
                IDictionary limitResponse = (IDictionary)limits[i];
                // Each field defaults to -1 when absent, and the check below treats that value as
                // missing.
                long giftID = DataUtils.SafeGetLong(limitResponse, KEY_LIMIT_GIFT_ID, 
                    -1L);
                int sendLimitLeft = DataUtils.SafeGetInt(limitResponse, KEY_SEND_LIMIT_LEFT, 
                    -1);
                int receivingLimitLeft = DataUtils.SafeGetInt(limitResponse, KEY_RECEIVE_LIMIT_LEFT, 
                    -1);
                long recentSendLimitTimestamp = DataUtils.SafeGetLong(
                    limitResponse, KEY_FIRST_SEND_TIMESTAMP, -1L);
                long recentAcceptLimitTimestamp = DataUtils.SafeGetLong(
                    limitResponse, KEY_FIRST_ACCEPT_TIMESTAMP, -1L);
                // An entry is kept only if all five values are zero or more. An entry without
                // sendLimitLeft reads -1 and is skipped silently, while one with sendLimitLeft 0
                // is kept.
                if (giftID >= 0 && sendLimitLeft >= 0 && receivingLimitLeft >= 0 
                    && recentSendLimitTimestamp >= 0 && recentAcceptLimitTimestamp >= 0) {
                    LimitData limit = new LimitData();
                    limit.giftID = giftID;
                    limit.sendLimitLeft = sendLimitLeft;
                    limit.receivingLimitLeft = receivingLimitLeft;
                    // Both timestamps are read as server milliseconds and converted to
                    // ServerDateTime using the backend controller.
                    limit.firstSentTimestamp = ServerDateTime.FromServerTimestampInMiliseconds(recentSendLimitTimestamp, this.backendController);
                    limit.firstAcceptTimestamp = ServerDateTime.FromServerTimestampInMiliseconds(recentAcceptLimitTimestamp, this.backendController);
                    activeLimits.Add(limit);
                } 
            }
            // Success is reported even when every entry was skipped and activeLimits gained
            // nothing.
            NotifyCommandSuccessAndCleanup();
        }
    }
}
