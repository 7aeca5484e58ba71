/*
 * Holds a UISpriteDictionary in an asset and forwards sprite lookups to it; with no dictionary
 * assigned, SetupSprite leaves the sprite untouched and GetAtlasAndSpriteName returns a null atlas
 * and name.
 */
using UnityEngine;

public class UISpriteDictionarySerializableObject : ScriptableObject {

    public UISpriteDictionary dictionary;

    public void SetupSprite(string key, UISprite sprite) {
        if (this.dictionary == null) return;
        this.dictionary.SetupSprite(key, sprite);
    }

    public void GetAtlasAndSpriteName(string key, out UIAtlas atlas, out string spriteName) {
        if (this.dictionary == null) {
            atlas = null;
            spriteName = null;
            return;
        }

        this.dictionary.GetAtlasAndSpriteName(key, out atlas, out spriteName);
    }
}
