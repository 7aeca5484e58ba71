/*
 * Supplies the version both as an int and as a string.
 */
namespace Garravel
{
    public interface IVersionProvider
    {
        int VersionNumber { get; }
        string VersionString { get; }
    }
}
