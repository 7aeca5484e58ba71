using System;
using Garravel;
using CodeStage.AntiCheat.ObscuredTypes;

/// <summary>
/// Drives life regeneration: while lives are below max or infinite lives are active, a 0.25-second
/// tick adds lives as whole refill periods elapse since livesRefillStartTime.
/// </summary>
public class LifeRefill
{
	/// <summary>
	/// Lifes refiller OR Infinite life buff shuld be active starting from this callback.
	/// </summary>
	private event Action onRefillBegin;
	/// <summary>
	/// Fires every N seconds.
	/// First argument is a time (seconds) to refull all lifes.
	/// Second argument is a time (seconds) to refull one life.
	/// </summary>
	private event Action<int, int> onRefillUpdate;
	/// <summary>
	/// Lifes refiller OR Infinite life buff ARE NOT active starting from this callback.
	/// </summary>
	private event Action onRefillEnd;

	private DataLibrary dataLibrary;
	private Scheduler scheduler;

	private bool timerIsRunning;
	private bool isRegistered;

	private long prevTimeToFullRefill;

	/// <summary>
	/// The time (seconds) to refull one life (based on Maximum), not depending on buffs.
	/// </summary>
	private ObscuredLong _singleLifeRefillTime;
	private long singleLifeRefillTime
	{
		get
		{
			// Base refill time divided by the buff rate, e.g. 1800 s with rate 3 gives 600 s per
			// life.
			return (long)Math.Round(_singleLifeRefillTime / singleLifeRefillTimeRate);
		}
		set
		{
			_singleLifeRefillTime = value;
		}
	}

	/// <summary>
	/// if BuffLivesFillRate is INACTIVE, it is set to 1
	/// if BuffLivesFillRate is ACTIVE, it is set to:
	/// 2 - means regeneration takes 2 times longer, BUT buff is 2 times more efficient
	/// 3 - means regeneration takes 3 times longer, BUT buff is 3 times more efficient
	/// </summary>
	private double singleLifeRefillTimeRate
	{
		get
		{
			// Infinite lifes buff should not affect this rate (always equal 1)
			return buffLivesFillRate.isActive ? (int)buffLivesFillRate.customInt1 : 1;
		}
	}

	private Garravel.BuffInterval infiniteLifesBuff;
	private Garravel.BuffInterval buffLivesFillRate;

	public LifeRefill(DataLibrary dataLibrary, BuffInterval infiniteLifesBuff, BuffInterval buffLivesFillRate)
	{
		// INITIALIZE
		this.dataLibrary = dataLibrary;

		// Infinite lifes
		this.infiniteLifesBuff = infiniteLifesBuff;

		// Regeneration rate
		this.buffLivesFillRate = buffLivesFillRate;
		// Rate buff changes may need the timer started.
		buffLivesFillRate.onChange += CheckIfTimerShouldStart;

		// REGISTER
		dataLibrary.onSynchronizationWillBePerformed += OnSynchronizationWillBePerformed;
		dataLibrary.onGameDataWillChange += OnGameDataWillChange;
		dataLibrary.onGameDataWasChanged += OnGameDataWasChanged;
		dataLibrary.onUserWillSwitch += OnUserWillSwitch;
		dataLibrary.onUserWasSwitched += OnUserWasSwitched;

		// CACHE VALUES
		UpdatedCachedValues();

		// Register also starts the timer if needed; scheduler is set afterwards, so StartTimer
		// fetches the instance itself in that case.
		Register();

		this.scheduler = Scheduler.Instance;
		this.scheduler.Required();
	}

	#region Interface

	public void Cleanup()
	{
		onRefillBegin = null;
		onRefillEnd = null;
		onRefillUpdate = null;

		if (timerIsRunning)
		{
			StopTimer();
		}

		if (dataLibrary != null)
		{
			dataLibrary.onSynchronizationWillBePerformed -= OnSynchronizationWillBePerformed;
			dataLibrary.onGameDataWillChange -= OnGameDataWillChange;
			dataLibrary.onGameDataWasChanged -= OnGameDataWasChanged;
			dataLibrary.onUserWillSwitch -= OnUserWillSwitch;
			dataLibrary.onUserWasSwitched -= OnUserWasSwitched;
		}

		Unregister();
	}

