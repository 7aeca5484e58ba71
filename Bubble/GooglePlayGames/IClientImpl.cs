/*
 * Platform hooks for the Play Games client: factories for the token client and the platform
 * configuration, and a player stats fetch over an IntPtr client handle that answers through a
 * status code and stats callback.
 */
using System;

using UnityEngine;
using GooglePlayGames.BasicApi;

using Com.Google.Android.Gms.Common.Api;

using GooglePlayGames.Native;
using GooglePlayGames.Native.PInvoke;

namespace GooglePlayGames
{
    internal interface IClientImpl
    {
        TokenClient CreateTokenClient();
        PlatformConfiguration CreatePlatformConfiguration();

        void GetPlayerStats(IntPtr apiClient, Action<CommonStatusCodes, PlayGamesLocalUser.PlayerStats> callback);
    }
}
