using System;
using System.Collections;
using System.Text;
using ChallengeControllerInternals;
using Garravel;
using UnityEngine;

/// <summary>
/// A signed JSON request to a backend controller method. The reply's JSON object goes to
/// HandleResponseObject, which reports the result; a failed request or a reply that is no JSON
/// object fails the command with errorCode set.
/// </summary>
public abstract class BaseCommandWithAuth : Command
{
	private WWW request;
	private IEnumerator routine;

	public CommandErrorCode errorCode { get; protected set; }

	/// <summary>
	/// Seconds from sending the request to its reply.
	/// </summary>
	protected double RequestDuration { get; private set; }

	protected void StartRequest(string baseURL, string controller, string method, string token, IDictionary data, BaseCommandAuthScheme scheme)
	{
		if (!string.IsNullOrEmpty(token) && scheme != null)
			BackendController.ProvideSecureData(data, controller, method, token, scheme);

		string URL = IOUtils.CombineUnityPath(IOUtils.CombineUnityPath(baseURL, controller), method);
		byte[] body = Encoding.UTF8.GetBytes(JSON.Encode(data));
		request = new WWW(URL, body, BackendConstants.DEFAULT_REQUEST_HEADERS);
		routine = RequestRoutine();
		Scheduler.Instance.StartCoroutine(routine);
	}

	protected abstract void HandleResponseObject(object responseObject);

	protected override void Cleanup()
	{
		Scheduler scheduler = Scheduler.Instance;
		if (routine != null && scheduler != null)
			scheduler.StopCoroutine(routine);
		request = null;
		routine = null;
		base.Cleanup();
	}

	private IEnumerator RequestRoutine()
	{
		DateTime requestBegin = DateTime.UtcNow;
		yield return request;
		RequestDuration = Math.Abs((DateTime.UtcNow - requestBegin).TotalSeconds);
		string responseError = request.error;
		string responseText = request.text;
		request = null;
		routine = null;

		if (!string.IsNullOrEmpty(responseError))
		{
			errorCode = responseError.StartsWith("401") ? CommandErrorCode.AuthorizationError : CommandErrorCode.InternetConnection;
			NotifyCommandFailAndCleanup();
			yield break;
		}

		IDictionary response = null;
		try
		{
			response = JSON.Decode(responseText) as IDictionary;
		}
		catch (Exception)
		{
		}
		if (response == null)
		{
			errorCode = CommandErrorCode.InvalidServerResponse;
			NotifyCommandFailAndCleanup();
			yield break;
		}
		HandleResponseObject(response);
	}
}
