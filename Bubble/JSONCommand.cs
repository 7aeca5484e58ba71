/*
 * Base for commands that POST a JSON body and hand the raw response text back through callbacks.
 * SendRequest encodes the payload, creates the WWW request and starts RequestRoutine on the shared
 * Scheduler. The routine waits for the request to finish, then sends the text to onSuccess or a
 * message to onFail. The request and routine fields are the only state, and a non-null routine
 * marks an execution in progress, so one instance runs one request at a time.
 */
using System;
using UnityEngine;
using System.Text;
using System.Collections.Generic;

using Garravel;

public abstract class JSONCommand : Command
{
    private WWW request;
    private System.Collections.IEnumerator routine;

    protected JSONCommand()
    {
    }

    protected override void Cleanup() 
    {
        Scheduler scheduler = Scheduler.Instance;
        if (routine != null && scheduler != null) {
            // Stopping the coroutine means it never resumes to read the request that is disposed
            // just below.
            scheduler.StopCoroutine(routine);
        }
        if (request != null) {
            request.Dispose();
        }
        request = null;
        routine = null;
        base.Cleanup();
    }

    protected virtual void SendRequest(string URL, object data, System.Action<string> onSuccess, System.Action<string> onFail, Dictionary<string, string> headers = null) {
        // A live routine means the last request has not finished, so the new call is rejected
        // instead of overwriting the fields the running coroutine reads.
        if (routine != null) {
            DataUtils.SafeCall(onFail, "Can't execute command. Previous execution was not finished yet.");
            return;
        }
        Scheduler scheduler = Scheduler.Instance;
        if (scheduler == null) {
            DataUtils.SafeCall(onFail, "Can't send request. Can't obtain scheduler instance.");
            return;
        }
        string jsonText = JSON.Encode(data);
        byte[] binaryData = Encoding.UTF8.GetBytes(jsonText);
        // Supplying a body makes WWW send a POST, with the caller's headers when given.
        if (headers != null) {
            request = new WWW(URL, binaryData, headers);
        }
        else {
            request = new WWW(URL, binaryData);
        }
        routine = RequestRoutine(onSuccess, onFail);
        scheduler.StartCoroutine(routine);
    }

    private System.Collections.IEnumerator RequestRoutine(System.Action<string> onSuccess, System.Action<string> onFail) {
        yield return request;
        string errorMessage = request.error;
        if (!string.IsNullOrEmpty(errorMessage)) {
            // Couldn't connect to the sever
            request = null;
            routine = null;

            DataUtils.SafeCall(onFail, errorMessage);
            yield break;
        }
        // Validate the response
        string responseText = Encoding.UTF8.GetString(request.bytes);
        if (string.IsNullOrEmpty(responseText)) {
            // Empty response text. Treat it as invalid server response
            request = null;
            routine = null;

            DataUtils.SafeCall(onFail, "Invalid server response. Can't get response text.");
            yield break;
        }
        // Parsing the response data
        request = null;
        routine = null;
        try {
            DataUtils.SafeCall(onSuccess, responseText);
        }
        catch (Exception e) {
            // Any exception escaping the success handler is reported as a failure that carries the
            // exception and the response text.
            DataUtils.SafeCall(onFail, "Handling response text fail with exception: " + e + "\nrequest.text:\n" + responseText);
        }
    }
}
