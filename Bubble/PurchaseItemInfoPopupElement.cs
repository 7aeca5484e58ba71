using Garravel;
using UnityEngine;

/// <summary>
/// Holds one icon under iconContainer; SetIcon replaces it, and a null prefab just clears it.
/// </summary>
public class PurchaseItemInfoPopupElement : MonoBehaviour {

	[NotEmptyReference]
	public Transform iconContainer;

	[NotEmptyReference]
	public UILabel value;

	public void SetIcon(GameObject prefab) {
		// if the icon container is null, do nothing
		if (iconContainer == null) {
			return;
		}

		// destroy the previous icon
		iconContainer.DestroyAllChilds();

		// if prefab is null do nothing
		if (prefab == null) {
			return;
		}

		// instantiate the icon object
		GameObject o = (GameObject)Instantiate(prefab);
		o.transform.SetParent(iconContainer, false);
	}
}
