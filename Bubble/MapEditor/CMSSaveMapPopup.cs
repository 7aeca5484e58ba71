/*
 * A popup holding one- and two-button popup prefabs, a close button, and loading and success
 * notice containers.
 */
using UnityEngine;
using MapEditor;
using Garravel;

namespace MapEditor
{
	public class CMSSaveMapPopup : Popup
	{
		[NotEmptyReference]
		public GameObject oneButtonPopupPrefab;

		[NotEmptyReference]
		public GameObject twoButtonsPopupPrefab;

		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public GameObject loadingNotificationContainer;

		[NotEmptyReference]
		public GameObject successNotificationContainer;
	}
}
