/*
 * Implements the iOS purchase-validation interface for the Garravel namespace with a nested log
 * type and no fields, so an instance keeps no state between calls.
 */
using System;
using UnityEngine;
using Quaravel;


namespace Garravel
{
	public class RemoteIOSPurchaseValidation : IIOSPurchaseValidation
	{
		private sealed class Log : GameLogGeneric<Log> {}


		public RemoteIOSPurchaseValidation()
		{

		}
		
	
		public void ValidatePurchase(StoreKitTransaction transaction, StoreKitProduct product, bool isRestore, Action<bool> onRequestCompleted, Action onRequestFail)
		{
           
		}

		public void Cleanup()
		{
	
		}
	} /* RemoteIOSPurchaseValidation */
}
