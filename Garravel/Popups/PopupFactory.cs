/*
 * Resolves popup names to prefabs and instantiates them, drawing on runtime registrations,
 * Resources paths and inspector-assigned prefabs. Initialize must run first: it copies the
 * serialized lists into lookup dictionaries and stores the manager that Show hands to each new
 * popup. Create and CheckPopup both go through GetPrefab, which fixes the lookup precedence. Show
 * chains Create with Popup.Show, so the returned popup is already passed to the manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel {

public class PopupFactory : MonoBehaviour {

   [Serializable]
   public class StringGameObjectPair : Pair<string, GameObject> {}

   [Serializable]
   public class StringStringPair : Pair<string, string> {}

   public List<StringGameObjectPair> popupPrefabs;
   public List<StringStringPair> dynamicLoadedPopups;

   public readonly Dictionary<string, string> dynamicLoaded = new Dictionary<string, string>();

   private readonly Dictionary<string, GameObject>	staticPrefabs = new Dictionary<string, GameObject> ();
   private readonly Dictionary<string, GameObject> runtimeManagedPrefabs = new Dictionary<string, GameObject>();

   public PopupManager popupManager { get; private set; }

   public bool CheckPopup (string name, Type type = null) {
      // In a player build at runtime this always returns true without loading anything, so the
      // prefab is only inspected in the editor.
      if (Application.isPlaying && !Application.isEditor) return true;
      var prefab = GetPrefab (name);
      if (prefab == null) return false;

      var popup = prefab.GetComponent<Popup> ();
      if (popup == null) return false;

      if (type != null) {
         // IsAssignableFrom accepts subclasses, so passing typeof(Popup) matches any prefab that
         // carries a Popup.
         if (!type.IsAssignableFrom (popup.GetType ())) return false;
      }
      return true;
   }


   public Popup Create (string name) {
      var prefab = GetPrefab (name);
      if (prefab == null) throw new Exception ("Invalid popup name='" + name + "'");

      // Outside the editor the source prefab is deactivated, so the clone starts inactive and its
      // Awake and OnEnable wait until it is activated.
      if (!Application.isEditor) {
         prefab.SetActive (false);
      }
      var go = Instantiate (prefab) as GameObject;
      if (go == null) throw new Exception ("Invalid prefab for popup name name='" + name + "' - can't instantiate game object.");

      var popup = go.GetComponent<Popup> ();
      // The clone is destroyed before throwing, so a prefab without a Popup leaves no stray object
      // in the scene.
      if (popup == null) {
         Destroy (go);
         throw new Exception ("Invalid prefab for popup name name='" + name + "' - can't get Popup component.");
      }
      return popup;
   }


   public Popup Show (string name, Popup parentPopup = null) {
      var popup = Create (name);
      // Uses the manager stored by Initialize.
      popup.Show (popupManager, parentPopup);
      return popup;
   }

   public void Register (string name, GameObject prefab) {
      if (string.IsNullOrEmpty (name)) throw new ArgumentNullException ("Invalid name.");
      if (prefab == null) throw new ArgumentNullException ("Invalid prefab.");

      // Dictionary.Add throws on a name already registered, so replacing a prefab needs Unregister
      // first.
      runtimeManagedPrefabs.Add (name, prefab);
   }


   public void Unregister (string name) {
      if (string.IsNullOrEmpty (name)) throw new ArgumentNullException ("Invalid name.");
      // Removing a name that was never registered does nothing.
      runtimeManagedPrefabs.Remove(name);
   }

   private bool isInitialized;

   public void Initialize (PopupManager popupManager) {
      // Later calls are ignored, so the first manager passed in stays for the factory's lifetime.
      if (isInitialized) return;
      isInitialized = true;
      this.popupManager = popupManager;

      if (popupPrefabs != null) {
         for (int i = 0, l = popupPrefabs.Count; i < l; i++) {
            var popupPair = popupPrefabs[i];

            // Entries with an empty key or no prefab are skipped; the error is logged only in
            // debug builds.
            if (string.IsNullOrEmpty(popupPair.Key) || popupPair.Value == null) {
               if (Debug.isDebugBuild) Debug.LogError("Invalid entry (missing key or value) at index="+i+" in Popup Factory at list Popup Prefabs.");
               continue;
            }

            // The first entry for a key wins; later duplicates are skipped.
            if (staticPrefabs.ContainsKey(popupPair.Key)) {
               if (Debug.isDebugBuild) Debug.LogError("More than one element with key='"+popupPair.Key+"' in Popup Factory at list Popup Prefabs.");
               continue;
            }

            staticPrefabs[popupPair.Key] = popupPair.Value;
            if (!Application.isEditor) {
               popupPair.Value.SetActive(false);
            }
         }
      }

      if (dynamicLoadedPopups != null) {
         for (int i = 0, l = dynamicLoadedPopups.Count; i < l; i++) {
            var popupPair = dynamicLoadedPopups[i];

            if (string.IsNullOrEmpty(popupPair.Key) || popupPair.Value == null) {
               if (Debug.isDebugBuild) Debug.LogError("Invalid entry (missing key or value) at index="+i+" in Popup Factory at list Dynamic Loaded Popups.");
               continue;
            }
            if (dynamicLoaded.ContainsKey(popupPair.Key)) {
               if (Debug.isDebugBuild) Debug.LogError("More than one element with key='"+popupPair.Key+"' in Popup Factory at list Dynamic Loaded Popups.");
               continue;
            }

            // Both entries are kept; GetPrefab tries the Resources path before the static prefab,
            // so the static one is used only if loading fails.
            if (staticPrefabs.ContainsKey(popupPair.Key)) {
               if (Debug.isDebugBuild) Debug.LogWarning("Popup with this same name was defined previously in Popup Prefabs, Dynamic Loaded Popups entry will obscure previous one.");
            }

            dynamicLoaded[popupPair.Key] = popupPair.Value;
         }
      }
   }


   GameObject GetPrefab (string name) {
      GameObject prefab;
      // A missing or null runtime entry falls through. For example, a name present in both other
      // maps whose Resources path loads nothing resolves to the static prefab.
      if(!runtimeManagedPrefabs.TryGetValue(name, out prefab) || prefab == null)
      {
         string dynamicLoadedPath;
         if (dynamicLoaded.TryGetValue(name, out dynamicLoadedPath)) {
            prefab = Resources.Load<GameObject>(dynamicLoadedPath);
         }
         if (prefab == null) {
            staticPrefabs.TryGetValue(name, out prefab);
         }
      }

      return prefab;
   }
}

}
