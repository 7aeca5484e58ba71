/*
 * On Awake, before the base setup, swaps the sprite's atlas for a copy that uses the serialized
 * material. Copies live under a scene object named mAtlases and are named atlas name plus material
 * name, so sprites with the same pair find and share one instance instead of creating another.
 */
using Garravel;
using UnityEngine;

/// <summary>
/// Simple sprite widget. A textured quad with its dimensions set by the sprite size, while its texture coordinates are defined by the sprite in the atlas.
/// </summary>

[AddComponentMenu("NGUI/UI/NGUI Sprite Material")]
public class UISpriteMaterial : UISprite {
    [HideInInspector][SerializeField] Material mMaterial;
    private bool mReplaced = false;

    protected override void Awake() {
        this.Replace();
        base.Awake();
    }

    [ContextMenu("Refresh")]
    void Replace() {
        if (!this.mReplaced) {
            // In the editor this runs only in play mode, so edit-time scenes gain no copies;
            // outside the editor it always runs.
            if (Application.isEditor ? Application.isPlaying : true) {
                if (this.mMaterial && this.atlas) {
                    var atlasesGameobject = GameObject.Find("mAtlases");
                    if (atlasesGameobject == null) {
                        atlasesGameobject = new GameObject("mAtlases");
                    }

                    var atlasName = this.atlas.name;
                    var materialName = this.mMaterial.name;

                    var newName = atlasName + "+" + materialName;


                    var found = atlasesGameobject.FindGameObjectWithNameInChilds(newName);
                    if (found == null) {
                        var atlas = (UIAtlas)GameObject.Instantiate(this.atlas);
                        atlas.gameObject.name = newName;

                        atlas.spriteMaterial = this.mMaterial;

                        found = atlas.gameObject;

                        atlas.transform.parent = atlasesGameobject.transform;
                    }

                    this.atlas = found.GetComponent<UIAtlas>();



                    // Set only after a swap, so a call without material or atlas can still swap
                    // later, while any call after a swap does nothing.
                    this.mReplaced = true;
                }
            }
        }
    }
}
