/*
 * Forwards tracking events to the sendGameEvent delegate given to the constructor, lifting any
 * "valueToSum" entry out of the argument dictionary into the delegate's separate float? parameter.
 * With storeArguments set, nothing is sent, and the event name and arguments are kept in
 * currentEventName and currentArguments instead. The private overload and TransactionFailed build
 * dictionaries that go through the same public TrackEvent.
 */
using System.Collections.Generic;

public sealed class FacebookTracker : MetricsBroker.iTracker, MetricsBroker.iTrackerTransactions
{
	private System.Action<string, float?, Dictionary<string, object>> sendGameEvent;

	public FacebookTracker(System.Action<string, float?, Dictionary<string, object>> sendGameEvent)
	{
		this.sendGameEvent = sendGameEvent;
	}

	public bool storeArguments { private get; set; }

	public Dictionary<string, object> currentArguments { get; private set; }

	public string currentEventName { get; private set; }

	public void TrackEvent(string eventName, Dictionary<string, object> arguments)
	{
		float? valueToSum = null;
		// Removing the key edits the caller's dictionary in place, and the cast throws if the
		// stored value is neither a float nor null.
		if(arguments != null && arguments.ContainsKey("valueToSum"))
		{
			valueToSum = (float?)arguments["valueToSum"];
			arguments.Remove("valueToSum");

			// A dictionary holding only valueToSum, e.g. {valueToSum: 5}, becomes null, so the
			// event is sent as (name, 5, null).
			if(arguments.Count == 0)
				arguments = null;
		}

		currentEventName = eventName;
		currentArguments = arguments;
		if(!storeArguments)
			sendGameEvent(eventName, valueToSum, arguments);
		else
		{
			// In stored mode valueToSum goes back into the same dictionary that currentArguments
			// points to, so {valueToSum: 5} ends as a new {valueToSum: 5}.
			if(valueToSum != null)
			{
				if(arguments == null)
				{
					arguments = new Dictionary<string, object>();
					currentArguments = arguments;
				}
				arguments.Add("valueToSum", valueToSum);
			}
		}
	}

	private void TrackEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
	{
		if(valueToSum != null)
		{
			if(parameters == null)
				parameters = new Dictionary<string, object>();

			parameters.Add("valueToSum", valueToSum);
		}

		TrackEvent(logEvent, parameters);
	}

	#region EconomyManager
	public void Transaction(string productPurchased, string clientId, int amount, int cost, int maxLevel, int movesLeft)
	{
		
	}
	public void Transaction(PackData pack, string clientId, int maxLevel, int movesLeft, Garravel.ProductInfo productInfo = null)
	{
		
	}

	public void TransactionFailed(string itemName, int price, int availableHC, MetricsBroker.TransactionFailReason reason)
	{
		switch(reason)
		{
		case MetricsBroker.TransactionFailReason.NotEnoughVirtualCurrency :
			{
				Dictionary<string, object> data = new Dictionary<string, object>();
				data.Add("item_name", itemName);
				data.Add("price", price);
				data.Add("available_hc", availableHC);

				// The price is passed as valueToSum, and the public TrackEvent lifts it back out
				// of data.
				TrackEvent("not_enough_hc", price, data);
			}
			break;
		case MetricsBroker.TransactionFailReason.UserCanceled :
			{
				break;
			}
		}
	}
	#endregion EconomyManager 
}
