using System;
using System.Collections;
using Garravel;
using UnityEngine;

/// <summary>
/// The game's backend: the user's request token, request signing, and the server time, kept as an
/// offset from the device clock that backend replies and time checks (TimeSyncCommand) update.
/// </summary>
public class BackendController : MonoBehaviour, IServerTimeManager
{
	private DataLibrary dataLibrary;
	private BackendTargetName target;
	private TimeSyncCommand timeSyncCommand;
	private event Action<DateTime> onLastKnownServerTimeChange;

	#region Lifecycle
	public void Initialize(DataLibrary dataLibrary, BackendTargetName target)
	{
		this.dataLibrary = dataLibrary;
		this.target = target;
	}

	public void Cleanup()
	{
		if (timeSyncCommand != null)
			timeSyncCommand.Cancel();
		timeSyncCommand = null;
		IsTimeCheckInProgress = false;
		onLastKnownServerTimeChange = null;
		dataLibrary = null;
	}
	#endregion

	#region Requests
	public BackendTargetName GetTarget()
	{
		return target;
	}

	/// <summary>
	/// The current user's request token; null for the default user, who has no backend account.
	/// </summary>
	public string GetToken()
	{
		UserData userData = dataLibrary != null ? dataLibrary.userData : null;
		if (userData == null || userData.IsDefaultUser)
			return null;
		return GetToken(userData.userName);
	}

	/// <summary>
	/// The request token of a backend user id (a controller's own user, e.g. a Facebook one).
	/// </summary>
	public string GetToken(string userID)
	{
		return DataUtils.CalculateHashMD5(userID + ApplicationConstants.SECRET_BYTES3);
	}

	/// <summary>
	/// Signs the request data: "hash" is the MD5 of the controller and method, the scheme's
	/// characters of the data and the token.
	/// </summary>
	public static void ProvideSecureData(IDictionary data, string controller, string method, string token, BaseCommandAuthScheme scheme)
	{
		data["hash"] = DataUtils.CalculateHashMD5(controller + "/" + method + scheme.Select(data) + token);
	}

	/// <summary>
	/// The game data version a backend reply reports for the target; null when it reports none.
	/// </summary>
	public static GameDataVersion ExtractVersionFromResponse(IDictionary data, BackendTargetName target)
	{
		IDictionary version = DataUtils.TryGetDictionaryElement<IDictionary>(data, "version");
		if (version == null)
			return null;
		string prefix = target.ToPrefix();
		return new GameDataVersion(DataUtils.SafeGetInt(version, "client" + prefix), DataUtils.SafeGetInt(version, "def" + prefix),
			DataUtils.SafeGetUnsignedLong(data, "timestamp"));
	}
	#endregion

	#region Server time
	public bool IsTimeCheckInProgress { get; private set; }

	public bool LastTimeCheckFail { get; private set; }

	/// <summary>
	/// Asks the server for its time unless a check runs already, or, when not forced, the time is
	/// already known from the server.
	/// </summary>
	public void CheckServerTime(bool force = false)
	{
		if (IsTimeCheckInProgress || (!force && IsLastKnownServerTimeConfident))
			return;

		IsTimeCheckInProgress = true;
		timeSyncCommand = new TimeSyncCommand(ApplicationConstants.SECRET_BYTES3);
		timeSyncCommand.onCommandSuccess += OnTimeCheckSuccess;
		timeSyncCommand.onCommandFail += OnTimeCheckFail;
		timeSyncCommand.Execute();
	}

	public TimeSpan ServerTimeOffset { get; private set; }

	public DateTime LastKnownServerTime { get; private set; }

	public bool IsLastKnownServerTimeConfident { get; private set; }

	public TimeSpan ErrorOffset { get; private set; }

	public void RegisterForLastKnownServerTimeChange(Action<DateTime> handler)
	{
		onLastKnownServerTimeChange += handler;
	}

	public void UnregisterForLastKnownServerTimeChange(Action<DateTime> handler)
	{
		onLastKnownServerTimeChange -= handler;
	}

	public DateTime TimeLocalToServer(DateTime value)
	{
		return value + ServerTimeOffset;
	}

	public DateTime TimeServerToLocal(DateTime value)
	{
		return value - ServerTimeOffset;
	}

	/// <summary>
	/// The server's time was serverTime about errorSeconds ago (half the request's duration).
	/// </summary>
	public void UpdateServerTimeOffset(DateTime serverTime, double errorSeconds)
	{
		ServerTimeOffset = serverTime.AddSeconds(errorSeconds) - DateTime.UtcNow;
		ErrorOffset = TimeSpan.FromSeconds(errorSeconds);
		IsLastKnownServerTimeConfident = true;
		if (serverTime > LastKnownServerTime)
			LastKnownServerTime = serverTime;
		DataUtils.SafeCall(onLastKnownServerTimeChange, LastKnownServerTime);
	}

	private void OnTimeCheckSuccess(Command command)
	{
		TimeSyncCommand timeSync = (TimeSyncCommand)command;
		timeSyncCommand = null;
		IsTimeCheckInProgress = false;
		LastTimeCheckFail = false;
		UpdateServerTimeOffset(timeSync.serverTime, timeSync.errorEstimation);
	}

	/// <summary>
	/// Listeners hear of the failed check too, so they can tell the player.
	/// </summary>
	private void OnTimeCheckFail(Command command)
	{
		timeSyncCommand = null;
		IsTimeCheckInProgress = false;
		LastTimeCheckFail = true;
		DataUtils.SafeCall(onLastKnownServerTimeChange, LastKnownServerTime);
	}
	#endregion
}
