/*
 * CheatButton subclass with a UILabel field; it is destroyed at Start.
 */
using UnityEngine;
using Bubble.Extensions.Obstacles;

public class CheatButtonSteelSwitch : CheatButton
{

	public UILabel label;
}
