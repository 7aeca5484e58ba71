/*
 * A popup holding the scene references for a map-loading list: the item prefab and grid, loading
 * and empty-list notices, refresh and close buttons, a filter input and a scroll view.
 */
using UnityEngine;
using Garravel;

namespace MapEditor
{
	public class CMSLoadMapPopup : Popup
	{	
		[NotEmptyReference]
		public GameObject oneButtonPopupPrefab;

		[NotEmptyReference]
		public GameObject listItemPrefab;

		[NotEmptyReference]
		public UIGrid listGrid;

		[NotEmptyReference]
		public GameObject loadingNotificationContainer;

		[NotEmptyReference]
		public GameObject emptyItemListNotificationContainer;

		[NotEmptyReference]
		public UIButton refreshListButton;

		[NotEmptyReference]
		public UIButton closeButton;

		[NotEmptyReference]
		public UIInput filterInput;

		[NotEmptyReference]
		public UIScrollView scrollView;
	}
}
