/*
 * Tutorial popup that sends events to raise the shop button's layer while it is shown and to
 * return it to normal once it is hidden.
 */
using UnityEngine;
using Garravel;

namespace CaldaDex.Popups
{
	public class PopupShopQuickTutorial : Match3Popup
	{
		public PopupShopQuickTutorial()
		{
		}
		
		public override void OnPrepareToShow ()
		{
			base.OnPrepareToShow();
			
			//change popup order for shop button
			Evt.Dispatch("changeShopButtonLayerToUpper");
		}
		
		public override void OnHiden ()
		{
			Evt.Dispatch("changeShopButtonLayerToNormal");
			
			base.OnHiden();
		}
	}
}
