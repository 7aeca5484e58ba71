/*
 * Extends CheatUnlockAllLevels with a gateNumber field; it is still destroyed at Start.
 */
using UnityEngine;

using Bubble;

public class CheatUnlockGate : CheatUnlockAllLevels
{
	public int gateNumber;
}
