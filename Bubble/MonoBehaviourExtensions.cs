/*
 * Lets any MonoBehaviour register or unregister a culture-change callback by passing itself as the
 * owner to LocalisationManager's static methods; registration uses Normal priority unless one is
 * given.
 */
using UnityEngine;

public static class MonoBehaviourExtensions {
	public static void RegisterCultureChangedEvent( this MonoBehaviour pObject, System.Action<Quaravel.Localisation.QuaravelCultureInfo> pCallback, Quaravel.Localisation.LocalisationManager.Priority pPriority = Quaravel.Localisation.LocalisationManager.Priority.Normal ) {
		Quaravel.Localisation.LocalisationManager.RegisterCultureChangedEvent( pObject, pCallback, pPriority );
	}
	public static void UnregisterCultureChangedEvent( this MonoBehaviour pObject, System.Action<Quaravel.Localisation.QuaravelCultureInfo> pCallback ) {
		Quaravel.Localisation.LocalisationManager.UnregisterCultureChangedEvent( pObject, pCallback );
	}
}
