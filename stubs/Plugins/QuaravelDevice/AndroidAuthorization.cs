// Stand-in for the Quaravel SDK's device sign-in on Android (through the Quaravel client app): off a device the client app
// is not installed and no one is signed in.
using UnityEngine;

namespace Quaravel
{
    public class AndroidAuthorization : IAuthorizationService
    {
        public AndroidAuthorization(string pClientId, HostConfiguration pHost)
        {
        }

        /// <summary>The Java side of the SDK; there is none off a device.</summary>
        internal AndroidJavaObject AndroidJavaConnector { get { return null; } }

        public bool IsClientInstalled { get { return false; } }

        public void OpenAppStore() { Debug.Log("AndroidAuthorization: no app store on this player"); }

        public void OpenQuaravel() { Debug.Log("AndroidAuthorization: the Quaravel client is not installed"); }

        public AccessToken AccessToken { get { return AccessToken.EmptyToken; } }

        public string ErrorMessage { get { return "The Quaravel client is not installed"; } }

        public bool WasCancelledByUser() { return false; }

        public float AuthorizationTimeout { get { return -1f; } }

        public Async Authorize() { return Async.MakePrecompleted(); }

        public Async Authorize(AuthorizeOptions pOptions) { return Async.MakePrecompleted(); }

        internal void ClearForHostSwitch() { }
    }
}
