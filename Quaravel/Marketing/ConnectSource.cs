/*
 * Lists the ways a connection can originate, using lowercase member names.
 */
using Quaravel.Http;
using Quaravel.JSON;

using UnityEngine;

namespace Quaravel.Marketing
{
    internal enum ConnectSource
    {
        appswitch,
        weblogin,
        download
    }
}
