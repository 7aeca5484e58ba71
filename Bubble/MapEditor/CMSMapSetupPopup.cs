/*
 * A popup holding the scene references for editing a list of maps. These cover the item and
 * map-name prefabs with their grids and containers, the loading, empty and load-failure notices,
 * and the save, reload, close, add and export buttons. There is also a filterable map-name scroll
 * view.
 */
using Garravel;
using UnityEngine;

namespace MapEditor
{
	public class CMSMapSetupPopup : Popup
	{
		/// <summary>
		/// The signature for a factory that builds a three-button question popup from a title, a
		/// message, three labelled actions and a parent popup.
		/// </summary>
		public delegate GenericPopupWithThreeButtons QuestionPopupCreator(string title, string message, string firstButton, PopupAction onFirstClick, string secondButton, PopupAction onSecondClick, string thirdButton, PopupAction onThirdClick, Popup parent);

		[NotEmptyReference]
		public GameObject loadingNotification;

		[NotEmptyReference]
		public GameObject emptyListNotification;

		[NotEmptyReference]
		public GameObject mapLoadingFailNotification;

		[NotEmptyReference]
		public GameObject itemPrefab;

		[NotEmptyReference]
		public GameObject levelNameItemPrefab;

		[NotEmptyReference]
		public UIGrid itemList;

		[NotEmptyReference]
		public UIGrid mapNamesList;

		[NotEmptyReference]
		public GameObject itemsContainer;

		[NotEmptyReference]
		public GameObject mapNamesContainer;

		private UnityEditorSpacer spacer1;

		[NotEmptyReference]
		public UIButton buttonSave;

		[NotEmptyReference]
		public UIButton buttonReload;

		[NotEmptyReference]
		public UIButton buttonClose;

		[NotEmptyReference]
		public UIButton buttonAddLevelToList;
		
		[NotEmptyReference]
		public UIButton buttonExport;

		[NotEmptyReference]
		public UIInput mapNamesFilter;

		[NotEmptyReference]
		public UIScrollView mapNamesScrollView;
	}
}
