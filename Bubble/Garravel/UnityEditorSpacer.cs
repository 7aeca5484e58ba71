namespace Garravel
{
	/// <summary>
	/// A field that holds nothing: it heads a group of fields in the inspector.
	/// </summary>
	[System.Serializable]
	public sealed class UnityEditorSpacer
	{
	}
}
