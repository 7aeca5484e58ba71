/*
 * Shows the result of a finished challenge and turns the player's acknowledgement into a single
 * completion report. Setup stores the challenge and its controller, then UpdateAuthState picks
 * localization keys from three facts: whether the player is connected, whether the challenge
 * succeeded, and whether it has any reward. A reward icon is built only when the challenge
 * succeeded and has a reward. OnEnable subscribes to authorization changes so the labels and
 * buttons re-render when that status changes. Every close path (close, OK, escape and connect)
 * goes through OnInfoAccepted before the popup closes.
 */
using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

namespace CaldaDex.Popups
{
	public class ChallengeEndPopup : Match3Popup
	{
		//
		// Public variables
		//
		#region General

		[NotEmptyReference]
		public UILabel challengeName;
		
		[NotEmptyReference]
		public UIButton closeButton;
		
		[NotEmptyReference]
		public UIButton connectButton;
		
		[NotEmptyReference]
		public UIButton okButton;
		
		[NotEmptyReference]
		public UILabel[] messages;
		
		[NotEmptyReference]
		public GameObject successState;
		
		[NotEmptyReference]
		public GameObject failState;

		[NotEmptyReference]
		public Transform rewardsContainer;
		
		[NotEmptyReference]
		public GameObject rewardIconPrefab;

		[NotEmptyReference]
		public UISpriteDictionarySerializableObject rewardIconsDictionary;

		#endregion
		
		//
		// Private variables
		//
		#region General
		
		private QuaravelHelpers quaravelHelpers;

		private ChallengesController challengeController;

		private DataLibrary dataLibrary;

		private ChallengeControllerInternals.ReadOnlyChallenge challenge;

		/// <summary>
		/// Set by the first OnInfoAccepted call, so the metric and the confirmation are sent once
		/// even when several close paths fire.
		/// </summary>
		private bool accepted;
		
		/// <summary>
		/// Kept index-aligned with animationTokens, which holds the token each action had when it
		/// was generated; RemoveOldRewards passes that token back to Abort.
		/// </summary>
		private readonly List<BaseAction> animations = new List<BaseAction>();
		
		private readonly List<ulong> animationTokens = new List<ulong>();
		
		/// <summary>
		/// Reward icon instances created by ChallengesPopupShared; they are destroyed on every
		/// re-render and when the popup is destroyed.
		/// </summary>
		private readonly List<GameObject> giftIcons = new List<GameObject>();

		#endregion

		//
		// Public methods
		//

		public void Setup(ChallengesController challengeController, DataLibrary dataLibrary, ChallengeControllerInternals.ReadOnlyChallenge challenge)
		{
			this.challengeController = challengeController;
			this.dataLibrary = dataLibrary;
			this.challenge = challenge;
			
			// If this runs before OnEnable has fetched quaravelHelpers, the popup renders as not
			// connected; OnEnable and later authorization events render it again.
			UpdateAuthState();
		}
		
		//
		// Protected methods
		//
		#region Popup methods

		protected override void Awake()
		{
			base.Awake();
			
			// The prefab is only a template, and ChallengesPopupShared activates each clone it
			// makes, so the template itself is kept hidden.
			rewardIconPrefab.SetActive(false);
		}
		
		protected override void OnDestroy()
		{
			// Aborts any running reward animations and destroys their icons before the popup goes
			// away.
			RemoveOldRewards();
			
			base.OnDestroy();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			
			if (closeButton)
				EventDelegate.Add(closeButton.onClick, OnCloseClick);
			if (connectButton)
				EventDelegate.Add(connectButton.onClick, OnConnectClick);
			if (okButton)
				EventDelegate.Add(okButton.onClick, OnCloseClick);
			
			// Fetched on each enable and cleared on disable, so UpdateAuthState treats a disabled
			// popup as not connected.
			quaravelHelpers = ApplicationManager.instance.quaravelHelpers;
			quaravelHelpers.onQuaravelAuthorizationChange += OnAuthorizationChange;
			
			UpdateAuthState();
		}

