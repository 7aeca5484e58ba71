/*
 * Polls network reachability on every update and takes onInternetConnectionAvailable as soon as it
 * reports anything other than NotReachable.
 */
using Garravel;
using UnityEngine;

namespace ChallengeControllerInternals
{
	/// <summary>
	/// Waits until the device can reach the internet.
	/// </summary>
	public class StateWaitForInternetConnection : State
	{
		public Transition onInternetConnectionAvailable;

		public StateWaitForInternetConnection(StateMachine machine, string name, DataLibrary dataLibrary)
			: base(machine, name)
		{
			onUpdate += CheckConnection;
		}

		private void CheckConnection()
		{
			if (ApplicationUtils.NetworkReachability != NetworkReachability.NotReachable)
				onInternetConnectionAvailable.Perform();
		}
	}
}
