/*
 * Sends a gift notification from one user to another and records when it was sent. Execute posts
 * the sender, receiver and gift ID to notification/send, signing with a scheme of its own instead
 * of the default one. HandleResponseObject runs the base checks, then takes sendTime from the
 * response before choosing success or failure. On the two sending-limit errors the send time still
 * comes from the response, so callers can read it after a failure.
 */
using System.Collections;
using Garravel;
using System.Collections.Generic;
using ChallengeControllerInternals;

namespace NotificationsControllerInternals {
    public class SendNotificationCommand : BaseNotificationCommand {
        /// <summary>
        /// The scheme has one part per user ID field, named like the request keys below, each with
        /// its own pair of integer arrays.
        /// </summary>
        static readonly BaseCommandAuthScheme SCHEME = new BaseCommandAuthScheme (
            new BaseCommandAuthSchemePart("senderId",
                new int[] { 10, 8, 14 },
                new int[] { 2, 0, 1 } ),

            new BaseCommandAuthSchemePart("receiverId",
                new int[] { 10, 8, 14 },
                new int[] { 1, 0, 2 }) );

            const string KEY_SENDER = "senderId";
            const string KEY_RECEIVER = "receiverId";
            const string KEY_GIFT_ID = "giftId";

            string senderID;
            string receiverID;
            long giftID;
            string securityToken;
        public SendNotificationCommand (string senderID, string receiverID, long giftID, string securityToken, BackendController backendController, DataLibrary dataLibrary) : base(backendController, dataLibrary) {
            this.senderID = senderID;
            this.receiverID = receiverID;
            this.giftID = giftID;
            this.securityToken = securityToken;
        }

        public ServerDateTime sendTime { get; private set; }

        public override void Execute() {
            IDictionary requestData = new Dictionary <object, object>();
            requestData[KEY_SENDER] = senderID;
            requestData[KEY_RECEIVER] = receiverID;
            requestData[KEY_GIFT_ID] = giftID;
            StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "notification", "send", 
                securityToken, requestData, SCHEME);
            senderID = null;
            receiverID = null;
            // All inputs are cleared once sent, so a second Execute would send null IDs and gift
            // ID 0.
            giftID = 0L;
            securityToken = null;
        }

        protected override void Cleanup() {
            backendController = null;
            base.Cleanup();
        }

        protected override void HandleResponseObject(object responseObject) {
            base.HandleResponseObject(responseObject);
            if (backendController == null) {
                return;
            }

            IDictionary response = (IDictionary)responseObject;
            // The top-level firstSentTimestamp is the fallback send time, read as server
            // milliseconds with a default of 0.
            sendTime = ServerDateTime.FromServerTimestampInMiliseconds(DataUtils.SafeGetDouble(response, "firstSentTimestamp", 0), backendController);

            IDictionary giftObject = DataUtils.TryGetDictionaryElement<IDictionary> (response, "gift");
            // The gift's own sentDate overrides that time only when a gift is present and the
            // error is neither of the two sending-limit errors. In those two cases
            // firstSentTimestamp stands.
            if (giftObject != null && errorCode != CommandErrorCode.USerReachGlobalSendingLimit && errorCode != CommandErrorCode.UserAlreadySendGiftToFriend) {
                sendTime = ServerDateTime.FromServerTimestampInMiliseconds(DataUtils.SafeGetDouble(giftObject, "sentDate", 0), backendController);
            } 
            // If neither field gave a usable time, the response is treated as invalid even if it
            // reported no error.
            if (sendTime == null) {
                errorCode = CommandErrorCode.InvalidServerResponse;
            }
            if (this.errorCode != CommandErrorCode.NoError) {
                NotifyCommandFailAndCleanup();
            }
            else {
                NotifyCommandSuccessAndCleanup();
            }
        }
    }
}