		protected override void OnDisable()
		{
			if (closeButton)
				EventDelegate.Remove(closeButton.onClick, OnCloseClick);
			if (connectButton)
				EventDelegate.Remove(connectButton.onClick, OnConnectClick);
			if (okButton)
				EventDelegate.Remove(okButton.onClick, OnCloseClick);
			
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
		
		private void OnInfoAccepted()
		{
			if (accepted)
				return;
			
			accepted = true;
			
			// The challenge id sent is the type name and the id joined by an underscore; the
			// progress and the reward tier index are taken at the moment of acceptance.
			MetricsBroker.ChallengeCompleted(
				challenge.data.type.ToString() + "_" + challenge.data.id,
				challenge.totalUserProgress,
				challenge.GetRewardTierIndexForCurrentProgress().ToString());
			
			challengeController.ConfirmCompletedChallenge(challenge.data.id);
		}
		
		private void OnCloseClick()
		{
			OnInfoAccepted();
			
			Close();
		}
		
		private void OnConnectClick()
		{
			OnInfoAccepted();
			
			Close();
			// Authorization is started after the popup has been closed and the completion
			// confirmed.
			ApplicationManager.instance.quaravelHelpers.Authorize(null, null);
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
			
			if (okButton)
				okButton.gameObject.SetActive(isAuthorized);
			
			// Icons from an earlier render are cleared first, so repeated auth changes never stack
			// duplicate rewards.
			RemoveOldRewards();
			
			if (challenge == null)
				return;
			
			var isChallengeSuccess = challenge.IsCompletedWithSuccess();
			var isAnyReward = challenge.IsAnyReward();
			
			var challengeTitle = "challenge_name." + challenge.data.type;
			var localisedValueData = challengeTitle.Localize();
			
			var prefix = isAuthorized ? "challenge_completed." : "challenge_completed_not_connected.";
			var postfix = isChallengeSuccess ? string.Empty : "fail_";
			var withOrWithoutReward = isAnyReward ? "with_reward." : "no_reward.";
			
			if (challengeName)
			{
				var variantSuffix = "title";
				var keyDefault = prefix + postfix + variantSuffix;
				// For a connected player with a failed challenge that has a reward, this gives
				// "challenge_completed.with_reward.fail_title" and the default
				// "challenge_completed.fail_title"; the more specific key is passed first.
				var keyVariant = prefix + withOrWithoutReward + postfix + variantSuffix;
				
				challengeName.SetLocalizationKeyVariants(new[]{keyVariant, keyDefault}, localisedValueData);
			}
			
			if (messages != null && messages.Length > 0)
			{
				var variantSuffix = "message";
				var keyDefault = prefix + postfix + variantSuffix;
				var keyVariant = prefix + withOrWithoutReward + postfix + variantSuffix;
				
				var localisationKeyVariants = new[]{keyVariant, keyDefault};

				var lowestTier = challenge.GetLowestTierWithDefinedRewards();
				// With no tier that defines rewards, the threshold falls back to 1, so the
				// remaining user progress is 1 minus the current progress.
				var treshold = lowestTier != null ? lowestTier.treshold : 1;
				
				var globalProgress = challenge.globalProgress;
				var globalProgressRequired = challenge.data.minGlobalProgressToComplete;
				var remainingGlobalProgress = Mathf.Max(0, globalProgressRequired - globalProgress);
				
				var totalUserProgress = challenge.totalUserProgress;
				// Both remaining values are clamped at zero: a threshold of 50 with progress 30
				// leaves 20, while progress 70 leaves 0 rather than -20.
				var remainingUserProgress = Math.Max(0, treshold - totalUserProgress);
				
				for (var i = 0; i < messages.Length; i++)
				{
					var message = messages[i];
					if (message)
						message.SetLocalizationKeyVariants(localisationKeyVariants, 
							localisedValueData, globalProgress,
							globalProgressRequired,remainingGlobalProgress,
							totalUserProgress, remainingUserProgress);
				}
			}
			
			// A challenge that succeeded but has no reward still shows the fail state.
			var isSuccess = isChallengeSuccess && isAnyReward;
			failState.SetActive(!isSuccess);
			successState.SetActive(isSuccess);
			
			if (isSuccess)
			{
				GenerateRewards();
			}
		}

		private void GenerateRewards()
		{
			var rewardTier = challenge.GetRewardTierForCurrentProgress();
			
			var anyReward = rewardTier != null;
			if (rewardsContainer)
				rewardsContainer.gameObject.SetActive(anyReward);
			
			if (!anyReward)
				return;
			
			ChallengesPopupShared.RewardsAnimation(dataLibrary, rewardIconsDictionary, rewardsContainer.gameObject, 
			                                       rewardIconPrefab, rewardTier, 
			                                       animations, giftIcons, false);
			
			// Tokens are rebuilt from the whole list so they stay paired by index with animations.
			animationTokens.Clear();
			
			for (var i = 0; i < animations.Count; i++)
				animationTokens.Add(animations[i].token);
		}
		
		private void RemoveOldRewards()
		{
			for (var i = 0; i < animations.Count; i++)
			{
				var old = animations[i];
				old.Abort(animationTokens[i]);
			}
			
			animations.Clear();
			animationTokens.Clear();
			
			for (var i = 0; i < giftIcons.Count; i++)
			{
				var giftIcon = giftIcons[i];
				if (giftIcon)
					Destroy(giftIcon);
			}
			
			giftIcons.Clear();
		}
		
		#endregion
	}
}
