/*
 * Sends an Android purchase receipt and signature to the backend's shop/android endpoint and
 * reports whether the server accepted the transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Garravel;
using UnityEngine;

public class ValidateAndroidPurchaseCommand : JSONCommand
{
    string receipt;
    string signature;

    public ValidateAndroidPurchaseCommand(string receipt, string signature) {
        // Both values are stored as Base64 of their UTF-8 bytes and sent in that form.
        this.receipt = Convert.ToBase64String(Encoding.UTF8.GetBytes(receipt));
        this.signature = Convert.ToBase64String(Encoding.UTF8.GetBytes(signature));
    }

    public bool transactionIsValid { get; private set; }

    public override void Execute() {
        if (ApplicationUtils.NetworkReachability == NetworkReachability.NotReachable) {
            NotifyCommandFailAndCleanup();
            return;
        }

        IDictionary data = new Dictionary<string, object>();
        data["receipt"] = receipt;
        data["signature"] = signature;
		SendRequest(BackendConstants.BACKEND_CONTROLLER_URL + "shop/android", data, OnSuccess, OnFail, BackendConstants.DEFAULT_REQUEST_HEADERS);
    }

    void OnSuccess(string data) {
        // A body that is not a dictionary leaves response null and throws below; JSONCommand
        // catches that and routes it to OnFail.
        IDictionary response = (JSON.Decode(data)) as IDictionary;
        if (response.Contains("status")) {
            // Only status 0 counts as valid. Any other status, or -1 when it cannot be read, still
            // completes as success with transactionIsValid false.
            transactionIsValid = DataUtils.SafeGetInt(response, "status", -1) == 0;
            NotifyCommandSuccessAndCleanup();
        }
        else {
            NotifyCommandFailAndCleanup();
        }
    }

    void OnFail(string errorDescription) {
        NotifyCommandFailAndCleanup();
    }
}
