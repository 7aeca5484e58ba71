/*
 * Maps a prefix name to its value and to fallback values.
 */
namespace Garravel
{
    public interface IAssetBundlePrefixesProvider
    {
        string GetValueForPrefix(string name);
        string[] GetFallbackValuesForPrefix(string name);
    }
}
