/*
 * Popup shown after a spinner result, offering to claim the reward or to respin with hard currency
 * or a rewarded video. Initialize draws the reward icon with its buff multiplier, the description,
 * the respin cost and the video button state. The popup keeps no other state. Button clicks are
 * wired while enabled and forwarded to the assignable PopupAction fields with the popup as
 * argument.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
    public class SpinnerClaimReward : Popup
    {
        [Garravel.NotEmptyReference]
        public UIButton claimButton;
        [Garravel.NotEmptyReference]
        public UIButton respinForHC;
        [Garravel.NotEmptyReference]
        public UILabel respinForHCLabel;
        [Garravel.NotEmptyReference]
        public UIButton respinForVideo;
        [Garravel.NotEmptyReference]
        public UILabel respinForVideoLabel;
        [Garravel.NotEmptyReference]
        public Transform rewardIconContainer;
        [Garravel.NotEmptyReference]
        public UILabel rewardDescription;
        [Garravel.NotEmptyReference]
        public GameObjectDictionary rewardIconsDictionary;

        public PopupAction onSelectedClaim;
        public PopupAction onSelectedRespinForVideo;
        public PopupAction onSelectedRespinForHC;

        /// <summary>
        /// multiplier stays 1 unless an icon prefab exists for the packId. In that case the
        /// spinner's buff multiplier is read and written to every label in the icon, for example
        /// "x3".
        /// </summary>
        public void Initialize(PackData reward, DataLibrary dataLibrary, SpinnerController spinnerController)
        {
            var key = reward.packId;
            var multiplier = 1;
            if (rewardIconContainer)
            {
                rewardIconContainer.DestroyAllChilds();

                GameObject go = null;
                rewardIconsDictionary.dict.TryGetValue(key, out go);
                if (go != null)
                {
                    GameObject instance = GameObject.Instantiate(go) as GameObject;

                    multiplier = spinnerController.GetBuffMultiplier(key);

                    var xform = instance.transform;
                    xform.SetParent(rewardIconContainer, false);
                    xform.VisitComponentInHierarchy<UILabel>(obj => {
                        obj.text = string.Format("x{0}", multiplier);
                    });
                }
            }
            if (rewardDescription)
            {
                // The description key varies per packId and receives the same multiplier as the
                // icon.
                rewardDescription.SetLocalizationKey(string.Format("spinner_reward_claim.reward_description.{0}", key), multiplier);
            }
            if (respinForHCLabel)
            {
                // The hard-currency button label takes its respin cost from game data.
                respinForHCLabel.SetLocalizationKey("spinner_reward_claim.button.respin_for_hc", dataLibrary.gameData.SpinnerRespinCost);
            }

            // A reached daily limit takes priority over availability for the label. The button is
            // enabled only when a video is likely available and the limit is not reached.
            bool limitReached = HeyzapController.DailyRewardedVideoLimitReached("spinner");
            bool videoProbablyAvailable = HeyzapController.IsVideoProbablyAvailable();

            string videoAvailabeKey;
            if (limitReached)
            {
                videoAvailabeKey = "spinner_reward_claim.button.respin_for_video.limit_reached";
            }
            else if (videoProbablyAvailable)
            {
                videoAvailabeKey = "spinner_reward_claim.button.respin_for_video.available";
            }
            else
            {
                videoAvailabeKey = "spinner_reward_claim.button.respin_for_video.unavailable";
            }
            if (respinForVideo)
            {
                respinForVideo.isEnabled = videoProbablyAvailable && !limitReached;
            }
            if (respinForVideoLabel)
            {
                respinForVideoLabel.SetLocalizationData(videoAvailabeKey.Localize());
            }
        }

        /// <summary>
        /// Handlers are added after base.OnEnable and removed before base.OnDisable, mirroring the
        /// base lifecycle.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (claimButton)
            {
                EventDelegate.Add(claimButton.onClick, OnClaimClick);
            }
            if (respinForHC)
            {
                EventDelegate.Add(respinForHC.onClick, OnRespinForHCClick);
            }
            if (respinForVideo)
            {
                EventDelegate.Add(respinForVideo.onClick, OnRespinForVideoClick);
            }
        }

        protected override void OnDisable()
        {
            if (claimButton)
            {
                EventDelegate.Remove(claimButton.onClick, OnClaimClick);
            }
            if (respinForHC)
            {
                EventDelegate.Remove(respinForHC.onClick, OnRespinForHCClick);
            }
            if (respinForVideo)
            {
                EventDelegate.Remove(respinForVideo.onClick, OnRespinForVideoClick);
            }

            base.OnDisable();
        }

        /// <summary>
        /// Each click handler forwards to its action with this popup, and does nothing when no
        /// action is assigned.
        /// </summary>
        private void OnClaimClick()
        {
            if (onSelectedClaim != null)
            {
                onSelectedClaim(this);
            }
        }

        private void OnRespinForHCClick()
        {
            if (onSelectedRespinForHC != null)
            {
                onSelectedRespinForHC(this);
            }
        }

        private void OnRespinForVideoClick()
        {
            if (onSelectedRespinForVideo != null)
            {
                onSelectedRespinForVideo(this);
            }
        }
    }
}
