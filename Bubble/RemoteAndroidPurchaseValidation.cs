/*
 * Sends Android purchase receipts for validation through Quaravel commands and routes each outcome
 * back to the caller. ValidatePurchase builds a command, stores the caller's callbacks under that
 * command, and queues it; OnCommandSuccess or OnCommandFail looks the command up, removes the
 * entry and calls the matching callback. Cleanup cancels the queue and fails every request still
 * pending. The custom payload is read from the authorised local user's info.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Garravel;
using Quaravel;
using Prime31;


public class RemoteAndroidPurchaseValidation : IAndroidPurchaseValidation
{
	private QuaravelHelpers quaravelHelpers;
	private UserInfo user;
	
	private readonly CommandQueue queue = new CommandQueue(64);
	/// <summary>
	/// Pending requests keyed by command instance; an entry lives from ValidatePurchase until its
	/// command succeeds or fails, or Cleanup runs.
	/// </summary>
	private readonly Dictionary<Command, RequestCallbacks> callbacks = new Dictionary<Command, RequestCallbacks>(); 

	//----------------------------------------------------------------------------------------------//

	public RemoteAndroidPurchaseValidation(QuaravelHelpers quaravelHelpers)
	{
		this.quaravelHelpers = quaravelHelpers;
	}

	//----------------------------------------------------------------------------------------------//

	public bool UseCustomPayload()
	{
		var client = quaravelHelpers.quaravelConnect;
		
		if (client.IsAuthorized)
		{
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Chains two asynchronous lookups, local user then that user's info; a null at either step
	/// reports false with an empty payload.
	/// </summary>
	public void GetCustomPayload(Action<bool, string> onPayloadReady)
	{
		var client = quaravelHelpers.quaravelConnect;

		if (client.IsAuthorized)
		{
			client.Users.GetLocalUser()
				.Wait(palUser =>
				      {
						if (palUser != null)
						{
							palUser.GetUserInfo()
								.Wait(palUserInfo =>
								      {
										if (palUserInfo != null)
										{
											var payload = palUserInfo.GoogleDeveloperPayload();
											onPayloadReady(true, payload);
										}
										else
										{
											onPayloadReady(false, string.Empty);
										}
									});
						}
						else
						{
							onPayloadReady(false, string.Empty);
						}
					});
		}
	}
	//----------------------------------------------------------------------------------------------//

	public void ValidatePurchase(string receipt, string signature, GooglePurchase purchase, GoogleSkuInfo product, bool isRestore, Action<bool> onRequestCompleted, Action onRequestFail)
	{
		// The price goes in as the currency code plus the micro-unit amount from the SKU info.
		var command = new ValidateAndroidPurchaseWithQuaravelCommand
		(
			receipt, 
			signature, 
			product.priceCurrencyCode, 
			product.priceAmountMicros, 
			isRestore
		);

		// Handlers and the callbacks entry are in place before AddAndExecute, so a command that
		// finishes straight away still finds its callbacks.
		command.onCommandSuccess += OnCommandSuccess;
		command.onCommandFail += OnCommandFail;
		
		var requestCallbacks = new RequestCallbacks
		{
			onRequestCompleted = onRequestCompleted,
			onRequestFail = onRequestFail
		};
		
		// Add throws on a repeated key, but each call builds a new command, so keys do not
		// collide.
		callbacks.Add(command, requestCallbacks);
		
		queue.AddAndExecute(command);
	}

	/// <summary>
	/// Cancels queued commands, then reports failure to every caller still waiting and empties the
	/// map, so later completions of those commands find no entry and do nothing.
	/// </summary>
	public void Cleanup()
	{
		queue.CancelAll();

		foreach (var keyValue in callbacks)
		{
			DataUtils.SafeCall(keyValue.Value.onRequestFail);
		}
		
		callbacks.Clear();
	}

	//----------------------------------------------------------------------------------------------//

	private void OnCommandSuccess(Command generalCommand)
	{
		var command = (ValidateAndroidPurchaseWithQuaravelCommand)generalCommand;
		
		RequestCallbacks requestCallbacks;

		if (callbacks.TryGetValue(generalCommand, out requestCallbacks))
		{
			// The entry is removed before its callback runs, so each request is answered at most
			// once.
			callbacks.Remove(generalCommand);

			// The command's transactionIsValid flag is the result passed to the caller.
			DataUtils.SafeCall(requestCallbacks.onRequestCompleted, command.transactionIsValid);
		}
	}

	private void OnCommandFail(Command generalCommand)
	{
		RequestCallbacks requestCallbacks;
		
		if (callbacks.TryGetValue(generalCommand, out requestCallbacks))
		{
			callbacks.Remove(generalCommand);

			DataUtils.SafeCall(requestCallbacks.onRequestFail);
		}
	}

	//----------------------------------------------------------------------------------------------//
	
	private sealed class RequestCallbacks
	{
		public Action<bool> onRequestCompleted;
		public Action onRequestFail;
	}
}
