using System.Collections.Generic;

namespace Quaravel
{
    /// <summary>
    /// Results of an attempted purchase
    /// </summary>
    public enum ReceiptVerificationResult
    {
        Succeeded,
        Failed,
        Error
    }

    /// <summary>
    /// This interface defines the operations you can perform with a Quaravel
    /// API backend, in regards to In-App Purchases and their corresponding 
    /// receipts.
    /// </summary>
    public interface IPaymentBackend
    {
        /// <summary>
        /// Verify only checks a receipt. The Process variants also take a user id and purchase
        /// details.
        /// </summary>
        Async<ReceiptVerificationResult> VerifyGoogleIAP(string pJSONData, string pSignature, string pGoogleBillingVersion);
        Async<ReceiptVerificationResult> ProcessGoogleIAP(string pUserId, string pJSONData, string pSignature, string pGoogleBillingVersion);

        Async<ReceiptVerificationResult> VerifyAppleIAP(string pReceipt);
        /// <summary>
        /// The price is passed as a float, so amounts such as 0.99 may not be represented exactly.
        /// </summary>
        Async<ReceiptVerificationResult> ProcessAppleIAP(string pUserId, string pReceipt, string pAppleCurrencyCode, float pPrice, string pAppleTransactionID);

        Async<List<Product>> GetProductList();
		
        /// <summary>
        /// Lets callers check whether receipt verification can be used before sending receipts.
        /// </summary>
        Async<bool> IsReceiptVerifactionAvailable();
    }
}
