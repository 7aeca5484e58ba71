/*
 * Hooks for a bundle's main asset, one after load and one before unload.
 */
namespace Garravel
{
    public interface IAssetBundleMainAsset
    {
        void OnPostLoad();
        void OnPreUnload();
    }
}
