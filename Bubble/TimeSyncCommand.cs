/*
 * Gets the current server time from the backend's game/time endpoint and accepts it only if the
 * response carries a matching hash token. Execute starts RequestRoutine on the Scheduler, which
 * times the round trip, checks the transport result and passes the text to ParseResponse. The
 * scheduler, routine and request fields hold the in-flight state that Cleanup stops and disposes.
 * A non-null routine makes a second Execute fail.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

using Garravel;
using UnityEngine;

public class TimeSyncCommand : Command
{
    Scheduler scheduler;
    IEnumerator routine;
    WWW request;
    string salt;

    public TimeSyncCommand(string salt) {
        this.salt = salt;
    }

    /// <summary>
    /// Set only when the token check passes.
    /// </summary>
    public DateTime serverTime { get; private set; }

    public double errorEstimation { get; private set; }

    public DateTime requestBegin { get; private set; }

    public DateTime requestEnd { get; private set; }

    public override void Execute() {
        if (routine != null) {
            NotifyCommandFailAndCleanup();
            return;
        }
        scheduler = Scheduler.Instance;
        if (scheduler == null) {
            NotifyCommandFailAndCleanup();
            return;
        }
        routine = RequestRoutine();
        scheduler.StartCoroutine(routine);
    }

    protected override void Cleanup() {
        if (routine != null && scheduler != null) {
            scheduler.StopCoroutine(routine);
        }
        if (request != null) {
            request.Dispose();
        }
        scheduler = null;
        request = null;
        routine = null;
        base.Cleanup();
    }

    IEnumerator RequestRoutine() {
        string URL = Path.Combine(BackendConstants.BACKEND_CONTROLLER_URL, "game/time");
        requestBegin = DateTime.UtcNow;
        request = new WWW(URL, Encoding.UTF8.GetBytes("{}"), BackendConstants.DEFAULT_REQUEST_HEADERS);
        yield return request;
        requestEnd = DateTime.UtcNow;
        // Half the round trip in seconds serves as the error margin. For example, a request taking
        // 0.4 s gives 0.2.
        errorEstimation = Math.Abs((requestEnd - requestBegin).TotalSeconds) * 0.5;
        string responseError = request.error;
        string responseText = request.text;
        // The error and text have been copied out, so the fields are cleared before notifying; a
        // Cleanup reached from here then does not stop this running coroutine or dispose the
        // request.
        request = null;
        routine = null;
        if (!string.IsNullOrEmpty(responseError)) {
            NotifyCommandFailAndCleanup();
            yield break;
        }
        if (string.IsNullOrEmpty(responseText)) {
            NotifyCommandFailAndCleanup();
            yield break;
        }
        ParseResponse(responseText);
    }

    void ParseResponse(string text) {
        try {
            IDictionary response = JSON.Decode(text) as IDictionary;
            string token = (string)response["token"];
            long serverTimestamp = DataUtils.SafeToLong(response["actualTS"], 0L);
            // The expected token is the MD5 of the salt and timestamp in the pattern salt, ts,
            // salt, salt, ts. For example, salt s and timestamp 123 give the input s123ss123. The
            // comparison below ignores case.
            string serverSalt = DataUtils.CalculateHashMD5(string.Format("{0}{1}{0}{0}{1}", salt, serverTimestamp));
            if (string.Equals(token, serverSalt, StringComparison.OrdinalIgnoreCase)) {
                serverTime = TimeUtils.DateTimeFromTimestampInMiliseconds((double)serverTimestamp);
                NotifyCommandSuccessAndCleanup();
            }
            else {
                // server salt response not matched with the one calculated locally. Potentially unsafe time source
                NotifyCommandFailAndCleanup();
            }
        }
        catch (Exception) {
            // A body that is not a dictionary, or that lacks token or actualTS, throws inside the
            // try and becomes a failure.
            NotifyCommandFailAndCleanup();
        }
    }

    class Log : GameLogGeneric<Log>
    {
    }
}
