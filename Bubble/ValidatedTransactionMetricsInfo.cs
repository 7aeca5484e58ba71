/*
 * Holds the validated receipts for one product, keyed by transaction ID. Push merges in another
 * instance's receipts only when the product IDs match, and keeps the existing receipt when a
 * transaction ID is already present. GetOne and Remove let a caller take the receipts out one at a
 * time.
 */
using System.Collections.Generic;

public class ValidatedTransactionMetricsInfo
{
	private Dictionary<string, string> _transactionReceipts = new Dictionary<string, string>();
	
	public ValidatedTransactionMetricsInfo(string productID, string transactionID, string transactionReceipt)
	{
		this.productID = productID;
		// Dictionary.Add throws if transactionID is null.
		_transactionReceipts.Add(transactionID, transactionReceipt);
	}
	
	public string productID { get; private set; }

	/// <summary>
	/// Returns a copy, so changes a caller makes to it leave the stored receipts untouched.
	/// </summary>
	public Dictionary<string, string> transactionReceipts => new Dictionary<string, string>(_transactionReceipts);
	
	public void Push(ValidatedTransactionMetricsInfo other)
	{
		if (productID == other.productID)
		{
			foreach (var pair in other._transactionReceipts)
			{
				var key = pair.Key;
				var value = pair.Value;
				if (!_transactionReceipts.ContainsKey(key))
					_transactionReceipts.Add(key, value);
			}
		}
	}

	public KeyValuePair<string, string>? GetOne()
	{
		if (_transactionReceipts.Count > 0)
		{
			KeyValuePair<string, string>? transaction = null;
			// Takes whichever entry enumeration yields first, and Dictionary gives no guaranteed
			// order.
			foreach (var item in _transactionReceipts)
			{
				transaction = item;
				break;
			}

			if (transaction.HasValue)
				return transaction;
		}

		return null;
	}

	public void Remove(string key)
	{
		if (_transactionReceipts.Count > 0)
			_transactionReceipts.Remove(key);
	}
}
