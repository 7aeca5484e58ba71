/*
 * Makes this atlas defer to a UIAtlas that is loaded from the asset bundle named by the sibling
 * AssetBundleData component. The first read of spriteMaterial, or a call to Preload, asks the
 * AssetBundleManagerWithDependencies singleton for that bundle. On success the loaded prefab's
 * UIAtlas becomes replacement; on failure the error is logged and an exception is thrown. The
 * downloading flag stops a second request from starting while one is pending.
 */
using UnityEngine; 

namespace Garravel
{
[RequireComponent(typeof(AssetBundleData))]
[ExecuteInEditMode]
public class AssetBundleAtlas : UIAtlas, IRequireAssetBundle
{
    [System.NonSerialized]
    private AssetBundleData data;

    [System.NonSerialized]
    private bool initialized;

    [System.NonSerialized]
    private bool downloading;
 
    public string RequiredAssetBundle
    {
        get
        {
            if(data == null)
            {
                data = GetComponent<AssetBundleData>();
            }

            return data.assetBundleName;
        }
    }

    public override Material spriteMaterial
    {
        get
        {
            if(!initialized)
            {
                InitializeSelf();
            }

            return base.spriteMaterial;
        }

        // Assignments are discarded, so this atlas's material only ever comes through the base
        // getter.
        set
        {
        }
    }

    public void Preload()
    {
        if (!initialized)
        {
            InitializeSelf();
        }
    }

    private void InitializeSelf()
    {
        if(downloading)
        {
            return;
        }

        // Set before the request so that reads of spriteMaterial while the load is pending return
        // at the check above instead of requesting again.
        downloading = true;

        if(data == null)
        {
            data = GetComponent<AssetBundleData>();
        }

        string bundleName = data.assetBundleName;

        AssetBundleManagerWithDependencies manager = AssetBundleManagerWithDependencies.instance;

        manager.LoadAssetBundle(bundleName, OnSuccess, OnFail);
    }

    private void OnSuccess(Object obj)
    {
        downloading = false;

        GameObject go = obj as GameObject;
        UIAtlas replace = (go != null) ? go.GetComponent<UIAtlas>() : null;
        
        if(replace == null)
        {
            Debug.LogError("Asset bundle dosn't contain UIAtlas prefab. ");
        }
        else
        {
            // initialized stays false when the prefab has no UIAtlas, so the next spriteMaterial
            // read requests the bundle again.
            initialized = true;
            this.replacement = replace;
        }
    }

    private void OnFail(string errorDescription)
    {
        downloading = false;
        initialized = false;

        Debug.LogError("Loading asset bundle fail with error: " + errorDescription);
        // Both flags are cleared before throwing, so a later read or Preload retries the load.
        throw new System.Exception(string.Format("Can't load asset bundle '{0}'.", data.assetBundleName));
    }
}
}
