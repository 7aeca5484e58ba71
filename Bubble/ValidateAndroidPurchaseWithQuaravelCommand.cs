/*
 * Validates a Google purchase receipt through the quaravelConnect payments service instead of the
 * game backend. The constructor takes the helper from ApplicationManager and throws if it is
 * absent, so a command never exists without it. Execute submits the receipt with price, currency
 * and restore flag, and OnComplete reports the verification result.
 */
using System;

using Garravel;
using Quaravel;
using UnityEngine;

public class ValidateAndroidPurchaseWithQuaravelCommand : Command
{
    const string GOOGLE_BILLING_VERSION = "3.0";

    QuaravelHelpers quaravelHelpers;

    string receipt;
    string signature;
    string currencyCode;
    float price;
    bool isRestore;

    public ValidateAndroidPurchaseWithQuaravelCommand(string receipt, string signature, string currencyCode, float price, bool isRestore)
    {
        ApplicationManager applicationManager = ApplicationManager.instance;
        quaravelHelpers = applicationManager != null ? applicationManager.quaravelHelpers : null;
        if (quaravelHelpers == null) {
            throw new NullReferenceException("quaravelHelpers");
        }
        this.receipt = receipt;
        this.signature = signature;
        this.currencyCode = currencyCode;
        this.price = price;
        this.isRestore = isRestore;
    }

    public bool transactionIsValid { get; private set; }

    public override void Execute() {
        if (ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable) {
            NotifyCommandFailAndCleanup();
            return;
        }
        // The verification result is delivered to OnComplete, which is passed to Wait.
        quaravelHelpers.quaravelConnect.Payments.ProcessGoogleIAPReceipt(receipt, signature, GOOGLE_BILLING_VERSION,
            price, currencyCode, isRestore).Wait(OnComplete);
    }

    private void OnComplete(Quaravel.ReceiptVerificationResult receiptVerification)
    {
		// Only Error counts as a command failure. Every other result completes as success, with
		// transactionIsValid true only for Succeeded.
		if (receiptVerification == Quaravel.ReceiptVerificationResult.Error) 
		{
			NotifyCommandFailAndCleanup();
			return;
		}

		transactionIsValid = receiptVerification == Quaravel.ReceiptVerificationResult.Succeeded;
		NotifyCommandSuccessAndCleanup();
	}
}
