/*
 * Tracks a social service's friend list and authorization. Flags report whether the list is
 * loaded, fully loaded, updating or failed, and events mark updates and changes to authorization.
 * The friend list is read-only through ReadOnlyCollection, and users can be looked up by game
 * identifier.
 */
using System;
using System.Collections.ObjectModel;

namespace Garravel.Social
{
    public interface ISocialService
    {
        event Action onFriendListFullyLoaded;
        event Action onFriendListUpdateBegin;
        event Action onFriendListUpdateEnd;
        event Action onFriendListUpdated;
        event Action onAuthorizationChange;
        event Action onAuthorizedUserDataChange;

        bool isFriendListLoaded { get; }
        bool isFriendListFullyLoaded { get; }
        bool isFriendListUpdating { get; }
        bool isFriendListUpdateFailed { get; }
        bool isUserAuthorized { get; }

        ISocialGameUser authorizedUser { get; }
        ReadOnlyCollection<ISocialGameUser> friendList { get; }
        string serviceCodeName { get; }

        void RetryFriendListUpdate();
        ISocialGameUser GetUserByGameIdentifier(string value);
    }
}
