/*
 * UnsafeCheatButton subclass with a popupName field; destroyed by the inherited Start.
 */
using UnityEngine;

using Garravel;
using Bubble;

public class CheatOpenPopup : UnsafeCheatButton
{
	public string popupName;
}
