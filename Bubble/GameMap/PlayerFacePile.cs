/*
 * Keeps one avatar widget in sync with the authorization state of two social services, which Awake
 * fetches from ApplicationManager. While enabled, it listens to authorization changes on both
 * services and re-evaluates in UpdateAvatar. UpdateAvatar wants the Quaravel avatar when that user
 * is authorized and the Facebook one otherwise, and it holds at most one asynchronous avatar
 * request at a time. The completion callbacks record which source was loaded and pass the texture
 * to SetupAvatar, which switches between the texture widget and the default avatar. Disabling
 * unsubscribes from both services and disposes any pending request.
 */
using UnityEngine;

namespace GameMap
{
	/// <summary>
	/// Shows the player's avatar, preferring Quaravel when that user is authorized and Facebook
	/// otherwise, with defaultAvatar as the fallback whenever no texture is set.
	/// </summary>
	public class PlayerFacePile : MonoBehaviour {

        [Garravel.NotEmptyReference]
        public GameObject defaultAvatar;

        [Garravel.NotEmptyReference]
        public UITexture avatarTexture;

        private Garravel.Social.ISocialService facebookService;
        private Garravel.Social.ISocialService quaravelService;
        private Garravel.Social.SocialUserAvatarRequest avatarRequest;
        private bool avatarRequestForFacebook;
        private bool currentAvatarFromFacebook;
        private bool avatarIsLoaded;        

        /// <summary>
        /// This is true whenever a request object is held. The completion callbacks do not clear
        /// it, so it stays true after a load finishes until CancelAvatarRequest disposes the
        /// request.
        /// </summary>
        private bool avatarIsLoading { get { return avatarRequest != null; } }

        // Use this for initialization
        void Awake () 
        {
            ApplicationManager app = ApplicationManager.instance;
            facebookService = app.facebookService;
            quaravelService = app.quaravelHelpers;
        }

        void OnEnable()
        {
            if (facebookService != null)
            {
                facebookService.onAuthorizationChange += UpdateAvatar;
            }
            if (quaravelService != null)
            {
                quaravelService.onAuthorizationChange += UpdateAvatar;
            }
            UpdateAvatar();
        }

        void OnDisable()
        {
            if (facebookService != null)
            {
                facebookService.onAuthorizationChange -= UpdateAvatar;
            }
            if (quaravelService != null)
            {
                quaravelService.onAuthorizationChange -= UpdateAvatar;
            }
            CancelAvatarRequest();
        }

        void OnDestroy()
        {
            // With the references cleared, any later UpdateAvatar call takes the missing-service
            // branch and shows the default avatar.
            facebookService = null;
            quaravelService = null;
        }

        private void UpdateAvatar()
        {
            Garravel.Social.ISocialService facebookService = this.facebookService;
            Garravel.Social.ISocialService quaravelService = this.quaravelService;
            // If either service is missing, no avatar is loaded and the default avatar is shown,
            // even if the other service is authorized.
            if (facebookService == null || quaravelService == null)
            {
                CancelAvatarRequest();
                SetupAvatar(null);
                return;
            }

            bool isFacebookAuthorized = facebookService.isUserAuthorized;
            bool isQuaravelAuthorized = quaravelService.isUserAuthorized;
            if (!isFacebookAuthorized && !isQuaravelAuthorized)
            {
                // Clearing avatarIsLoaded ensures that the next authorization of either service
                // starts a fresh load.
                avatarIsLoaded = false;
                CancelAvatarRequest();
                SetupAvatar(null);
            }
            else
            {
                // The name is inverted: true means the Quaravel user is not authorized, so the
                // Facebook avatar is loaded; avatarRequestForFacebook and
                // currentAvatarFromFacebook hold this same value.
                bool isUseQuaravelAvatarInsteadOfFacebook = !isQuaravelAuthorized;

                // avatar request is incorrect
                if ((avatarIsLoading && isUseQuaravelAvatarInsteadOfFacebook != avatarRequestForFacebook) ||
                    (avatarIsLoaded && isUseQuaravelAvatarInsteadOfFacebook != currentAvatarFromFacebook) ||
                    (!avatarIsLoaded && !avatarIsLoading))
                {
                    // A new load starts when the pending request targets the other service, when
                    // the loaded avatar came from the other service, or when nothing is loaded or
                    // pending. Example: the Facebook avatar is shown and the Quaravel user then
                    // authorizes. The flag becomes false, which differs from
                    // currentAvatarFromFacebook (true), so the old request is disposed and the
                    // Quaravel avatar loads. The previous texture stays visible until the new one
                    // arrives.
                    avatarIsLoaded = false;
                    CancelAvatarRequest();
                    avatarRequestForFacebook = isUseQuaravelAvatarInsteadOfFacebook;
                    if (isUseQuaravelAvatarInsteadOfFacebook)
                    {
                        LoadFacebookAvatar();
                    }
                    else
                    {
                        LoadQuaravelAvatar();
                    }
                }
            }
        }

        private void CancelAvatarRequest()
        {
            if (avatarRequest != null)
            {
                // Disposing and nulling the request makes avatarIsLoading false, which lets
                // UpdateAvatar start a new request.
                avatarRequest.Dispose();
                avatarRequest = null;
            }
        }

        private void LoadFacebookAvatar()
        {
            // This is reached only after UpdateAvatar has seen isUserAuthorized true on this
            // service.
            avatarRequest = facebookService.authorizedUser.LoadAvatar();
            avatarRequest.Wait(OnFacebookAvatarComplete);
        }

        private void OnFacebookAvatarComplete(Texture2D texture)
        {
            // The recorded source lets later UpdateAvatar calls tell whether the shown avatar
            // still matches the authorization state.
            currentAvatarFromFacebook = true;
            avatarIsLoaded = true;
            SetupAvatar(texture);
        }

        private void LoadQuaravelAvatar()
        {
            avatarRequest = quaravelService.authorizedUser.LoadAvatar();
            avatarRequest.Wait(OnQuaravelAvatarComplete);
        }

        private void OnQuaravelAvatarComplete(Texture2D texture)
        {
            currentAvatarFromFacebook = false;
            avatarIsLoaded = true;
            SetupAvatar(texture);
        }

        private void SetupAvatar(Texture2D texture)
        {
            // A null texture shows defaultAvatar and hides the texture widget. Either reference
            // may be unassigned, and that side is then skipped.
            bool valid = texture != null;
            if (defaultAvatar)
            {
                defaultAvatar.SetActive(!valid);
            }
            if (avatarTexture)
            {
                avatarTexture.mainTexture = texture;
                avatarTexture.gameObject.SetActive(valid);
            }
        }
	}
}
