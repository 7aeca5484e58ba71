/*
 * References for one saved-map row: load and delete buttons, a name label and an even-row marker.
 */
using UnityEngine;

namespace MapEditor
{
	public class CMSLoadMapItem : MonoBehaviour {

		public UIButton loadButton;
		public UIButton deleteButton;
		public UILabel mapNameLabel;
		public GameObject evenMarker;	
	}
}
