/*
 * Shows a challenge's icon, name, description and the rewards for each of up to four tiers, in a
 * version for connected players and one for players who are not connected. Setup and OnEnable both
 * build the gifts, but CreateGifts only acts once the popup has data and is active and enabled, so
 * whichever of the two calls runs last fills the slots. Each tier goes to ChallengesPopupShared
 * with its own slot, and the icons and animations are gathered into shared lists that
 * CleanupOldGifts clears on rebuild and on disable. Authorization changes re-render only the
 * labels and buttons.
 */
using System;
using System.Collections.Generic;
using Garravel;
using Quaravel.Localisation;
using UnityEngine;

namespace CaldaDex.Popups
{
	public class ChallengeInfoPopup : Match3Popup
	{
		//
		// Public variables
		//
		#region General

		[NotEmptyReference]
		public UISprite challengeIcon;
		
		[NotEmptyReference]
		public UILabel challengeNameLabel;
		
		[NotEmptyReference]
		public UILabel messageLabel;
		
		[NotEmptyReference]
		public UILabel giftsDescriptionLabel;
		
		[NotEmptyReference]
		public UIGrid giftsContainer;
		
		[NotEmptyReference]
		public UIButton closeButton;
		
		[NotEmptyReference]
		public UIButton connectButton;
		
		[NotEmptyReference]
		public UIButton acceptButton;

		[OptionalReference]
		public GameObject[] tierSlots;
		
		[NotEmptyReference]
		public GameObject giftIconPrefab;

		[NotEmptyReference]
		public UISpriteDictionarySerializableObject giftIconsDictionary;

		[NotEmptyReference]
		public UISpriteDictionarySerializableObject challengeIconsDictionary;

		#endregion

		//
		// Delegates
		//
		#region General

		public event Action<Popup> onCloseClick;

		#endregion
		
		//
		// Private variables
		//
		#region General
		
		private ChallengeControllerInternals.ReadOnlyChallenge challenge;
		
		private DataLibrary dataLibrary;
		
		private QuaravelHelpers quaravelHelpers;
		
		private readonly List<BaseAction> animations = new List<BaseAction>();
		
		private readonly List<ulong> animationTokens = new List<ulong>();
		
		private readonly List<GameObject> giftIcons = new List<GameObject>();

		#endregion
		
		//
		// Public methods
		//
		
		public void Setup(ChallengesController challengeController, DataLibrary dataLibrary, ChallengeControllerInternals.ReadOnlyChallenge challenge)
		{
			this.challenge = challenge;
			this.dataLibrary = dataLibrary;
			
			// The prefab is a hidden template; RewardsAnimation activates each clone it makes.
			giftIconPrefab.SetActive(false);
			
			UpdateChallengeIcon();
			UpdateAuthState();
			
			CreateGifts();
		}

		private void UpdateChallengeIcon()
		{
			UIAtlas atlas;
			string name;
			challengeIconsDictionary.dictionary.GetAtlasAndSpriteName(challenge.data.type.ToString(), out atlas, out name);
			
			challengeIcon.atlas = atlas;
			challengeIcon.spriteName = name;
			challengeIcon.MakePixelPerfect();
		}

		private void CreateGifts()
		{
			// Returning here while the popup is inactive is safe, because OnEnable calls this
			// again.
			if (challenge == null || dataLibrary == null || !isActiveAndEnabled)
				return;
			
			CleanupOldGifts();

			var data = challenge.data;
			
			// Exactly four tiers are attempted; SetupReward ignores any tier without a matching
			// non-null slot in tierSlots.
			SetupReward(0, data.id, data.rewardTier0, dataLibrary);
			SetupReward(1, data.id, data.rewardTier1, dataLibrary);
			SetupReward(2, data.id, data.rewardTier2, dataLibrary);
			SetupReward(3, data.id, data.rewardTier3, dataLibrary);

			// repositionNow asks the grid to lay out again on its next update as well as now.
			giftsContainer.Reposition();
			giftsContainer.repositionNow = true;
		}

		private void CleanupOldGifts()
		{
			if (animations != null)
			{
				for (var i = 0; i < animations.Count; i++)
				{
					var old = animations[i];
					old.Abort(animationTokens[i]);
				}
				animations.Clear();
				animationTokens.Clear();
			}

			if (giftIcons != null)
			{
				for (var i = 0; i < giftIcons.Count; i++)
				{
					var giftIcon = giftIcons[i];
					if (giftIcon)
						Destroy(giftIcon);
				}
				giftIcons.Clear();
			}
		}

