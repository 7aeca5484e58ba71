/*
 * Decides when to show a Chartboost interstitial and reports its start and end through game
 * events. OnEnter takes the data library and popup factory, hooks the Chartboost callbacks and
 * registers for game events. Each map, chartboost-state or level-completed event runs
 * CheckAndSchedule, which caches an ad once a day has passed and then shows it after a short delay
 * if the conditions still hold. A display stores a timestamp in user data and opens an empty popup
 * held in touchLocker. Dismissal, load failure or a declined show closes that popup and dispatches
 * advertisementFinish.
 */
using Bubble;
using ChartboostSDK;
using Garravel;
using UnityEngine;
using System;

public class ChartBoostController
{
	// ====================================================================================================================
	#region Public interface

	public const string advertisementBegin = "advertisementBegin";
	public const string advertisementFinish = "advertisementFinish";
	public const float showAdTimeOut = 2f;
	/// <summary>
	/// User custom-data key that holds the time of the last displayed ad, stored as a UTC file-time
	/// tick count in string form.
	/// </summary>
	const string prevAdTimeStampKey = "prevAdTimeStamp";
	
	// ====================================================================================================================
	#endregion

	// ====================================================================================================================
	#region Private members

	bool isGameInTheMap = false;
	bool isGameChartboostState = false;
	/// <summary>
	/// Only ever set to true in this class; nothing here resets it.
	/// </summary>
	bool playerPlayedLevelInCurrentSession = false;
	DataLibrary dataLibrary;
	PopupFactory popupFactory;
	Popup touchLocker;
	/// <summary>
	/// Set by OnEnter and cleared by OnExit; CheckAndSchedule and CheckAndShow do nothing while it
	/// is false.
	/// </summary>
	bool isActive = false;
	
	// ====================================================================================================================
	#endregion

	// ====================================================================================================================
	#region Monobehavior methods

	public void OnEnter()
	{
		ApplicationManager applicationManager = ApplicationManager.instance;
		
		dataLibrary = applicationManager.dataLibrary;
		popupFactory = applicationManager.popupFactory;

		// The same handlers serve the interstitial, more-apps and rewarded-video callbacks, and
		// each of them ignores the location argument.
		Chartboost.shouldDisplayInterstitial += ShouldDisplayAdvertisement;
		Chartboost.shouldDisplayMoreApps += ShouldDisplayAdvertisement;
		Chartboost.shouldDisplayRewardedVideo += ShouldDisplayAdvertisement;
		
		Chartboost.didDisplayInterstitial += DidDisplayAdvertisement;
		Chartboost.didDisplayMoreApps += DidDisplayAdvertisement;
		Chartboost.didDisplayRewardedVideo += DidDisplayAdvertisement;
		
		Chartboost.didDismissInterstitial += DidDismissAdvertisement;
		Chartboost.didDismissMoreApps += DidDismissAdvertisement;
		Chartboost.didDismissRewardedVideo += DidDismissAdvertisement;
		
		Chartboost.didFailToLoadInterstitial += DidFailedToLoadAdvertisement;
		Chartboost.didFailToLoadMoreApps += DidFailedToLoadAdvertisement;
		Chartboost.didFailToLoadRewardedVideo += DidFailedToLoadAdvertisement;
		
		EvtBase<EvtDelegate>.Register("levelSelectorEnter", OnLevelSelectorEnter);
		EvtBase<EvtDelegate>.Register("levelSelectorExit", OnLevelSelectorExit);
		EvtBase<EvtDelegate>.Register("gameplaySceneCompleted", OnGamePlaySceneCompleted);
		EvtBase<EvtDelegate>.Register("chartboostStateEnable", OnChartboostStateEnable);
		EvtBase<EvtDelegate>.Register("chartboostStateDisable", OnChartboostStateDisable);

		isActive = true;
	}

	public void OnExit()
	{
		isActive = false;

		EvtBase<EvtDelegate>.Unregister("levelSelectorEnter", OnLevelSelectorEnter);
		EvtBase<EvtDelegate>.Unregister("levelSelectorExit", OnLevelSelectorExit);
		EvtBase<EvtDelegate>.Unregister("gameplaySceneCompleted", OnGamePlaySceneCompleted);
		EvtBase<EvtDelegate>.Unregister("chartboostStateEnable", OnChartboostStateEnable);
		EvtBase<EvtDelegate>.Unregister("chartboostStateDisable", OnChartboostStateDisable);

		CloseTouchLocker();
	}
	
	// --------------------------------------------------------------------------------------------------------------------
	#endregion

	// ====================================================================================================================
	#region Internal/private methods

	bool completed3rdLevel
	{
		// True once unlockedLevel exceeds 3: a value of 4 gives true, 3 gives false.
		get { return dataLibrary.userData.unlockedLevel.GetValue() > 3; }
	}

