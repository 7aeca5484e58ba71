/*
 * Shows a slide-in banner whenever the achievements controller reports a newly completed
 * achievement, and shows only one banner at a time. OnNewAchievementComplete queues the ID.
 * DisplayNextAchievement starts a banner only when none is running. The banner's final Call step
 * (OnNotificationCompleted) or its abort handler clears notificationAnimation, which lets the next
 * queued ID show. Awake builds the icon lookup and subscribes, so it must run before any event
 * arrives.
 */
using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;

public class AchievementNotificationCenter : MonoBehaviour
{
	/// <summary>
	/// Inspector pairing of an icon object with the achievement ID it illustrates.
	/// </summary>
	[Serializable]
	public class Icon
	{
		[NotEmptyReference]
		public GameObject icon;
		public int achievementID;
	}
	
	[NotEmptyReference]
	public Transform notificationContainer;
	[NotEmptyReference]
	public UILabel notificationTitle;

	public Icon[] icons;
	
	public Vector3 onScreenPosition;
	public Vector3 outScreenPosition;
	
	public float stayDuration = .3f;
	public float moveInDuration = .3f;
	public float moveOutDuration = .3f;
	
	/// <summary>
	/// Built in Awake from icons; when two entries share an ID, the later entry wins.
	/// </summary>
	private readonly Dictionary<int, Icon> iconByAchievementID = new Dictionary<int, Icon>();
	private readonly List<int> achievementsQueue = new List<int>();
	
	private AchievementsController achievementController;
	/// <summary>
	/// Non-null while a banner sequence is running; DisplayNextAchievement uses it as its gate.
	/// </summary>
	private BaseAction notificationAnimation;
	/// <summary>
	/// Read when the sequence starts and passed back to Abort, so OnDestroy cancels that same run.
	/// </summary>
	private ulong notificationAnimationToken;
	
	#region Unity methods	
	
	private void Awake()
	{
		if (notificationContainer)
			notificationContainer.localPosition = outScreenPosition;
		
		for (var i = 0; i < icons.Length; i++)
		{
			var icon = icons[i];
			iconByAchievementID[icon.achievementID] = icon;
			icon.icon.SetActive(false);
		}
		
		// If there is no application manager or controller, the component disables itself and
		// never subscribes, so no banners appear.
		var applicationManager = ApplicationManager.instance;
		if(applicationManager == null)
		{
			enabled = false;
			return;
		}

		achievementController = applicationManager.achievementsController;
		if (achievementController == null)
		{
			enabled = false;
			return;
		}
		achievementController.onNewAchievementComplete += OnNewAchievementComplete;
	}
	
	private void OnDestroy()
	{
		if (achievementController != null)
			achievementController.onNewAchievementComplete -= OnNewAchievementComplete;
		
		if (notificationAnimation != null)
			notificationAnimation.Abort(notificationAnimationToken);
		
		achievementController = null;
		notificationAnimation = null;
	}
	
	#endregion
	
	private void OnNewAchievementComplete(int achievementId)
	{
		achievementsQueue.Add(achievementId);
		DisplayNextAchievement();
	}
	
	private void OnNotificationCompleted()
	{
		notificationAnimation = null;
		DisplayNextAchievement();
	}
	
	private void DisplayNextAchievement()
	{
		// Returning here keeps banners from overlapping; queued IDs wait until
		// OnNotificationCompleted runs.
		if (notificationAnimation != null || achievementsQueue.Count <= 0)
			return;
		
		var achievementId = achievementsQueue.Pop();
		
		// For example, ID 12 gives the localization key "achievement.12".
		var achievementTitleText = "achievement." + achievementId;
		
		// Hides the previous banner's icon first; an ID with no configured icon shows only the
		// title.
		DisableAllAchievementIcons();
		
		Icon icon;
		if (iconByAchievementID.TryGetValue(achievementId, out icon) && icon != null && icon.icon != null)
			icon.icon.SetActive(true);
		
		if (notificationTitle)
			notificationTitle.SetLocalizationKey(achievementTitleText);
		
		var animationTarget = notificationContainer.gameObject;
		
		var moveIn = EaseSinOut.Give(MoveLocalTo.Give(onScreenPosition, moveInDuration, false));
		var stay = DelayTime.Give(stayDuration);
		var moveOut = EaseSinIn.Give(MoveLocalTo.Give(outScreenPosition, moveOutDuration, false));
		var notificationComplete = Call.Give(OnNotificationCompleted);
		
		// Runs in order: an ease-out slide to onScreenPosition, a wait of stayDuration, an ease-in
		// slide back out, then OnNotificationCompleted, which chains the next banner.
		var animation = Sequence.Give(moveIn, stay, moveOut, notificationComplete);
		
		// On abort, the gate is cleared and the container snaps off-screen; the `this` check skips
		// this once the component is a destroyed Unity object.
		animation.onAbort += () => {
			if (this)
			{
				notificationAnimation = null;
				if (animationTarget != null)
					animationTarget.transform.localPosition = outScreenPosition;
			}
		};
		
		notificationAnimation = animation;
		notificationAnimationToken = animation.token;
		notificationAnimation.Start(animationTarget);
	}
	
	private void DisableAllAchievementIcons()
	{
		for (var i = 0; i < icons.Length; i++)
		{
			var icon = icons[i];
			icon.icon.SetActive(false);
		}
	}
}
