using System;

namespace Garravel
{
	/// <summary>
	/// Something the player may take once per interval (the daily video, the daily free spin). The
	/// server time of the last use is kept in custom user data under the name; it is available
	/// again one interval later, by the server time.
	/// </summary>
	public class PeriodicallyAvailability
	{
		private readonly string name;
		private readonly TimeSpan interval;
		private Func<string, object> getCustomData;
		private Action<string, object> setCustomData;
		private Action synchronizeCustomData;
		private Action synchronizeTime;
		private IServerTimeProvider serverTime;

		public PeriodicallyAvailability(string name, TimeSpan interval, Func<string, object> getCustomData,
			Action<string, object> setCustomData, Action synchronizeCustomData, Action synchronizeTime,
			IServerTimeProvider serverTime)
		{
			this.name = name;
			this.interval = interval;
			this.getCustomData = getCustomData;
			this.setCustomData = setCustomData;
			this.synchronizeCustomData = synchronizeCustomData;
			this.synchronizeTime = synchronizeTime;
			this.serverTime = serverTime;
			serverTime.RegisterForLastKnownServerTimeChange(OnLastKnownServerTimeChange);
		}

		/// <summary>
		/// When it is (or was) available again, in server time.
		/// </summary>
		public ServerDateTime availableTime
		{
			get
			{
				double lastUse = DataUtils.SafeToDouble(getCustomData(name), 0);
				if (lastUse <= 0)
					return ServerDateTime.FromServerTime(TimeUtils.UNIX_EPOCH_BEGIN, serverTime);
				return ServerDateTime.FromServerTimestampInSeconds(lastUse + interval.TotalSeconds, serverTime);
			}
		}

		/// <summary>
		/// By the last time the server told.
		/// </summary>
		public bool isAvailable
		{
			get { return serverTime.IsLastKnownServerTimeConfident && availableTime.serverTime <= serverTime.LastKnownServerTime; }
		}

		/// <summary>
		/// Seconds until it is available by the device clock.
		/// </summary>
		public long estimatedSecondsToRestock
		{
			get { return (long)Math.Ceiling(Math.Max(0, (availableTime.localTime - DateTime.UtcNow).TotalSeconds)); }
		}

		/// <summary>
		/// By the device clock it is available, but not by the last time the server told: the
		/// server's time is asked for (once until it answers).
		/// </summary>
		public bool requireTimeSynchronization
		{
			get
			{
				bool required = !isAvailable && estimatedSecondsToRestock <= 0;
				if (required && !waitsForTimeSynchronization)
				{
					waitsForTimeSynchronization = true;
					DataUtils.SafeCall(synchronizeTime);
				}
				return required;
			}
		}

		/// <summary>
		/// The server's time was asked for and has not come yet.
		/// </summary>
		public bool waitsForTimeSynchronization { get; private set; }

		public void Consume()
		{
			setCustomData(name, TimeUtils.DateTimeToTimestampInSeconds(serverTime.TimeLocalToServer(DateTime.UtcNow)));
			synchronizeCustomData();
		}

		public void Cleanup()
		{
			if (serverTime != null)
				serverTime.UnregisterForLastKnownServerTimeChange(OnLastKnownServerTimeChange);
			getCustomData = null;
			setCustomData = null;
			synchronizeCustomData = null;
			synchronizeTime = null;
			serverTime = null;
		}

		private void OnLastKnownServerTimeChange(DateTime time)
		{
			waitsForTimeSynchronization = false;
		}
	}
}