	bool lastAdWasShownDayAgo
	{
		get
		{
			var prevAdTimeStampKeyValue = (string)dataLibrary.userData.GetCustomData(prevAdTimeStampKey);
			// With no stored timestamp, no ad has been recorded, so one counts as due.
			if (string.IsNullOrEmpty(prevAdTimeStampKeyValue))
			{
				return true;
			}

			var prevAdTime = DateTime.FromFileTimeUtc(Convert.ToInt64(prevAdTimeStampKeyValue));
			// Example: an ad recorded 23 hours ago gives TotalDays of about 0.96, so this returns
			// false for roughly one more hour.
			return (DateTime.UtcNow.Subtract(prevAdTime).TotalDays >= 1);
		}
	}


	bool afterGratifyingParticles
	{
		// Returns the constant true, as notInfoPopup does, so neither changes the result of
		// ShouldDisplayAdvertisement.
		get { return true; }
	}

	bool notInfoPopup
	{
		get { return true; }
	}

	// ====================================================================================================================
	#region Event handlers

	void OnLevelSelectorEnter()
	{
		isGameInTheMap = true;
		CheckAndSchedule();
	}

	void OnLevelSelectorExit()
	{
		isGameInTheMap = false;
	}

	void OnChartboostStateEnable()
	{
		isGameChartboostState = true;
		CheckAndSchedule();
	}

	void OnChartboostStateDisable()
	{
		isGameChartboostState = false;
	}

	void OnGamePlaySceneCompleted()
	{
		playerPlayedLevelInCurrentSession = true;
		CheckAndSchedule();
	}

	void CheckAndSchedule()
	{
		if (!isActive)
		{
			Debug.LogWarning("Can't check and schedule. Controller isn't active.");
			return;
		}

		// Preloads an interstitial so that Show can find one. This is skipped while less than a
		// day has passed since the last ad.
		if (lastAdWasShownDayAgo)
		{
			Cache();
		}

		if (ShouldDisplayAdvertisement(null))
		{
			// The delayed CheckAndShow checks the conditions again, because events such as
			// levelSelectorExit can clear them during the 0.2 second wait.
			Delayed.Call(0.2f, CheckAndShow);
		}
		else
		{
			// A trigger that shows nothing still ends with advertisementFinish, which also closes
			// any open touch locker.
			NotifyAdvertisementFinish();
		}
	}

	void CheckAndShow()
	{
		if (this == null || !isActive)
		{
			return;
		}

		if (ShouldDisplayAdvertisement(null))
		{
			Show();
		}
		else
		{
			NotifyAdvertisementFinish();
		}
	}

	void Show()
	{
		if (Chartboost.hasInterstitial(CBLocation.Default))
		{
			Evt.Dispatch(advertisementBegin);
			Chartboost.showInterstitial(CBLocation.Default);
		}
		else
		{
			NotifyAdvertisementFinish();
		}
	}
	
	void Cache()
	{
		Chartboost.cacheInterstitial(CBLocation.Default);
	}

	void NotifyAdvertisementFinish()
	{
		CloseTouchLocker();
		Evt.Dispatch(advertisementFinish);
	}

	bool ShouldDisplayAdvertisement(CBLocation location)
	{
		// Example: in the map, with a level completed this session, unlocked level 5 and no stored
		// timestamp, the result is true. Leaving the map, or a timestamp less than a day old,
		// makes it false.
		return (isGameInTheMap || isGameChartboostState) && (playerPlayedLevelInCurrentSession && completed3rdLevel && lastAdWasShownDayAgo && afterGratifyingParticles) && notInfoPopup;
	}

	void DidDisplayAdvertisement(CBLocation location)
	{
		// The stamp makes lastAdWasShownDayAgo false for the next 24 hours, which blocks both
		// caching and showing.
		dataLibrary.userData.SetCustomData(prevAdTimeStampKey, DateTime.UtcNow.ToFileTimeUtc().ToString());

		ShowTouchLocker();
		// Listeners may get advertisementBegin twice for one ad: once from Show and again here.
		Evt.Dispatch(advertisementBegin);
	}
	
	void DidDismissAdvertisement(CBLocation location)
	{
		NotifyAdvertisementFinish();
	}
	
	void DidFailedToLoadAdvertisement(CBLocation location, CBImpressionError error)
	{
		NotifyAdvertisementFinish();
	}

	#endregion
	
	// --------------------------------------------------------------------------------------------------------------------

	void ShowTouchLocker()
	{
		// Keeps at most one locker open, and does nothing before OnEnter has set the factory.
		if (touchLocker != null || popupFactory == null)
			return;

		touchLocker = popupFactory.Show("empty", null);
	}

	void CloseTouchLocker()
	{
		if (touchLocker != null)
			touchLocker.Close();

		touchLocker = null;
	}
	// ====================================================================================================================
	#endregion
}
