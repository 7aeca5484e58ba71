using Quaravel.Marketing;

namespace Quaravel
{
    /// <summary>
    /// Checks store purchases with the service, which credits them to the signed-in user.
    /// </summary>
    public class PaymentManager
    {
        private Connect _connect;
        private IPaymentBackend _backend;
        private MarketingEventDispatcher _dispatcher;

        internal PaymentManager(Connect pConnect, IPaymentBackend pBackend, MarketingEventDispatcher pDispatcher)
        {
            _connect = pConnect;
            _backend = pBackend;
            _dispatcher = pDispatcher;
        }

        /// <summary>
        /// Sends a Google Play purchase (its JSON receipt and signature) for the local user, or only
        /// has it verified when no one is signed in. A receipt the service refuses is reported as a
        /// hacked payment; a new purchase it accepts as a Google purchase.
        /// </summary>
        public Async<ReceiptVerificationResult> ProcessGoogleIAPReceipt(string pReceipt, string pSignature, string pGoogleBillingVersion, float pPrice, string pCurrencyCode, bool pIsRestore)
        {
            return _connect.Users.GetLocalUser().Then(pLocalUser =>
                pLocalUser == null
                    ? _backend.VerifyGoogleIAP(pReceipt, pSignature, pGoogleBillingVersion)
                    : pLocalUser.GetUserInfo().Then(pInfo => _backend.ProcessGoogleIAP(pInfo.UserId, pReceipt, pSignature, pGoogleBillingVersion))
            ).Then(pResult =>
            {
                if (pResult == ReceiptVerificationResult.Failed)
                    _dispatcher.Dispatch(MarketingEventType.PaymentHacked, null);
                else if (pResult == ReceiptVerificationResult.Succeeded && !pIsRestore)
                    _dispatcher.Dispatch(MarketingEventType.GoogleIAPSucceeded, null);
                return pResult;
            });
        }
    }
}
