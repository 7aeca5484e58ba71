/*
 * Names the asset bundle that an object requires.
 */
namespace Garravel
{
    public interface IRequireAssetBundle
    {
        string RequiredAssetBundle { get; }
    }
}
