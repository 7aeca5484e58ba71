/*
 * Helpers for looking up a child by name and for creating a child object that takes its parent's
 * tag and layer.
 */
using UnityEngine;

namespace Quaravel.Localisation {
	public static class GameObjectExtensions {
		public static GameObject FindChildByName( this GameObject pGameObject, string pName ) {
			if( pGameObject.transform.childCount == 0 ) {
				return null;
			}
			
			// Transform.Find also accepts a slash-separated path, so pName can reach deeper
			// descendants.
			Transform child = pGameObject.transform.Find( pName );
			if( child != null ) {
				return child.gameObject;
			}
			
			return null;
		}
		
		public static GameObject AddChild( this GameObject pGameObject, string pName, Vector3 pLocalPosition, Vector3 pLocalScale, Quaternion pLocalRotation ) {
			GameObject child = new GameObject( pName );
			// The parent is set first, so the values set below are relative to it.
			child.transform.parent = pGameObject.transform;
			child.transform.localPosition = pLocalPosition;
			child.transform.localScale = pLocalScale;
			child.transform.localRotation = pLocalRotation;
			child.tag = pGameObject.tag;
			child.layer = pGameObject.layer;
			return child;
		}
		
		public static GameObject AddChild( this GameObject pGameObject, string pName ) {
			// Defaults to zero position, unit scale and no rotation.
			return AddChild( pGameObject, pName, Vector3.zero, Vector3.one, Quaternion.identity );
		}
	}
}
