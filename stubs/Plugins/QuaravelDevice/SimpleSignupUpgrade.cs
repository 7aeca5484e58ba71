// Stand-in for the Quaravel SDK's simple-signup upgrade in the device web view (Android and iOS): off a device there is no
// web view, so every upgrade fails.
using UnityEngine;

namespace Quaravel
{
    public class AndroidSimpleSignupUpgrade : ISimpleSignupUpgrade
    {
        public AndroidSimpleSignupUpgrade(HostConfiguration pHost, AndroidJavaObject pConnector) { }

        public Async<SimpleSignupUpgradeResult> UpgradeUsingWebView(AccessToken pAccessToken, string pClientId, string pUrlSuffix)
        {
            return Async<SimpleSignupUpgradeResult>.MakePrecompleted(SimpleSignupUpgradeResult.Failed);
        }

        internal void Clear() { }
    }

    public class IOSSimpleSignupUpgrade : ISimpleSignupUpgrade
    {
        public IOSSimpleSignupUpgrade(HostConfiguration pHost) { }

        public Async<SimpleSignupUpgradeResult> UpgradeUsingWebView(AccessToken pAccessToken, string pClientId, string pUrlSuffix)
        {
            return Async<SimpleSignupUpgradeResult>.MakePrecompleted(SimpleSignupUpgradeResult.Failed);
        }

        internal void Clear() { }
    }
}