	public bool InfiniteLives
	{
		get
		{
			return infiniteLifesBuff.isActive;
		}
	}

	public bool RefillerWorks
	{
		get
		{
			return timerIsRunning;
		}
	}

	public void RegisterOnBegin(Action action)
	{
		onRefillBegin += action;
	}

	public void UnregisterOnBegin(Action action)
	{
		onRefillBegin -= action;
	}

	public void RegisterOnUpdate(Action<int, int> action)
	{
		if (action == null)
		{
			throw new ArgumentNullException();
		}

		// Add to action list
		onRefillUpdate += action;

		// Execute now with right value, don't wait next scheduler job execution
		if (timerIsRunning)
		{
			// Values are clamped to zero, so a finished refill reports 0 and 0.
			int timeToAll, timeToNext;
			GetTimeLeft(out timeToAll, out timeToNext);

			action(timeToAll, timeToNext);
		}
	}

	public void UnregisterOnUpdate(Action<int, int> action)
	{
		onRefillUpdate -= action;
	}

	public void RegisterOnEnd(Action action)
	{
		onRefillEnd += action;
	}

	public void UnregisterOnEnd(Action action)
	{
		onRefillEnd -= action;
	}

	public void RegisterOnInfiniteLifeTimeUpdate(Action<long> action)
	{
		infiniteLifesBuff.onTimeChange += action;
	}

	public void UnregisterOnInfiniteLifeTimeUpdate(Action<long> action)
	{
		infiniteLifesBuff.onTimeChange -= action;
	}

	public void RegisterOnInfiniteLivesChange(Action action)
	{
		infiniteLifesBuff.onChange += action;
	}

	public void UnregisterOnInfiniteLivesChange(Action action)
	{
		infiniteLifesBuff.onChange -= action;
	}

	/// <summary>
	/// Get time (seconds) to refill all lifes.
	/// </summary>
	/// <param name="timeToAll">Seconds left to full refill.</param>
	public void GetTimeLeft(out int timeToAll,
		out int timeToNext)
	{
		var scalar = dataLibrary.userData.lives;

		// Read
		var max = scalar.GetMaxValue();
		var current = scalar.GetValue();
		var singleRefillTime = singleLifeRefillTime;

		// In order to prevent instant refill on rate change we need to convert from old rate to new rate.
		UpdateLivesRefillStartTime();
		// Restriction "rate can only increase or decrease" guarantee we don't take time from past (lifes refill start time)
		var refillStartTime = dataLibrary.userData.livesRefillStartTime;

		var now = (long)TimeUtils.GetTimestampInSeconds();

		// Time to refull
		var endTimestamp = refillStartTime + (max - current) * singleRefillTime;
		// Next life is one period from the start time, which OnTimeTick advances per life added.
		var endNextTimestamp = refillStartTime + singleRefillTime;

		long rawTimeToAll = (endTimestamp - now);
		long rawTimeToNext = (endNextTimestamp - now);

		if (rawTimeToAll < 0)
		{
			rawTimeToAll = 0;
		}

		if (rawTimeToNext < 0)
		{
			rawTimeToNext = 0;
		}

		timeToAll = (int)rawTimeToAll;
		timeToNext = (int)rawTimeToNext;
	}

	/// <summary>
	/// Inf life time left (seconds).
	/// If infinite life buff is not set, returns 0;
	/// </summary>
	public long GetInfiniteLivesTimeLeft()
	{
		return infiniteLifesBuff.isActive ? infiniteLifesBuff.timeLeft : 0;
	}

	#endregion

	/// <summary>
	/// Rescales elapsed time when the rate changes so progress carries over, e.g. 900 s elapsed,
	/// rate 1 to 3, becomes 300 s; rate 3 to 1 turns 300 s back into 900 s.
	/// </summary>
	private void UpdateLivesRefillStartTime()
	{
		var prevRate = dataLibrary.userData.livesRefillStartTimeRate;
		var currentRate = singleLifeRefillTimeRate;
		if (prevRate != currentRate)
		{
			var refillStartTime = dataLibrary.userData.livesRefillStartTime;

			var now = (long)TimeUtils.GetTimestampInSeconds();
			var elapsed = now - refillStartTime;

			long newElapsed;
			if (currentRate > prevRate)
			{
				newElapsed = (long)Math.Round((double)elapsed / currentRate);
			}
			else
			{
				// prevRate > currentRate
				newElapsed = (long)Math.Round((double)elapsed * prevRate);
			}

			var newRefillStartTime = now - newElapsed;

			// Rate is stored with the new start time so the conversion happens once per change.
			dataLibrary.userData.livesRefillStartTimeRate = (long)currentRate;
			dataLibrary.userData.livesRefillStartTime = newRefillStartTime;

			UnityEngine.Debug.LogError("Update elapsed time from " + elapsed + " to " + newElapsed);
		}
	}

