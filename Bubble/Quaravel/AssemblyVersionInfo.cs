/*
 * Holds version constants; as consts, their values are compiled into each place that reads them.
 */
namespace Quaravel
{
    internal static class AssemblyVersionInfo
    {
        internal const int Major = 1;
        internal const int Minor = 2;
        internal const string Revision = "R2";
        internal const string ReleaseRevisionName = "R2";
    }
}
