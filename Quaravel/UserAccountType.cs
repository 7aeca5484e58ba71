/*
 * Separates unverified from verified user accounts; Unverified is the default value 0.
 */
using Quaravel.JSON;

using UnityEngine;

namespace Quaravel
{
    public enum UserAccountType
    {
        Unverified,
        Verified
    }
}
