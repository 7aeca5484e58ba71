/*
 * Inherits everything from CheatButton, including the Start that destroys its object.
 */
using UnityEngine;


public class CheatButtonDisconnectFacebook : CheatButton
{	
}
