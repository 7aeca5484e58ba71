using UnityEngine;

/// <summary>
/// Transfering method the height of from one UIWidget to the width of other.
/// </summary>
public class UIHeightToWidth : MonoBehaviour {
	/// <summary>
	/// Source Widget.
	/// </summary>
	public UIWidget source;
	/// <summary>
	/// Destinaiton Widget.
	/// </summary>
	public UIWidget destination;


	/// <summary>
	/// Copied every frame so the destination follows any change in the source height.
	/// </summary>
	void Update(){
		Process ();
	}
	/// <summary>
	/// Process transfer method.
	/// </summary>
	[ContextMenu("Refresh")]
	void Process(){
		if(source && destination){
			// Width takes the height value with no scaling.
			destination.width = source.height;
		}
	}
}
