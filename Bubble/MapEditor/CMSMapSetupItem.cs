/*
 * References for one entry in an ordered map list: index and name labels, plus name, remove,
 * move-up, move-down and load buttons.
 */
using UnityEngine;
using Garravel;

namespace MapEditor
{
    /// <summary>
    /// Unity adds a UIDragDropItemAdditions component next to this one whenever this one is added.
    /// </summary>
    [RequireComponent(typeof(UIDragDropItemAdditions))]
	public class CMSMapSetupItem : MonoBehaviour
	{
		[NotEmptyReferenceAttribute]
		public UILabel indexLabel;

		[NotEmptyReferenceAttribute]
		public UILabel mapNameLabel;

		[NotEmptyReferenceAttribute]
		public UIButton mapNameButton;

		[NotEmptyReferenceAttribute]
		public UIButton buttonRemove;

		[NotEmptyReferenceAttribute]
		public UIButton buttonMoveUp;
		
		[NotEmptyReferenceAttribute]
		public UIButton buttonMoveDown;
		
		[NotEmptyReferenceAttribute]
		public UIButton buttonLoad;
	}
}
