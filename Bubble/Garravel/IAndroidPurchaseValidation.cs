/*
 * Validates Google Play purchases made through Prime31. An optional custom payload comes back
 * asynchronously with a success flag, and validation either reports a bool result or calls a
 * separate failure action.
 */
using System;
using UnityEngine;

namespace Garravel
{
    public interface IAndroidPurchaseValidation
    {
        bool UseCustomPayload();
        void GetCustomPayload(Action<bool, string> onPayloadReady);
        void ValidatePurchase(string receipt, string signature
                              , Prime31.GooglePurchase purchase, Prime31.GoogleSkuInfo product, bool isRestore
                              , Action<bool> onRequestCompleted, Action onRequestFail);
        void Cleanup();
    }
}