	private void Register()
	{
		// Lives handlers attach only once and only when user data exists; infinite-buff handlers
		// attach on every call, so Register and Unregister must stay paired.
		if (dataLibrary != null && dataLibrary.userData != null && dataLibrary.userData.lives != null && !isRegistered)
		{
			isRegistered = true;

			var ud = dataLibrary.userData;

			var scalar = ud.lives;
			scalar.onChange += OnLivesChange;
			scalar.onMinMaxChange += OnLivesMinMaxChange;

			// Migrate from PackData
			long buffSecondsLeft;
			if (ud.GetInfiniteLivesPackData(out buffSecondsLeft))
			{
				infiniteLifesBuff.MigrateFromOldVersion(buffSecondsLeft, ud.GetInfiniteLivesDuration(), ud.GetInfiniteLivesPackLastTimestamp());
			}
		}

		infiniteLifesBuff.onTimeChange += OnInfTimeChange;
		infiniteLifesBuff.onChange += OnInfChange;

		CheckIfTimerShouldStart();
	}

	private void Unregister()
	{
		infiniteLifesBuff.onTimeChange -= OnInfTimeChange;
		infiniteLifesBuff.onChange -= OnInfChange;

		if (dataLibrary != null && dataLibrary.userData != null && dataLibrary.userData.lives != null && isRegistered)
		{
			isRegistered = false;

			var scalar = dataLibrary.userData.lives;
			scalar.onChange -= OnLivesChange;
			scalar.onMinMaxChange -= OnLivesMinMaxChange;
		}
	}

	private void OnInfTimeChange(long endTime)
	{
		if (endTime == 0)
		{
			StopTimer();
			CheckIfTimerShouldStart();
		}
	}

	private void OnInfChange()
	{
		StopTimer();
		CheckIfTimerShouldStart();
	}

	private void OnUserWillSwitch()
	{
		Unregister();
	}

	private void OnUserWasSwitched()
	{
		Register();
	}

	private void OnSynchronizationWillBePerformed()
	{
		
	}

	private void OnGameDataWillChange()
	{
		Unregister();
	}

	private void OnGameDataWasChanged()
	{
		UpdatedCachedValues();
		Register();
	}

	/// <summary>
	/// fire when
	/// 1. after losing level (refill start time = now + refill seconds)
	/// 2. after cloud score update (CloudScore refresh).
	/// 3. after life add (as editor console command)
	/// 4. after IAP (like CloudScore refresh).
	/// </summary>
	private void OnLivesChange(int oldValue, int newValue, int diff)
	{
		// A life loss while full starts the refill clock now; with the refiller running, the
		// existing clock keeps going.
		if (diff < 0)
		{
			if (!RefillerWorks)
			{
				dataLibrary.userData.livesRefillStartTime = (long)TimeUtils.GetTimestampInSeconds();
				dataLibrary.Synchronize(false);
			}
		}

		CheckIfTimerShouldStart();
	}

	private void OnLivesMinMaxChange(int oldMin, int newMin, int oldMax, int newMax)
	{
		// 1. when maximun life count incease (can lead to case when "current lives count != max lives count")
		// 2. when minimum (level lives count) is increased

		if (oldMax < newMax)
		{
			if (!RefillerWorks)
			{
				dataLibrary.userData.livesRefillStartTime = (long)TimeUtils.GetTimestampInSeconds();
				dataLibrary.Synchronize(false);
			}
		}

		CheckIfTimerShouldStart();
	}

