using System;

namespace Garravel
{
	/// <summary>
	/// A buff that is active until an end time in server seconds. The end time is kept in custom
	/// user data under the buff's name; Update raises onChange when the buff starts or ends and
	/// onTimeChange as its seconds left change (0 when it ends).
	/// </summary>
	public class BuffInterval
	{
		public event Action onChange;
		public event Action<long> onTimeChange;

		public readonly string name;

		/// <summary>
		/// A value that goes with the buff, e.g. the sale percents or the refill rate.
		/// </summary>
		public int customInt1;

		private readonly Func<string, object> getCustomData;
		private readonly Action<string, object> setCustomData;
		private readonly Action synchronizeCustomData;
		private readonly IServerTimeProvider serverTime;

		private bool wasActive;
		private long lastTimeLeft;

		public BuffInterval(string name, Func<string, object> getCustomData, Action<string, object> setCustomData,
			Action synchronizeCustomData, IServerTimeProvider serverTime)
		{
			this.name = name;
			this.getCustomData = getCustomData;
			this.setCustomData = setCustomData;
			this.synchronizeCustomData = synchronizeCustomData;
			this.serverTime = serverTime;
		}

		/// <summary>
		/// End of the buff in server seconds; 0 when it was never applied.
		/// </summary>
		public long endTime
		{
			get { return DataUtils.SafeToLong(getCustomData(name), 0); }
		}

		public long timeLeft
		{
			get { return Math.Max(0, endTime - Now()); }
		}

		public bool isActive
		{
			get { return timeLeft > 0; }
		}

		/// <summary>
		/// Adds the seconds to the buff: from now when it is not active, else to its end.
		/// </summary>
		public void Apply(long seconds)
		{
			if (seconds <= 0)
				return;

			SetEndTime(Math.Max(Now(), endTime) + seconds);
			Update();
		}

		/// <summary>
		/// Takes over the infinite lives pack of an older save (seconds left at its last timestamp),
		/// once: a buff that was stored already keeps its own end.
		/// </summary>
		public void MigrateFromOldVersion(long secondsLeft, long duration, long lastTimestamp)
		{
			if (getCustomData(name) != null)
				return;

			long end = (long)serverTime.TimestampInSecondsLocalToServer(lastTimestamp) + secondsLeft;
			SetEndTime(secondsLeft > 0 ? end : 0);
			Update();
		}

		public void Update()
		{
			long left = timeLeft;
			bool active = left > 0;
			if (left != lastTimeLeft)
			{
				lastTimeLeft = left;
				DataUtils.SafeCall(onTimeChange, left);
			}
			if (active != wasActive)
			{
				wasActive = active;
				DataUtils.SafeCall(onChange);
			}
		}

		private void SetEndTime(long value)
		{
			setCustomData(name, value);
			synchronizeCustomData();
		}

		private long Now()
		{
			return (long)serverTime.TimestampInSecondsLocalToServer(TimeUtils.GetTimestampInSeconds());
		}
	}
}
