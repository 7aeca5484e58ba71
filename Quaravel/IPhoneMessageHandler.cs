/*
 * A Unity component that receives results from native code as string messages addressed to its
 * public methods by name. It forwards each one to the matching delegate field, and calls a
 * delegate only when something has subscribed to it.
 */
using System;
using UnityEngine;

namespace Quaravel
{
    internal class IPhoneMessageHandler : MonoBehaviour
    {
        public Action<string> AuthSucceeded;
        public Action<string> AuthFailed;
        public Action<string> AuthCancelled;
        public Action<SimpleSignupUpgradeResult> UpgradeResult;

        public void OnAuthSuccess(string tokenString)
        {
            if (AuthSucceeded != null)
            {
                AuthSucceeded(tokenString);
            }
        }

        public void OnAuthFailed(string message)
        {
            if (AuthFailed != null)
            {
                AuthFailed(message);
            }
        }

        public void OnAuthCancelled(string message)
        {
            if (AuthCancelled != null)
            {
                AuthCancelled(message);
            }
        }

        public void OnUpgradeResult(string message)
        {
            if (UpgradeResult != null)
            {
                // Parsed without regard to case, and only when someone is subscribed; a name that
                // matches no enum member makes Enum.Parse throw.
                var result = (SimpleSignupUpgradeResult)Enum.Parse(typeof(SimpleSignupUpgradeResult), message, true);
                UpgradeResult(result);
            }
        }
    }
}
