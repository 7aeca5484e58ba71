using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;

/// <summary>
/// Associates different visual representations to certain types of object given their key (so it becomes easier to change graphic styles)
/// </summary>
[System.Serializable]
public class UISpriteDictionary {
    //this is provided to allow prefabs to modify the list without accessing/modifying the ScriptableObject
    //the ScriptableObject is for general setup (entityID-binding)

    public List<UISpriteDictionaryEntry> list;

    /// <summary>
    /// Built lazily from list on first use and never rebuilt, so edits to list after that are not
    /// seen.
    /// </summary>
    Dictionary<string, UISpriteDictionaryEntry> dict;

    public int Count
    {
        get {
            Initialize();
            // Count is 0 while list is null or empty, since no dictionary gets built.
            return this.dict != null ? this.dict.Count : 0;
        }
    }

    public void SetupSprite(string key, UISprite sprite)
    {
        UIAtlas atlas;
        string spriteName;
        GetAtlasAndSpriteName(key, out atlas, out spriteName);
        sprite.atlas = atlas;
        sprite.spriteName = spriteName;
    }

    public void GetAtlasAndSpriteName(string key, out UIAtlas atlas, out string spriteName) {
        Initialize();

        UISpriteDictionaryEntry entry;
        // An unknown key, or no entries at all, yields null atlas and sprite name rather than
        // throwing.
        if (dict != null && dict.TryGetValue(key, out entry)) {
            atlas = entry.atlas;
            spriteName = entry.spriteName;
        }
        else {
            atlas = null;
            spriteName = null;
        }
    }

    void Initialize() {
        // An empty list leaves dict null, so the build is tried again on each call until entries
        // appear.
        if (this.dict != null || this.list == null || this.list.Count == 0) return;

        dict = new Dictionary<string, UISpriteDictionaryEntry>();
        for (int i = 0, max = list.Count; i < max; i++) {
            var entry = list[i];
            if (entry != null) {
                // With duplicate keys the later entry wins; a null key would throw here.
                dict[entry.key] = entry;
            }
        }
    }

    [System.Serializable]
    public class UISpriteDictionaryEntry {
        public string key;
        public UIAtlas atlas;
        [SpriteSelector("atlas")]
        public string spriteName;
    }
}
