/*
 * Holds popup name and auto-close settings; its object is destroyed at Start.
 */
using UnityEngine;


public class CheatTestPopup : CheatButton
{
	public string popupName = "generic_processing";
	public float secondsToAutoClose = 30;
	public bool autoclose = true;
}
