/*
 * Extension methods that look up a localisation key, with or without format arguments, through the
 * shared LocalisationManager instance and return only the unconverted string of the result.
 */
using UnityEngine;

public static class GFLocalisationStringExtension {

	public static string LocalizeNotForRendering( this string text ) {
		LocalisedValueData textValue = Quaravel.Localisation.LocalisationManager.Instance.GetTextValue( text );
		return textValue.UnconvertedStringValue;
	}

	public static string LocalizeNotForRendering( this string text, params object[] arguments ) {
		LocalisedValueData textValue = Quaravel.Localisation.LocalisationManager.Instance.GetTextValue( text, arguments );
		return textValue.UnconvertedStringValue;
	}
}
