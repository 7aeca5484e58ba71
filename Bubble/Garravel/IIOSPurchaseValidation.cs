/*
 * Checks a StoreKit transaction and product, with a restore flag, and reports completion as a bool
 * or failure through a separate action.
 */
using System;

namespace Garravel
{
    public interface IIOSPurchaseValidation
    {
        void ValidatePurchase(StoreKitTransaction transaction, StoreKitProduct product, bool isRestore,
                              Action<bool> onRequestCompleted, Action onRequestFail);
        void Cleanup();
    }
}
