/*
 * Shows the daily-video button only while the data library reports the video available, and keeps
 * its animationTarget bobbing. While the video is unavailable, it schedules one precise check for
 * when the data library says it becomes available; checkIsScheduled keeps at most one check
 * pending. The dailyVideoWatched event and server-time updates re-run the check. A shift in the
 * server-time offset beyond the tolerance replaces the pending check, since its time came from the
 * old offset.
 */
using UnityEngine;

using Garravel;

[RequireComponent(typeof(UIButton))]
public class UIDailyVideoButton : MonoBehaviour
{
    const float SERVER_TIME_OFFSET_CHANGE_TOLLERANCE = 300.0f; // 5 minut

    public GameObject animationTarget;

    private DataLibrary dataLibrary;
    private IServerTimeProvider serverTimeProvider;
    private Scheduler scheduler;
    private UIButton button;
    private ActionHolder buttonAnimation = new ActionHolder();
    private bool checkIsScheduled = false;
    /// <summary>
    /// Offset in seconds, server offset plus error offset, recorded at enable or at the last change
    /// that exceeded the tolerance.
    /// </summary>
    private float lastServerTimeOffset;

    void Awake()
	{
        button = GetComponent<UIButton>();
	}

    protected void OnEnable()
    {
        var appManager = ApplicationManager.instance;
        dataLibrary = appManager.dataLibrary;
        serverTimeProvider = appManager.backendController;
        scheduler = Scheduler.Instance;

        // Not animated, so the button shows its correct state at once when enabled. No reschedule
        // is needed because nothing is pending yet.
        CheckIfItIsTimeForDailyVideo(false, false);
        StartButtonAnimation();

        EvtBase<EvtDelegate>.Register("dailyVideoWatched", OnDailyVideoWatchedFlagChange);

        serverTimeProvider.RegisterForLastKnownServerTimeChange(OnLastKnownServerTimeChange);
        lastServerTimeOffset = (float)(serverTimeProvider.ServerTimeOffset + serverTimeProvider.ErrorOffset).TotalSeconds;
    }	

    protected void OnDisable()
    {
        if (serverTimeProvider != null)
        {
            serverTimeProvider.UnregisterForLastKnownServerTimeChange(OnLastKnownServerTimeChange);
        }
        EvtBase<EvtDelegate>.Unregister("dailyVideoWatched", OnDailyVideoWatchedFlagChange);
        buttonAnimation.CancelAction();
        // UnscheduleCheck must run before scheduler is cleared, because it uses scheduler to drop
        // the pending check. OnEnable fetches all three references again.
        UnscheduleCheck();
        dataLibrary = null;
        serverTimeProvider = null;
        scheduler = null;
    }
	
    void OnDailyVideoWatchedFlagChange()
    {
        CheckIfItIsTimeForDailyVideo(true, true);
    }

    /// <summary>
    /// This parameterless overload is the delegate handed to the scheduler. Schedule and unschedule
    /// both pass it, so they refer to the same callback.
    /// </summary>
    private void CheckIfItIsTimeForDailyVideo()
    {
        CheckIfItIsTimeForDailyVideo(true, false);
    }

    private void CheckIfItIsTimeForDailyVideo(bool animated, bool reschedule)
    {
        bool isTime = dataLibrary.IsTimeForDailyVideo();
        if (isTime)
        {
            ShowButton(true, animated);
            UnscheduleCheck();
        }
        else
        {
            ShowButton(false, animated);
            // Dropping the pending check first lets ScheduleCheck compute a new time; otherwise
            // ScheduleCheck returns early while a check is pending.
            if (reschedule)
            {
                UnscheduleCheck();
            }
            ScheduleCheck();
        }
    }

    private void ScheduleCheck()
    {
        if (checkIsScheduled)
        {
            return;
        }
        checkIsScheduled = true;
        var time = dataLibrary.WhenDailyVideoWillBeAvailable();
        scheduler.PreciseSchedule(this.CheckIfItIsTimeForDailyVideo, time.localTimeWorstForward);
    }

    private void UnscheduleCheck()
    {
        if (!checkIsScheduled)
        {
            return;
        }
        checkIsScheduled = false;
        if (scheduler != null)
        {
            scheduler.PreciseUnschedule(this.CheckIfItIsTimeForDailyVideo);
        }
    }

    /// <summary>
    /// The button is enabled exactly when shown. An animated change fades alpha over 0.3 s; an
    /// instant change first stops running UI tweens so they cannot overwrite the alpha set here.
    /// </summary>
    private void ShowButton(bool show, bool animated)
    {
        var go = gameObject;
        var target = show ? 1.0f : 0.0f;
        button.isEnabled = show;
        if (animated)
        {
            TweenAlpha.Begin(go, 0.3F, target);
        }
        else
        {
            go.DisableUITweens(true);
            go.SetUIAlpha(target);
        }
    }

    private void StartButtonAnimation()
    {
        var moveUp = EaseSineInOut.Give(MoveLocalBy.Give(Vector3.up * 10.0f, 2.0f));
        var moveDown = EaseSineInOut.Give(MoveLocalBy.Give(Vector3.down * 10.0f, 2.0f));
        var sequence = Sequence.Give(moveUp, moveDown);
        var repeat = RepeatForever.Give(sequence);
        buttonAnimation.StartAction(repeat, animationTarget);
    }

    private void OnLastKnownServerTimeChange(System.DateTime serverTime)
    {
        float serverTimeOffset = (float)(serverTimeProvider.ServerTimeOffset + serverTimeProvider.ErrorOffset).TotalSeconds;

        // Example: with a baseline of 100 s, a new offset of 500 s differs by 400, so the baseline
        // becomes 500 and the check is rescheduled. A new offset of 350 s differs by only 250, so
        // the baseline stays 100 and later drift keeps being measured from it.
        bool timeOffsetChange = Mathf.Abs(serverTimeOffset - lastServerTimeOffset) > SERVER_TIME_OFFSET_CHANGE_TOLLERANCE;
        if (timeOffsetChange)
        {
            lastServerTimeOffset = serverTimeOffset;
        }
        CheckIfItIsTimeForDailyVideo(true, timeOffsetChange);
    }

    private class Log : GameLogGeneric<UIDailyVideoButton.Log>
    {
    }
}
