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
		/// Checked against the last time the server told. When by the device clock it should be
		/// available already, a time check is asked for and the answer waits for it.
		/// </summary>
		public bool isAvailable
		{
			get
			{
				ServerDateTime time = availableTime;
				if (serverTime.IsLastKnownServerTimeConfident && time.serverTime <= serverTime.LastKnownServerTime)
					return true;
				if (time.localTime <= DateTime.UtcNow)
					DataUtils.SafeCall(synchronizeTime);
				return false;
			}
		}

		public void Consume()
		{
			setCustomData(name, TimeUtils.DateTimeToTimestampInSeconds(serverTime.TimeLocalToServer(DateTime.UtcNow)));
			synchronizeCustomData();
		}

		public void Cleanup()
		{
			getCustomData = null;
			setCustomData = null;
			synchronizeCustomData = null;
			synchronizeTime = null;
			serverTime = null;
		}
	}
}
