/*
 * Drives a map button for the daily free spin: it shows a locked or unlocked look and a label that
 * reads available, checking server time, time check failed, or a countdown to restock, and a tap
 * dispatches a flow event. OnEnable subscribes to server time changes and the "dailyFreeSpinUsed"
 * event, and both rerun CheckAndReschedule. Refresh runs every frame from Update. While the spin
 * is unavailable, Refresh also runs from a repeating scheduler callback, which it cancels once the
 * spin becomes available. OnDisable removes all three hooks.
 */
using Garravel;
using System;
using UnityEngine;

namespace GameMap
{
  public class SpinnerButton : MonoBehaviour
  {
    [NotEmptyReference]
    public GameObject lockedState;

    [NotEmptyReference]
    public GameObject unlockedState;

    [NotEmptyReference]
    public UILabel label;

    private BackendController backendController;
    private IServerTimeProvider serverTime;
    private DataLibrary dataLibrary;
    /// <summary>
    /// Guards the scheduler callback so ScheduleRefresh never registers it twice and
    /// UnscheduleRefresh only cancels a callback that was registered.
    /// </summary>
    private bool refreshScheduled;

    private void Update()
    {
      Refresh();
    }

    protected void OnEnable()
    {
      ApplicationManager apman = ApplicationManager.instance;
      backendController = apman.backendController;
      dataLibrary = apman.dataLibrary;
      serverTime = dataLibrary.serverTime;
      serverTime.RegisterForLastKnownServerTimeChange(
        OnLastKnownServerTimeChange);
      CheckAndReschedule();
      EvtBase<EvtDelegate>.Register("dailyFreeSpinUsed", CheckAndReschedule);
    }

    protected void OnDisable()
    {
      if (serverTime != null)
      {
        serverTime.UnregisterForLastKnownServerTimeChange(
          OnLastKnownServerTimeChange);
      }
      EvtBase<EvtDelegate>.Unregister(
        "dailyFreeSpinUsed", CheckAndReschedule);
      UnscheduleRefresh();
    }

    private void CheckAndReschedule()
    {
      bool isSpinnerUnlocked = dataLibrary.IsSpinnerUnlocked();
      lockedState.SetActive(!isSpinnerUnlocked);
      unlockedState.SetActive(isSpinnerUnlocked);
      Refresh();
      // The repeating refresh is only set up before the free spin time arrives; Refresh itself
      // cancels it once availability turns true.
      if (!dataLibrary.IsTimeForDailyFreeSpin())
      {
        ScheduleRefresh();
      }
    }

    private void ScheduleRefresh()
    {
      if (refreshScheduled)
      {
        return;
      }
      refreshScheduled = true;
      Scheduler scheduler = Scheduler.Instance;
      scheduler.Schedule(Refresh, 0f, 1u, -1, null);
    }

    private void UnscheduleRefresh()
    {
      if (!refreshScheduled)
      {
        return;
      }
      refreshScheduled = false;
      Scheduler scheduler = Scheduler.Instance;
      // The Unity object truth test skips Unschedule when the scheduler instance is missing or
      // destroyed.
      if (scheduler)
      {
        scheduler.Unschedule(Refresh);
      }
    }

    private void Refresh()
    {
      var availability = dataLibrary.dailySpin;
      bool available = availability.isAvailable;
      bool waitsForTimeSynchronization = false;
      bool requireTimeSynchronization = false;
      if (available)
      {
        UnscheduleRefresh();
      }
      else
      {
        waitsForTimeSynchronization = availability.waitsForTimeSynchronization;
        requireTimeSynchronization = availability.requireTimeSynchronization;
        // A server time check is started only when one is required and none is already awaited, so
        // refreshes running every frame do not start a new check each time.
        if (requireTimeSynchronization && !waitsForTimeSynchronization)
        {
          backendController.CheckServerTime();
        }
      }
      if (label)
      {
        LocalisedValueData data;
        if (available)
        {
          data = "spinner_button.unlocked".Localize();
        }
        else if (requireTimeSynchronization)
        {
          // The failure text appears only when the last check failed and no retry is running.
          // Otherwise the label keeps saying it is checking.
          if (backendController.LastTimeCheckFail
            && !backendController.IsTimeCheckInProgress)
          {
            data = "spinner_button.last_check_fail".Localize();
          }
          else
          {
            data = "spinner_button.checking".Localize();
          }
        }
        else
        {
          const string MINUTES_FORMAT = "d2";
          const string SECONDS_FORMAT = "d2";
          long totalSeconds = availability.estimatedSecondsToRestock;
          long hours, minutes, seconds;
          // Hours are printed as is, while "d2" pads minutes and seconds to two digits, so 5
          // becomes "05".
          TimeUtils.SplitTotalSecondsToHoursMinutesAndSeconds(
            totalSeconds, out hours, out minutes, out seconds);
          data = "spinner_button.time_to_unlock".Localize(
            hours.ToString(), 
            minutes.ToString(MINUTES_FORMAT), 
            seconds.ToString(SECONDS_FORMAT));
        }
        label.SetLocalizationData(data);
      }
    }

    /// <summary>
    /// The time value is ignored; any change reruns the full lock check and rescheduling.
    /// </summary>
    private void OnLastKnownServerTimeChange(DateTime lastKnownServerTime)
    {
      CheckAndReschedule();
    }

    /// <summary>
    /// A tap on the button asks the map for the spinner.
    /// </summary>
    private void OnClick()
    {
      Evt.Dispatch("flowEventMapSpinnerClick");
    }
  }
}