		private void SetupReward(int rewardTierNumber, long challengeID, ChallengeControllerInternals.ChallengeRewardTier rewardTier, DataLibrary dataLibrary)
		{
			if (rewardTierNumber < 0 || rewardTierNumber >= tierSlots.Length)
				return;
			
			var tierSlot = tierSlots[rewardTierNumber];
			if (tierSlot == null)
				return;
			
			ChallengesPopupShared.RewardsAnimation(dataLibrary, giftIconsDictionary, tierSlot, 
			                                       giftIconPrefab, rewardTier, 
			                                       animations, giftIcons, true);
			
			// animations grows across the four tier calls, so the token list is rebuilt in full
			// each time to keep it paired by index.
			animationTokens.Clear();
			
			for (var i = 0; i < animations.Count; i++)
				animationTokens.Add(animations[i].token);
		}
		
		//
		// Protected methods
		//
		#region Popup methods
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if (closeButton)
				EventDelegate.Add(closeButton.onClick, OnCloseClick);
			if (connectButton)
				EventDelegate.Add(connectButton.onClick, OnConnectClick);
			if (acceptButton)
				EventDelegate.Add(acceptButton.onClick, OnCloseClick);
			
			quaravelHelpers = ApplicationManager.instance.quaravelHelpers;
			quaravelHelpers.onQuaravelAuthorizationChange += OnAuthorizationChange;
			
			CreateGifts();
			UpdateAuthState();
		}
		
		protected override void OnDisable()
		{
			CleanupOldGifts();
			
			if (closeButton)
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			if (connectButton)
				EventDelegate.Remove(connectButton.onClick, OnConnectClick);
			if (acceptButton)
				EventDelegate.Remove(acceptButton.onClick, OnCloseClick);
			
			if (quaravelHelpers != null)
				quaravelHelpers.onQuaravelAuthorizationChange -= OnAuthorizationChange;
			quaravelHelpers = null;
			
			base.OnDisable();
		}
		
		protected override void OnEscapeButton()
		{
			OnCloseClick();
		}
		
		#endregion
		
		//
		// Private methods
		//
		#region Button callbacks
		
		private void OnCloseClick()
		{
			// ignoreInput is set before the event and Close, so a second click or escape cannot
			// raise onCloseClick twice.
			if (ignoreInput)
				return;
			
			ignoreInput = true;
			onCloseClick.SafeCall(this);
			Close();
		}
		
		private void OnConnectClick()
		{
			// Unlike OnCloseClick, this path does not raise onCloseClick.
			Close();
			
			if (quaravelHelpers != null) 
				quaravelHelpers.Authorize(null, null);
		}
		
		#endregion

		//
		// Private methods
		//
		#region Private methods
		
		private void OnAuthorizationChange(QuaravelHelpers.AuthorizationChangeType type)
		{
			UpdateAuthState();
		}
		
		private void UpdateAuthState()
		{
			var isAuthorized = quaravelHelpers != null && quaravelHelpers.IsAuthorized;
			
			if (connectButton)
				connectButton.gameObject.SetActive(!isAuthorized);
			
			if (acceptButton)
				acceptButton.gameObject.SetActive(isAuthorized);
			
			if (challenge == null)
				return;
			
			var data = challenge.data;
			
			var challengeTitle = "challenge_name." + data.type;
			var localisedValueData = challengeTitle.Localize();
			
			var prefix = isAuthorized ? "challenge_progress_info." : "challenge_progress_info_not_connected.";
			
			if (challengeNameLabel)
				challengeNameLabel.SetLocalizationKey(prefix + "name", localisedValueData);
			
			if (messageLabel)
			{
				var defaultKey = prefix + "description";
				var localizationKey = defaultKey + "." + challenge.data.id;
				// For challenge id 12 this tries "challenge_progress_info.description.12" and
				// falls back to "challenge_progress_info.description" when that key has no text.
				messageLabel.SetLocalizationKey(LocalisationManager.Instance.HasTextValue(localizationKey) 
				                                ? localizationKey : defaultKey);
			}
			
			if (giftsDescriptionLabel)
				giftsDescriptionLabel.SetLocalizationKey(prefix + "rewards");
		}

		#endregion
	}
}