	private void CheckIfTimerShouldStart()
	{
		// SHOULD START if lives are not full or have active infinite life
		bool shouldStart = !dataLibrary.userData.lives.IsMax()|| infiniteLifesBuff.isActive;

		// think about timer state
		if (shouldStart == timerIsRunning)
		{
			return;
		}

		// update timer
		if (shouldStart)
		{
			StartTimer();
		}
		else
		{
			StopTimer();
		}
	}

	private void StartTimer()
	{
		timerIsRunning = true;

		// начнем тик каждые 0.25 секунд
		if (scheduler == null)
		{
			scheduler = Scheduler.Instance;
			scheduler.Required();
		}

		prevTimeToFullRefill = -1;

		// Repeat count -1 keeps ticking until StopTimer unschedules it.
		scheduler.Schedule(OnTimeTick, 0.25f, -1);

		DataUtils.SafeCall(onRefillBegin);

		// сразу обновим все
		OnTimeTick();
	}

	private void StopTimer()
	{
		timerIsRunning = false;

		if (scheduler != null)
		{
			scheduler.Unschedule(OnTimeTick);
		}

		DataUtils.SafeCall(onRefillEnd);
	}

	/// <summary>
	/// Core logic for refilling lives both active and inactive infinite life.
	/// </summary>
	private void OnTimeTick()
	{
		var scalar = dataLibrary.userData.lives;

		// Read
		var max = scalar.GetMaxValue();
		var current = scalar.GetValue();
		var now = (long)TimeUtils.GetTimestampInSeconds();

		// update infinite option state
		infiniteLifesBuff.Update();

		// Full refill if infinite
		if (infiniteLifesBuff.isActive)
		{
			if (current < max)
			{
				// make it full here silently. we suppose that lifes refiller must be silent
				// and fill all lifes quitly without any other game logic consequences
				// (we don't wanna trigger onChange and onMinMaxChange to handle it as positive IAP)
				scalar.SetValue(max);
			}
		}
		else
		{
			var singleRefillTime = singleLifeRefillTime;

			// In order to prevent instant refill on rate change we need to convert from old rate to new rate.
			UpdateLivesRefillStartTime();
			// Restriction "rate can only increase or decrease" guarantee we don't take time from past (lifes refill start time)
			long refillStartTime = dataLibrary.userData.livesRefillStartTime;

			// Time to refull all
			long endTimestamp = refillStartTime + (max - current) * singleRefillTime;

			// A zero refill time would divide by zero below; the tick then does nothing.
			if (singleRefillTime < 1)
			{
				return;
			}

			long refillTime = now - refillStartTime;
			// Start time in the future, e.g. after a clock change, counts as no elapsed time.
			if (refillTime < 0)
			{
				refillTime = 0;
			}
			long timeToRefullCurrent = endTimestamp - now;
			if (timeToRefullCurrent < 0)
			{
				timeToRefullCurrent = 0;
			}
			// Listeners hear only when the full-refill countdown changes, and prevTimeToFullRefill
			// updates only if someone listens.
			if(prevTimeToFullRefill != timeToRefullCurrent)
			{
				long endNextTimestamp = refillStartTime + singleRefillTime;
				long timeToNextCurrent = endNextTimestamp - now;
				if(timeToNextCurrent < 0)
				{
					timeToNextCurrent = 0;
				}

				if(onRefillUpdate != null)
				{
					prevTimeToFullRefill = timeToRefullCurrent;
					onRefillUpdate((int)timeToRefullCurrent, (int)timeToNextCurrent);
				}
			}

			// Time to refull one
			long lifesToAdd = refillTime / singleRefillTime;
			// Whole periods only; the remainder stays in the advanced start time, e.g. 1300 s
			// elapsed with 600 s per life adds 2 and carries 100 s.
			if (lifesToAdd >= 1)
			{
				refillStartTime += lifesToAdd * singleRefillTime;
				dataLibrary.userData.livesRefillStartTime = refillStartTime;

				// silent values change
				scalar.Add((int)lifesToAdd);

				// Synchronize
				dataLibrary.Synchronize(false);
			}
		}
	}

	/// <summary>
	/// Base time is reread from game data after it changes; the buff rate is applied on every read.
	/// </summary>
	private void UpdatedCachedValues()
	{
		var gd = dataLibrary.gameData;

		singleLifeRefillTime = gd.LifeRefilTimeInSeconds;
	}
}
