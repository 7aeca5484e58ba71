/*
 * Empty UnsafeCheatButton subclass; the inherited Start destroys its game object.
 */
using UnityEngine;

using Garravel;

public class CheaetAddGiftsFromFriends : UnsafeCheatButton
{
}
