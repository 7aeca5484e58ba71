/*
 * Talks to the payment endpoints under the host's payment path. The verify calls submit without
 * the access token, while the process calls submit with it and also send the user id. All four
 * share Send, which builds a flat JSON object from alternating names and values and turns the
 * reply's result text into a ReceiptVerificationResult. The product list and the availability
 * check are plain fetches.
 */
using System;
using System.Collections.Generic;
using Quaravel.JSON;

namespace Quaravel
{
    /// <summary>
    /// Purchase checks on the service's payment endpoints. A reply names the result
    /// ({"result": "Succeeded"}); a failed call or another reply is an Error.
    /// </summary>
    internal class RemotePaymentBackend : IPaymentBackend
    {
        private IRemote _remote;
        private HostConfiguration _host;

        public RemotePaymentBackend(IRemote pRemote, HostConfiguration pHost, string pClientId)
        {
            _remote = pRemote;
            _host = pHost;
        }

        public Async<ReceiptVerificationResult> VerifyGoogleIAP(string pJSONData, string pSignature, string pGoogleBillingVersion)
        {
            return Send("/google/verify", false, "data", pJSONData, "signature", pSignature, "billingVersion", pGoogleBillingVersion);
        }

        public Async<ReceiptVerificationResult> ProcessGoogleIAP(string pUserId, string pJSONData, string pSignature, string pGoogleBillingVersion)
        {
            return Send("/google", true, "userId", pUserId, "data", pJSONData, "signature", pSignature, "billingVersion", pGoogleBillingVersion);
        }

        public Async<ReceiptVerificationResult> VerifyAppleIAP(string pReceipt)
        {
            return Send("/apple/verify", false, "receipt", pReceipt);
        }

        public Async<ReceiptVerificationResult> ProcessAppleIAP(string pUserId, string pReceipt, string pAppleCurrencyCode, float pPrice, string pAppleTransactionID)
        {
            // The price is formatted with the invariant culture, so 0.99 is sent as "0.99" even on
            // a device whose locale uses a decimal comma.
            return Send("/apple", true, "userId", pUserId, "receipt", pReceipt, "currency", pAppleCurrencyCode,
                "price", pPrice.ToString(System.Globalization.CultureInfo.InvariantCulture), "transactionId", pAppleTransactionID);
        }

        public Async<List<Product>> GetProductList()
        {
            return _remote.Fetch(_host.PaymentPath + "/products").Then(pResponse =>
            {
                if (!pResponse.IsSuccessful || !pResponse.IsJson)
                    return null;

                var products = new List<Product>();
                // One empty Product is added per array entry, so only the number of listed
                // products carries over.
                foreach (JValue product in pResponse.Payload["products"])
                    products.Add(new Product());
                return products;
            });
        }

        public Async<bool> IsReceiptVerifactionAvailable()
        {
            // Availability means only that the endpoint answered successfully; the body is not
            // read.
            return _remote.Fetch(_host.PaymentPath + "/available").Then(pResponse => pResponse.IsSuccessful);
        }

        private Async<ReceiptVerificationResult> Send(string pEndpoint, bool pAuthenticated, params string[] pNamesAndValues)
        {
            var values = new Dictionary<string, JValue>();
            // Arguments are read two at a time, the name at i and its value at i + 1, so
            // ("receipt", r) becomes {"receipt": r}. The argument count must be even, or the last
            // name has no value to read.
            for (int i = 0; i < pNamesAndValues.Length; i += 2)
                values.Add(pNamesAndValues[i], new JValue(pNamesAndValues[i + 1]));

            string path = _host.PaymentPath + pEndpoint;
            // The same flat body goes out either way; pAuthenticated only picks whether the access
            // token accompanies it.
            var request = pAuthenticated ? _remote.SubmitAuthenticated(path, new JValue(values)) : _remote.Submit(path, new JValue(values));
            return request.Then(pResponse =>
            {
                ReceiptVerificationResult result;
                // Enum.TryParse maps the text, such as "Succeeded", onto the enum. Unknown text, a
                // failed call or a non-JSON reply all fall through to Error.
                if (pResponse.IsSuccessful && pResponse.IsJson && Enum.TryParse(pResponse.Payload["result"].StringValue, out result))
                    return result;
                return ReceiptVerificationResult.Error;
            });
        }
    }

    /// <summary>
    /// A product the game sells, as the service lists it.
    /// </summary>
    public class Product
    {
    }
}
