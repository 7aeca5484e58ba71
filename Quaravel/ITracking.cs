using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// Private interface for populating the tracking object based on the build wherein this code is running
    /// </summary>
    internal interface ITracking
    {
        /// <summary>
        /// Method names are lower camel case, unlike the rest of the codebase.
        /// </summary>
        void setCurrencyCode(string currencyCode);
        void setCustomerUserID(string customerUserID);
        /// <summary>
        /// The callback object and method names are passed as strings, so renaming the receiving
        /// object or its methods breaks the callbacks.
        /// </summary>
        void loadConversionData(string callbackObject, string callbackMethod, string callbackErrorMethod);
        void setAppsFlyerKey(string key);
        void trackAppLaunch();
        void setAppID(string appleAppId);
        void trackEvent(string eventName, string eventValue);
    }
}
