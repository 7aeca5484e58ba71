namespace Quaravel
{
    /// <summary>
    /// Static class used to hold version information.
    /// </summary>
    internal static class AssemblyVersionInfo {
        internal const int Major = 1;
        internal const int Minor = 7;
        /// <summary>
        /// Revision and ReleaseRevisionName hold the same text.
        /// </summary>
        internal const string Revision = "final";

        internal const string ReleaseRevisionName = "final";
    };
}
