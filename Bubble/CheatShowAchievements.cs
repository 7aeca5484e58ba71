/*
 * Inherits CheatButton unchanged; its object is destroyed when Start runs.
 */
using Bubble;
using Garravel;
using UnityEngine;

public class CheatShowAchievements : CheatButton
{
}
