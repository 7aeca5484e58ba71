/*
 * Empty CheatButton subclass; its game object is destroyed at Start.
 */
using UnityEngine;

using Bubble;

public class CheatResetBoosters : CheatButton
{
}
