/*
 * Exposes the sprite and quantity label of one reward icon prefab.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
	public class ChallengeInfoTierIcon : MonoBehaviour
	{
		[NotEmptyReference]
		public UISprite icon;
		
		[NotEmptyReference]
		public UILabel quantity;
	}
}
