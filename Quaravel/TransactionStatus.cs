/*
 * Numbers each status explicitly from 1 to 18, so no member has the value 0; an uninitialised
 * field of this type therefore holds 0, which matches no named status.
 */
namespace Quaravel
{
    /// <summary>
    /// Possible states of a payment transaction
    /// </summary>
    public enum TransactionStatus
    {
        CancelledReversal = 1,
        Completed = 2,
        Denied = 3,
        Expired = 4,
        Failed = 5,
        InProgress = 6,
        PartiallyRefunded = 7,
        Pending = 8,
        Refunded = 9,
        Reversed = 10,
        Processed = 11,
        Voided = 12,
        Initial = 13,
        Suspicious = 14,
        Duplicate = 15,
        Cancelled = 16,
        Handshake = 17,
        Queued = 18
    }
}
