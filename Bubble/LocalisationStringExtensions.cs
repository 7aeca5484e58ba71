/*
 * Extension methods that pass a string key, with or without format arguments, straight to the
 * shared LocalisationManager instance and return its LocalisedValueData unchanged; the Localize
 * and Localise pairs do exactly the same thing.
 */
using UnityEngine;

public static class LocalisationStringExtensions {
	public static LocalisedValueData Localize( this string pStringKey ) {
		return Quaravel.Localisation.LocalisationManager.Instance.GetTextValue( pStringKey );
	}
	
	public static LocalisedValueData Localize( this string pStringKey, params object[] pArgs ) {
		return Quaravel.Localisation.LocalisationManager.Instance.GetTextValue( pStringKey, pArgs );
	}
	
	public static LocalisedValueData Localise( this string pStringKey ) {
		return Quaravel.Localisation.LocalisationManager.Instance.GetTextValue( pStringKey );
	}
	
	public static LocalisedValueData Localise( this string pStringKey, params object[] pArgs ) {
		return Quaravel.Localisation.LocalisationManager.Instance.GetTextValue( pStringKey, pArgs );
	}
}
