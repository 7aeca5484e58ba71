using UnityEngine;

public static class UITools
{
	/// <summary>
	/// Puts the object and everything below it on its parent's layer, as after a move to another
	/// part of the UI.
	/// </summary>
	public static void UpdateLayer(this GameObject gameObject)
	{
		var parent = gameObject.transform.parent;
		if (parent != null)
			NGUITools.SetLayer(gameObject, parent.gameObject.layer);
	}
}
