/*
 * Fills one tier slot with icons for the tier's rewards. A slot with no rewards is hidden. A slot
 * with one reward shows its icon at full opacity. With several rewards, the icons are shown one at
 * a time in a sequence that loops forever, and that looping action is appended to the caller's
 * list so the caller can abort it. Each icon instance is also appended to the caller's list so the
 * caller can destroy it.
 */
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using ObscuredTypes = CodeStage.AntiCheat.ObscuredTypes;

namespace CaldaDex.Popups
{
	public static class ChallengesPopupShared
	{
		//
		// Consts
		//

		private const float ANIM_TIER_VISIBLE_DURATION = 3f;
		private const float ANIM_TIER_SWITCH_DURATION = 0.3f;
		
		//
		// Public methods
		//
		
		public static void RewardsAnimation(DataLibrary dataLibrary, UISpriteDictionarySerializableObject giftIconsDictionary, 
		                                    GameObject tierSlot, GameObject giftIconPrefab,
		                                    ChallengeControllerInternals.ChallengeRewardTier rewardTier, 
		                                    List<BaseAction> generateActionList, 
		                                    List<GameObject> generateGiftIcons, 
		                                    bool useTierTresholdAsTitle)
		{
			var numRewards = rewardTier.rewards.Length;
			// An empty tier hides the whole slot, title included.
			if (numRewards <= 0)
			{
				tierSlot.SetActive(false);
				return;
			}
			
			var titleTransform = tierSlot 
				? tierSlot.transform.FindInHierarchyByName("Title") : null;
			var titleLabel = titleTransform 
				? titleTransform.GetComponent<UILabel>() : null;
			if (titleLabel)
			{
				// The info popup titles each slot with the tier threshold, and the end popup uses
				// a generic rewards title.
				if (useTierTresholdAsTitle)
					titleLabel.SetLocalizationKey("challenge_progress_info.tier_treshold", rewardTier.treshold);
				else
					titleLabel.SetLocalizationKey("challenge_progress_info.rewards");
			}
			
			// This is decided from the array length before any gift lookup, so entries skipped
			// below still count toward it.
			var multipleRewards = numRewards > 1;
			var rewardsSequence = multipleRewards ? Sequence.Give() : null;
			for (var rewardIdx = 0; rewardIdx < numRewards; rewardIdx++)
			{
				var reward = rewardTier.rewards[rewardIdx];
				
				var gift = dataLibrary.gameData.GetGiftByID(reward.giftID);
				// A reward whose gift id is not in the game data gets no icon.
				if (gift == null)
					continue;
				
				var giftTypeString = gift.type.ToString();
				
				var instance = (GameObject) Object.Instantiate(giftIconPrefab);
				var giftIcon = instance.GetComponent<ChallengeInfoTierIcon>();
				UIAtlas atlas;
				string name;
				giftIconsDictionary.dictionary.GetAtlasAndSpriteName(giftTypeString, out atlas, out name);
				giftIcon.icon.atlas = atlas;
				giftIcon.icon.spriteName = name;
				giftIcon.icon.MakePixelPerfect();
				
				giftIcon.quantity.SetLocalizationKey("challenge_progress_info.reward_quantity", (int)reward.quantity);
				instance.transform.SetParentWithoutLoosingLocalTransforms(tierSlot.transform);
				generateGiftIcons.Add(instance);
				
				if (multipleRewards)
				{
					// Starts invisible so each icon appears only when its own fade-in runs.
					instance.SetUIAlpha(0);
					
					var ui = instance.GetUI();
					var fadeInEase = Garravel.EaseSinOut.Give(UpdateValue.Give(0, 1, ANIM_TIER_SWITCH_DURATION, value => ui.alpha = value));
					var fadeOutEase = Garravel.EaseSinIn.Give(UpdateValue.Give(1, 0, ANIM_TIER_SWITCH_DURATION, value => ui.alpha = value));
					
					rewardsSequence.AddAction(fadeInEase);
					// Each icon takes 0.3 s to fade in, stays visible for 3 s and takes 0.3 s to
					// fade out, so two rewards give a 7.2 s loop.
					rewardsSequence.AddAction(DelayTime.Give(ANIM_TIER_VISIBLE_DURATION));
					rewardsSequence.AddAction(fadeOutEase);
				}
				else
				{
					instance.SetUIAlpha(1);
				}
				
				instance.SetActive(true);
			}
			
			if (multipleRewards)
			{
				var repeat = RepeatForever.Give(rewardsSequence);
				repeat.Start(tierSlot);
				
				// Only the looping action is recorded, and a single reward records nothing.
				generateActionList.Add(repeat);
			}
		}
	}
}
