/*
 * Turns one server description dictionary into an immutable notification record. The constructor
 * reads each field with a default for missing keys, then adjusts the challenge flag, expiration
 * and sender from other fields. The methods then classify the record: expiry is checked against
 * the server time provider captured in the expiration date, and request kind is read from the use
 * type and request flag. Equality and hashing compare the record by value, so separately built
 * copies of the same notification match.
 */
using UnityEngine;
using System;
using System.Collections;
using Garravel;
using RThread = System.Threading.Thread;

namespace NotificationsControllerInternals {
    public class NotificationData {

        #region members

        public readonly long id = 0;
        public readonly long giftID = 0;
        public readonly ServerDateTime sentDate;
        public readonly ServerDateTime expirationDate;
        public readonly string giftName = null;
        public readonly string senderID = null;
        public readonly int status = 0;
        public readonly bool isChallenge = false;
        public readonly long challengeID = 0;
        public readonly int tierID = 0;
        public readonly int quantity = 0;
        public readonly GiftUseType giftUseType = GiftUseType.Invalid;

        public readonly bool fromRequest = false;
        public readonly bool isSystemMessage = false;

        #endregion

        public NotificationData(IDictionary description, IServerTimeProvider serverTimeProvider) {
            id = DataUtils.SafeGetLong(description, "requestId", 0);
            giftID = DataUtils.SafeGetLong(description, "giftId", 0);
            // The sent date is read as an unsigned long, while the expiration below is read as a
            // double.
            sentDate = ServerDateTime.FromServerTimestampInMiliseconds(DataUtils.SafeGetUnsignedLong(description, "sentDate", 0), serverTimeProvider);

            isChallenge = DataUtils.SafeGetBoolean(description, "isChallenge", false);
            challengeID = DataUtils.SafeGetLong(description, "challengeId", 0);
            // the server doesn't set the property isChallenge correctly.
            // if we have the challenge id, then that means it's a challenge request.
            // and challenge requests never expire.
            isChallenge = challengeID > 0;

            // Challenges get a zero timestamp rather than the server value. The expiry checks
            // below test isChallenge first, so this timestamp is never compared for them.
            expirationDate = ServerDateTime.FromServerTimestampInMiliseconds(isChallenge ? 0 : DataUtils.SafeGetDouble(description, "expirationDate", 0), serverTimeProvider);
            tierID = DataUtils.SafeGetInt(description, "tier", 0);
            giftName = DataUtils.SafeGetString(description, "name", null);
            senderID = DataUtils.SafeGetString(description, "senderId", null);
            status = DataUtils.SafeGetInt(description, "status", 0);
            quantity = DataUtils.SafeGetInt(description, "quantity", 0);
            giftUseType = DataUtils.SafeGetEnum(description, "type", GiftUseType.Invalid, true);
            fromRequest = DataUtils.SafeGetBoolean(description, "fromRequest", false);
            isSystemMessage = DataUtils.SafeGetBoolean(description, "isSystemMessage", false);

            if(isSystemMessage) {
                // system messages never expire.
                expirationDate = ServerDateTime.FromServerTimestampInMiliseconds((double) 9999999999999, serverTimeProvider);
                // A sender that is null, empty or a single space is replaced by giftName, which
                // may itself be null.
                if(string.IsNullOrEmpty(senderID) || senderID == " ")
                    senderID = giftName;
            }
        }

        /// <summary>
        /// For any instance this returns the exact opposite of IsTrulyExpired. It compares against
        /// the provider's last known server time, not the device clock.
        /// </summary>
        public bool IsTrullyActual() {
            return isChallenge || expirationDate.serverTime > expirationDate.serverTimeProvider.LastKnownServerTime;
        }

        public bool IsTrulyExpired() {
            return !isChallenge && expirationDate.serverTime <= expirationDate.serverTimeProvider.LastKnownServerTime;
        }

        /// <summary>
        /// Any nonzero status counts as accepted.
        /// </summary>
        public bool WasAccepted() {
            return status != 0;
        }

        /// <summary>
        /// Unlike the two checks above, this uses the device's UTC clock against the local
        /// expiration time. The cast truncates and past times clamp to zero, so 90.7 seconds left
        /// gives 90 and an expired notice gives 0.
        /// </summary>
        public int SecondsToExpire() {
            return (int) Math.Max(0, (expirationDate.localTime - DateTime.UtcNow).TotalSeconds);
        }

        public bool IsRequest {
            get {
                // This and IsRequestResponse are both false for any use type other than
                // RequestOnly. For RequestOnly, fromRequest picks exactly one of the two.
                return (giftUseType == GiftUseType.RequestOnly && !fromRequest);
            }
        }

        public bool IsRequestResponse {
            get {
                return (giftUseType == GiftUseType.RequestOnly && fromRequest);
            }
        }

        #region object implementation

        /// <summary>
        /// Delegates to the == operator, so both ways of comparing give the same result.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is NotificationData ?
                this == (NotificationData)obj :
                false;
        }

        /// <summary>
        /// XORs the hashes of the same fields that == compares, with null strings counted as 0.
        /// Neither the hash nor == uses challengeID, tierID or quantity.
        /// </summary>
        public override int GetHashCode() {
            return
                id.GetHashCode() ^
                giftID.GetHashCode() ^
                sentDate.GetHashCode() ^
                expirationDate.GetHashCode() ^
                (giftName != null ? giftName.GetHashCode() : 0) ^
                (senderID != null ? senderID.GetHashCode() : 0) ^
                status.GetHashCode() ^
                isChallenge.GetHashCode() ^
                giftUseType.GetHashCode() ^
                fromRequest.GetHashCode() ^
                isSystemMessage.GetHashCode();
        }

        public static bool operator ==(NotificationData a, NotificationData b) {
            // The reference check comes first, so two nulls are equal. After that, null against a
            // non-null value is unequal.
            if(object.ReferenceEquals(a, b)) return true;
            if(object.ReferenceEquals(a, null) || object.ReferenceEquals(b, null)) return false;

            return a.id == b.id &&
                a.giftID == b.giftID &&
                a.sentDate == b.sentDate &&
                a.expirationDate == b.expirationDate &&
                string.Equals(a.giftName, b.giftName) &&
                string.Equals(a.senderID, b.senderID) &&
                a.status == b.status &&
                a.isChallenge == b.isChallenge &&
                a.giftUseType == b.giftUseType &&
                a.fromRequest == b.fromRequest &&
                a.isSystemMessage == b.isSystemMessage;
        }

        public static bool operator !=(NotificationData a, NotificationData b) {
            return !(a == b);
        }

        #endregion
    }

}
