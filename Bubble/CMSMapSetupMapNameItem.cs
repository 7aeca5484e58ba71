/*
 * Holds the label and button references for one map-name entry.
 */
using UnityEngine;
using Garravel;

public class CMSMapSetupMapNameItem : MonoBehaviour {

	[NotEmptyReferenceAttribute]
	public UILabel nameLabel;

	[NotEmptyReferenceAttribute]
	public UIButton button;
}
