using UnityEngine;

namespace Garravel
{
	/// <summary>
	/// Marks an inspector reference that must be set.
	/// </summary>
	public class NotEmptyReferenceAttribute : PropertyAttribute
	{
		public NotEmptyReferenceAttribute(string title = null, string tooltip = null)
		{
		}
	}

	/// <summary>
	/// Marks an inspector reference that may stay empty.
	/// </summary>
	public class OptionalReferenceAttribute : PropertyAttribute
	{
		public OptionalReferenceAttribute(string title = null, string tooltip = null)
		{
		}
	}

	/// <summary>
	/// The field can be edited in the inspector only while the bool field named by fieldName has
	/// the given value.
	/// </summary>
	public class EditableIfAttribute : PropertyAttribute
	{
		public EditableIfAttribute(string fieldName, bool value)
		{
		}
	}

	/// <summary>
	/// The string field picks a sprite of the atlas held in the field named by atlasFieldName.
	/// </summary>
	public class SpriteSelectorAttribute : PropertyAttribute
	{
		public SpriteSelectorAttribute(string atlasFieldName)
		{
		}
	}

	/// <summary>
	/// Shows the bool field in the inspector as a button.
	/// </summary>
	public class DisplayAsButtonAttribute : PropertyAttribute
	{
	}
}
